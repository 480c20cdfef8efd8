/*
 * Downloads an updater's package file into its download folder and checks it against the expected
 * digest. Only a verified file is moved to its final name, so an existing final file counts as a
 * finished download. DownloadAsync picks a link, hands the transfer to the nested WebDownloader,
 * and on most failures wipes the folder and calls itself once more. The shared update monitor is
 * checked for cancellation between steps. During the transfer it also receives progress
 * percentages and can stop the transfer.
 */
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Services
{
    public class DownloadManager
    {
        /// <summary>
        /// Update monitor from DI. It may be null, so every use goes through a null check.
        /// </summary>
        private IUpdateMonitor _UM;

        /// <summary>
        /// Throws through the monitor, tagged as an interruption, when cancellation has been
        /// requested. It does nothing when there is no monitor.
        /// </summary>
        private void CancellationRequested()
        {
            _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption);
        }

        public DownloadManager()
        {
            _UM = DI<IUpdateMonitor>.Instance;
        }

        /// <summary>
        /// Returns true when the verified file is in place. Returns false on a missing filename, a
        /// timeout, a failed second attempt or any exception other than OperationCanceledException.
        /// retry is 0 on the first call; a failed first attempt recurses with 1, so at most two
        /// transfers run.
        /// </summary>
        public async Task<bool> DownloadAsync(Updater updater, string downloaddir = null, int retry = 0)
        {
            var dldir = downloaddir ?? APISettings.Instance.DownloadFolder(updater.UpdaterId);

            try
            {
                if (string.IsNullOrEmpty(updater.UpdateProcedure?.Download?.Filename))
                {
                    return false;
                }

                DirectoryEx.Create(dldir);

                var dlfile = Path.Combine(dldir, updater.UpdateProcedure.Download.Filename);
                // Bytes go to a "_tmp" sibling first, so the final name appears only after the
                // hash check passes.
                var dltmp = dlfile + "_tmp";

                // An existing final file is taken as already verified and is not hashed again.
                if (File.Exists(dlfile))
                {
                    return true;
                }

                CancellationRequested();

                if (!long.TryParse(updater.UpdateProcedure.Download.FileSize, out var size))
                {
                    size = 0;
                }
                var links = updater.UpdateProcedure.Download.Links;
                var uri = string.Empty;
                // The first attempt uses the first link after sorting. The retry uses the second
                // link, or the first again when there is only one. With no links the URI stays
                // empty and the transfer reports FailToDownload.
                if (links.Count > 0)
                {
                    links.SortList();
                    if (retry == 0)
                    {
                        uri = links[0].URL;
                    }
                    else if (links.Count > 1)
                    {
                        uri = links[1].URL;
                    }
                    else
                    {
                        uri = links[0].URL;
                    }
                }
                CancellationRequested();
                var wd = new WebDownloader();

                var status = await wd.DownloadAsync(uri, dltmp);
                wd.Dispose();
                // A Cancelled status also takes this path.
                if (status != StatusCode.OK)
                {
                    // A timeout ends at once, with no retry, and the folder is kept.
                    if(status == StatusCode.RequestTimeout)
                    {
                        return false;
                    }

                    // Deletes the whole download folder, not just the temporary file; the retry
                    // recreates it.
                    DirectoryEx.Delete(dldir);

                    // The post-increment compares the old value. On the first call 0 == 0 holds
                    // and the recursive call gets retry 1; on that call 1 == 0 fails and false is
                    // returned without another attempt.
                    return retry++ == 0 && await DownloadAsync(updater, downloaddir, retry);
                }

                CancellationRequested();

                var digest = updater.UpdateProcedure.Download.Digest;
                var alg = updater.UpdateProcedure.Download.HashAlgorithm;
                var hash = Hash.ComputeHash(dltmp, alg);
                // An empty hash result is treated as a mismatch. The digest comparison is exact,
                // case-sensitive string equality.
                if (hash == "" || (digest != hash))
                {
                    DirectoryEx.Delete(dldir);
                    return retry++ == 0 && await DownloadAsync(updater, downloaddir, retry);
                }

                File.Move(dltmp, dlfile);

                return true;
            }
            catch (OperationCanceledException ocex)
            {
                // The folder is removed before the cancellation is passed on to the caller.
                DirectoryEx.Delete(dldir);
                throw ocex;
            }
            catch (Exception)
            {
                DirectoryEx.Delete(dldir);
                return false;
            }
        }

        /// <summary>
        /// WebClient wrapper that turns the event-based file download into a Task of StatusCode.
        /// </summary>
        private class WebDownloader : WebClient
        {
            private IUpdateMonitor _UM;

            public WebDownloader()
            {
                _UM = DI<IUpdateMonitor>.Instance;
            }

            public async Task<StatusCode> DownloadAsync(string url, string filename)
            {
                // Completed by the DownloadFileCompleted handler, or directly when starting the
                // download throws.
                var tcs = new TaskCompletionSource<StatusCode>();
                try
                {
                    DownloadProgressChanged += (sender, e) =>
                    {
                        if (_UM == null) return;   // モニターなし（Loader）
                        if (_UM.IsCancellationRequested)
                        {
                            // CancelAsync makes the completed event fire with Cancelled set, which
                            // resolves the task as Cancelled.
                            CancelDownload();
                            return;
                        }
                        _UM.Progress = e.ProgressPercentage;
                    };
                    DownloadFileCompleted += (sender, e) =>
                    {
                        if (e.Cancelled)
                        {
                            tcs.SetResult(StatusCode.Cancelled);
                            return;
                        }
                        if (e.Error != null)
                        {
                            // HTTP errors map their status code through H2A. Errors without an
                            // HTTP response become FailToDownload.
                            tcs.SetResult(((e.Error as WebException)?.Response as HttpWebResponse)?.StatusCode.H2A() ?? StatusCode.FailToDownload);
                            return;
                        }

                        tcs.SetResult(StatusCode.OK);
                    };

                    // Returns at once, and the outcome arrives through the completed event.
                    // Exceptions raised while starting, such as from an empty or malformed URL,
                    // are mapped below instead of propagating.
                    DownloadFileAsync(new Uri(url), filename);
                }
                catch (WebException wex)
                {
                    if (wex.Status == WebExceptionStatus.ProtocolError)
                    {
                        var response = (HttpWebResponse)wex.Response;
                        tcs.SetResult(response.StatusCode.H2A());
                    }
                    else
                    {
                        tcs.SetResult(StatusCode.FailToDownload);
                    }
                }
                catch (Exception)
                {
                    tcs.SetResult(StatusCode.FailToDownload);
                }
                return await tcs.Task;
            }

            public void CancelDownload()
            {
                CancelAsync();
            }

            /// <summary>
            /// Runs for each request WebClient makes: it sets the User-Agent from APIBase, follows
            /// redirects and forces GET.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var hwr = base.GetWebRequest(address) as HttpWebRequest;
                hwr.UserAgent = new APIBase().UserAgent;
                hwr.AllowAutoRedirect = true;
                hwr.Method = "GET";

                return hwr;
            }
        }
    }
}
