using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AlienCommonResources;
using AlienCommonResources.Devices;
using AlienCommonResources.Model;
using AlienCommonResources.Utils;
using AlienCommonResources.Zip;
using Alien.Tests.Support;
using DeviceCommunication;
using Xunit;

namespace Alien.Tests.Common
{
    [Collection(DeviceCollection.Name)]
    public class SettingsTests : IDisposable
    {
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        private static string SystemData => Path.Combine(Base, "SystemData.json");
        private readonly JsonHelper m_json = new JsonHelper();

        public SettingsTests()
        {
            Directory.CreateDirectory(Path.Combine(Base, "UserSettings"));
            AlienGlobals.Language = "en-US";
        }

        public void Dispose()
        {
            File.Delete(SystemData);
            File.Delete(Path.Combine(Base, "VersionsInfo.json"));
            Directory.Delete(Path.Combine(Base, "UserSettings"), true);
        }

        [Fact]
        public void SystemDataRoundTripsAndResetsOnError()
        {
            File.WriteAllText(SystemData, "{ not json");
            Assert.False(m_json.SystemDataIsValid());
            Assert.False(m_json.IsLangSupported("en-US"));
            Assert.True(m_json.SystemDataIsValid());
            Assert.True(m_json.IsLangSupported("en-US"));
            Assert.False(m_json.IsLangSupported("en-us"));

            Assert.False(m_json.isUnitMeasureAlreadySet());
            m_json.UpdateDefaultUnit("KW");
            Assert.True(m_json.isUnitMeasureAlreadySet());
            Assert.Equal("KW", new LangUtils().GetUnitMeasureNameJSon());
            Assert.Equal(System.Globalization.CultureInfo.CurrentUICulture.Name, new LangUtils().GetCurrentCultureNameJSon());

            Assert.Equal(new[] { "peer01" }, m_json.ReadPeerList().Select(p => p.Address));
            m_json.UpdatePeerList(new List<AvailablePeer>
            {
                new AvailablePeer { Address = "peer02", ConnectionStatus = new PeerConnectionStatus { Status = PeerStatus.Up } },
                new AvailablePeer { Address = "peer03", ConnectionStatus = new PeerConnectionStatus { Status = PeerStatus.Down } },
            });
            Assert.Equal(new[] { "peer01", "peer02" }, m_json.ReadPeerList().Select(p => p.Address));
            m_json.UpdatePeerList(new List<AvailablePeer> { new AvailablePeer { Address = "peer01" } });
            Assert.Equal(new[] { "peer01" }, m_json.ReadPeerList().Select(p => p.Address));
            Assert.False(m_json.isUnitMeasureAlreadySet());
        }

        [Fact]
        public void UserSettingsRoundTrip()
        {
            File.WriteAllText(Path.Combine(Base, "UserSettings", "UserSettings.json"), "[]");
            Assert.False(m_json.UserSettingsIsValid());
            m_json.ResetUserSettings();
            Assert.True(m_json.UserSettingsIsValid());
            Assert.Equal("en-US", m_json.WhichLangIsAlreadySet());
            new LangRTEEvents("it-IT");
            Assert.Equal("it-IT", m_json.WhichLangIsAlreadySet());

            m_json.UpdateColumnVisibility("BRAND", false);
            m_json.UpdateColumnVisibility("NM", true);
            m_json.ReadAllColumnsVisibility();
            Assert.False(AlienGlobals.VehiclesList_Brand_IsChecked);
            Assert.True(AlienGlobals.VehiclesList_NM_IsChecked && AlienGlobals.VehiclesList_Model_IsChecked);
            Assert.Equal(3, m_json.ReadColumnDisplayIndex("MODEL"));
            m_json.UpdateColumnDisplayIndex("MODEL", 9);
            Assert.Equal(9, m_json.ReadColumnDisplayIndex("MODEL"));
            Assert.Equal(-1, m_json.ReadColumnDisplayIndex("UNKNOWN"));
            Assert.StartsWith("BRAND~2~False\nMODEL~9~True\n", m_json.ExportColumnSettings());
            Assert.True(m_json.ExistDisplayIndex());
            m_json.AddConnectionColumn();
            Assert.Equal(2, m_json.ExportColumnSettings().Split('\n').Count(l => l.StartsWith("CONNECTION~")));

            m_json.SaveScreenSettings("Maximized", 1280, 720);
            string state = "";
            double width = 0, height = 0;
            m_json.LoadScreenSettings(ref state, ref width, ref height);
            Assert.Equal(("Maximized", 1280d, 720d), (state, width, height));
            Assert.Equal("Maximized", AlienGlobals.MAINWINDOW_LAST_SIZE);
        }

