using System;

namespace CALTETIX.IxlaTro.WebApi
{
    /// <summary>
    /// 更新処理の進捗報告
    /// </summary>
    public class Report
    {
        /// <summary>Open / Start / Progress / Report / Close / Cancel / CancelRequested</summary>
        public string Action { get; set; }
        /// <summary>Auto / Manual</summary>
        public string Title { get; set; }
        /// <summary>Update / Gift、または結果のメッセージ</summary>
        public string Contents { get; set; }
        public string UpdaterID { get; set; }
        public string State { get; set; }
        public int Progress { get; set; }
        public int TotalProgress { get; set; }
        public bool Reboot { get; set; }
    }

    /// <summary>
    /// 表示を依頼する画面（ダイアログ）と、その応答
    /// </summary>
    public class PageInfo
    {
        public string PID { get; set; } = Guid.NewGuid().ToString("N");
        public string Uri { get; set; }
        public string TargetName { get; set; }
        public RequestType TargetType { get; set; }
        public MessageTemplates Template { get; set; }
        public string Title { get; set; }
        public string Contents { get; set; }
        public DateTime? Issued { get; set; }
        /// <summary>自動で閉じるまでの秒数（-1: 閉じない）</summary>
        public int Timeout { get; set; } = -1;
        /// <summary>応答（"True" / "False"）</summary>
        public string Response { get; set; }
        /// <summary>応答を待たない</summary>
        public bool NoResponse { get; set; }
        /// <summary>アプリを起動してから送る</summary>
        public bool ActivateAndSend { get; set; }
    }

    /// <summary>
    /// ハブで送受信するメッセージ
    /// </summary>
    public class MessagePacket
    {
        /// <summary>メソッド名</summary>
        public string Message { get; set; }
        public string PID { get; set; }
        public PageInfo Page { get; set; }
        public Report Report { get; set; }
        public Status Status { get; set; }
    }

    /// <summary>
    /// Core の状態
    /// </summary>
    public class Status
    {
    }

    public enum RequestType
    {
        Non,
        Dialog,
        WizardBrowser,
    }

    /// <summary>
    /// 確認ダイアログのテンプレート
    /// </summary>
    public enum MessageTemplates
    {
        Non,
        NotEnoughDiskSpace,
        EjectOpticalDrive,
        NoInternetConnection,
    }
}
