using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Alien.Tests.Support;
using Obnovel.PWG4.WS.Client;
using Obnovel.PWG4.WS.Client.Clients;
using Obnovel.PWG4.WS.Client.Enumerators;
using Obnovel.PWG4.WS.Client.Models;
using Obnovel.PWG4.WS.Client.Objects;
using WSPWG4CommonResources.Data;
using WSPWG4Server;
using Xunit;
using static Alien.Tests.Support.WsFixture;

namespace Alien.Tests.WebService
{
    public class DeviceServicesTests : IClassFixture<WsFixture>
    {
        private readonly WsFixture m_ws;
        public DeviceServicesTests(WsFixture ws) => m_ws = ws;

        private T Uploading<T>(T client, params (string key, byte[] data)[] files) where T : FileUploadWSClient
        {
            foreach (var (key, data) in files) client.AddFileToUpload(key, new FileToUpload(key, data));
            return client;
        }

        [Fact]
        public void ConfigurationServiceGetsRemovesAndRecords()
        {
            var cfg = new CFGWSClient(m_ws.Url);
            m_ws.State.Write(new byte[] { 1, 2, 3 }, "cfg", Serial + ".cfg");
            byte[] data = null;
            Assert.Equal(0, cfg.GetCFGData(new CFGFileRequest { sn = Serial, signFile = Sign() }, ref data));
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
            Assert.Equal(0, Uploading(new CFGWSClient(m_ws.Url), ("signFile", Signature)).GetCFG(Serial, ref data));
            Assert.Equal(0, cfg.RemoveCFGData(new CFGFileRequest { sn = Serial, signFile = Sign() }));
            Assert.Equal(WsStandIn.NotFound, cfg.GetCFGData(new CFGFileRequest { sn = Serial, signFile = Sign() }, ref data));
            Assert.Null(data);
            Assert.Equal(WsStandIn.NotFound, cfg.RemoveCFGData(new CFGFileRequest { sn = Serial, signFile = Sign() }));
            m_ws.State.Write(new byte[] { 4 }, "cfg", Serial + ".cfg");
            Assert.Equal(0, Uploading(new CFGWSClient(m_ws.Url), ("signFile", Signature)).RemoveCFG(Serial));
            Assert.Equal(WsStandIn.NotFound, Uploading(new CFGWSClient(m_ws.Url), ("signFile", Signature)).GetCFG(Serial, ref data));
            Assert.Equal(WsStandIn.WrongSignature, cfg.GetCFGData(new CFGFileRequest { sn = Serial, signFile = Sign(OtherSignature) }, ref data));

            Assert.Equal(0, cfg.SaveResistorConfig(new SaveResistorConfigRequest { SerialNumber = Serial, Config = 3, Signature = Sign() }));
            Assert.Equal(0, cfg.SaveVersion(new SaveVersionRequest { SerialNumber = Serial, Version = "01.50.00", OS = "AOS", Signature = Sign() }));
            Assert.Equal(0, cfg.SaveTemperature(new SaveTemperatureRequest { SerialNumber = Serial, Temperature = 41.5m, Signature = Sign() }));
            Assert.Equal(0, cfg.SendSuiteMessage(new SendMessageRequest { SerialNumber = Serial, TypeDescription = "WS_LOG", Object = "{\"a\":1}" }));
            Assert.Equal(WsStandIn.WrongSignature, cfg.SaveVersion(new SaveVersionRequest { SerialNumber = Serial, Version = "x", Signature = Sign(OtherSignature) }));
            Assert.Equal(3, m_ws.State.Received("resistor-configs").Last().GetProperty("config").GetInt32());
            Assert.Equal("01.50.00", m_ws.State.Received("versions").Single().GetProperty("version").GetString());
            Assert.Equal(41.5m, m_ws.State.Received("temperatures").Last().GetProperty("temperature").GetDecimal());
            Assert.Equal("{\"a\":1}", m_ws.State.Received("suite-messages").Last().GetProperty("object").GetString());
        }

