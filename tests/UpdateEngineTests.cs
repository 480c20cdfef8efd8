using CALTETIX.IxlaTro.Core.Services;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Lib.Services;
using CALTETIX.IxlaTro.WebApi;
using LavieAnalyticsHelperLib;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LavieWiz.Tests
{
    public class UpdateEngineTests : IClassFixture<UpdateServerFixture>
    {
        readonly UpdateServerFixture _Server;

        public UpdateEngineTests(UpdateServerFixture server)
        {
            _Server = server;
            SMD.Instance.NotOrderAutoUpdaterIDs.Clear();
            Assert.True(AsyncHelper.RunSync(() => SMD.Instance.LookupUpdater()));
        }

        static void NewMonitor()
        {
            (DI<IUpdateMonitor>.Instance as IDisposable)?.Dispose();
            DI<IUpdateMonitor>.Unregister();
            DI<IUpdateMonitor>.Register(new UpdateMonitor());
        }

        static async Task<UpdateService> Run(UpdateOperation op)
        {
            NewMonitor();
            var service = new UpdateService(op);
            await service.UpdateAsync();
            return service;
        }

        static string State(UpdateService service, string id) => service.Updaters.Single(u => u.UpdaterId == id).State;

        [Fact]
        public void LookupSavesProfileChecklistsAndUpdaters()
        {
            var smd = SMD.Instance;
            Assert.Equal("P-DEFAULT", smd.ProfileID);   // no model under Mono's WMI: the default profile
            Assert.Equal(new[] { "U1001", "U1002", "U1003" }, smd.XUpdaters.Select(x => x.DataRoot.Updaters[0].UpdaterId));
            Assert.Equal(new[] { "G2001", "G2002" }, smd.XGiftUpdaters.Select(x => x.DataRoot.Updaters[0].UpdaterId));
            var settings = APISettings.Instance;
            Assert.True(File.Exists(settings.XmlFilePath("LookupUpdater", "P-DEFAULT", "U1001")));
            Assert.True(File.Exists(settings.XmlFilePath("LookupGift", "P-DEFAULT", "G2002")));
            Assert.True(File.Exists(settings.XmlFilePath("GetGiftCheckList", "P-DEFAULT")));
            Assert.Contains("/rest/getChecklistByProfileID/20200901/P-DEFAULT/NECPC/", _Server.Requests);
            Assert.Contains("?category=laviegift", _Server.Requests);
            // a new SMD (as after a restart) reads the saved answers back
            Assert.Equal(3, SMD.Clone.XUpdaters.Count);
            Assert.True(smd.HasCheckItem("G2002") && !smd.HasCheckItem("U9999"));
        }

        [Fact]
        public void LookupReviewsCheckItemsAndMarksNotOrderedUpdaters()
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\CALTETIX\LavieWizSample"))
                key.SetValue("BiosVersion", "R1.20");
            var core = AppConfig.Instance["Core"].Path;
            Directory.CreateDirectory(Path.GetDirectoryName(core));
            File.Copy(Path.Combine(Programs.Bin, "SmartUpdate.exe"), core, true);
            SMD.Instance.NotOrderAutoUpdaterIDs.Add("U1003");
            Assert.True(AsyncHelper.RunSync(() => SMD.Instance.LookupUpdater(UpdateTarget.Updater)));
            var config = new FileInfo(Path.Combine(AppConfig.CoreDataFolder, "mlcore.config.settings.json"));
            var lines = _Server.Requests.Split('\n');
            Assert.Contains("/rest/lookupUpdaterByID/20200901/U1001//?bios=R1.20&core=3.3.0.0", lines);                   // registry, fileversion
            Assert.Contains($"/rest/lookupUpdaterByID/20200901/U1002//?config={config.Length}&model=", lines);           // filesystem size, wmi
            Assert.Contains($"/rest/lookupUpdaterByID/20200901/U1003//?config={Hash.ComputeHash(config.FullName, "SHA1")}&install=no", lines);
            Assert.Empty(UpdateService.MakeTarget(UpdateOperation.Auto).Where(u => u.UpdaterId == "U1003"));
        }

        [Fact]
        public void ProfileStateDrivesAnalyticsAndAServerBusyLookupFails()
        {
            var analytics = new LavieAnalyticsDataHelperClass();
            RivetAnalytics.Instance.Operation = true;
            Assert.Equal(StatusCode.OK, AsyncHelper.RunSync(() => SMD.Instance.GetProfileState()));
            Assert.True(analytics.DataCollection && analytics.DataUploading);
            _Server.Edit("ProfileState.xml", "true", "false");
            AsyncHelper.RunSync(() => SMD.Instance.GetProfileState());
            Assert.False(analytics.DataUploading);
            _Server.Edit("ProfileState.xml", "false", "true");

            Assert.Equal(StatusCode.Unnecessary, AsyncHelper.RunSync(() => SMD.Instance.UpdateProfile()));
            Assert.Equal(StatusCode.OK, AsyncHelper.RunSync(() => SMD.Instance.UpdateProfile(true)));

            File.WriteAllText(Path.Combine(_Server.Data, "unavailable"), "");
            try
            {
                Assert.False(AsyncHelper.RunSync(() => SMD.Instance.LookupUpdater()));
            }
            finally
            {
                File.Delete(Path.Combine(_Server.Data, "unavailable"));
            }
        }

        [Fact]
        public void AutoUpdateDownloadsInstallsAndReportsSuccess()
        {
            var service = AsyncHelper.RunSync(() => Run(UpdateOperation.Auto));
            Assert.Equal(new[] { "U1001", "U1003" }, service.Updaters.Select(u => u.UpdaterId));   // U1002 is manual
            Assert.Equal("Success", State(service, "U1001"));
            Assert.Contains("/files/U1001.zip", _Server.Requests);
            Assert.Contains("/rest/queryResult/20110601/U1001/?bios=", _Server.QueryResults);
            Assert.False(Directory.Exists(APISettings.Instance.DownloadFolder("U1001")));      // cleaned after install
            Assert.Equal(UpdaterState.Success, UpdateInfoService.Instance.GetUpdateResult("U1001"));
            Assert.Equal(UpdaterState.NotFound, UpdateInfoService.Instance.GetUpdateResult("U0000"));
            var log = new UpdateInfoService.UpdaterLog();     // a second result replaces the first and counts the retry
            log.Add(new UpdaterInfo { UpdaterID = "U1001" });
            log.Add(new UpdaterInfo { UpdaterID = "U1001" });
            Assert.Equal(1, log.Results.Single().RetryCount);

            // the result page is checked, then handed to the desktop; Mono 6.8's shell-execute cannot hand a URL on, so that raises here
            Assert.Throws<System.ComponentModel.Win32Exception>(() => AsyncHelper.RunSync(() => service.ReportAsync()));
            Assert.Contains("/installResult?profileToken=T-DEFAULT&profileID=P-DEFAULT&success=U1001;U1003&version=1.0\n", _Server.Requests);
        }

        [Fact]
        public void SuunzipUnpacksThePackageInProcess()
        {
            var dst = Programs.TempDir();
            var updater = SMD.Instance.XUpdaters[0].DataRoot.Updaters[0];
            updater.UpdateProcedure.Execute[0].Params = $"\"U1001.zip\" \"{dst}\"";
            (DI<IUpdateMonitor>.Instance as IDisposable)?.Dispose();
            DI<IUpdateMonitor>.Unregister();
            Assert.True(AsyncHelper.RunSync(() => new DownloadManager().DownloadAsync(updater)));
            Assert.True(AsyncHelper.RunSync(() => new InstallManager().InstallAsync(updater)));
            Assert.Equal("BIOS-2026.11", File.ReadAllText(Path.Combine(dst, "bios", "bios.bin")));
        }

        [Fact]
        public void AWrongDigestTriesTheSecondLinkThenFails()
        {
            _Server.Edit("updaters/U1001.xml", "<Digest>698f", "<Digest>0000");
            try
            {
                AsyncHelper.RunSync(() => SMD.Instance.LookupUpdater(UpdateTarget.Updater));
                var service = AsyncHelper.RunSync(() => Run(UpdateOperation.Selections));
                Assert.Equal("Failure", State(service, "U1001"));
                Assert.Contains("/files/mirror/U1001.zip", _Server.Requests);
                Assert.Equal(UpdaterState.Failure, UpdateInfoService.Instance.GetUpdateResult("U1001"));
            }
            finally
            {
                _Server.Edit("updaters/U1001.xml", "<Digest>0000", "<Digest>698f");
            }
        }

        [Fact]
        public void NoDiskSpaceStopsTheRunAsAFailure()
        {
            var need = CoreConfig.Instance.AvailableFreeSpace;
            CoreConfig.Instance.AvailableFreeSpace = int.MaxValue;
            try
            {
                NewMonitor();
                var service = new UpdateService(UpdateOperation.Auto);
                Assert.False(AsyncHelper.RunSync(() => service.UpdateAsync()));
                Assert.Equal("Failure", State(service, "U1001"));
                Assert.Null(State(service, "U1003"));    // nothing after the stop
            }
            finally
            {
                CoreConfig.Instance.AvailableFreeSpace = need;
            }
        }

        [Fact]
        public void GiftsRunTheirCommandOrReportTheirUrl()
        {
            var log = Path.Combine(Programs.TempDir(), "gift.log");
            Environment.SetEnvironmentVariable("LAVIE_GIFT_LOG", log);
            var auto = AsyncHelper.RunSync(() => Run(UpdateOperation.AutoGift));
            Assert.Equal("G2002", auto.Updaters.Single().UpdaterId);   // the URL gift needs the user
            Assert.Equal("Success", State(auto, "G2002"));
            Assert.Equal("G2002\n", File.ReadAllText(log));
            Assert.Contains("/rest/queryResultLavieGift/20200901/G2002/?bios=", _Server.QueryResults);

            SMD.Instance.UpdateTargetGiftIDs = new System.Collections.Generic.List<string> { "G2001" };
            var gifts = SMD.Instance.XGiftUpdaters;     // an answer with no updater, and an id given twice
            gifts.Insert(0, new XmlLookupUpdater("") { DataRoot = new LookupUpdater { Updaters = new System.Collections.Generic.List<Updater>() } });
            gifts.Add(gifts.First(g => g.DataRoot.Updaters?.FirstOrDefault()?.UpdaterId == "G2001"));
            Assert.Equal("G2001", UpdateService.MakeTarget(UpdateOperation.Gifts).Single().UpdaterId);
            Assert.Equal("Success", State(AsyncHelper.RunSync(() => Run(UpdateOperation.Gifts)), "G2001"));

            Environment.SetEnvironmentVariable("ComSpec", "/bin/false-cmd");   // the command cannot start
            Assert.Equal("Failure", State(AsyncHelper.RunSync(() => Run(UpdateOperation.AutoGift)), "G2002"));
        }

        [Fact]
        public void ImageStockerDownloadsChecksAndCachesGiftImages()
        {
            var image = SMD.Instance.XGiftUpdaters[0].DataRoot.Updaters[0].UpdateProcedure.LavieGiftDisplayImage;
            FileEx.Delete(ImageStock.DownloadFilePath("gift1.png"));
            Assert.Equal("ms-appdata:///local/images/gift1.png", AsyncHelper.RunSync(() => ImageStocker.Instance.GetImageUriAsync(image)));
            Assert.True(File.Exists(Path.Combine(AppConfig.Instance[AppConfig.SpecialFolder.UwpAppLocal], "images", "gift1.png")));
            var downloads = _Server.Requests.Split('\n').Count(l => l == "/files/gift1.png");
            Assert.Equal("ms-appdata:///local/images/gift1.png", AsyncHelper.RunSync(() => ImageStocker.Instance.GetImageUriAsync(image)));
            Assert.Equal(downloads, _Server.Requests.Split('\n').Count(l => l == "/files/gift1.png"));   // from the cache

            var bad = new LavieGiftDisplayImage { Imagename = "bad.png", Digest = "00", HashAlgorithm = "SHA256", Links = image.Links };
            Assert.True(string.IsNullOrEmpty(AsyncHelper.RunSync(() => ImageStocker.Instance.GetImageUriAsync(bad))));
            Assert.False(File.Exists(ImageStock.DownloadFilePath("bad.png")));
        }
    }
}
