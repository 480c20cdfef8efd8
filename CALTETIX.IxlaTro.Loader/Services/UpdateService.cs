/*
 * Self-updates the core's install folder. CheckUpdate obtains updater info from the server, or
 * skips that when a standalone zip is present. Download fetches the package, and Install unzips it
 * to tmp, verifies hashes, backs up and replaces the install folder, and then confirms the result.
 * Confirmation is a server report or an exe version compare; success registers the catalog and
 * runs the core with "-install", while failure restores the backup. CheckUpdate must run before
 * Download and Install in server mode, because SelfUpdaterInfo reads the _Updater it fills.
 */
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Lib.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Windows.System;

namespace CALTETIX.IxlaTro.Loader.Services
{
    public class UpdateService
    {
        #region Fields

        WMI _WMI = null;
        APISettings _Settings = null;
        XmlLookupSelfUpdater _Updater = null;
        string _DownloadFolder = null;
        /// <summary>
        /// Fixed at construction from whether the standalone zip exists, and it decides the path
        /// every later step takes.
        /// </summary>
        bool _Standalone = false;

        #endregion

        #region Properties
        public Updater SelfUpdaterInfo
        {
            get
            {
                try
                {
                    // The null-conditional chain yields null when any level is missing, and an
                    // empty updater list is caught and also gives null.
                    return _Updater?.DataRoot?.Updaters?[0];
                }
                catch (Exception)
                { }
                return null;
            }
        }

        //UWPアクセス用のURIスキーム起動(.net4.6では実行不可)
        //    https://msdn.microsoft.com/ja-jp/windows/uwp/launch-resume/launch-default-app
        
        //待機を入れる事で成功

        private string InstallFolder
        {
            get
            {
                // Install and Uninstall clean or delete this directory, so it is taken as the
                // directory of the core exe path.
                return Path.GetDirectoryName(AppConfig.Instance["Core"].Path);
            }
        }

        Download _DownloadInfo
        {
            get
            {
                return SelfUpdaterInfo?.UpdateProcedure?.Download;
            }
        }

        #endregion


        public UpdateService()
        {
            _WMI = WMI.Instance;
            _Settings = APISettings.Instance;
            _DownloadFolder = _Settings.LoaderDownloadFolder;
            _Standalone = File.Exists(Path.Combine(APISettings.Instance.LoaderDownloadFolder, LavieWizConfig.PACKAGE_StandaloneFileName));
        }

        /// <summary>
        /// 更新チェック
        /// </summary>
        /// <returns>
        /// </returns>
        public async Task<bool> CheckUpdate()
        {
            if (_Standalone) { return true; }

            // A freshly built instance is checked first; the API is called only when it exposes no
            // updater info. A failed lookup leaves _Updater null, so the method returns false.
            _Updater = new XmlLookupSelfUpdater();
            if (SelfUpdaterInfo is null) { _Updater = await APIClient.Instance.LookupSelfUpdater(); };
            return _Updater is not null;
        }

        /// <summary>
        /// パッケージのダウンロード
        /// </summary>
        /// <returns>
        /// </returns>
        public async Task<bool> Download()
        {
            if (_Standalone) { return true; }

            // Requires updater info and a non-blank first link URL; otherwise Program treats the
            // update as skipped.
            if(_DownloadInfo is null || string.IsNullOrWhiteSpace(_DownloadInfo.Links[0].URL))
            {
                return false;
            }

            var dl = new DownloadManager();
            await dl.DownloadAsync(SelfUpdaterInfo, _DownloadFolder, 0);
            return true;
        }

