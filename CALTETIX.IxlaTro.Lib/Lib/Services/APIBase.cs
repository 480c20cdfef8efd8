using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Services
{
    /// <summary>
    /// API・ダウンロードの結果コード（HTTPステータスコードと独自コード）
    /// </summary>
    public enum StatusCode
    {
        OK = 200,
        Accepted = 202,
        NoContent = 204,
        NotModified = 304,
        RequestTimeout = 408,
        ServiceUnavailable = 503,

        NoCheckList = 1000,     // 照会するチェック項目がない
        Unnecessary,            // 処理の必要がない
        Cancelled,              // キャンセルされた
        FailToDownload,         // 通信・ダウンロードに失敗した
    }

    public static class StatusCodeEx
    {
        public static StatusCode H2A(this HttpStatusCode self)
        {
            return (StatusCode)(int)self;
        }
    }

    /// <summary>
    /// SmartUpdate REST API の1回の呼び出し
    /// </summary>
    public class APIBase
    {
        public string Uri { get; set; }
        public Dictionary<string, string> Args { get; set; }
        public string ProfileId { get; set; }

        /// <summary>レスポンスXMLの保存先</summary>
        public string DownloadPath { get; set; }

        /// <summary>レスポンスを保存するかどうか</summary>
        public bool HasResponse { get; set; } = true;

        public string UserAgent => $"{LavieWizConfig.COREASSEMBLYNAME}/{LavieWizConfig.API_VERSION20} ({ProfileId ?? "Unknow"})";

        public async Task<StatusCode> Send()
        {
            var res = await APIModelBase.HttpGet(Uri, Args);
            if (res.hasException)
            {
                return StatusCode.FailToDownload;
            }
            if (res.haveStringContent && HasResponse && !string.IsNullOrEmpty(DownloadPath))
            {
                DirectoryEx.Create(Path.GetDirectoryName(DownloadPath));
                File.WriteAllText(DownloadPath, res.StringContent);
            }
            return res.StatusCode.H2A();
        }

        public static bool IsSuccess(StatusCode code)
        {
            return code == StatusCode.OK || code == StatusCode.Accepted;
        }

        public static string getSHA1String(string path)
        {
            return Hash.ComputeHash(path, "SHA1");
        }
    }
}
