using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Obnovel.Libraries.Utility;
using Obnovel.Libraries.Utility.Conversions;
using Obnovel.Libraries.Utility.Data;
using Obnovel.Libraries.Utility.DataHelpers;
using Obnovel.Libraries.Utility.LinqExtensions;
using Obnovel.Libraries.Utility.Localization;
using Xunit;
using FS = Obnovel.Libraries.Utility.FileSystem.FileSystem;

namespace Alien.Tests.Libraries
{
    public class LocalizationTests
    {
        private static string Folder(params (string file, string xml)[] files)
        {
            string dir = Directory.CreateTempSubdirectory("loc").FullName;
            foreach (var (file, xml) in files) File.WriteAllText(Path.Combine(dir, file), xml);
            return dir;
        }

        [Fact]
        public void MostSpecificCultureWinsAndMissingKeysAreMarked()
        {
            string dir = Folder(
                ("default.xml", "<LanguageFile><String key=\"ok\">OK</String><String key=\"hello\">Hello</String></LanguageFile>"),
                ("en.xml", "<LanguageFile><String key=\"hello\">Hi</String><String key=\"color\">colour</String></LanguageFile>"),
                ("en-US.xml", "<LanguageFile><String key=\"color\">color</String></LanguageFile>"));
            var manager = new LocalizationManager();
            manager.RegisterLocalizationSource(new XmlLocalizationSource(dir));
            manager.Load("en-US");

            Assert.Equal("OK", manager.GetText("ok", "en-US"));
            Assert.Equal("Hi", manager.GetText("hello", "EN-us"));
            Assert.Equal("color", manager.GetText("color", "en-US"));
            Assert.Equal("##[en-GB] color##", manager.GetText("color", "en-GB"));
            Assert.Equal("##[en-US] nothing##", manager.GetText("nothing", "en-US"));
        }

        [Fact]
        public void ACultureLoadedAgainOrAKeyTwoSourcesShareAnswersTheFirstMatch()
        {
            var manager = new LocalizationManager();
            manager.RegisterLocalizationSource(new XmlLocalizationSource(Folder(("it.xml", "<LanguageFile><String key=\"yes\">Sì</String></LanguageFile>"))));
            manager.RegisterLocalizationSource(new XmlLocalizationSource(Folder(("it.xml", "<LanguageFile><String key=\"yes\">Certo</String></LanguageFile>"))));
            manager.Load("it");
            manager.Load("it");
            Assert.Equal("Sì", manager.GetText("yes", "it"));
        }

        [Fact]
        public void NamedFilesAreReadAndMalformedOnesRejected()
        {
            string dir = Folder(("strings.it.xml", "<LanguageFile><String key=\"yes\">Sì</String></LanguageFile>"),
                                ("strings.default.xml", "<Other/>"));
            var source = new XmlLocalizationSource(dir, code => $"strings.{code}.xml");
            Assert.Throws<FormatException>(() => source.LoadLocalization("it"));

            File.Delete(Path.Combine(dir, "strings.default.xml"));
            var only = Assert.Single(source.LoadLocalization("it"));
            Assert.Equal(("yes", "Sì", "it"), (only.Key, only.Text, only.Culture.Name));
        }
    }

    public class DataCacheTests
    {
        [Fact]
        public void CachesUniqueValuesAndCountsHitsAndMisses()
        {
            var cache = new DataCache<string>("names");
            cache.AddToCache("anna");
            cache.AddToCache("bruno");
            cache.AddToCache("anna");
            Assert.Equal(2, cache.ItemsCount);

            Assert.Equal("anna", cache.GetSingleOrDefault(v => v.StartsWith("a")));
            Assert.Null(cache.GetFirstOrDefault(v => v.StartsWith("z")));
            Assert.Null(cache.GetSingleOrDefault(v => v == "carlo"));
            Assert.Equal(new[] { "bruno" }, cache.GetValues(v => v.StartsWith("b")));
            Assert.Equal((1, 2, 2f / 3), (cache.HitCount, cache.MissCount, cache.MissRatio));

            cache.ClearValues(v => v == "bruno");
            Assert.Equal(1, cache.ItemsCount);
            DateTime before = cache.LastInvalidatedOn;
            cache.EmptyCache();
            Assert.Equal(0, cache.ItemsCount);
            Assert.True(cache.LastInvalidatedOn >= before);
        }