        [Fact]
        public void ChecksumServiceNeedsTheFileThenCorrectsAndPatchesIt()
        {
            var checksum = new ChecksumClient(m_ws.Url);
            var files = new FileWSClient(m_ws.Url);
            string guid = Guid.NewGuid().ToString();
            Assert.Equal(1, checksum.NeedOriData(new NeedOriRequest { sn = Serial, guid = guid, namePrt = "100", signFile = Sign() }));
            Assert.Equal(WsStandIn.NotFound, checksum.CalculateChecksumData(new CalculateChecksumRequest { sn = Serial, guid = guid, signFile = Sign() }));

            byte[] image = Enumerable.Range(1, 64).Select(i => (byte)i).ToArray();
            Assert.Equal(0, files.SendChecksumFileData(new SendChecksumFileRequest { sn = Serial, guid = guid, signFile = Sign(), fileSent = new FileWS { Name = "ecu.bin", Data = image } }));
            Assert.Equal(0, checksum.NeedOriData(new NeedOriRequest { sn = Serial, guid = guid, namePrt = "100", signFile = Sign() }));
            Assert.Equal(0, checksum.CalculateChecksumData(new CalculateChecksumRequest { sn = Serial, guid = guid, namePrt = "100", signFile = Sign() }));
            byte[] fixedFile = null;
            Assert.Equal(0, files.GetChecksumFileData(new GetChecksumFileRequest { sn = Serial, guid = guid, signFile = Sign() }, ref fixedFile));
            Assert.Equal(image.Take(60), fixedFile.Take(60));
            Assert.Equal(0u, (uint)fixedFile.Take(60).Sum(b => b) + BitConverter.ToUInt32(fixedFile, 60));

            m_ws.State.Write(new byte[] { 0xEE, 0xEE }, "prt", "200");
            Assert.Equal(0, checksum.PatchData(new PatchRequest { sn = Serial, guid = guid, namePrt = "200", signFile = Sign() }));
            Assert.Equal(WsStandIn.NotFound, checksum.PatchData(new PatchRequest { sn = Serial, guid = guid, namePrt = "999", signFile = Sign() }));
#pragma warning disable CS0618 // the query forms are obsolete but still served
            var query = Uploading(new ChecksumClient(m_ws.Url), ("signFile", Signature));
            Assert.Equal(0, query.NeedOri(Serial, "200", guid));
            Assert.Equal(0, query.Patch(Serial, "200", guid));
            Assert.Equal(0, query.CalculateChecksum(Serial, "200", guid, "0", "1", "CVN"));
            Assert.Equal(1, query.NeedOri(Serial, "200", "other"));
#pragma warning restore CS0618
            Assert.Equal(0, Uploading(new FileWSClient(m_ws.Url), ("signFile", Signature)).GetChecksumFile(Serial, guid, ref fixedFile));
            Assert.Equal(new byte[] { 0xEE, 0xEE }, fixedFile.Take(2));
            Assert.Equal(0u, (uint)fixedFile.Take(60).Sum(b => b) + BitConverter.ToUInt32(fixedFile, 60));
        }

        [Fact]
        public void DeviceServiceAnswersAndTheLicenceChecksHold()
        {
            var client = new DeviceWSClient(m_ws.Url);
            var status = DeviceActivationStates.REG_ACT;
            Assert.Equal(0, client.GetDeviceActivationStatus(new DeviceStatusRequest { SerialNumber = OtherSerial, Signature = Sign(OtherSignature) }, ref status));
            Assert.Equal(DeviceActivationStates.REG_NOT_ACT, status);
            Assert.Equal(WsStandIn.UnknownDevice, client.GetDeviceActivationStatus(new DeviceStatusRequest { SerialNumber = "NOPE", Signature = Sign() }, ref status));

            bool canRecode = true;
            SubscriptionResult subscription = null, suite = null;
            var request = new SubscriptionRequest { SerialNumber = OtherSerial, Signature = Sign(OtherSignature) };
            Assert.Equal(0, client.GetCanRecodeValue(new DeviceStatusRequest { SerialNumber = OtherSerial, Signature = Sign(OtherSignature) }, ref canRecode));
            Assert.Equal(0, client.GetDeviceSubscription(request, ref subscription));
            Assert.Equal(0, client.GetDeviceSubscriptionForSuite(request, ref suite));
            Assert.False(canRecode || subscription.IsPaid || suite.IsPaid);

            m_ws.State.SetGrant(Grant.CanRecode, OtherSerial, true);
            m_ws.State.SetGrant(Grant.Subscription, OtherSerial, true);
            Assert.Equal(0, client.GetCanRecodeValue(new DeviceStatusRequest { SerialNumber = OtherSerial, Signature = Sign(OtherSignature) }, ref canRecode));
            Assert.Equal(0, client.GetDeviceSubscription(request, ref subscription));
            Assert.Equal(0, client.GetDeviceSubscriptionForSuite(request, ref suite));
            Assert.True(canRecode && subscription.IsPaid);
            Assert.False(suite.IsPaid);
            m_ws.State.SetGrant(Grant.CanRecode, OtherSerial, false);
            m_ws.State.SetGrant(Grant.Subscription, OtherSerial, false);

            string code = null, otp = null;
            Assert.Equal(0, client.GetCustomerCode(new CustomerCodeRequest { SerialNumber = Serial, Signature = Sign() }, ref code));
            Assert.Equal("CUST-40321", code);
            Assert.Equal(WsStandIn.NotFound, client.GetCustomerCode(new CustomerCodeRequest { SerialNumber = OtherSerial, Signature = Sign(OtherSignature) }, ref code));
            Assert.Equal(0, client.GetDeviceOTP(new AuthRequest { sn = Serial, signFile = Sign() }, ref otp));
            Assert.Matches("^[0-9]{6}$", otp);
        }

