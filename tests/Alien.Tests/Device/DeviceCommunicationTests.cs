using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using Alien.Tests.Support;
using DeviceCommunication;
using Pwg4Device;
using Xunit;
using static DeviceCommunication.DeviceCommunication;
using Comm = DeviceCommunication.DeviceCommunication;

namespace Alien.Tests.Device
{
    [Collection(DeviceCollection.Name)]
    public class DeviceCommunicationTests : IDisposable
    {
        private readonly DeviceHost m_host = new DeviceHost();
        public void Dispose() => m_host.Dispose();

        private static void Ok(ResultCode result) => Assert.True(result.ResultCodeIsCorrect(), result.ToString());

        /// <summary>Lists the devices over the transport and connects the one found, as DeviceManager does.</summary>
        private Comm Connected(ICommunication transport)
        {
            var device = new Comm();
            Ok(device.DeviceInitializeCommunication(transport));
            var found = new List<uint>();
            Ok(device.DevicesList(found, false));
            Ok(device.DeviceConnect(Assert.Single(found)));
            return device;
        }

        private Comm Usb() => Connected(new USBCommunication());

        [Fact]
        public void FindsConnectsAndDisconnectsOverUsbAndWifi()
        {
            var found = new List<uint>();
            var usb = new Comm();
            Ok(usb.DeviceInitializeCommunication(new USBCommunication()));
            Ok(usb.DevicesList(found, false));
            Assert.Equal(new[] { (uint)m_host.Device.Port }, found);
            Ok(usb.DeviceConnect(found[0]));
            string serial = null;
            Ok(usb.GetDeviceSerialNumberBoot(ref serial));
            Assert.Equal("PWG4-B0001", serial);
            Ok(usb.DeviceDisconnect());
            Assert.Equal(Comm.ERROR_COMMUNICATION, usb.GetDeviceSerialNumberBoot(ref serial).m_number);

            Comm wifi = Connected(new WIFICommunication("192.0.2.1"));
            Ok(wifi.GetDeviceSerialNumberBoot(ref serial));
            Ok(wifi.DeviceDisconnect());
            Assert.False(wifi.ReadyToReceive().ResultCodeIsCorrect());
        }

        [Fact]
        public void NoDeviceListedGivesAnEmptyList()
        {
            m_host.Device.Stop();
            foreach (ICommunication transport in new ICommunication[] { new USBCommunication(), new WIFICommunication("x") })
            {
                var device = new Comm();
                var found = new List<uint>();
                Ok(device.DeviceInitializeCommunication(transport));
                Ok(device.DevicesList(found, true));
                Assert.Empty(found);
                Assert.Equal(Comm.ERROR_COMMUNICATION, device.DeviceConnect(7).m_number);
            }
            Assert.Equal(Comm.ERROR_NO_COMMUNICATION, new Comm().ReadyToReceive().m_number);
        }

        [Fact]
        public void SessionsBootAndApplication()
        {
            Comm device = Usb();
            var presents = new Dictionary<Presents, PresentStates>();
            Ok(device.GetPresentWithStatus(presents));
            Assert.Equal(PresentStates.READY, presents[Presents.AOS]);
            Ok(device.ReadyToReceive());

            Ok(device.ChangeSession(OSType.LAUNCH_BOOT));
            Ok(device.GetPresentWithStatus(presents));
            Assert.Equal(new[] { Presents.BOOT }, presents.Keys);
            Assert.Equal(DeviceStandIn.NOT_READY, device.ReadyToReceive().m_number);

            m_host.State.AosValid = false;
            Assert.Equal(DeviceStandIn.MEMORY_ERROR, device.DeviceCheckMemory().m_number);
            Assert.Equal(28731, device.ChangeSession(OSType.LAUNCH_APP).m_number);
            m_host.State.AosValid = true;
            Ok(device.DeviceCheckMemory());
            Ok(device.ChangeSession(OSType.LAUNCH_APP));

            m_host.State.AosState = PresentStates.NEED_RESET;
            Ok(device.GetPresentWithStatus(presents));
            Assert.Equal(PresentStates.NEED_RESET, presents[Presents.AOS]);
            Ok(device.DeviceReset());
            m_host.State.AosState = PresentStates.NEED_BACK_MAIN_MENU;
            Ok(device.ExitBootMode());
            Ok(device.ReadyToReceive());
        }