        [Fact]
        public void DuplicatesCustomEqualityAndExpiry()
        {
            var cache = new DataCache<string>("dup");
            cache.ConfigureAllowDuplicates();
            cache.AddToCache("x");
            cache.AddToCache("x");
            Assert.Equal(2, cache.ItemsCount);

            var byLength = new DataCache<string>("len", i_equalityCondition: (a, b) => a.Length == b.Length);
            byLength.AddToCache("abc");
            byLength.AddToCache("xyz");
            Assert.Equal(new[] { "xyz" }, byLength.GetValues(v => true));

            var shortLived = new DataCache<string>("short", TimeSpan.FromMilliseconds(30));
            shortLived.AddToCache("gone");
            Thread.Sleep(80);
            Assert.Null(shortLived.GetFirstOrDefault(v => true));
            Assert.Equal(0, shortLived.ItemsCount);
            Assert.Equal(1f, shortLived.MissRatio);
        }
    }

    public class EncoderTests
    {
        [Fact]
        public void EncodesNumbersAndDatesInTheAlphabet()
        {
            var encoder = new SymbolAlphabetEncoder("abc");
            Assert.Equal("bc", encoder.Encode(5));
            Assert.Equal("aabc", encoder.Encode(5, 4));
            Assert.Equal("bc", encoder.Encode(-5));
            Assert.Equal("a", encoder.Encode(0));
            Assert.Equal(5, encoder.Decode("aabc"));
            Assert.Equal(123456789L, encoder.Decode(encoder.Encode(123456789L)));

            var dates = new SymbolAlphabetDateTimeEncoder("0123456789ABCDEF", new DateTime(2020, 1, 1));
            Assert.Equal("E10", dates.Encode(new DateTime(2020, 1, 1, 1, 0, 0, 500)));
            Assert.Equal(new DateTime(2021, 6, 15, 8, 30, 0), dates.Decode(dates.Encode(new DateTime(2021, 6, 15, 8, 30, 0), 10)));
            Assert.Equal(new DateTime(2019, 11, 17, 0, 1, 0), new SymbolAlphabetDateTimeEncoder("01").Decode("111100"));
        }

        [Fact]
        public void DecodeInvertsEncodeOverTheWholeLongRange()
        {
            var encoder = new SymbolAlphabetEncoder("abc");
            Assert.Equal(4000000000000000123L, encoder.Decode(encoder.Encode(4000000000000000123L)));
            Assert.Equal(long.MaxValue, encoder.Decode(encoder.Encode(long.MaxValue, 60)));
        }

        [Fact]
        public void RejectsUnknownSymbolsAndAmbiguousAlphabets()
        {
            Assert.Throws<InvalidOperationException>(() => new SymbolAlphabetEncoder("abc").Decode("abd"));
            Assert.Throws<InvalidOperationException>(() => new SymbolAlphabetEncoder("aab").Decode("ab"));
            Assert.Equal("x", new SymbolAlphabetEncoder("x").Encode(12));
        }
    }

    public class HashFunctionsTests
    {
        [Fact]
        public void HashesAndEncodesForUrls()
        {
            Assert.Equal("abc".GetInt64HashCode(), "abc".GetInt64HashCode());
            Assert.NotEqual("abc".GetInt64HashCode(), "abd".GetInt64HashCode());
            Assert.Equal(0, "".GetInt64HashCode());
            Assert.Equal(0, ((string)null).GetInt64HashCode());

            Assert.Equal("AQI", new byte[] { 1, 2 }.Base64Encode());
            Assert.Equal("-_8", new byte[] { 0xfb, 0xff }.Base64Encode());
            Assert.Equal(new byte[] { 0xfb, 0xff }, "-_8".Base64DecodeToByteArray());
            Assert.Equal(ulong.MaxValue - 1, (ulong.MaxValue - 1).Base64Encode().Base64DecodeToUInt64());
            Assert.Equal(long.MinValue, long.MinValue.Base64Encode().Base64DecodeToInt64());
            Assert.Equal(4000000000u, 4000000000u.Base64Encode().Base64DecodeToUInt32());
            Assert.Equal(-7, (-7).Base64Encode().Base64DecodeToInt32());
            Assert.Equal("città?", "città?".Base64Encode().Base64DecodeToString());
            Assert.Throws<ArgumentNullException>(() => ((byte[])null).Base64Encode());
            Assert.Throws<ArgumentNullException>(() => ((string)null).Base64DecodeToByteArray());
            Assert.Throws<FormatException>(() => "A".Base64DecodeToByteArray());

            Assert.Equal("&lt;a href=&quot;x&quot;&gt;&amp;", HashFunctions.HtmlEncode("<a href=\"x\">&"));
            Assert.Equal("<b>&", HashFunctions.HtmlDecode("&lt;b&gt;&amp;"));
        }
    }