        [Fact]
        public void FileServiceKeepsChecksumVrCompressedAndCloneFiles()
        {
            var files = new FileWSClient(m_ws.Url);
            byte[] data = null;
            Assert.Equal(0, files.SendChecksumFileToAWS(new SendChecksumFileRequest { sn = Serial, guid = "g1", signFile = Sign(), fileSent = new FileWS { Data = new byte[] { 9, 8 } } }));
            Assert.Equal(0, files.GetChecksumFileFromAWS(new GetChecksumFileRequest { sn = Serial, guid = "g1", signFile = Sign() }, ref data));
            Assert.Equal(new byte[] { 9, 8 }, data);
            Assert.Equal(WsStandIn.NotFound, files.GetChecksumFileFromAWS(new GetChecksumFileRequest { sn = Serial, guid = "g2", signFile = Sign() }, ref data));

            Assert.Equal(0, Uploading(new FileWSClient(m_ws.Url), ("signFile", Signature), ("ori", new byte[] { 5, 6, 7 })).SendChecksumFile(Serial, "g3"));
            Assert.Equal(new byte[] { 5, 6, 7 }, m_ws.State.Read("checksum", Serial, "g3"));
            using (var broken = new LoopbackHttp(_ => (500, "Internal Server Error")))
                Assert.Equal(-998, Uploading(new FileWSClient(broken.Url.TrimEnd('/')), ("signFile", Signature)).SendChecksumFile(Serial, "g4"));

            VRFileObject vr = null;
            Assert.Equal(WsStandIn.NotFound, files.GetVRFileData(new GetVRFileRequest { sn = Serial, signFile = Sign() }, ref vr));
            m_ws.State.Write(new byte[] { 0x56, 0x52 }, "vr", Serial + ".bin");
            Assert.Equal(0, files.GetVRFileData(new GetVRFileRequest { sn = Serial, signFile = Sign() }, ref vr));
            Assert.Equal(new byte[] { 0x56, 0x52 }, vr.Data);
            vr = null;
            Assert.Equal(0, Uploading(new FileWSClient(m_ws.Url), ("signFile", Signature)).GetVRFile(Serial, ref vr));
            Assert.Equal(Serial + ".bin", vr.Name);

            byte[] zip = null;
            Assert.Equal(0, files.GetCompressedFile(new VagFileRequest { sn = Serial, SignFile = Sign(), File = new FileWS { Name = "ecu.bin", Data = new byte[] { 1, 1, 2 } }, Family = "EDC" }, ref zip));
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            using (var content = new MemoryStream())
            {
                archive.GetEntry("ecu.bin").Open().CopyTo(content);
                Assert.Equal(new byte[] { 1, 1, 2 }, content.ToArray());
            }

            int cloneId = 0;
            Assert.Equal(0, files.SendOnlineCloneRequest(new OnlineCloneRequest { SerialNumber = Serial, ProtocolId = 7, Signature = Sign(),
                OriginalBackup = new FileWS { Data = new byte[] { 1, 2 } }, DestinationBackup = new FileWS { Data = new byte[] { 0, 0, 9 } } }, ref cloneId));
            var poll = new OnlineClonePollingRequest { SerialNumber = Serial, CloneId = cloneId, Signature = Sign() };
            CloneOnlineResponse state = null;
            Assert.Equal(0, files.GetOnlineCloneRequestState(poll, ref state));
            Assert.True(state.HasFinished);
            Assert.Equal(new byte[] { 1, 2, 9 }, Convert.FromBase64String(state.Backup));
            Assert.Equal(0, files.DeleteOnlineCloneRequest(poll));
            Assert.Equal(WsStandIn.NotFound, files.GetOnlineCloneRequestState(poll, ref state));
            Assert.Equal(WsStandIn.NotFound, files.DeleteOnlineCloneRequest(poll));

            bool newChecksum = true;
            Assert.Equal(0, files.CanDeviceUseNewChecksum(Serial, ref newChecksum));
            Assert.False(newChecksum);
            Assert.Equal(WsStandIn.UnknownDevice, files.CanDeviceUseNewChecksum("NOPE", ref newChecksum));
        }

