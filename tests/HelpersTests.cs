using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System;
using System.IO;
using Xunit;

namespace LavieWiz.Tests
{
    public class TestSettings : SettingsManager<TestSettings>.SettingsBase
    {
        public string Name { get; set; } = "default";
    }

    public class HelpersTests
    {
        enum Colors { Red, Blue }

        static string SettingsPath(string name) => Path.Combine(AppConfig.Instance[AppConfig.SpecialFolder.LocalAppData], name + ".settings.json");

        [Fact]
        public void SettingsRoundTripReadOnlyAndBrokenFiles()
        {
            var name = "test." + Guid.NewGuid().ToString("N");
            var s = SettingsManager<TestSettings>.Register(name, AppConfig.SpecialFolder.LocalAppData);
            Assert.True(File.Exists(SettingsPath(name)));   // defaults written when missing
            s.Name = "written";
            s.Write();
            Assert.Equal("written", SettingsManager<TestSettings>.Register(name, AppConfig.SpecialFolder.LocalAppData).Name);

            var ro = SettingsManager<TestSettings>.Register(name, AppConfig.SpecialFolder.LocalAppData, true);
            ro.Name = "not saved";
            ro.Write();
            Assert.Equal("written", SettingsManager<TestSettings>.Register(name, AppConfig.SpecialFolder.LocalAppData).Name);

            File.WriteAllText(SettingsPath(name), "");      // empty file: defaults, file rewritten
            Assert.Equal("default", SettingsManager<TestSettings>.Register(name, AppConfig.SpecialFolder.LocalAppData).Name);
            Assert.Contains("\"Name\": \"default\"", File.ReadAllText(SettingsPath(name)));
            File.WriteAllText(SettingsPath(name), "{ broken");  // unreadable file: defaults
            Assert.Equal("default", SettingsManager<TestSettings>.Register(name, AppConfig.SpecialFolder.LocalAppData).Name);
            File.Delete(SettingsPath(name));
        }

        [Fact]
        public void UriSchemeRegistersReadsAndUnregisters()
        {
            var exe = "/opt/Smart Update/SmartUpdate.exe";
            Assert.True(UriScheme.Register(new UriScheme { Scheme = "laviewiz32test:", Protocol = "LAVIE Wiz Desktop App", ExePath = exe }));
            var got = UriScheme.GetRegistry("laviewiz32test:");
            Assert.Equal(("laviewiz32test", "LAVIE Wiz Desktop App", exe, exe), (got.Scheme, got.Protocol, got.ExePath, got.IconPath));
            Assert.True(UriScheme.Unregister("laviewiz32test:"));
            Assert.Null(UriScheme.GetRegistry("laviewiz32test"));
            Assert.False(UriScheme.Unregister("laviewiz32test:"));   // nothing left to remove
            Assert.False(UriScheme.Register(new UriScheme { Scheme = "x" }));   // no protocol name
        }

        public class Notice { public string Text { get; set; } }

        [Fact]
        public void SubscribersReceiveWhatIsPublished()
        {
            var got = "";
            Subscriber<Notice>.Instance += n => got += n.Text;
            Publisher<Notice>.Publish(new Notice { Text = "updated" });
            Assert.Equal("updated", got);
        }

        [Fact]
        public void StringExConvertsAndFormats()
        {
            Assert.Equal(new DateTime(2024, 6, 7, 10, 0, 0), "2024-06-07 10:00:00".Convert<DateTime>());
            Assert.Equal(new DateTime(2024, 6, 7, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), "2024-06-07T10:00:00Z".Convert<DateTime>("utc"));
            Assert.Equal(int.MaxValue, "Infinity".Convert<int>());
            Assert.Equal(42L, "42".Convert<long>());
            Assert.Equal(Colors.Blue, "Blue".Convert<Colors>());
            Assert.Equal(Colors.Red, "Green".Convert<Colors>());        // unknown name: default
            Assert.Equal(0, "abc".Convert<int>());
            Assert.Equal("ab", "a\tb\n".NoControl());
            Assert.Equal("v 1", "v {0}".Format(new object[] { 1 }));
            Assert.Equal("v {1}", "v {1}".Format(new object[] { 1 }));   // no {0}: as is
            Assert.Equal("v {0} {1}", "v {0} {1}".Format(new object[] { 1 }));  // cannot format: as is
        }

        [Fact]
        public void HashComputesEachAlgorithm()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Hash.ComputeHash(file, "SHA1"));
            var sha256 = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            Assert.Equal(sha256, Hash.ComputeHash(file, "SHA256"));
            Assert.Equal(sha256, Hash.ComputeHash(file, "MD5"));      // unknown: SHA256
            Assert.Equal(128, Hash.ComputeHash(file, "SHA512").Length);
            Assert.Equal("", Hash.ComputeHash(file + ".missing", "SHA1"));
        }
    }
}
