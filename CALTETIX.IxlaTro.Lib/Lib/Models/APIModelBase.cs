/*
 * Sends HTTP GET calls and wraps the outcome in a result object instead of throwing. CheckNetwork
 * gives a quick connectivity test from the WinINet state, followed by the .NET interface check.
 * HttpGet builds the query string and adds an optional If-Modified-Since header. It then fills an
 * APIResponseModel from either the response or the caught exception, so callers test isSuccess,
 * isNotModified or hasException rather than catching.
 */
using Newtonsoft.Json;
using CALTETIX.IxlaTro.Lib.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Models
{
    public class APIModelBase
    {
        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int description, int reservedValue);

        /// <summary>
        /// Both checks must pass: the WinINet connected state is checked first, and the interface
        /// enumeration runs only when that state is true. Any exception from either call, including
        /// a failure to load the native library, gives false.
        /// </summary>
        public static bool CheckNetwork()
        {
            bool ret = false;
            try
            {
                int notused;
                ret = InternetGetConnectedState(out notused, 0);  // check last network connect status.
                if (ret)
                    ret =  NetworkInterface.GetIsNetworkAvailable();  // network interfaces enumeration
            }
            catch (Exception) 
            {
                ret = false;
            }
            return ret;
        }

        public static async Task<APIResponseModel> HttpGet(string url, Dictionary<string, string> parms, DateTime? ifModifiedSince = null)
        {
            // Every path below assigns apires, either from a response or from a caught exception,
            // so the caller gets a model and not a thrown exception.
            APIResponseModel apires = null;

            try
            {
                //API call parameter creation (can be empty but no missing)
                System.Text.StringBuilder urlstr = new System.Text.StringBuilder(url);
                if (parms != null && parms.Keys != null && parms.Keys.Count > 0)
                {
                    int index = 0;
                    foreach (var prm in parms)
                    {
                        urlstr.Append(index == 0 ? "?" : "&");
                        urlstr.Append(string.Format("{0}={1}", prm.Key, prm.Value));
                        ++index;
                    }
                }

                HttpClient client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(LavieWizConfig.HTTP_ServerTimeout);

                //set last download time
                if (ifModifiedSince != null)
                {
                    // The "r" format gives the RFC 1123 date form used in HTTP headers, taken
                    // after converting to UTC so the header names the same instant in any time
                    // zone.
                    var ims = (ifModifiedSince ?? DateTime.Now).ToUniversalTime().ToString("r");
                    client.DefaultRequestHeaders.Add("If-Modified-Since", ims);
                }

                Logger.Trace("API Call:" + urlstr.ToString());

                // The body runs once: count starts at zero and the loop goes on only while it is
                // below one, so a non-success status or an exception is logged and returned on the
                // first pass.
                int count = 0;
                while (count < 1)
                {
                    try
                    {
                        if (count > 0) Logger.Trace("retry :" + count.ToString());

                        //API call
                        HttpResponseMessage res = await client.GetAsync(urlstr.ToString());

                        //success
                        apires = new APIResponseModel(res);
                        // A 2xx response stores the body and the Last-Modified header converted to
                        // local time; when that header is absent, the current time is used
                        // instead.
                        if (res.IsSuccessStatusCode)
                        {
                            apires.StringContent = await res.Content.ReadAsStringAsync();
                            apires.lastModified = (res.Content.Headers.LastModified ?? DateTimeOffset.Now).LocalDateTime;
                            break;
                        }
                        else if (res.StatusCode == HttpStatusCode.NotModified)
                        {
                            // Reached on a 304 reply: the model already has isNotModified set and
                            // isSuccess false, and no body is read, so StringContent stays null.
                            Logger.Trace("API not success code:" + res.StatusCode.ToString() + " / " + url);
                            break;
                        }

                        Logger.Trace("API not success code:" + res.StatusCode.ToString() + " / " + url);
                    }
                    catch (Exception ex)
                    {
                        // An exception replaces any model built earlier in this pass, so the
                        // caller sees hasException and the exception object.
                        Logger.Trace("exception url:" + url);
                        apires = new APIResponseModel(ex);
                    }

                    ++count;
                }
                client.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Trace("exception url:" + url);
                apires = new APIResponseModel(ex);
            }

            return apires;
        }
    }

    /// <summary>
    /// Result of HttpGet, built by one of the two constructors: from a received response or from a
    /// caught exception.
    /// </summary>
    public class APIResponseModel
    {
        public bool hasException { get; set; }
        public Exception exception { get; set; }

        public bool isSuccess { get; set; }
        public bool isNotModified { get; set; }
        public HttpStatusCode StatusCode { get; set; }

        public DateTime lastModified { get; set; }

        public string StringContent { get; set; }
        /// <summary>
        /// True only for a successful response with a non-empty body, so a 304 result or an
        /// exception result never counts as having content.
        /// </summary>
        public bool haveStringContent { get { return isSuccess && StringContent != null && StringContent.Length > 0; } }

        public APIResponseModel(HttpResponseMessage res)
        {
            this.isSuccess = res.IsSuccessStatusCode;
            this.StatusCode = res.StatusCode;
            if (res.StatusCode == HttpStatusCode.NotModified) this.isNotModified = true;
        }

        public APIResponseModel(Exception ex)
        {
            this.isSuccess = false;
            this.hasException = true;
            this.exception = ex;
        }
    }
}