        [Fact]
        public void IdentityConfigurationAndSensors()
        {
            Comm device = Connected(new WIFICommunication("192.0.2.1"));
            string serial = null, fmw = null, fmwUpd = null, bootUpd = null, macs = null, info = null;
            Ok(device.GetIdentity(ref serial, ref fmw, ref fmwUpd, ref bootUpd));
            Assert.Equal(("PWG4-0001", "1.50", "01.50.00", "01.10.00"), (serial, fmw, fmwUpd, bootUpd));
            Ok(device.GetMACs(ref macs));
            Assert.Contains("02:00:00:00:00:01", macs);
            byte[] signature = null, abl = null;
            Ok(device.GetDeviceSignature(false, ref signature));
            Assert.Equal(m_host.State.Signature, signature);
            Assert.Equal(DeviceStandIn.WRONG_SESSION, device.GetDeviceSignature(true, ref signature).m_number);

            uint crc = 0;
            Ok(device.WriteCFG(Encoding.ASCII.GetBytes("new cfg")));
            Ok(device.CheckCFG(ref crc));
            Assert.Equal(Crc32.HashToUInt32(Encoding.ASCII.GetBytes("new cfg")), crc);
            m_host.State.Cfg = null;
            Assert.Equal(DeviceStandIn.NO_CFG, device.CheckCFG(ref crc).m_number);

            Ok(device.GetDeviceInfo(ref info));
            Ok(device.GetABL(ref abl));
            Assert.Equal(("PWG4 stand-in", "ABL"), (info, Encoding.ASCII.GetString(abl)));
            Ok(device.SetSWVersion(2, 3, 4));
            Ok(device.SetLanguage("it-IT"));
            Assert.Equal(new[] { 2, 3, 4 }, m_host.State.SwVersion);
            Assert.Equal("it-IT", m_host.State.Language);

            bool powered = false;
            float temperature = 0;
            int resistor = 0;
            m_host.State.Temperature = 81.25f;
            Ok(device.CheckPowerSupply(ref powered));
            Ok(device.GetTemperature(ref temperature));
            Ok(device.GetResistorConfig(ref resistor));
            Assert.Equal((true, 81.25f, 2), (powered, temperature, resistor));
        }

        [Fact]
        public void FirmwareBootAndFileUpdates()
        {
            Comm device = Usb();
            string serial = null, fmw = null, fmwUpd = null, bootUpd = null;
            Assert.Equal(DeviceStandIn.INVALID_IMAGE, device.UpdateAOS(new byte[] { 1, 2 }, "AOS.bin", false).m_number);
            Assert.Equal(DeviceStandIn.WRONG_SESSION, device.UpdateAOS(Encoding.ASCII.GetBytes("01.51.00aos"), "AOS.bin", true).m_number);
            Ok(device.UpdateAOS(Encoding.ASCII.GetBytes("01.51.00aos"), "AOS.bin", false));
            Ok(device.ChangeSession(OSType.LAUNCH_BOOT));
            Ok(device.UpdateAOS(Encoding.ASCII.GetBytes("01.52.00aos"), "AOS.bin", true));
            Ok(device.UpdateBOOT(Encoding.ASCII.GetBytes("01.12.00boot"), "FMW.bin"));
            Ok(device.GetIdentity(ref serial, ref fmw, ref fmwUpd, ref bootUpd));
            Assert.Equal(("1.52", "01.52.00", "01.12.00"), (fmw, fmwUpd, bootUpd));

            Ok(device.ImportFile(new byte[] { 7, 7 }, "fonts/a.fnt"));
            var report = new List<ReportLineData>();
            Ok(device.GetReport(report));
            Assert.Equal(Crc32.HashToUInt32(new byte[] { 7, 7 }), report.Single(l => l.Name == "fonts/a.fnt").CRC32);
            Assert.Equal(Crc32.HashToUInt32(Encoding.ASCII.GetBytes("01.52.00aos")), report.Single(l => l.Name == "AOS.bin").CRC32);
        }

