using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AlienCommonResources;
using AlienCommonResources.Devices;
using AlienCommonResources.Events;
using Alien.Tests.Support;
using DeviceCommunication;
using Obnovel.PWG4.WS.Client.Clients;
using Pwg4Device;
using Obnovel.PWG4.WS.Client.Models;
using WSPWG4CommonResources.Data;
using WSPWG4Server;
using Xunit;
using static DeviceCommunication.DeviceCommunication;

namespace Alien.Tests.Common
{
    [Collection(DeviceCollection.Name)]
    public class DeviceJobsTests : IDisposable
    {
        private readonly SuiteHost m_suite = new SuiteHost();
        private AlienDevice m_device;

        public void Dispose()
        {
            m_device?.Terminate(true);
            m_suite.Dispose();
        }

        private AlienDevice Device => m_device ??= m_suite.ConnectDevice();

        private static void Ok(ResultCode result) => Assert.True(result.ResultCodeIsCorrect(), result.ToString());

        private static bool Until(Func<bool> condition, int seconds = 10)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(50))
                if (condition()) return true;
            return false;
        }

        [Fact]
        public void TestPageReadsCountOkAndKoAgainstTheReferenceAndSendTheLog()
        {
            byte[] reference = m_suite.Device.EcuImage;
            var progress = new List<(uint, int, int)>();
            Device.ECUProcessChanged += (s, e) => progress.Add((e.messageType, e.wParam, e.lParam));

            Ok(Device.SetOperationMode(OperationMode.PROGRAMMING));
            Ok(Device.ImportProtocol(new byte[] { 0x0B }, "boot.prt"));
            Ok(Device.StartProtocol(1));
            var micro = default(TD_MICRO_INFO);
            var flash = default(TD_EXTFLASH_INFO);
            var plugin = default(ST_PLUGIN_INFO);
            Ok(Device.ReadECU(ref micro, ref flash, ref plugin));
            byte[] memory = null;
            Ok(Device.ReadMicro(ref memory, true, micro.wNumberOfShadows > 0));
            Assert.Equal(reference, memory);
            memory = null;
            Ok(Device.ReadFlash(ref memory, true));
            Assert.Equal(reference, memory);
            Assert.Equal((32770u, 0, 0), progress[0]);
            Assert.Equal(12, progress.Count);

            File.WriteAllBytes(m_suite.Device.EcuImagePath, reference.Reverse().ToArray());
            memory = null;
            Ok(Device.ReadEeprom(ref memory, true));
            Assert.NotEqual(reference, memory);

            Ok(Device.DisconnectECUAndSendLog());
            Ok(Device.ExitBootMode());
            string operation = m_suite.Device.State.OperationId;
            byte[] sent = m_suite.Ws.State.Read("logs", WsFixture.Serial, $"{operation}_{operation}.log.zip");
            using var zip = new ZipArchive(new MemoryStream(sent));
            Assert.Contains("ECU disconnected", new StreamReader(zip.GetEntry(operation + ".log").Open()).ReadToEnd());
            Assert.Equal(DeviceStandIn.NO_ECU, Device.ReadMicro(ref memory, true, false).m_number);
        }

        private static string Md5(byte[] data) => BitConverter.ToString(System.Security.Cryptography.MD5.HashData(data)).Replace("-", "");
        private static string Crc(byte[] data) => System.IO.Hashing.Crc32.HashToUInt32(data).ToString("X8");

        [Fact]
        public void UpdateManagerDownloadsSerialPackagesKeepingAosInMemoryAndSkippingUnchangedFiles()
        {
            byte[] aos = Encoding.ASCII.GetBytes("01.51.00 new firmware"), fontA = { 1, 2 }, fontB = { 3, 4, 5 };
            WsState ws = m_suite.Ws.State;
            ws.Write(Encoding.ASCII.GetBytes($"PROD;AOS;15100\nBIN;AOS.bin;{Md5(aos)};{aos.Length};{Crc(aos)}\n"), "updates", "SN", "AOS", "info.upd");
            ws.Write(aos, "updates", "SN", "AOS", "BIN", "AOS.bin");
            ws.Write(Encoding.ASCII.GetBytes($"PROD;AOSFiles;10000\nFILES;fonts/a.fnt;-;2;{Crc(fontA)}\nFILES;fonts/b.fnt;-;3;{Crc(fontB)}\n"), "updates", "SN", "AOSFiles", "info.upd");
            ws.Write(fontA, "updates", "SN", "AOSFiles", "FILES", "fonts", "a.fnt");
            ws.Write(fontB, "updates", "SN", "AOSFiles", "FILES", "fonts", "b.fnt");
            m_suite.Device.State.Files["fonts/a.fnt"] = fontA;
            List<ReportLineData> report = null;
            Ok(Device.CheckAndExportReportFile(ref report));

            var firmware = new UpdateManager(Device, "AOS", Device.FMWVersionForUpdates) { Report = report };
            bool toDownload = false;
            Assert.Equal(0, firmware.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref toDownload, false));
            Assert.True(toDownload);
            Assert.Equal(0, firmware.DownloadCheckedFiles(AlienGlobals.DESTINATION_DEVICE_PANEL, false));
            Assert.Equal(aos, firmware.downloadedFiles[firmware.GetDownloadedFilePosition("AOS.bin")].File);
            Assert.Empty(Directory.EnumerateFiles(AlienGlobals.UpdateDir, "*", SearchOption.AllDirectories));
            Ok(Device.UpdateAOS(firmware.downloadedFiles[0].File, "AOS.bin"));
            Ok(Device.InitializeDevice());
            Assert.Equal("01.51.00", Device.FMWVersionForUpdates);

            var files = new UpdateManager(Device, "AOSFiles", UpdateManager.LOCAL_VERSION_SAME_AS_REMOTE_VERSION) { Report = report };
            Assert.Equal(0, files.CheckAndDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, false));
            Assert.Equal(new[] { Path.Combine(AlienGlobals.UpdateDir, "fonts", "b.fnt") }, Directory.GetFiles(AlienGlobals.UpdateDir, "*", SearchOption.AllDirectories));
            Ok(Device.ImportFMWFiles());
            report = null;
            Ok(Device.CheckAndExportReportFile(ref report));
            files.Report = report;
            Assert.Equal(0, files.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref toDownload, false));
            Assert.False(toDownload);

            m_suite.Ws.State.AddDevice(new DeviceRecord(WsFixture.Serial, WsFixture.BootSerial, new byte[] { 0 }, null));
            Assert.Equal(WsStandIn.WrongSignature, firmware.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref toDownload, false));
            Assert.False(toDownload);
        }

        [Fact]
        public void UpdateManagerDownloadsPackagesWithoutSerialInRangesAndByMd5()
        {
            byte[] database = Enumerable.Range(0, 1_200_000).Select(i => (byte)(i % 251)).ToArray(), same = { 7 }, changed = { 8, 9 };
            WsState ws = m_suite.Ws.State;
            ws.Write(Encoding.ASCII.GetBytes($"PROD;ObnovelSuiteDB;10100\nDB;suite.db;{Md5(database)};{database.Length};0\n"), "updates", "NSN", "ObnovelSuiteDB", "info.upd");
            ws.Write(database, "updates", "NSN", "ObnovelSuiteDB", "DB", "suite.db");
            ws.Write(Encoding.ASCII.GetBytes($"PROD;ObnovelSuiteFiles;10000\nDOC;docs/a.txt;{Md5(same)};1;0\nDOC;docs/b.txt;{Md5(changed)};2;0\n"), "updates", "NSN", "ObnovelSuiteFiles", "info.upd");
            ws.Write(same, "updates", "NSN", "ObnovelSuiteFiles", "DOC", "docs", "a.txt");
            ws.Write(changed, "updates", "NSN", "ObnovelSuiteFiles", "DOC", "docs", "b.txt");
            Directory.CreateDirectory(Path.Combine(AlienGlobals.RootDir, "docs"));
            File.WriteAllBytes(Path.Combine(AlienGlobals.RootDir, "docs", "a.txt"), same);
            File.WriteAllBytes(Path.Combine(AlienGlobals.RootDir, "docs", "b.txt"), new byte[] { 0 });
            DateTime untouched = File.GetLastWriteTimeUtc(Path.Combine(AlienGlobals.RootDir, "docs", "a.txt"));

            Assert.Equal(0, new UpdateManager(null, "ObnovelSuiteDB", "1.00.00").CheckAndDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, false));
            Assert.Equal(database, File.ReadAllBytes(Path.Combine(AlienGlobals.DatabaseDir, "suite.db")));
            Assert.Equal(0, new UpdateManager(null, "ObnovelSuiteFiles", "1.00.00").CheckAndDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, false));
            Assert.Equal(changed, File.ReadAllBytes(Path.Combine(AlienGlobals.RootDir, "docs", "b.txt")));
            Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(AlienGlobals.RootDir, "docs", "a.txt")));

            // A file the service lacks fails the download even though a later one arrives.
            ws.Write(Encoding.ASCII.GetBytes($"PROD;ObnovelSuiteFiles;10100\nDOC;docs/c.txt;-;1;0\nDOC;docs/b.txt;{Md5(changed)};2;0\n"), "updates", "NSN", "ObnovelSuiteFiles", "info.upd");
            Assert.Equal(WsStandIn.NotFound, new UpdateManager(null, "ObnovelSuiteFiles", "1.00.00").CheckAndDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, false));
            // A file that cannot be written still closes the dialog the download showed.
            ws.Write(Encoding.ASCII.GetBytes($"PROD;ObnovelSuiteFiles;10100\nDOC;docs/b.txt;{Md5(changed)};2;0\n"), "updates", "NSN", "ObnovelSuiteFiles", "info.upd");
            File.Delete(Path.Combine(AlienGlobals.RootDir, "docs", "b.txt"));
            Directory.CreateDirectory(Path.Combine(AlienGlobals.RootDir, "docs", "b.txt"));
            var dialog = new List<LongOperationAction>();
            EventHandler<LongOperationEventArgs> onChange = (s, e) => dialog.Add(e.Action);
            AlienGlobals.longOperationHelper.Changed += onChange;
            Assert.Equal(-9998, new UpdateManager(null, "ObnovelSuiteFiles", "1.00.00").CheckAndDownload(AlienGlobals.DESTINATION_LONG_OPERATION_HELPER, false));
            AlienGlobals.longOperationHelper.Changed -= onChange;
            Assert.Equal((LongOperationAction.Show, LongOperationAction.Close), (dialog.First(), dialog.Last()));

            bool toDownload = true;
            Assert.Equal(0, new UpdateManager(null, "ObnovelSuiteDB", "1.01.00").CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref toDownload, false));
            Assert.False(toDownload);
            Assert.Equal(WsStandIn.NotFound, new UpdateManager(null, "ObnovelSuiteSetup", "1.00.00").CheckAndDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, false));
        }

        [Fact]
        public void StressTestUpdatesTheFirmwareAndRefusesTheBootWithoutPermission()
        {
            var manager = new DeviceManager();
            File.WriteAllBytes(Path.Combine(AlienGlobals.UpdateDir, "old.bin"), new byte[] { 1 });
            Ok(manager.StressTest_UpdateAos(Device, Encoding.ASCII.GetBytes("01.60.00 stress image")));
            Assert.Equal(("01.60.00", "1.60"), (Device.FMWVersionForUpdates, Device.FMWVersion));
            Assert.Empty(Directory.GetFiles(AlienGlobals.UpdateDir));
            Assert.Equal(DeviceStandIn.INVALID_IMAGE, manager.StressTest_UpdateAos(Device, new byte[] { 1, 2, 3 }).m_number);

            Assert.Equal(39321, manager.StressTest_UpdateBoot(Device, Encoding.ASCII.GetBytes("01.20.00 boot")).m_number);
            Assert.Equal("01.10.00", m_suite.Device.State.BootVersion);
        }

        [Fact]
        public void DeviceManagerAsksTheServiceAboutTheDevice()
        {
            var manager = new DeviceManager();
            Assert.Equal(AlienGlobals.DeviceActivationStates.REG_NOT_ACT, manager.CheckState(Device));
            manager.SetCanRecod(Device);
            manager.SetDeviceMacs(Device);
            Assert.Equal(0, manager.GetSSORegistrationToken(Device));
            Assert.False(AlienGlobals.SSODeviceRegistration.IsRegistered);
            Assert.Equal(32, AlienGlobals.SSODeviceRegistration.Token.Length);

            AlienGlobals.WS_URL = $"http://127.0.0.1:{LoopbackHttp.FreePort()}";
            Assert.Equal(AlienGlobals.DeviceActivationStates.NO_INTERNET, manager.CheckState(Device));
            SubscriptionResult subscription = null;
            Assert.Equal(AlienDevice.SERVICE_UNREACHABLE, Device.GetDeviceSubscription(ref subscription));
        }

        [Fact]
        public void RegistrationServiceCallsMoveTheConfigurationAndReport()
        {
            WsState ws = m_suite.Ws.State;
            ws.Write(Encoding.ASCII.GetBytes("server cfg"), "cfg", WsFixture.Serial + ".cfg");
            byte[] cfg = null, prt = null;
            Assert.Equal(0, Device.DownloadCFG(ref cfg));
            Ok(Device.WriteCFG(cfg));
            Assert.Equal(0, Device.RemoveCFG());
            Ok(Device.CheckCFG());
            Assert.Equal("server cfg", Encoding.ASCII.GetString(m_suite.Device.State.Cfg));
            Assert.Equal(WsStandIn.NotFound, Device.DownloadCFG(ref cfg));

            Assert.Equal(0, Device.SaveVersion());
            Assert.Equal(0, Device.SaveResistorConfig());
            Assert.Equal("01.50.00", ws.Received("versions").Single().GetProperty("version").GetString());
            Assert.Equal(2, ws.Received("resistor-configs").Single().GetProperty("config").GetInt32());
            Assert.Equal(0, Device.GetDeviceOTP());

            SubscriptionResult subscription = null;
            bool bootAbility = true;
            Assert.Equal(0, Device.GetDeviceSubscription(ref subscription));
            Assert.False(subscription.IsPaid);
            Assert.Equal(0, Device.GetAbilUpdateBOOT(Device.SerialNumber, Device.BOOTVersionForUpdates, ref bootAbility));
            Assert.False(bootAbility);
            ws.Write(new byte[] { 0x35 }, "prt", "3500");
            Assert.Equal(0, Device.DownloadPRT("3500", ref prt));
            Assert.Equal(new byte[] { 0x35 }, prt);

            Assert.True(Device.CheckFMWVersionBeforeSendingCommand(150));
            Assert.False(Device.CheckFMWVersionBeforeSendingCommand(151));
            Assert.True(Device.CheckBOOTVersionBeforeSendingCommand(110, false));
            Assert.False(Device.CheckBOOTVersionBeforeSendingCommand(109, true));
            var logs = new List<string>();
            Ok(Device.GetLogs(logs));
            Assert.False(Device.ExportCompressAndSendLogFile("missing.log", false));
        }

        /// <summary>RegisterDevice (WPF, followed) ends by making the device current and registering it.</summary>
        private DeviceManager ManagerWithRegisteredDevice()
        {
            var manager = new DeviceManager();
            AlienGlobals.DeviceManager = manager;
            typeof(DeviceManager).GetProperty(nameof(DeviceManager.device)).SetValue(manager, Device);
            Device.OnRegistration();
            return manager;
        }

        /// <summary>What the service answers to the device's seed-and-key request.</summary>
        private byte[] ServiceSeedKeyAnswer(int random, byte[] message)
        {
            byte[] answer = null;
            new SeedAndKeyClient(m_suite.Ws.Url).GetSeedAndKey(new SeedAndKeyRequest { SerialNumber = WsFixture.Serial, RandomNumber = random,
                Signature = WsFixture.Sign(), InMessage = new FileWS { Data = message } }, ref answer);
            return answer;
        }

        [Fact]
        public void WakeUpThreadRaisesTemperatureAndAnswersSeedAndKey()
        {
            ManagerWithRegisteredDevice();
            var temperatures = new ConcurrentQueue<float>();
            EventHandler<TemperatureChanged> onTemperature = (s, e) => temperatures.Enqueue(e.Temperature);
            AlienGlobals.TemperatureUpdated += onTemperature;
            try
            {
                Device.HasToGetTemperature(true);
                Assert.True(Until(() => temperatures.Contains(36.5f)));

                byte[] message = { 4, 2 };
                m_suite.Device.Device.RequestSeedKey(99, message);
                Assert.True(Until(() => m_suite.Device.State.SeedKeyAnswer != null));
                Assert.Equal(ServiceSeedKeyAnswer(99, message), m_suite.Device.State.SeedKeyAnswer);
            }
            finally
            {
                Device.Terminate(false);
                AlienGlobals.TemperatureUpdated -= onTemperature;
                AlienGlobals.DeviceManager = null;
            }
        }

        [Fact]
        public void AStartedProtocolAsksForASeedAndKeyExchangeThatTheServiceAnswers()
        {
            var messages = new List<uint>();
            Device.ECUProcessChanged += (s, e) => messages.Add(e.messageType);
            Ok(Device.ImportProtocol(new byte[] { 0x0B }, "obd.prt"));
            Ok(Device.StartProtocol(1));
            var (random, message) = m_suite.Device.State.SeedKeyRequest.Value;
            Ok(Device.WaitMessageToSW());
            Assert.Contains(AlienDevice.MESSAGE_SEED_KEY, messages);
            Ok(Device.ServerExchangeWait());
            Assert.Equal(ServiceSeedKeyAnswer(random, message), m_suite.Device.State.SeedKeyAnswer);
        }

        [Fact]
        public void TerminatingTheManagerOnExitEndsThePollingThreadAndTheSession()
        {
            DeviceManager manager = ManagerWithRegisteredDevice();
            try
            {
                object poller = typeof(AlienDevice).GetField("m_wakeUpThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Device);
                var thread = (Thread)typeof(WakeUpThread).GetField("WorkerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(poller);
                manager.Terminate();
                Assert.False(thread.IsAlive);
                float temperature = 0;
                Assert.False(Device.GetTemperature(ref temperature).ResultCodeIsCorrect());
            }
            finally
            {
                AlienGlobals.DeviceManager = null;
            }
        }

        [Fact]
        public void UsbPlugAndUnplugReachTheConnectEvent()
        {
            var actions = new List<ConnectDeviceAction>();
            EventHandler<ConnectDeviceEventArgs> onChange = (s, e) => actions.Add(e.Action);
            AlienGlobals.connectDeviceEvent.Changed += onChange;
            try
            {
                AlienGlobals.ConnectDevicesNum = 0;
                var manager = new DeviceManager();
                manager.SearchForConnectedDevice(CommunicationType.USB);
                m_suite.Device.Device.Stop();
                manager.SearchForConnectedDevice(CommunicationType.USB);
                Assert.Equal(new[] { ConnectDeviceAction.Connect, ConnectDeviceAction.Disconnect }, actions);
            }
            finally
            {
                AlienGlobals.connectDeviceEvent.Changed -= onChange;
            }
        }
    }
}