        /// <summary>
        /// 更新プロセス
        /// </summary>
        /// <returns></returns>
        public async Task<bool> Install()
        {
            bool success = false;

            // The package is the standalone zip, or in server mode the file name given by the
            // updater info inside the download folder.
            string package = Path.Combine(_DownloadFolder, _Standalone ? LavieWizConfig.PACKAGE_StandaloneFileName : SelfUpdaterInfo.UpdateProcedure.Download.Filename);
            string srctmp = Path.Combine(_DownloadFolder, "tmp");

            // Emptying tmp first matters because ZipArchive.ExtractToDirectory throws if a target
            // file already exists.
            DirectoryEx.Clean(srctmp);

            // If unzip or hash check fails, the install folder is not touched and the method
            // returns false.
            if (Unzip(package, srctmp) && CheckHash(srctmp))
            {
                bool backup = false;
                try
                {
                    // The backup must be taken before the install folder is emptied and
                    // overwritten by the extracted files.
                    backup = Backup(InstallFolder);
                    DirectoryEx.Clean(InstallFolder);
                    DirectoryEx.Xcopy(srctmp, InstallFolder);

                    //サーバーに結果を送信
                    success = await CheckResult();
                    if (success)
                    {
                        Clean();

                        // NECのドライババンドルはWin10だとSignのチェック時にエラーとなる為、
                        // 信頼するカタログに登録して回避を図る ※詳細はプロジェクトドキュメント参照
                        CatTool.AddCatalog(Path.Combine(InstallFolder, "LAVIE-Wiz-Dependency-Library.cat"));
                        //ドライバーインストールする
                        Launch("-install");
                    }
                    else if (backup)
                    {
                        // On failed confirmation the previous folder contents come back from the
                        // backup; the core is relaunched either way.
                        Restore(InstallFolder);
                    }
                    await LaunchUriAsync();
                }
                catch (Exception)
                {
                    // An exception partway through copying is also rolled back, but only when the
                    // backup step had completed.
                    if (backup)
                    {
                        Restore(InstallFolder);
                    }
                }
            }

            return success;
        }

        private async Task<bool> CheckResult()
        {
            APIClient apiClient = APIClient.Instance;

            // スタンドアロン版はサーバーに結果報告できない為、インストールされたExeのバージョンを直接確認する
            if (_Standalone)
            {
                try
                {
                    // Standalone mode compares the extracted core exe's FileVersion with
                    // APIClient.ExeVersion; equal strings count as success.
                    string fileVersion = FileVersionInfo.GetVersionInfo(Path.Combine(_DownloadFolder, "tmp", LavieWizConfig.COREEXEFILE)).FileVersion;

                    return fileVersion == apiClient.ExeVersion;
                }
                catch (Exception)
                { }

                return false;
            }

            // サーバーに結果を送信
            StatusCode statusCode = await apiClient.SendQueryResult(SelfUpdaterInfo.UpdaterId);

            // In server mode only StatusCode.OK counts as success; an exception from the report
            // propagates to Install's catch.
            return statusCode == StatusCode.OK;
        }

        /// <summary>
        /// アンインストール
        /// </summary>
        public void Uninstall()
        {
            // The catalog is removed by the same file name that Install registers, before the core
            // is run with "-uninstall" and the folder is deleted.
            CatTool.RemoveCatalog("LAVIE-Wiz-Dependency-Library.cat");	// [2021/10/1 task2278] 削除漏れ対応

            Launch("-uninstall");
            DirectoryEx.Delete(InstallFolder, false);
        }

        private void Clean()
        {
            // Clears the download folder (package and tmp), the backup and the saved lookup XML
            // after a confirmed install.
            DirectoryEx.Clean(_DownloadFolder);
            DirectoryEx.Clean(_Settings.LoaderBackupFolder);
            FileEx.Delete(XmlLookupSelfUpdater.DownloadPath);
        }

        private bool Backup(string target)
        {
            // Returns true even when the target is absent; Restore then relies on whether the
            // backup folder exists.
            if (Directory.Exists(target))
            {
                DirectoryEx.Clean(_Settings.LoaderBackupFolder);
                DirectoryEx.Xcopy(target, _Settings.LoaderBackupFolder);
            }
            return true;
        }