        [Fact]
        public void EcuReadsWithProgressInOrder()
        {
            Comm device = Usb();
            var events = new List<(uint, int, int)>();
            device.ProcessChanged += (s, e) => events.Add((e.messageType, e.wParam, e.lParam));
            byte[] memory = null;
            var micro = default(TD_MICRO_INFO);
            var flash = default(TD_EXTFLASH_INFO);
            var plugin = default(ST_PLUGIN_INFO);
            Assert.Equal(DeviceStandIn.NO_ECU, device.ReadMicro(ref memory, true, false).m_number);
            Assert.Equal(DeviceStandIn.NO_PROTOCOL, device.StartProtocol(1, true).m_number);

            Ok(device.SetOperationMode(OperationMode.PROGRAMMING));
            Ok(device.ImportProtocol(new byte[] { 1 }, "obd.prt"));
            Ok(device.StartProtocol(1, true));
            Ok(device.ReadECU(ref micro, ref flash, ref plugin));
            Assert.Equal((0, 4096u, 4096u), (micro.wNumberOfShadows, micro.dwSize, flash.dwSize));
            Ok(device.ReadMicro(ref memory, true, false));
            Assert.Equal(m_host.EcuImage, memory);
            Assert.Equal(new (uint, int, int)[] { (32770, 0, 0), (32771, 0, 25), (32771, 0, 50), (32771, 0, 75), (32771, 0, 100), (32771, 1, 100) }, events);
            events.Clear();
            Ok(device.ReadFlash(ref memory, false));
            Ok(device.ReadEeprom(ref memory, false));
            Assert.Empty(events);
            Assert.Equal(OperationMode.PROGRAMMING, m_host.State.Mode);

            string operation = null;
            var logs = new List<string>();
            byte[] log = null;
            Ok(device.DisconnectECU());
            Ok(device.GetOperationID(ref operation));
            Ok(device.GetLogs(logs));
            Ok(device.ReadDeviceFile(Assert.Single(logs), ref log));
            Assert.Equal(operation + ".log", logs[0]);
            Assert.EndsWith("ECU disconnected\n", Encoding.UTF8.GetString(log));
            Assert.Equal(DeviceStandIn.NOT_FOUND, device.ReadDeviceFile("none.log", ref log).m_number);
            Assert.Equal(DeviceStandIn.NO_ECU, device.ReadFlash(ref memory, true).m_number);
        }

        [Fact]
        public void CommandMachineRunsTheBootUpdateProtocol()
        {
            Comm device = Usb();
            Assert.Equal(DeviceStandIn.NO_PROTOCOL, device.SetCommand(1280, 32, 0).m_number);
            Ok(device.ImportProtocol(Encoding.ASCII.GetBytes("01.11.00boot"), "3500.prt"));
            Ok(device.StartProtocol(3500, false));
            Ok(device.SetCommand(1280, 32, 0));
            Ok(device.GetStatus(ref CurrentStatus));
            Assert.Equal((2304u, 8199), (CurrentStatus.Type, CurrentStatus.Param1));
            Ok(device.SetCommand(2304, 1, 0));
            Ok(device.GetStatus(ref CurrentStatus));
            Assert.Equal(1024u, CurrentStatus.Type);
            ushort code = 0;
            string value = null, description = null;
            Ok(device.GetCommandResult(1280, 0, 3500, ref code, ref value, ref description));
            Assert.Equal((DeviceStandIn.DONE_UPDATED, "01.11.00"), (code, value));
            Assert.Equal(DeviceStandIn.UNKNOWN_COMMAND, device.SetCommand(9, 9, 0).m_number);
            Ok(device.SetCommand(1024, 1, 0));
            Ok(device.SetCommand(1280, 1024, 0));
            Assert.Null(m_host.State.StartedProtocol);
        }

