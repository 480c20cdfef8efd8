using System.Collections.Generic;
using System.IO;
using Xunit;

namespace LavieWiz.Tests
{
    public class InstallerProgramsTests
    {
        const string Apps = @"C:\Program Files\WindowsApps";

        static (int Code, string Out) VersionCheck(params string[] versions)
        {
            var dir = Programs.TempDir();
            File.Copy(Path.Combine(Programs.Bin, "LAVIEWizUWPVersionCheck.exe"), Path.Combine(dir, "LAVIEWizUWPVersionCheck.exe"));
            Directory.CreateDirectory(Path.Combine(dir, Apps));
            foreach (var v in versions)
                Directory.CreateDirectory(Path.Combine(dir, Apps, $"B3CD3740.1401243BC6640_{v}_x64__md25j3s46526j"));
            return Programs.Run(Path.Combine(dir, "LAVIEWizUWPVersionCheck.exe"), "", dir);
        }

        [Fact]
        public void SetupStopsAtTheUsersAclAndPrintsIt()
        {
            var dir = Programs.TempDir();
            var r = Programs.Run(Path.Combine(Programs.Bin, "setup_SmartUpdate_211Q.exe"), "/s", dir);
            Assert.Equal(1, r.Code);     // the failure is the exit code, for the silent install's caller
            Assert.Contains("Cannot map account name: Users", r.Out);
        }

        [Fact]
        public void VersionCheckAnswersByTheNewestPackage()
        {
            // 4.x or newer, or a version outside the old ranges: exit 1, no window
            Assert.Equal((1, ""), VersionCheck("3.12.0.0", "4.0.1.0"));
            Assert.Equal((1, ""), VersionCheck("3.20.0.0"));
            Assert.Equal((1, ""), VersionCheck("10.0.0.0"));
            Assert.Equal((1, ""), VersionCheck("13.1.0.0"));
            // old ranges and an empty folder (0.0.0.0): the message box is shown (no display here)
            foreach (var old in new[] { new[] { "2.5.0.0" }, new[] { "3.19.1.0", "3.2.0.0" }, new[] { "3.5.0.0" }, new string[0] })
                Assert.Contains("X-Server required", VersionCheck(old).Out);
        }

        [Fact]
        public void Update3200ReinstallsWhenTheCheckSaysNew()
        {
            var dir = Programs.TempDir();
            foreach (var sub in new[] { "check", "uninstaller", "installer", "old" })
                Directory.CreateDirectory(Path.Combine(dir, sub));
            Directory.CreateDirectory(Path.Combine(dir, "check", Apps, "B3CD3740.1401243BC6640_4.0.1.0_x64__md25j3s46526j"));
            File.Copy(Path.Combine(Programs.Bin, "LAVIEWizUWPVersionCheck.exe"), Path.Combine(dir, "check", "LAVIEWizUWPVersionCheck.exe"));
            File.Copy(Path.Combine(Programs.Bin, "LavieDlSilentUninstall.exe"), Path.Combine(dir, "uninstaller", "LavieDlSilentUninstall.exe"));
            File.Copy(Path.Combine(Programs.Bin, "setup_SmartUpdate_211Q.exe"), Path.Combine(dir, "installer", "setup_SmartUpdate_211Q.exe"));

            var env = new Dictionary<string, string> { { "LAVIE_UNINSTALL_TARGET", Path.Combine(dir, "old") } };
            var r = Programs.Run(Path.Combine(Programs.Bin, "Update3200.exe"), "", dir, env);

            Assert.False(Directory.Exists(Path.Combine(dir, "old")));
            Assert.Contains("uninstalled", File.ReadAllText(Path.Combine(dir, "uninstaller", "LavieDlSilentUninstall.log")));
            Assert.Contains("Cannot map account name: Users", r.Out);   // the installer ran with /s and failed
            Assert.DoesNotContain("X-Server required", r.Out);          // so no completion message box

            // an installer that succeeds (_LAInstall first): then the completion message box
            File.Copy(Path.Combine(Programs.Bin, "LavieDlSilentUninstall.exe"), Path.Combine(dir, "installer", "setup_SmartUpdate_211Q_LAInstall.exe"));
            r = Programs.Run(Path.Combine(Programs.Bin, "Update3200.exe"), "", dir, env);
            Assert.Contains("/s", File.ReadAllText(Path.Combine(dir, "installer", "LavieDlSilentUninstall.log")));
            Assert.Contains("X-Server required", r.Out);
        }
    }
}