    public class FileSystemTests
    {
        [Fact]
        public void CopiesWithProgressMeasuresAndDeletes()
        {
            string root = Directory.CreateTempSubdirectory("fs").FullName;
            string source = Path.Combine(root, "src"), target = Path.Combine(root, "dst");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllBytes(Path.Combine(source, "a.bin"), new byte[10]);
            File.WriteAllBytes(Path.Combine(source, "b.bin"), new byte[20]);
            File.WriteAllBytes(Path.Combine(source, "sub", "c.bin"), new byte[30]);
            var progress = new List<string>();
            Obnovel.Libraries.Utility.FileSystem.ProgressEventHandler handler = (s, e) => progress.Add(e.ToString());

            FS.Progress += handler;
            try { FS.CopyDirectory(source, target); } finally { FS.Progress -= handler; }

            Assert.Equal(new[] { "0/3", "1/3", "2/3", "0/1", "1/1", "3/3" }, progress);
            Assert.Equal(60, FS.GetDirectorySize(target, true));
            Assert.Equal(30, FS.GetDirectorySize(target, false));
            Assert.Equal(0, FS.GetDirectorySize(Path.Combine(root, "missing"), true));
            Assert.Equal(30, FS.GetFileSize(Path.Combine(target, "sub", "c.bin")));

            FS.DeleteFile(Path.Combine(target, "a.bin"));
            Assert.Equal(50, FS.GetDirectorySize(target, true));
            FS.DeleteDirectory(root);
            Assert.False(Directory.Exists(root));
        }
    }

    public class ConversionAndSequenceTests
    {
        public class Device { public string Serial { get; set; } public int Version { get; set; } }
        public class DeviceSummary { public string Serial { get; set; } }

        [Fact]
        public void ConvertsObjectsThroughJson()
        {
            var device = new Device { Serial = "SN1", Version = 3 };
            Assert.Equal("SN1", JsonTypedConverter.To<Device, DeviceSummary>(device).Serial);
            var dictionary = JsonTypedConverter.ToDictionary(device);
            Assert.Equal(3L, dictionary["Version"]);
            Assert.Equal(3, JsonTypedConverter.To<Device>(dictionary).Version);
            Assert.Equal("SN1", JsonTypedConverter.To<Device>((object)new { Serial = "SN1" }).Serial);
            Assert.Equal("SN1", ((Newtonsoft.Json.Linq.JObject)JsonTypedConverter.ToObject(device))["Serial"].ToString());
        }

        [Fact]
        public async Task FiltersAsynchronouslyInInputOrder()
        {
            var started = new List<int>();
            var kept = await new[] { 5, 2, 8, 1 }.WhereAsync(async n => { lock (started) started.Add(n); await Task.Delay(n * 10); return n > 1; });
            Assert.Equal(new[] { 5, 2, 8 }, kept);
            Assert.Equal(4, started.Count);
        }

        [Fact]
        public void QueriesXmlNodeLists()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<r><n id='1'/><n id='2'/><n id='2'/></r>");
            XmlNodeList nodes = doc.SelectNodes("//n");
            Assert.Equal(2, nodes.Where(n => n.Attributes["id"].Value == "2").Count());
            Assert.Equal("1", nodes.Single(n => n.Attributes["id"].Value == "1").Attributes["id"].Value);
            Assert.Null(nodes.SingleOrDefault(n => n.Attributes["id"].Value == "3"));
            Assert.Throws<InvalidOperationException>(() => nodes.SingleOrDefault(n => n.Attributes["id"].Value == "2"));
            Assert.Throws<InvalidOperationException>(() => nodes.Single(n => n.Attributes["id"].Value == "3"));
        }

        [Fact]
        public void PagesThroughItems()
        {
            var page = new PaginatedEnumerable<int>(Enumerable.Range(20, 5), 25, 10, 25);
            Assert.Equal((2, 20, 30, 3), (page.PageIndex, page.StartIndex, page.EndIndex, page.TotalPageCount));
            Assert.Equal(0, new PaginatedEnumerable<int>(null, 25, 0, 25).TotalPageCount);
            Assert.Equal(0, new PaginatedEnumerable<int>(null, 25, 0, 25).PageIndex);
        }
    }
}
