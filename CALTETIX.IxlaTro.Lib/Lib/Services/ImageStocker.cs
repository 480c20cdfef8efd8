/*
 * Keeps a local cache of display images in an "images" folder and hands out ms-appdata URIs for
 * them. GetImageUriAsync first asks the persisted ImageStockLog, which answers only for entries
 * whose file is still on disk. On a miss it downloads through the nested WebDownloader and
 * verifies the hash. It then records the file in the log and writes the log. ImageStock links a
 * log entry to its file path and app-data URI, both built from the same file name.
 */
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Services
{
    public class ImageStocker
    {
        /// <summary>
        /// Static, so ImageStock can build file paths without going through the singleton.
        /// </summary>
        public static string ImagesPath = Path.Combine(AppConfig.Instance[AppConfig.SpecialFolder.UwpAppLocal], "images");

        public static ImageStocker Instance
        {
            get
            {
                return Singleton<ImageStocker>.Instance;
            }
        }

        /// <summary>
        /// The settings instance registered under the name given in the constructor.
        /// </summary>
        private ImageStockLog _ImageLog
        {
            get
            {
                return SettingsManager<ImageStockLog>.Instance;
            }
        }

        /// <summary>
        /// Registers the log storage and creates the images folder, so both exist before any lookup
        /// or download.
        /// </summary>
        public ImageStocker()
        {
            SettingsManager<ImageStockLog>.Register("mlcore.imagestocker.log", AppConfig.SpecialFolder.UwpAppLocal, false);

            DirectoryEx.Create(ImagesPath);
        }
        /// <summary>
        /// Returns an empty string when the image name is blank. Returns the app-data URI when the
        /// image is cached or freshly downloaded. Returns null when the entry is missing and the
        /// download fails.
        /// </summary>
        public async Task<string> GetImageUriAsync(LavieGiftDisplayImage imginfo)
        {
            if (string.IsNullOrWhiteSpace(imginfo?.Imagename))
            {
                return string.Empty;
            }
            // A hit also refreshes LastAccessed in memory; nothing is written to storage here.
            var uri = _ImageLog[imginfo.Imagename];
            if (string.IsNullOrEmpty(uri))
            {
                var dlresult = await DownloadAsync(imginfo, 0);
                if (!string.IsNullOrEmpty(dlresult))
                {
                    // The log is keyed by image name. The URI is re-read through the indexer, so
                    // the file-exists check applies to it too.
                    _ImageLog.AddImage(new ImageStock { FileName = imginfo.Imagename });
                    _ImageLog.Write();
                    uri = _ImageLog[imginfo.Imagename];
                }
            }
            return uri;
        }

        /// <summary>
        /// Returns the final file path on success and an empty string on any failure. It retries
        /// once by recursion with retry 1, using the second link when there is one.
        /// </summary>
        private async Task<string> DownloadAsync(LavieGiftDisplayImage imginfo, int retry = 0)
        {
            var dlfile = ImageStock.DownloadFilePath(imginfo.Imagename);
            var dltmp = dlfile + "_tmp";
            try
            {
                var links = imginfo.Links;
                var url = string.Empty;
                if (links.Count > 0)
                {
                    links.SortList();
                    if (retry == 0)
                    {
                        url = links[0].URL;
                    }
                    else if (links.Count > 1)
                    {
                        url = links[1].URL;
                    }
                    else
                    {
                        url = links[0].URL;
                    }
                }

                var wd = new WebDownloader();
                var status = await wd.DownloadAsync(url, dltmp);
                wd.Dispose();
                if (status != StatusCode.OK)
                {

                    // Only the temporary file is removed; other cached images in the folder stay.
                    FileEx.Delete(dltmp);

                    // A timeout gives up without the second attempt.
                    if (status == StatusCode.RequestTimeout)
                    {
                        return string.Empty;
                    }

                    // Post-increment: 0 == 0 on the first call starts the single retry with retry
                    // 1. On that call the test fails and an empty string comes back.
                    return retry++ == 0 ? await DownloadAsync(imginfo, retry) : string.Empty;
                }

                var digest = imginfo.Digest;
                var alg = imginfo.HashAlgorithm;
                var hash = Hash.ComputeHash(dltmp, alg);
                // An empty hash counts as a mismatch. The digest comparison is exact and
                // case-sensitive.
                if (hash == "" || (digest != hash))
                {
                    FileEx.Delete(dltmp);
                    return retry++ == 0 ? await DownloadAsync(imginfo, retry) : string.Empty;
                }

                // File.Move throws if the final file already exists, and the catch below then
                // handles it.
                File.Move(dltmp, dlfile);

                return dlfile;
            }
            catch (Exception)
            {
                // Any exception removes both the temporary and the final file before an empty
                // string is returned.
                FileEx.Delete(dltmp);
                FileEx.Delete(dlfile);
            }

            return string.Empty;
        }

        /// <summary>
        /// Same Task bridge as the update downloader, but with no progress or cancellation hookup.
        /// Only the completed event or a start-up exception resolves the task.
        /// </summary>
        private class WebDownloader : WebClient
        {
            public WebDownloader()
            {
            }

            public async Task<StatusCode> DownloadAsync(string url, string filename)
            {
                var tcs = new TaskCompletionSource<StatusCode>();
                try
                {
                    DownloadFileCompleted += (sender, e) =>
                    {
                        if (e.Cancelled)
                        {
                            tcs.SetResult(StatusCode.Cancelled);
                            return;
                        }
                        if (e.Error != null)
                        {
                            tcs.SetResult(((e.Error as WebException)?.Response as HttpWebResponse)?.StatusCode.H2A() ?? StatusCode.FailToDownload);
                            return;
                        }

                        tcs.SetResult(StatusCode.OK);
                    };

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

    public class ImageStockLog : SettingsManager<ImageStockLog>.SettingsBase
    {
        /// <summary>
        /// Returns the app-data URI only when the entry exists and its file is on disk, stamping
        /// LastAccessed. Otherwise it returns null.
        /// </summary>
        public string this[string name]
        {
            get
            {
                if (Images.ContainsKey(name))
                {
                    var img = Images[name];
                    if (img.FileExists)
                    {
                        img.LastAccessed = DateTime.Now;
                        return img.URI;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Sets Downloaded and LastAccessed to now and stores the entry under its FileName,
        /// replacing any entry with that name. Exceptions are swallowed, so an entry with a null
        /// FileName is silently not added.
        /// </summary>
        public void AddImage(ImageStock img)
        {
            try
            {
                img.Downloaded = img.LastAccessed = DateTime.Now;
                Images[img.FileName] = img;
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Keyed by file name; a lookup by image name works because the two are stored equal.
        /// </summary>
        public Dictionary<string, ImageStock> Images { get; set; } = new Dictionary<string, ImageStock>();
    }

    /// <summary>
    /// One cached image: FileName ties the entry to its path under ImagesPath and to its URI.
    /// </summary>
    public class ImageStock
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public DateTime Downloaded { get; set; }
        public DateTime LastAccessed { get; set; }

        /// <summary>
        /// JsonIgnore members are computed or transient and are not stored with the log.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get { return DownloadFilePath(FileName); } }

        public string URI
        {
            get
            {
                return "ms-appdata:///local/images/" + FileName;
            }
        }

        /// <summary>
        /// Checks the disk on every read.
        /// </summary>
        [JsonIgnore]
        public bool FileExists { get { return File.Exists(FilePath); } }

        [JsonIgnore]
        public LavieGiftDisplayImage ImageInfo { get; set; }

        public static string DownloadFilePath(string fname)
        {
            return Path.Combine(ImageStocker.ImagesPath, fname);
        }

    }
}
