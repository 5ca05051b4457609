using System;
using System.IO;
using System.Linq;
using Pwg4Device;
using Xunit;

namespace Alien.Tests.Support
{
    /// <summary>Tests that point the process-wide device settings at their own stand-in run one at a time.</summary>
    [CollectionDefinition(Name)]
    public class DeviceCollection { public const string Name = "device settings"; }

    /// <summary>
    /// A device stand-in on a free loopback port, which the FTDI stand-in lists as attached, which
    /// Wi-Fi reaches, and whose ECU reads return EcuImage.
    /// </summary>
    public sealed class DeviceHost : IDisposable
    {
        public DeviceStandIn Device { get; } = new DeviceStandIn();
        public DeviceState State => Device.State;
        public byte[] EcuImage { get; } = Enumerable.Range(0, 4096).Select(i => (byte)(i ^ (i >> 8))).ToArray();
        public string EcuImagePath { get; } = Path.GetTempFileName();

        public DeviceHost()
        {
            Device.Start();
            File.WriteAllBytes(EcuImagePath, EcuImage);
            Environment.SetEnvironmentVariable("FTD2XX_STUB_DEVICES", $"127.0.0.1:{Device.Port}");
            Environment.SetEnvironmentVariable("PWG4_WIFI_ADDRESS", $"127.0.0.1:{Device.Port}");
            Environment.SetEnvironmentVariable(DeviceStandIn.EcuImageVariable, EcuImagePath);
        }

        public void Dispose()
        {
            Device.Stop();
            File.Delete(EcuImagePath);
        }
    }
}
