using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace CALTETIX.IxlaTro.Lib.Models
{
    /// <summary>
    /// APIが保存したレスポンスXMLを読み込む（読めないときは空のDataRoot）
    /// </summary>
    public class XmlDocumentBase<T> where T : new()
    {
        public T DataRoot { get; set; } = new T();

        public XmlDocumentBase(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    DataRoot = (T)new XmlSerializer(typeof(T), LavieWizConfig.API_XmlNameSpace).Deserialize(fs);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    #region LookupProfile
    public class XmlLookupProfile : XmlDocumentBase<LookupProfile>
    {
        public XmlLookupProfile() : base(APISettings.Instance.XmlFilePath("LookupProfile")) { }
    }

    [XmlRoot("LookupProfile")]
    public class LookupProfile
    {
        [XmlArrayItem("ProfileGroup")]
        public List<ProfileGroup> ProfileGroups { get; set; }
    }

    public class ProfileGroup
    {
        [XmlArrayItem("Profile")]
        public List<Profile> Profiles { get; set; }
    }

    public class Profile
    {
        public string ProfileId { get; set; }
        public string ProfileToken { get; set; }
        /// <summary>インストール結果ページのURL</summary>
        public string InstallResult { get; set; }
    }
    #endregion

    #region GetProfileState
    public class XmlGetProfileState : XmlDocumentBase<GetProfileState>
    {
        public XmlGetProfileState() : base(APISettings.Instance.XmlFilePath("GetProfileState")) { }
    }

    [XmlRoot("GetProfileState")]
    public class GetProfileState
    {
        public ProfileState ProfileState { get; set; }
    }

    public class ProfileState
    {
        public bool SendDataRivet { get; set; }
    }
    #endregion

    #region GetCheckList
    public class XmlGetCheckList : XmlDocumentBase<GetCheckList>
    {
        public XmlGetCheckList(string path) : base(path) { }
    }

    [XmlRoot("GetCheckList")]
    public class GetCheckList
    {
        [XmlArrayItem("Updater")]
        public UpdatersChecklist Updaters { get; set; }
    }

    public class UpdatersChecklist : List<UpdaterChecklist>
    {
        public UpdaterChecklist GetUpdaterCheckList(string updaterid)
        {
            return this.FirstOrDefault(u => u.UpdaterId == updaterid);
        }
    }

    public class UpdaterChecklist
    {
        public string UpdaterId { get; set; }

        [XmlArrayItem("ListItem")]
        public List<ListItem> CheckList { get; set; } = new List<ListItem>();

        /// <summary>照会できるチェック項目があるかどうか</summary>
        [XmlIgnore]
        public bool HasValidCheckItem => CheckList.Any(i => ListItem.Types.Contains(i.ListItemType?.ToLower()));
    }

    /// <summary>
    /// チェック項目（wmi / registry / fileversion / filesystem）
    /// </summary>
    public class ListItem
    {
        public static readonly string[] Types = { "wmi", "registry", "fileversion", "filesystem" };

        public string ListItemId { get; set; }
        public string ListItemType { get; set; }
        public string WMIClass { get; set; }
        public string WMIQueryPropertyName { get; set; }
        public string WMIKeyPropertyName { get; set; }
        public string WMIKeyPropertyValue { get; set; }
        public string RootKey { get; set; }
        public string Section { get; set; }
        public string Key { get; set; }
        public string FilePath { get; set; }
        public string Property { get; set; }
    }
    #endregion

    #region LookupUpdater
    public class XmlLookupUpdater : XmlDocumentBase<LookupUpdater>
    {
        public XmlLookupUpdater(string path) : base(path) { }
    }

    public class XmlLookupSelfUpdater : XmlDocumentBase<LookupUpdater>
    {
        public static string DownloadPath => Path.Combine(APISettings.Instance.LoaderXmlOutputDir, APISettings.Instance.LookupSelfUpdaterXML);

        public XmlLookupSelfUpdater() : base(DownloadPath) { }
    }

    [XmlRoot("LookupUpdater")]
    public class LookupUpdater
    {
        [XmlArrayItem("Updater")]
        public List<Updater> Updaters { get; set; }
    }

    public class Updater
    {
        const string GiftCategory = "LAVIEギフト";

        public string UpdaterId { get; set; }
        public string UpdaterModuleId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Importance { get; set; }
        public string Category { get; set; }
        public DateTime? PublishedDateTime { get; set; }

        /// <summary>ユーザーの操作なしで実行できるかどうか</summary>
        public bool CanBackgroundExec { get; set; }
        /// <summary>管理者権限で実行するかどうか</summary>
        public bool NeedAdminAuth { get; set; }
        /// <summary>画面を出さずにインストールするかどうか</summary>
        public bool IsSilentUpdater { get; set; }

        [XmlArrayItem("Link")]
        public Links Links { get; set; }
        public Message Message { get; set; }
        public EULA EULA { get; set; }
        public UpdateProcedure UpdateProcedure { get; set; }

        /// <summary>処理状態（UpdateResults）</summary>
        [XmlIgnore] public string State { get; set; }
        [XmlIgnore] public DateTime? LastStateChanged { get; set; }

        [XmlIgnore] public bool IsGift => Category?.StartsWith(GiftCategory) == true;
        [XmlIgnore] public bool IsGiftUrl => IsGift && UpdateProcedure?.LavieGiftURL != null;
        [XmlIgnore] public bool IsGiftCommand => IsGift && UpdateProcedure?.LavieGiftCommand != null;
        [XmlIgnore] public bool IsGiftApp => IsGift && !IsGiftUrl && !IsGiftCommand;
        /// <summary>インストール手順があり自動で更新できる（ないものは手動で更新する）</summary>
        [XmlIgnore] public bool IsAutoUpdate => UpdateProcedure?.Execute?.Count > 0;
        [XmlIgnore] public bool NeedReboot => UpdateProcedure?.Reboot != null;
    }

    public class Links : List<Link>
    {
        /// <summary>優先度順に並べる</summary>
        public void SortList()
        {
            var sorted = this.OrderBy(l => l.Priority).ToList();
            Clear();
            AddRange(sorted);
        }
    }

    public class Link
    {
        public string URL { get; set; }
        public string LinkClass { get; set; }
        public int Priority { get; set; }
    }

    public class Message
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime IssuedDateTime { get; set; }
    }

    public class EULA
    {
        public string Body { get; set; }
    }

    /// <summary>
    /// 更新手順（空要素の ShowMessage / ShowEULA / EjectODDTray / Reboot は、その手順があることを示す）
    /// </summary>
    public class UpdateProcedure
    {
        public Download Download { get; set; }
        [XmlElement("Execute")]
        public List<Execute> Execute { get; set; }
        public string ShowMessage { get; set; }
        public string ShowEULA { get; set; }
        public string EjectODDTray { get; set; }
        public string Reboot { get; set; }
        public LavieGiftURL LavieGiftURL { get; set; }
        public LavieGiftCommand LavieGiftCommand { get; set; }
        public LavieGiftDisplayImage LavieGiftDisplayImage { get; set; }
    }

    public class Download
    {
        public string Filename { get; set; }
        public string FileSize { get; set; }
        public string Digest { get; set; }
        public string HashAlgorithm { get; set; }
        [XmlArrayItem("Link")]
        public Links Links { get; set; }
    }

    public class Execute
    {
        public string Filename { get; set; }
        public string Params { get; set; }
    }

    public class LavieGiftURL
    {
        public string URL { get; set; }
    }

    public class LavieGiftCommand
    {
        public string Command { get; set; }
    }

    public class LavieGiftDisplayImage
    {
        public string Imagename { get; set; }
        public string Digest { get; set; }
        public string HashAlgorithm { get; set; }
        [XmlArrayItem("Link")]
        public Links Links { get; set; }
    }
    #endregion
}
