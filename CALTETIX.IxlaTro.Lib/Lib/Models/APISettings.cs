using CALTETIX.IxlaTro.Lib.Helpers;
using System;
using System.IO;

namespace CALTETIX.IxlaTro.Lib.Models
{
    /// <summary>
    /// SmartUpdate API の通信先と保存先
    /// </summary>
    public class APISettings
    {
        public static APISettings Instance => Singleton<APISettings>.Instance;

        /// <summary>通信先ホスト（mlcore.config の ApiHost）</summary>
        public string Host => CoreConfig.Instance.ApiHost;

        public string LookupProfileURL => LavieWizConfig.API_URL_LookupProfile;
        public string GetProfileStateURL => LavieWizConfig.API_URL_GetProfileState;
        public string GetCheckListURL => LavieWizConfig.API_URL_GetCheckList;
        public string LookupUpdaterURL => LavieWizConfig.API_URL_LookupUpdater;
        public string LookupLavieGiftURL => LavieWizConfig.API_URL_LookupLavieGift;
        public string QueryResultURL => LavieWizConfig.API_URL_QueryResult;
        public string QueryResultGiftURL => LavieWizConfig.API_URL_QueryResultGift;
        public string LookupSelfUpdaterURL => LavieWizConfig.API_URL_LookupSelfUpdater;
        public string LoaderVersion => LavieWizConfig.API_LOADER_VERSION;

        public string LookupUpdaterXML => LavieWizConfig.API_XML_LookupUpdater;
        public string LookupGiftXML => LavieWizConfig.API_XML_LookupGift;
        public string LookupSelfUpdaterXML => LavieWizConfig.API_XML_LookupSelfUpdater;

        /// <summary>レスポンスXMLの出力先</summary>
        public string XmlOutputDir => DirectoryEx.Create(Path.Combine(AppConfig.CoreDataFolder, LavieWizConfig.FOLDER_XmlOutput));

        /// <summary>アップデータ毎のレスポンスXMLの出力先</summary>
        public string XmlResOutputDir => DirectoryEx.Create(Path.Combine(AppConfig.CoreDataFolder, LavieWizConfig.FOLDER_XmlResponseOutput));

        /// <summary>アップデータのダウンロード先</summary>
        public string DownloadFolder(string updaterid)
        {
            return Path.Combine(AppConfig.CoreDataFolder, LavieWizConfig.FOLDER_DownLoad, updaterid);
        }

        /// <summary>CommonAppData\CALTETIX\LAVIE Wiz Installer\</summary>
        public string LoaderFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CALTETIX", LavieWizConfig.FOLDER_LOADER_Base);
        public string LoaderDownloadFolder => DirectoryEx.Create(Path.Combine(LoaderFolder, LavieWizConfig.FOLDER_LOADER_Download));
        public string LoaderBackupFolder => Path.Combine(LoaderFolder, LavieWizConfig.FOLDER_LOADER_Backup);
        public string LoaderXmlOutputDir => DirectoryEx.Create(Path.Combine(LoaderFolder, LavieWizConfig.FOLDER_LOADER_XML));

        /// <summary>
        /// APIのレスポンスXMLの保存先
        /// </summary>
        /// <param name="kind">API名（LookupProfile, GetProfileState, GetCheckList, GetGiftCheckList, LookupUpdater, LookupGift）</param>
        public string XmlFilePath(string kind, string profileid = null, string updaterid = null)
        {
            switch (kind)
            {
                case "LookupUpdater":
                    return Path.Combine(XmlResOutputDir, string.Format(LookupUpdaterXML, profileid, updaterid));
                case "LookupGift":
                    return Path.Combine(XmlResOutputDir, string.Format(LookupGiftXML, profileid, updaterid));
                case "GetCheckList":
                    return Path.Combine(XmlOutputDir, string.Format(LavieWizConfig.API_XML_GetCheckList, profileid));
                case "GetGiftCheckList":
                    return Path.Combine(XmlOutputDir, string.Format(LavieWizConfig.API_XML_GetGiftCheckList, profileid));
                case "GetProfileState":
                    return Path.Combine(XmlOutputDir, LavieWizConfig.API_XML_GetProfileState);
                default:
                    return Path.Combine(XmlOutputDir, LavieWizConfig.API_XML_LookupProfile);
            }
        }
    }
}