        [Fact]
        public void MessagesAndSeedKeyExchange()
        {
            Comm device = Usb();
            ProcessEventArgs message = null;
            int random = 0;
            byte[] inMessage = null;
            Ok(device.GetMessageToSW(ref message));
            Assert.Null(message);
            Ok(device.GetSeedKeyRequest(ref random, ref inMessage));
            Assert.Null(inMessage);
            Assert.Equal(DeviceStandIn.NOT_READY, device.SendSeedKeyAnswer(new byte[] { 1 }).m_number);

            m_host.Device.RequestSeedKey(77, new byte[] { 5, 6 });
            Ok(device.GetMessageToSW(ref message));
            Assert.Equal((DeviceStandIn.MSG_SEED_KEY, 77), (message.messageType, message.wParam));
            Ok(device.GetSeedKeyRequest(ref random, ref inMessage));
            Assert.Equal(77, random);
            Assert.Equal(new byte[] { 5, 6 }, inMessage);
            Ok(device.SendSeedKeyAnswer(new byte[] { 9 }));
            Assert.Equal(new byte[] { 9 }, m_host.State.SeedKeyAnswer);
            Assert.Null(m_host.State.SeedKeyRequest);
        }

        [Fact]
        public void FramesSplitAcrossReadsAreReassembled()
        {
            m_host.Device.WriteChunk = 3;
            Comm device = Connected(new WIFICommunication("x"));
            Ok(device.ImportProtocol(new byte[] { 1 }, "obd.prt"));
            Ok(device.StartProtocol(1, true));
            int progress = 0;
            device.ProcessChanged += (s, e) => progress++;
            byte[] memory = null;
            Ok(device.ReadMicro(ref memory, true, true));
            Assert.Equal(m_host.EcuImage, memory);
            Assert.Equal(6, progress);
        }

        [Theory]
        [InlineData(false, Comm.ERROR_TIMEOUT)]
        [InlineData(true, Comm.ERROR_FRAME)]
        public void SilentOrGarbledDeviceGivesHostSideCodes(bool garbled, int expected)
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                using var client = listener.AcceptTcpClient();
                client.GetStream().ReadExactly(new byte[DeviceProtocol.RequestHeaderSize]);
                if (garbled) client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\n\r\n"));
                System.Threading.Thread.Sleep(2000);
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("PWG4_WIFI_ADDRESS", listener.LocalEndpoint.ToString());
            var device = new Comm { ReplyTimeout = TimeSpan.FromMilliseconds(500) };
            Ok(device.DeviceInitializeCommunication(new WIFICommunication("x")));
            Assert.Equal(expected, device.DeviceConnect(0).m_number);
            listener.Stop();
        }

        [Fact]
        public void AReplyThatKeepsArrivingOutlastsTheTimeout()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                using var client = listener.AcceptTcpClient();
                client.GetStream().ReadExactly(new byte[DeviceProtocol.RequestHeaderSize]);
                foreach (byte b in DeviceProtocol.Reply(DeviceProtocol.KindResponse, 0, new byte[16]))
                {
                    client.GetStream().WriteByte(b);
                    System.Threading.Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("PWG4_WIFI_ADDRESS", listener.LocalEndpoint.ToString());
            var device = new Comm { ReplyTimeout = TimeSpan.FromSeconds(1) };
            Ok(device.DeviceInitializeCommunication(new WIFICommunication("x")));
            Ok(device.DeviceConnect(0));
            listener.Stop();
        }
    }
}