        [Fact]
        public void LogsArriveWithTheirKeysInBothForms()
        {
            Assert.Equal(0, new LOGWSClient(m_ws.Url).SendLogData(new LOGFileRequest { sn = Serial, id = "op1", signFile = Sign(), logFile = new FileWS { Name = "a.log", Data = new byte[] { 1 } } }));
            Assert.Equal(new byte[] { 1 }, m_ws.State.Read("logs", Serial, "op1_a.log"));

            var query = Uploading(new LOGWSClient(m_ws.Url), ("signFile", Signature), ("b.log", new byte[] { 2 }), ("c.log", new byte[] { 3 }));
            Assert.Equal(0, query.SendLog(Serial, "op2"));
            Assert.Equal(new byte[] { 2 }, m_ws.State.Read("logs", Serial, "op2_b.log"));
            Assert.Equal(new byte[] { 3 }, m_ws.State.Read("logs", Serial, "op2_c.log"));
            Assert.Equal(WsStandIn.WrongSignature, Uploading(new LOGWSClient(m_ws.Url), ("d.log", new byte[] { 4 })).SendLog(Serial, "op3"));
        }

        [Fact]
        public void ProtocolFilesAndGroups()
        {
            m_ws.State.Write(new byte[] { 0x35 }, "prt", "3500");
            m_ws.State.Write(Encoding.UTF8.GetBytes("{\"10\":[3500,3501]}"), "prt", "groups.json");
            var prt = new PRTWSClient(m_ws.Url);
            byte[] file = null;
            Assert.Equal(0, prt.GetPRTData(new PRTRequest { sn = Serial, namePrt = "3500", signFile = Sign() }, ref file));
            Assert.Equal(new byte[] { 0x35 }, file);
            Assert.Equal(WsStandIn.NotFound, prt.GetPRTData(new PRTRequest { sn = Serial, namePrt = "1", signFile = Sign() }, ref file));
            Assert.Equal(0, Uploading(new PRTWSClient(m_ws.Url), ("signFile", Signature)).GetPRT(Serial, "3500", ref file));
            Assert.Equal(new byte[] { 0x35 }, file);

            IsInGroupResponse member = null;
            Assert.Equal(0, prt.IsProtocolInGroup(new ProtocolGroupRequest { SerialNumber = Serial, ProtocolId = 3501, IdToCheck = 10, Signature = Sign() }, ref member));
            Assert.True(member.IsInGroup);
            Assert.Equal(0, prt.IsProtocolInGroup(new ProtocolGroupRequest { SerialNumber = Serial, ProtocolId = 3502, IdToCheck = 10, Signature = Sign() }, ref member));
            Assert.False(member.IsInGroup);
        }

        [Fact]
        public void SignOnTokenAndSeedAndKey()
        {
            var sso = new SSOClient(m_ws.Url);
            SSORegistrationResponse first = null, second = null;
            Assert.Equal(0, sso.GetSSORegistrationToken(new SSORegistrationRequest { SerialNumber = OtherSerial, Signature = Sign(OtherSignature) }, ref first));
            Assert.Equal(0, sso.GetSSORegistrationToken(new SSORegistrationRequest { SerialNumber = OtherSerial, Signature = Sign(OtherSignature) }, ref second));
            Assert.False(first.IsRegistered);
            Assert.True(second.IsRegistered);
            Assert.Equal(first.Token, second.Token);
            Assert.Equal(WsStandIn.WrongSignature, sso.GetSSORegistrationToken(new SSORegistrationRequest { SerialNumber = OtherSerial, Signature = Sign() }, ref first));

            var sk = new SeedAndKeyClient(m_ws.Url);
            byte[] live = null, again = null, test = null, other = null;
            var request = new SeedAndKeyRequest { SerialNumber = Serial, RandomNumber = 42, Signature = Sign(), InMessage = new FileWS { Data = new byte[] { 1, 2, 3, 4 } } };
            Assert.Equal(0, sk.GetSeedAndKey(request, ref live));
            Assert.Equal(0, sk.GetSeedAndKey(request, ref again));
            Assert.Equal(0, sk.GetSeedAndKeyTest(request, ref test));
            request.RandomNumber = 43;
            Assert.Equal(0, sk.GetSeedAndKey(request, ref other));
            Assert.Equal(live, again);
            Assert.NotEqual(live, test);
            Assert.NotEqual(live, other);
        }
    }
}
