using System;
using System.Collections.Generic;

namespace CALTETIX.IxlaTro.WebApi
{
    /// <summary>
    /// 画面に表示する更新モジュールの情報
    /// </summary>
    public class UpdaterInfo
    {
        public bool IsApply { get; set; }
        public string UpdaterID { get; set; }
        public string UpdaterModuleID { get; set; }
        public string Importance { get; set; }
        public string Title { get; set; }
        public long? FileSize { get; set; }
        public DateTime? Published { get; set; }
        public UpdaterCategory Category { get; set; }
        public string Description { get; set; }
        public string TitleLink { get; set; }
        public string ImageLink { get; set; }
        public string ManualGuidLink { get; set; }
        public bool CanBackgroundExec { get; set; }
        public bool NeedAdminAuth { get; set; }
        public bool NeedReboot { get; set; }
        public UpdaterState StateEnum { get; set; }
        public UpdaterTypes Type { get; set; }
        public DateTime? LastStateChanged { get; set; }
        public int RetryCount { get; set; }
    }

    public enum UpdaterCategory
    {
        RegularUpdate,
        GiftUrl,
        GiftCommand,
        GiftApp,
    }

    /// <summary>
    /// 更新モジュールの状態（UpdateResults の名前を含む）
    /// </summary>
    public enum UpdaterState
    {
        Unknown,
        NotFound,
        Skipped,
        Error,
        Processing,
        Downloading,
        Installing,
        Success,
        Failure,
        Interruption,
        Canceled,
    }

    public enum UpdaterTypes
    {
        Other,
        App,
        AppSilent,
        AppManual,
    }

    /// <summary>
    /// 画面の一覧ブロック
    /// </summary>
    public enum BlockSelectors
    {
        UpdaterSet,
        GiftSet,
    }

    /// <summary>
    /// 一覧ブロックの内容
    /// </summary>
    public class UpdateInfoBlock
    {
        public BlockSelectors Block { get; set; }
        public List<UpdaterInfo> Updaters { get; set; } = new List<UpdaterInfo>();
        public List<string> Selections { get; set; } = new List<string>();
    }
}
