using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using AlienCommonResources;
using AlienCommonResources.Devices;
using DeviceCommunication;
using Xunit;

namespace Alien.Tests.Support
{
    /// <summary>
    /// The suite as the program sets it up: the device stand-in attached over USB, the web-service
    /// stand-in at AlienGlobals.WS_URL, and AlienGlobals' folders in a fresh temporary root.
    /// </summary>
    public sealed class SuiteHost : IDisposable
    {
        public DeviceHost Device { get; } = new DeviceHost();
        public WsFixture Ws { get; } = new WsFixture();
        public string Root { get; } = Directory.CreateTempSubdirectory("alien").FullName;

        /// <summary>The blocking service clients wait on pool threads while the in-process service needs some too.</summary>
        [ModuleInitializer]
        internal static void MorePoolThreads() => ThreadPool.SetMinThreads(64, 64);

        public SuiteHost()
        {
            Ws.InitializeAsync().GetAwaiter().GetResult();
            AlienGlobals.WS_URL = Ws.Url;
            AlienGlobals.Language = "en-US";
            AlienGlobals.RootDir = Root;
            foreach (string dir in new[] { "bin", "dll", "update", "temp", "db" }) Directory.CreateDirectory(Path.Combine(Root, dir));
            (AlienGlobals.BinDir, AlienGlobals.DllDir, AlienGlobals.UpdateDir, AlienGlobals.TempDir, AlienGlobals.DatabaseDir) =
                (Path.Combine(Root, "bin"), Path.Combine(Root, "dll"), Path.Combine(Root, "update"), Path.Combine(Root, "temp"), Path.Combine(Root, "db"));
        }

        /// <summary>Connects the device as StressTest does: its own session, the application started, then read.</summary>
        public AlienDevice ConnectDevice()
        {
            var device = new AlienDevice(new USBCommunication(), (uint)Device.Device.Port);
            Assert.True(device.ConnectDevice().ResultCodeIsCorrect());
            Assert.True(device.ChangeSession(OSType.LAUNCH_APP).ResultCodeIsCorrect());
            Assert.True(device.InitializeDevice().ResultCodeIsCorrect());
            return device;
        }

        public void Dispose()
        {
            Ws.DisposeAsync().GetAwaiter().GetResult();
            Device.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
