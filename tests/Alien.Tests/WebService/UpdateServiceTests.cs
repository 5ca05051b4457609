using System;
using System.Linq;
using System.Text;
using Alien.Tests.Support;
using Obnovel.PWG4.WS.Client.Clients;
using Obnovel.PWG4.WS.Client.Models;
using Obnovel.PWG4.WS.Client.Objects;
using WSPWG4Server;
using Xunit;
using static Alien.Tests.Support.WsFixture;

namespace Alien.Tests.WebService
{
    public class UpdateServiceTests : IClassFixture<WsFixture>
    {
        private readonly WsFixture m_ws;
        private readonly byte[] m_package = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();

        public UpdateServiceTests(WsFixture ws)
        {
            m_ws = ws;
            ws.State.Write(Encoding.ASCII.GetBytes("PROD;AOS;102\n"), "updates", "SN", "AOS", "info.upd");
            ws.State.Write(m_package, "updates", "SN", "AOS", "BIN", "AOS.bin");
            ws.State.Write(Encoding.ASCII.GetBytes("PROD;ObnovelSuiteDB;7\n"), "updates", "NSN", "ObnovelSuiteDB", "info.upd");
            ws.State.Write(m_package, "updates", "NSN", "ObnovelSuiteDB", "DB", "suite.db");
        }

        private UPDWSClient Client(byte[] uploadedSignature = null)
        {
            var client = new UPDWSClient(m_ws.Url);
            if (uploadedSignature != null) client.AddFileToUpload("signFile", new FileToUpload("signFile", uploadedSignature));
            return client;
        }

        [Fact]
        public void SeedAndDeviceAuthInBothForms()
        {
            long seed = -1;
            Assert.Equal(0, Client().GetSeed(ref seed));
            Assert.True(seed >= 0);

            Assert.Equal(0, Client().AuthData(new AuthRequest { sn = Serial, signFile = Sign() }));
            Assert.Equal(0, Client().AuthData(new AuthRequest { sn = BootSerial, signFile = Sign(), isBoot = true }));
            Assert.Equal(WsStandIn.WrongSignature, Client().AuthData(new AuthRequest { sn = Serial, signFile = Sign(OtherSignature) }));
            Assert.Equal(WsStandIn.UnknownDevice, Client().AuthData(new AuthRequest { sn = "NOPE", signFile = Sign() }));
            Assert.Equal(0, Client(Signature).Auth(Serial));
            Assert.Equal(WsStandIn.WrongSignature, Client().Auth(Serial));
        }

        [Fact]
        public void BootUpdateNeedsThePermissionATestGrants()
        {
            m_ws.State.Write(new byte[] { 0xB0, 0x07 }, "boot", "boot.bin");
            var request = new AbilBOOTRequest { sn = OtherSerial, version = "01.10.00", signFile = Sign(OtherSignature) };
            bool flag = true;
            byte[] image = null;
            Assert.Equal(0, Client().GetUpdateBootFlag(request, ref flag));
            Assert.False(flag);
            Assert.Equal(WsStandIn.Refused, Client().GetAbilBOOT(request, ref image));
            Assert.Null(image);

            m_ws.State.SetGrant(Grant.BootUpdate, OtherSerial, true);
            Assert.Equal(0, Client().GetUpdateBootFlag(request, ref flag));
            Assert.True(flag);
            Assert.Equal(0, Client().GetAbilBOOT(request, ref image));
            Assert.Equal(new byte[] { 0xB0, 0x07 }, image);
            m_ws.State.SetGrant(Grant.BootUpdate, OtherSerial, false);
        }

        [Fact]
        public void SerialPackagesByObjectQueryAndRanges()
        {
            var request = new GetUPDFileSNRequest { sn = Serial, package = "AOS\\BIN\\AOS.bin", signFile = Sign() };
            Assert.Equal(2500, Client().GetUPDLengthSNData(new GetUPDLengthSNRequest { sn = Serial, package = "AOS/BIN/AOS.bin", signFile = Sign() }));
            Assert.Equal(2500, Client(Signature).GetUPDLengthSN(Serial, "AOS/BIN/AOS.bin"));

            byte[] file = null;
            Assert.Equal(0, Client().GetUPDFileSNData(request, ref file));
            Assert.Equal(m_package, file);
            file = null;
            Assert.Equal(0, Client(Signature).GetUPDFileSN(Serial, "AOS/BIN/AOS.bin", ref file, "AOSFW"));
            Assert.Equal(m_package, file);

            byte[] assembled = new byte[2500];
            for (int pos = 0; pos < 2500; pos += 1000)
                Assert.Equal(0, Client().GetUPDFileSNPackages(request, ref assembled, pos, Math.Min(pos + 1000, 2500)));
            Assert.Equal(m_package, assembled);

            Assert.Equal(WsStandIn.NotFound, Client().GetUPDFileSNData(new GetUPDFileSNRequest { sn = Serial, package = "AOS/none", signFile = Sign() }, ref file));
            Assert.Null(file);
            Assert.Equal(WsStandIn.WrongSignature, Client().GetUPDLengthSNData(new GetUPDLengthSNRequest { sn = Serial, package = "AOS/BIN/AOS.bin", signFile = Sign(OtherSignature) }));
            Assert.Equal(WsStandIn.NotFound, Client(Signature).GetUPDLengthSN(Serial, "../devices.json"));
        }