        [Fact]
        public void VersionsInfoIsReadUntilABrokenEntry()
        {
            File.WriteAllText(Path.Combine(Base, "VersionsInfo.json"),
                "{\"Versions\":[{\"Date\":\"2026-12-01\",\"Link\":\"l\",\"Info\":\"i\",\"Type\":\"AOS\"},{\"Date\":\"x\"},{\"Date\":\"d\",\"Link\":\"l\",\"Info\":\"i\",\"Type\":\"T\"}]}");
            m_json.ReadVersionsData();
            Assert.Equal(new[] { "AOS" }, AlienGlobals.Versions.Select(v => v.Type));
        }
    }

    [Collection(DeviceCollection.Name)]
    public class FilesTests : IDisposable
    {
        private readonly string m_dir = Directory.CreateTempSubdirectory("files").FullName;
        public void Dispose() => Directory.Delete(m_dir, true);

        [Fact]
        public void DatabaseOnARealSqliteFile()
        {
            var db = new AlienDB();
            Assert.True(db.Open(Path.Combine(m_dir, "a.db"), null));
            Assert.True(db.executeStatement("CREATE TABLE t (name TEXT, n INTEGER, flag INTEGER, data BLOB, at TEXT)"));
            Assert.True(db.executeStatement("INSERT INTO t VALUES (@name, @n, @flag, @data, @at)", new SQLiteParameter("@name", "a'b"),
                new SQLiteParameter("@n", 42), new SQLiteParameter("@flag", 2), new SQLiteParameter("@data", new byte[] { 1, 2 }), new SQLiteParameter("@at", "2026-12-13 10:30:00")));
            Assert.True(db.executeStatement("INSERT INTO t (n) VALUES (1)"));
            Assert.False(db.executeStatement("INSERT INTO missing VALUES (1)"));

            db.queryExecuteReader("SELECT * FROM t ORDER BY n DESC");
            Assert.False(db.queryEmpty());
            Assert.True(db.queryNextRow());
            Assert.Equal(("a'b", 42, true, new DateTime(2026, 12, 13, 10, 30, 0)), (db.queryGetString("name"), db.queryGetInteger("n"), db.queryGetBoolean("flag"), db.queryGetDateTime("at").Value));
            Assert.Equal(new byte[] { 1, 2 }, db.queryGetBlob("data"));
            Assert.True(db.queryNextRow());
            Assert.Equal(("", false, (byte[])null, (DateTime?)null), (db.queryGetString("name"), db.queryGetBoolean("flag"), db.queryGetBlob("data"), db.queryGetDateTime("at")));
            Assert.False(db.queryNextRow());
            db.queryFinalize();

            db.beginTransaction();
            db.executeStatement("INSERT INTO t (n) VALUES (5)");
            db.rollbackTransaction();
            Assert.Equal(2, db.queryExecuteScalar("SELECT COUNT(*) FROM t"));
            db.beginTransaction();
            db.executeStatement("INSERT INTO t (n) VALUES (5)");
            db.commitTransaction();
            Assert.Equal(3, db.queryExecuteScalar("SELECT COUNT(*) FROM t"));
            Assert.True(db.Open("ignored.db", "ignored"));
            Assert.True(db.isDBOpen());
            db.CloseAndDispose();

            var secured = new AlienDB();
            Assert.True(secured.Open(Path.Combine(m_dir, "b.db"), "secret"));
            Assert.True(secured.executeStatement("CREATE TABLE s (n INTEGER)"));
            secured.CloseAndDispose();
            Assert.DoesNotContain("CREATE TABLE", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(m_dir, "b.db"))));
            foreach (string password in new[] { "wrong", null })
            {
                var refused = new AlienDB();
                refused.Open(Path.Combine(m_dir, "b.db"), password);
                Assert.False(refused.executeStatement("INSERT INTO s VALUES (1)"));
                refused.CloseAndDispose();
            }
            var opened = new AlienDB();
            Assert.True(opened.Open(Path.Combine(m_dir, "b.db"), "secret"));
            Assert.Equal(0, opened.queryExecuteScalar("SELECT COUNT(*) FROM s"));
            opened.CloseAndDispose();
            Assert.False(new AlienDB().Open(null, null));
        }

        /// <summary>An .alien file: marker, info block (version, length, CRC), 27 fields of 32 bytes, data.</summary>
        private static byte[] AlienFile(byte[] data, bool breakHeader = false, bool breakData = false, string notes = "NTS1")
        {
            byte[] fields = new byte[27 * 32];
            void Field(int index, byte type, byte[] value) { fields[index * 32] = type; fields[index * 32 + 1] = (byte)value.Length; value.CopyTo(fields, index * 32 + 2); }
            Field(AlienHeader.FILEINFO_PRTNAME, 1, Encoding.ASCII.GetBytes("PRT100"));
            Field(AlienHeader.FILEINFO_HARDWARE, 1, Encoding.ASCII.GetBytes("0281012345"));
            Field(AlienHeader.FILEINFO_SOFTWARE, 2, new byte[] { 0x12, 0xAB });
            Field(AlienHeader.FILEINFO_NOTES, 1, Encoding.ASCII.GetBytes(notes));
            Field(AlienHeader.FILEINFO_EPROMSIZE, 1, Encoding.ASCII.GetBytes(data.Length.ToString("X4")));
            Field(AlienHeader.FILEINFO_TYPE_CRC32, 1, Encoding.ASCII.GetBytes((Crc32.HashToUInt32(data) ^ (breakData ? 1u : 0u)).ToString("X8")));
            var file = new List<byte>(Encoding.ASCII.GetBytes(AlienHeader.MARKER));
            file.AddRange(BitConverter.GetBytes((ushort)0x0100));
            file.AddRange(BitConverter.GetBytes((uint)fields.Length));
            file.AddRange(BitConverter.GetBytes(Crc32.HashToUInt32(fields) ^ (breakHeader ? 1u : 0u)));
            file.AddRange(new byte[12]);
            return file.Concat(fields).Concat(data).ToArray();
        }

        [Fact]
        public void AlienHeaderChecksBothCrcsAndReadsTheFields()
        {
            AlienGlobals.Language = "en-US";
            byte[] data = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
            var header = new AlienHeader();
            byte[] file = AlienFile(data);
            Assert.True(header.LoadAlienHeaderInfo(file));
            Assert.Equal((0x0100, 864u), (header.GetVersionAlienHeaderInfo(), header.GetLenAlienHeaderInfo()));
            Assert.True(header.LoadAlienHeaderWithFile(file));
            Assert.Equal(data, header.GetData());
            Assert.Equal(("0281012345", "12AB", ""), (header.GetField(AlienHeader.FILEINFO_HARDWARE), header.GetField(AlienHeader.FILEINFO_SOFTWARE), header.GetField(AlienHeader.FILEINFO_TELAIO)));
            Assert.Contains("Hardware number: 0281012345\r\n", header.GetHeader());
            Assert.Contains("Recognized: Y\r\n", header.GetHeader());
            Assert.Contains("PRT: PRT100\r\n", header.GetHeader_AD());
            var shortNotes = new AlienHeader();
            byte[] shortFile = AlienFile(data, notes: "NT");
            Assert.True(shortNotes.LoadAlienHeaderInfo(shortFile) && shortNotes.LoadAlienHeaderWithFile(shortFile));
            Assert.DoesNotContain("Recognized", shortNotes.GetHeader());
            Assert.DoesNotContain("Riconosciuto", shortNotes.GetHeader_AD());

            foreach (byte[] broken in new[] { AlienFile(data, breakHeader: true), AlienFile(data, breakData: true) })
            {
                var other = new AlienHeader();
                Assert.True(other.LoadAlienHeaderInfo(broken));
                Assert.False(other.LoadAlienHeaderWithFile(broken));
            }
            Assert.False(new AlienHeader().LoadAlienHeaderInfo(Encoding.ASCII.GetBytes("NOT_ALIEN_FILE_AT_ALL_________________")));
            Assert.False(new AlienHeader().LoadAlienHeaderInfo(new byte[5]));
        }

        [Fact]
        public void DeviceMessagesComeFromThePlainLanguageFile()
        {
            string bin = AlienGlobals.BinDir;
            AlienGlobals.BinDir = m_dir;
            try
            {
                File.WriteAllText(Path.Combine(m_dir, "N_eng.bin"), "#DESC;device messages\n[GROUP];0x00\n[SUB];0x7001;No ECU\\nconnected\\wretry;\n[GROUP];0x01;\n[SUB];0x0001;Other group;\n");
                AlienGlobals.Language = "it-IT";
                Assert.Equal("No ECU connected" + Environment.NewLine + "retry", AlienGlobals.GetMessageFromResultCode(new ResultCode(0x7001)));
                Assert.Equal("Other group", AlienGlobals.GetMessageFromResultCode(new ResultCode(0x10001)));
                Assert.Equal("UM00:7002", AlienGlobals.GetMessageFromResultCode(new ResultCode(0x7002)));
                Assert.Equal("UM00:0001", AlienGlobals.GetMessageFromResultCode(new ResultCode(0x0001)));
                Assert.Equal("UM00:0001", new Language().Language_GetMessageLng(1, 0));
            }
            finally
            {
                (AlienGlobals.BinDir, AlienGlobals.Language) = (bin, "en-US");
            }
        }

        [Fact]
        public void ZipsUnzipsWithPasswordAndArchivesTheLastFiles()
        {
            var zipper = new ZippedFile();
            byte[] zip = zipper.ZippaFile(new[] { new FileToCompress("a.txt", new byte[] { 1 }), new FileToCompress("d/b.txt", new byte[] { 2, 3 }) });
            Assert.Equal(new[] { ("a.txt", 1), ("d/b.txt", 2) }, zipper.UnZipToMemory(zip).Select(f => (f.name, f.content.Length)));
            zipper.UnzipToPath(zip, m_dir);
            Assert.Equal(new byte[] { 2, 3 }, File.ReadAllBytes(Path.Combine(m_dir, "d", "b.txt")));

            var evil = new MemoryStream();
            using (var archive = new ZipArchive(evil, ZipArchiveMode.Create, true)) archive.CreateEntry("../evil.txt");
            Assert.Throws<IOException>(() => zipper.UnzipToPath(evil.ToArray(), Path.Combine(m_dir, "x")));
            Assert.False(File.Exists(Path.Combine(m_dir, "evil.txt")));

            string secured = Path.Combine(m_dir, "s.zip");
            zipper.ZippaFileWithPassword(new byte[] { 9, 9 }, secured, "ecu.bin", "pw");
            using (var read = Ionic.Zip.ZipFile.Read(secured))
            {
                Assert.Equal(Ionic.Zip.EncryptionAlgorithm.WinZipAes256, read["ecu.bin"].Encryption);
                var plain = new MemoryStream();
                read["ecu.bin"].ExtractWithPassword(plain, "pw");
                Assert.Equal(new byte[] { 9, 9 }, plain.ToArray());
            }

            string archivePath = AppDomain.CurrentDomain.BaseDirectory + @"\res\file\" + "LastFiles.dev";
            File.Delete(archivePath);
            for (int i = 0; i < 6; i++) zipper.ArchiveFile(new byte[] { (byte)i }, $"read{i}.bin", 10, null);
            using (var archived = Ionic.Zip.ZipFile.Read(archivePath))
            {
                Assert.Equal(5, archived.Count);
                Assert.All(archived.EntryFileNames, n => Assert.EndsWith(".010", n));
                Assert.Contains("read5.010", archived.EntryFileNames);
            }
            File.Delete(archivePath);

            var old = new ZippedFileOLD();
            old.AddFileInZip("x.bin", new byte[] { 5 });
            using var oldZip = Ionic.Zip.ZipFile.Read(new MemoryStream(old.CloseFile().ToArray()));
            Assert.Equal(new[] { "x.bin" }, oldZip.EntryFileNames);
        }

        [Fact]
        public void Md5OverTheWholeBufferOrItsAreas()
        {
            byte[] buffer = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            var md5 = new MD5Comp();
            byte[] hash = null;
            md5.Calculate(buffer, ref hash);
            Assert.Equal(MD5.HashData(buffer), hash);
            string hex = Convert.ToHexString(hash);
            Assert.False(md5.Compare(buffer, hex));
            Assert.True(md5.Compare(buffer, hex.ToLowerInvariant()));
            Assert.False(md5.Compare(buffer, hash));

            var areas = new[] { new MD5Area { Start = 10, Size = 5 }, new MD5Area { Start = 50, Size = 3 } };
            byte[] expected = MD5.HashData(buffer.Skip(10).Take(5).Concat(buffer.Skip(50).Take(3)).ToArray());
            md5.Calculate(new MemoryStream(buffer), areas, ref hash);
            Assert.Equal(expected, hash);
            Assert.False(md5.Compare(buffer, areas, expected));
            Assert.False(md5.Compare(buffer, areas, Convert.ToHexString(expected)));
            Assert.True(md5.Compare(buffer.Reverse().ToArray(), areas, expected));
        }
    }
}