        private void Restore(string target)
        {
            if (Directory.Exists(_Settings.LoaderBackupFolder))
            {
                DirectoryEx.Clean(target);
                DirectoryEx.Xcopy(_Settings.LoaderBackupFolder, target);
            }
        }

        private bool Unzip(string src, string dst)
        {
            try
            {
                // Any failure, whether a missing file, a corrupt archive or an extraction clash,
                // yields false.
                using (var sr = new StreamReader(src))
                {
                    using (var archive = new ZipArchive(sr.BaseStream, ZipArchiveMode.Read))
                    {
                        archive.ExtractToDirectory(dst);
                    }
                }
                return true;
            }
            catch (Exception)
            { }
            return false;
        }

        private bool CheckHash(string path)
        {
            // Example: hashDir/a.dll holds the SHA1 text of path/a.dll. A missing target or a
            // differing text fails the whole check, and a package without this folder passes.
            var hashDir = Path.Combine(path, LavieWizConfig.PACKAGE_HashFolder);
            bool success = true;
            if (Directory.Exists(hashDir))
            {
                var sumFiles = Directory.GetFiles(hashDir);
                try
                {
                    foreach (var sumFile in sumFiles)
                    {
                        var targetFile = Path.Combine(path, Path.GetFileName(sumFile));

                        //ハッシュ値のファイルはあるが、ダウンロードしたパッケージに該当ファイルがない場合
                        if (File.Exists(targetFile))
                        {
                            var hash = Hash.ComputeHash(targetFile, "SHA1");

                            //ハッシュ一致
                            using (var sr = new StreamReader(sumFile))
                            {
                                // Compares the whole file content as one string, so it must match
                                // Hash.ComputeHash's output format exactly, including any trailing
                                // newline.
                                if (hash == sr.ReadToEnd()) { continue; }
                            }
                        }
                        success = false;
                        break;
                    }
                }
                catch (Exception)
                {
                    success = false;
                }
                // Deleting the folder here keeps it out of the files later copied into the install
                // folder.
                DirectoryEx.Delete(hashDir, false);
            }
            return success;
        }
        public void Launch(string arg = "")
        {
            var si = new ProcessStartInfo();
            si.FileName = AppConfig.Instance["Core"].Path;
            si.Arguments = arg;
            si.CreateNoWindow = true;
            si.UseShellExecute = false;
            si.Verb = "RunAs";

            // Blocks until the launched core exits, so Install and Uninstall continue only
            // afterwards.
            using (var p = Process.Start(si))
            {
                p.WaitForExit();
            }
        }

        public async Task<bool> LaunchUriAsync(string uri = LavieWizConfig.COREURISCHEME)
        {
            try
            {
                Uri u = new Uri(uri);

                // Uses the Windows.System launcher; any exception yields false instead of
                // propagating.
                var option = new LauncherOptions();
                //ユーザーからの操作であれば、ユーザー操作によるものでよいのでfalseに。(信頼レベル高)
                option.TreatAsUntrusted = false;

                //UWPAPPを起動するのなら許可されていて可能。
                //UWPAPPはそれ以降のexe起動はフライレベルの異なるため不可。
                await Launcher.LaunchUriAsync(u, option);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Loaderを更新している間にCoreにアクセスさせないよう排他化を施したため
        ///                           (Singleton化できなかった)
        /// 稼働中のCoreを強制終了させる必要が出た。
        /// </summary>
        public void ShutdownCore()
        {
            try
            {
                foreach (var d in Process.GetProcessesByName(LavieWizConfig.COREASSEMBLYNAME))
                {
                    d.Kill();
                    // Each killed process gets up to six 10-second waits, 60 seconds in total. An
                    // exception stops the loop for any remaining processes.
                    int i = 6;
                    while (i-- > 0)
                    {
                        d.WaitForExit(10000);
                        if (d.HasExited) break;
                    }
                }
            }
            catch (Exception)
            { }
        }
    }
}