        [Fact]
        public void PackagesWithoutSerialByObjectQueryAndRanges()
        {
            var request = new UpdaPackageRequest { package = "ObnovelSuiteDB/DB/suite.db" };
            Assert.Equal(2500, Client().GetUPDLengthNSNData(request));
            Assert.Equal(2500, Client().GetUPDLengthNSN(request.package));
            byte[] file = null;
            Assert.Equal(0, Client().GetUPDFileNSNData(request, ref file));
            Assert.Equal(m_package, file);
            file = null;
            Assert.Equal(0, Client().GetUPDFileNSN(request.package, ref file));
            Assert.Equal(m_package, file);

            byte[] assembled = new byte[2500];
            Assert.Equal(0, Client().GetUPDFileNSNPackages(request, ref assembled, 0, 1700));
            Assert.Equal(0, Client().GetUPDFileNSNPackages(request, ref assembled, 1700, 2500));
            Assert.Equal(m_package, assembled);
            Assert.Equal(WsStandIn.BadRequest, Client().GetUPDFileNSNPackages(request, ref assembled, 2000, 3000));
            Assert.Null(assembled);
        }

        [Fact]
        public void RecoveryUpdateIsTheDevicePackage()
        {
            byte[] file = null;
            var request = new RecoveryRequest { SerialNumber = BootSerial, Package = "AOS/BIN/AOS.bin", SignFile = Sign(), PackageType = "AOS" };
            Assert.Equal(0, new RecoveryWSClient(m_ws.Url).GetRecoveryUpdate(request, ref file));
            Assert.Equal(m_package, file);
            request.Package = "AOS/missing.bin";
            Assert.Equal(WsStandIn.NotFound, new RecoveryWSClient(m_ws.Url).GetRecoveryUpdate(request, ref file));
            Assert.Null(file);
        }

        [Fact]
        public void UnreachableServiceGivesTheLocalFailureCodes()
        {
            var client = new UPDWSClient($"http://127.0.0.1:{LoopbackHttp.FreePort()}");
            long seed = 5;
            Assert.Equal(-998, client.GetSeed(ref seed));
            Assert.Equal(5, seed);
            Assert.Equal(-998, client.AuthData(new AuthRequest { sn = Serial, signFile = Sign() }));
            Assert.Equal(-998, client.GetUPDLengthNSN("x"));
        }

        [Fact]
        public void InfoFileParsing()
        {
            var client = new UPDWSClient(m_ws.Url);
            Assert.Equal(0, client.ParseInfoFile(Encoding.ASCII.GetBytes("# list\r\nBETA;AOS;103\r\n\r\nBIN;fw/AOS.bin;abc;1024;1A2B3C4D\r\nnoseparator\r\n")));
            Assert.Equal(("AOS", "103"), (client.info_file.Prod, client.info_file.Version));
            var file = Assert.Single(client.info_file.FilesList);
            Assert.Equal(("BIN", "fw/AOS.bin", "abc", 1024, 0x1A2B3C4Du, false, (string)null),
                (file.Type, file.PathFileName, file.MD5, file.Size, file.CRC32, file.Update, file.Lang));

            Assert.Equal(0, client.ParseInfoFile(Encoding.ASCII.GetBytes("PROD;SP_SUITE;7\nLNG;it\\strings.xml;m;10;ff\n")));
            Assert.Equal(("it", "strings.xml"), (client.info_file.FilesList[0].Lang, client.info_file.FilesList[0].PathFileName));

            foreach (string bad in new[] { "BIN;a.bin;m;1;1\nPROD;AOS;1", "PROD;AOS", "PROD;AOS;1\nBIN;a.bin;m;big;1", "PROD;SP_X;1\nLNG;noslash;m;1;1" })
            {
                Assert.Contains(client.ParseInfoFile(Encoding.ASCII.GetBytes(bad)), new[] { -999, -997 });
                Assert.Null(client.info_file);
            }
        }
    }
}
