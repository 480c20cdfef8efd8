/*
 * REST calls for the loader's self-update. Each call builds a URI from APISettings values, the
 * device lane number, the WMI language and the core exe version, then sends it through APIBase.
 * LookupSelfUpdater writes the response to an XML file and returns null on any failure.
 * SendQueryResult reports an updater ID back to the server.
 */
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Lib.Services;
using System;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Loader.Services
{
    public class APIClient
    {
        public static APIClient Instance => Lib.Helpers.Singleton<APIClient>.Instance;
        /// <summary>
        /// Read on each access from the "Core" entry of AppConfig; it is appended to every request
        /// URI as the "?1=" value.
        /// </summary>
        public string ExeVersion => AppConfig.Instance["Core"].FileVersion;

        private WMI _WMI = null;
        private APISettings _Settings = null;

        public APIClient()
        {
            _WMI = WMI.Instance;
            _Settings = APISettings.Instance;
        }

        public async Task<XmlLookupSelfUpdater> LookupSelfUpdater()
        {
            try
            {
                // lane stays fixed at "1", and the initial euId is replaced by the device lane
                // number before the URI is built.
                string lane = "1";
                string euId = "crew";

                // [2021/02/19] PCデバイス取得不具合対応
                euId = NECPC.Instance.LaneNo;

                var apiBase = new APIBase
                {
                    Uri = _Settings.Host + @"/" + _Settings.LookupSelfUpdaterURL + @"/" + _Settings.LoaderVersion + @"/" + lane + @"/" + euId + @"/" + _WMI.lang + @"/" + "?1=" + ExeVersion + @"/",
                    DownloadPath = System.IO.Path.Combine(_Settings.LoaderXmlOutputDir, _Settings.LookupSelfUpdaterXML)
                };

                // The response body is saved to DownloadPath; on success the returned object is
                // built without arguments rather than from data in this method.
                if (APIBase.IsSuccess(await apiBase.Send()))
                {
                    return new XmlLookupSelfUpdater();
                }
            }
            catch (Exception)
            { }
            return null;
        }

        public async Task<StatusCode> SendQueryResult(string updaterid)
        {
            try
            {
                // 結果をサーバーに送信する用
                var apiBase = new APIBase
                {
                    Uri = _Settings.Host + @"/" + _Settings.QueryResultURL + @"/" + _Settings.LoaderVersion + @"/" + updaterid + @"/" + "?1=" + ExeVersion,
                    HasResponse = false
                };

                return await apiBase.Send();
            }
            catch (Exception e)
            {
                // Unlike LookupSelfUpdater, failures reach the caller as exceptions instead of a
                // null result.
                throw e;
            }
        }
    }
}
