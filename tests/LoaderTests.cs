using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace LavieWiz.Tests
{
    /// <summary>
    /// The Loader program, started as the system starts it, against the update-server stand-in.
    /// </summary>
    public class LoaderTests : IClassFixture<UpdateServerFixture>
    {
        readonly UpdateServerFixture _Server;
        readonly string _Home = Programs.TempDir();
        static readonly string Core = Path.Combine(AppConfig.CoreDataFolder, "SUMAIN", "SmartUpdate.exe");
        static readonly string Agree = Path.Combine(AppConfig.CoreDataFolder, @"SUWORK\agree\");
        static readonly string Calls = Path.Combine(AppConfig.CoreDataFolder, "SmartUpdate.calls.log");
        static string LoaderFolder => APISettings.Instance.LoaderFolder;

        public LoaderTests(UpdateServerFixture server)
        {
            _Server = server;
            DirectoryEx.Delete(AppConfig.CoreDataFolder);
            DirectoryEx.Delete(Path.GetDirectoryName(LoaderFolder));
            CoreConfig.Instance.Write();     // keeps ApiHost pointing at the stand-in
            FileEx.Delete(Path.Combine(_Server.Data, "requests.log"));
            File.WriteAllBytes(Path.Combine(_Server.Data, "files", "LavieWizCore.zip"), Package());
            var zip = Path.Combine(_Server.Data, "files", "LavieWizCore.zip");
            File.WriteAllText(Path.Combine(_Server.Data, "SelfUpdater.xml"), $@"<LookupUpdater xmlns=""http://specs.updateservice.example/""><Updaters><Updater>
                <UpdaterId>L3300</UpdaterId><UpdateProcedure><Download><Filename>LavieWizCore.zip</Filename>
                <Digest>{Hash.ComputeHash(zip, "SHA256")}</Digest><HashAlgorithm>SHA256</HashAlgorithm>
                <Links><Link><URL>{{host}}/files/LavieWizCore.zip</URL></Link></Links></Download></UpdateProcedure></Updater></Updaters></LookupUpdater>");
        }

        /// <summary>A Core package: SmartUpdate.exe and its hash folder entry (or a wrong one), and any extra files.</summary>
        static byte[] Package(bool rightHash = true, params string[] extra)
        {
            var exe = Path.Combine(Programs.Bin, "SmartUpdate.exe");
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(exe, "SmartUpdate.exe");
                    using (var w = new StreamWriter(zip.CreateEntry("{5CBA7FDF-1350-4B3F-927B-DF2FC99F782C}/SmartUpdate.exe").Open()))
                        w.Write(rightHash ? Hash.ComputeHash(exe, "SHA1") : "0000");
                    foreach (var name in extra)
                        using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
                }
                return ms.ToArray();
            }
        }

        (int Code, string Out) Loader(string args = "")
        {
            return Programs.Run(Path.Combine(Programs.Bin, "CALTETIX.IxlaTro.Loader.exe"), args, _Home, new Dictionary<string, string>
            {
                { "HOME", _Home }, { "XDG_CONFIG_HOME", Path.Combine(_Home, ".config") }, { "XDG_DATA_HOME", Path.Combine(_Home, ".local") },
                { "PATH", Path.GetFullPath(Path.Combine(Programs.Bin, "../../../../stubs/xdg-open")) + ":" + Environment.GetEnvironmentVariable("PATH") },
                { "XDG_OPEN_LOG", Path.Combine(_Home, "xdg.log") },
            });
        }

        string Launched => File.Exists(Path.Combine(_Home, "xdg.log")) ? File.ReadAllText(Path.Combine(_Home, "xdg.log")) : "";

        static void Agreed()
        {
            Directory.CreateDirectory(Agree);
            File.WriteAllText(Path.Combine(Agree, "agree_su.dat"), "");
        }

        static void InstallOldCore()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Core));
            File.WriteAllText(Core, "old core");
        }

        [Fact]
        public void SelfUpdateInstallsTheCorePackage()
        {
            Agreed();
            InstallOldCore();
            Assert.Equal(0, Loader().Code);
            Assert.Equal("3.3.0.0", FileVersionInfo.GetVersionInfo(Core).FileVersion);
            Assert.Contains("/rest/queryResult/20120423/L3300/?1=3.3.0.0", _Server.QueryResults);
            Assert.Equal("-install\n", File.ReadAllText(Calls));
            Assert.Equal("laviewiz32:\n", Launched);
            Assert.Empty(Directory.GetFileSystemEntries(APISettings.Instance.LoaderDownloadFolder));
            Assert.Empty(Directory.GetFileSystemEntries(APISettings.Instance.LoaderBackupFolder));
            Assert.False(File.Exists(XmlLookupSelfUpdater.DownloadPath));
        }

        [Fact]
        public void TheEulaOobeAndServerGatesLaunchTheAppWithoutInstalling()
        {
            // EULA refused: nothing at all
            Directory.CreateDirectory(Path.Combine(_Home, ".config", "SmartUpdate"));
            File.WriteAllText(Path.Combine(_Home, ".config", "SmartUpdate", "mlcore.user.settings.json"), "{\"EULA\": false}");
            Loader();
            Assert.Equal(("", ""), (_Server.Requests, Launched));
            File.Delete(Path.Combine(_Home, ".config", "SmartUpdate", "mlcore.user.settings.json"));
            FileEx.Delete(Path.Combine(Agree, "disable_su.dat"));

            // EULA not given yet: looked up and downloaded, then only the app is launched
            Loader();
            Assert.Contains("/files/LavieWizCore.zip", _Server.Requests);
            Assert.Equal("laviewiz32:\n", Launched);
            Assert.False(File.Exists(Core));

            // less than 80 minutes after the first setup: only the app is launched
            Agreed();
            File.WriteAllText(Path.Combine(Agree, "oobeEnd.dat"), "");
            FileEx.Delete(Path.Combine(_Server.Data, "requests.log"));
            Loader();
            Assert.Equal("", _Server.Requests);
            Assert.False(File.Exists(Core));
            File.Delete(Path.Combine(Agree, "oobeEnd.dat"));

            // no self-updater on the server
            DirectoryEx.Clean(Path.GetDirectoryName(LoaderFolder));
            File.Delete(Path.Combine(_Server.Data, "SelfUpdater.xml"));
            Loader();
            Assert.Contains("/rest/lookupUpdaterByComponentID/20120423/1/NECPC/", _Server.Requests);
            Assert.False(File.Exists(Core));
            Assert.Equal("laviewiz32:\nlaviewiz32:\nlaviewiz32:\n", Launched);
        }

        [Fact]
        public void APackageFailingItsHashFolderIsNotInstalled()
        {
            Agreed();
            InstallOldCore();
            File.WriteAllBytes(Path.Combine(APISettings.Instance.LoaderDownloadFolder, "LavieWizUpdate.zip"), Package(false));
            Loader("-install");
            Assert.Equal("old core", File.ReadAllText(Core));
            Assert.False(File.Exists(Calls));
        }

        [Fact]
        public void AFailedCopyOrResultRestoresTheBackup()
        {
            Agreed();
            InstallOldCore();
            File.WriteAllBytes(Path.Combine(APISettings.Instance.LoaderDownloadFolder, "LavieWizUpdate.zip"), Package(true, "lib/new.dll"));
            // the Core folder takes no new entries (as when Windows holds it): SmartUpdate.exe is copied, then lib/ fails
            Process.Start("chattr", $"+i \"{Path.GetDirectoryName(Core)}\"").WaitForExit();
            try
            {
                Loader("-install");
            }
            finally
            {
                Process.Start("chattr", $"-i \"{Path.GetDirectoryName(Core)}\"").WaitForExit();
            }
            Assert.Equal("old core", File.ReadAllText(Core));
            Assert.False(File.Exists(Calls));

            // the server cannot confirm the result: the backup comes back too
            DirectoryEx.Clean(Path.GetDirectoryName(LoaderFolder));     // the self-updater looked up and downloaded before
            File.WriteAllText(XmlLookupSelfUpdater.DownloadPath, File.ReadAllText(Path.Combine(_Server.Data, "SelfUpdater.xml")));
            File.Copy(Path.Combine(_Server.Data, "files", "LavieWizCore.zip"), Path.Combine(APISettings.Instance.LoaderDownloadFolder, "LavieWizCore.zip"));
            File.WriteAllText(Path.Combine(_Server.Data, "unavailable"), "");
            try
            {
                Loader();
            }
            finally
            {
                File.Delete(Path.Combine(_Server.Data, "unavailable"));
            }
            Assert.Contains("/rest/queryResult/20120423/L3300/", _Server.Requests);
            Assert.Equal("old core", File.ReadAllText(Core));
            Assert.False(File.Exists(Calls));
        }

        [Fact]
        public void InstallModeInstallsTheStandalonePackageWithoutTheServer()
        {
            File.WriteAllBytes(Path.Combine(APISettings.Instance.LoaderDownloadFolder, "LavieWizUpdate.zip"), Package());
            Assert.Equal(0, Loader("-install").Code);
            Assert.Equal("3.3.0.0", FileVersionInfo.GetVersionInfo(Core).FileVersion);
            Assert.Equal("-install\n", File.ReadAllText(Calls));
            Assert.Equal("", _Server.Requests);
            Assert.False(File.Exists(Path.Combine(APISettings.Instance.LoaderDownloadFolder, "LavieWizUpdate.zip")));
        }

        [Fact]
        public void UninstallRunsTheCoreThenDeletesIt()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Core));
            File.Copy(Path.Combine(Programs.Bin, "SmartUpdate.exe"), Core);
            Assert.Equal(0, Loader("-uninstall").Code);
            Assert.Equal("-uninstall\n", File.ReadAllText(Calls));
            Assert.False(Directory.Exists(Path.GetDirectoryName(Core)));
        }
    
        [Fact]
        public void TheToastThemeComesFromUserSettingsAndAMissingWpfIsCaught()
        {
            var settings = SettingsManager<CALTETIX.IxlaTro.Core.Models.UserSettings>.Register("mlcore.user", AppConfig.SpecialFolder.ApplicationData);
            foreach (var (theme, shown) in new[] { ("", "Cool"), ("default", "Cool"), ("Treasure", "Treasure") })
            {
                settings.NotificationTheme = theme;
                settings.Write();
                Assert.Equal(shown, new CALTETIX.IxlaTro.Loader.Services.ToastNotificationService().Theme);
            }
            CALTETIX.IxlaTro.Loader.Services.ToastNotificationService.Instance.ShowInstallNotification();   // WPF cannot load under Mono: Show's catch
        }
    }
}
