/*
 * Compile-time constants shared across the loader: named-semaphore names, URI schemes, settings
 * keys, REST endpoint paths and API versions, XML response file patterns, working-folder
 * fragments, and self-update package names. Other classes combine these values rather than owning
 * them. For example, Program joins CommonApplicationData, COREASSEMBLYNAME, FOLDER_Agreement and
 * FILE_Oobe into the setup-end marker path. UpdateService switches to standalone mode when
 * PACKAGE_StandaloneFileName exists in the loader download folder. Because these are const, their
 * values are embedded in every referencing assembly, so changing one requires rebuilding those
 * assemblies.
 */
namespace CALTETIX.IxlaTro
{
    /// <summary>
    /// LAVIE-Wiz Update/Installer Loader 用アプリ情報のクラス
    /// </summary>
    internal class LavieWizConfig
    {
        public const string UIASSEMBLYNAME = "LAVIEアップデート";
        public const string UIURISCHEME = "laviewiz:";
        public const string UIPACKAGEFAMILYNAME = "<PACKAGE_FAMILY_NAME>";
        public const string UISEMAPHORENAME = "7881D0EC-F617-4C19-8E9F-92B8C602618F-lavie-wiz-uwp";
        public const string PUBLISHERID = "<PUBLISHER_ID>";
        /// <summary>
        /// Serves both as the process name that UpdateService.ShutdownCore kills and as the folder
        /// name under CommonApplicationData where Program looks for the setup-end marker.
        /// </summary>
        public const string COREASSEMBLYNAME = "SmartUpdate";
        /// <summary>
        /// UpdateService.CheckResult reads this file's FileVersion from the extracted tmp folder to
        /// verify a standalone install.
        /// </summary>
        public const string COREEXEFILE = "SmartUpdate.exe";
        /// <summary>
        /// Default URI for UpdateService.LaunchUriAsync, and the URI Program opens whenever it
        /// hands control back to the core instead of installing.
        /// </summary>
        public const string COREURISCHEME = "laviewiz32:";
        public const string COREURIPROTOCOL = "LAVIE Wiz Desktop App";
        /// <summary>
        /// In Update mode, Program exits at once if a semaphore with this name already exists. The
        /// value must therefore equal the name used by whichever process creates it.
        /// </summary>
        public const string CORESEMAPHORENAME = "7BBAE606-3D3A-40AA-85BE-D818AF6B7DBF-lavie-wiz-core";
        public const string SHORTCUTNAME = "LAVIE Wiz ヘルプ";
        public const string TOASTAUMID = "CALTETIX.IxlaTro.Core.1.0.0";
        public const string TOASTCSGUID = "74A7AA0B-26F0-4798-812C-D0C9D704BC55";
        public const string NOTIFY_ICON_NAME = "LAVIE Wiz";
        public const string HELP_URI = "https://help.swservice.example/help/3.3/index.html";
        public const string LOADERSTATUSCODE = "LoaderStatusCode";
        public const string STARTERREGISTRYNAME = "LAVIE Wiz Starter";

        public const string UIBRIDGEAPPSERVICE = "BridgeAppService";
        public const string UIURI_PAGE_GIFT = "Gift";
        public const string UIURI_PAGE_UPDATE = "Update";
        public const string UIURI_PAGE_SETTINGS = "Configuration";
        public const string UIURI_PAGE_HELP = "Help";
        public const string UIURI_GIFT_NEW = "新着";
        public const string UIURI_GIFT_TRASH = "削除済み";
        public const string UIURI_GIFT_HISTORY = "履歴";

        public const string SETTINGS_CORE_CONFIG = "mlcore.config";
        /// <summary>
        /// Program and ToastNotificationService both register UserSettings under this key, so they
        /// read the same settings store.
        /// </summary>
        public const string SETTINGS_CORE_USER = "mlcore.user";
        public const string SETTINGS_UPDATER_LOG = "mlcore.updater.log";
        public const string SETTINGS_UPDATER_USER_LOG = "mlcore.updater.log";
        public const string SETTINGS_GIFT_APP_LOG = "mlcore.gift.log";
        public const string SETTINGS_GIFT_USER_LOG = "mlcore.gift.log";
        public const string SETTINGS_TIMER_GET_PROFILE = "mlcore.timer.profile";
        public const string SETTINGS_TIMER_TOAST = "mlcore.timer.toast";
        public const string IMAGE_STOCKER_LOG = "mlcore.imagestocker.log";

        public const string SETTINGS_CALTETIX_PC_DEVICE = "NECPC";		// [2021/02/19] PCデバイス取得不具合対応

        #region APIアクセス用プロパティ
        public const string API_HOST = "https://api.swservice.example";
        public const string API_URL_GetCheckList = "rest/getChecklistByProfileID";
        public const string API_URL_GetProfileState = "rest/getProfileState";
        public const string API_URL_LookupProfile = "rest/lookupProfile";
        public const string API_URL_LookupSelfUpdater = "rest/lookupUpdaterByComponentID";
        public const string API_URL_LookupUpdater = "rest/lookupUpdaterByID";
        public const string API_URL_LookupLavieGift = "rest/lookupLavieGiftByID";
        public const string API_URL_QueryResult = "rest/queryResult";
        public const string API_URL_QueryResultGift = "rest/queryResultLavieGift";
        public const string API_URL_GetLavieGifts = "rest/getLavieGiftList";
        public const string API_VERSION = "20170331";
        public const string API_VERSION11 = "20110601";
        /// <summary>
        /// Joining two literals still yields a compile-time constant, so this can stay const.
        /// </summary>
        public const string API_VERSION20 = "202009" + "01";
        public const string API_XML_SystemManagedData = "SystemManagedData.xml";
        /// <summary>
        /// The {0} and {1} placeholders in these patterns are meant to be filled with string.Format
        /// before use.
        /// </summary>
        public const string API_XML_GetCheckList = "GetCheckList.{0}.xml";
        public const string API_XML_GetGiftCheckList = "GetGiftCheckList.{0}.xml";
        public const string API_XML_GetProfileState = "GetProfileState.xml";
        public const string API_XML_LookupProfile = "LookupProfile.xml";
        public const string API_XML_LookupSelfUpdater = "LookupSelfUpdater.xml";
        public const string API_XML_LookupUpdater = " LookupUpdater.{0}.{1}.xml";
        public const string API_XML_LookupGift = " LookupGift.{0}.{1}.xml";
        public const string API_XmlNameSpace = @"http://specs.smartupdate.jp/";
        /// <summary>
        /// Relative fragments ending in a backslash; they only form a usable path once combined
        /// with a base folder.
        /// </summary>
        public const string FOLDER_XmlOutput = @"SUWORK\Data\";
        public const string FOLDER_XmlResponseOutput = @"SUWORK\Data\Updaters\";
        public const string FOLDER_DownLoad = @"SUWORK\Data\Download\";
        #endregion

        #region セルフアップデート用プロパティ
        public const string API_LOADER_VERSION = "20120423";
        public const string FOLDER_LOADER_Base = @"LAVIE Wiz Installer\";
        public const string FOLDER_LOADER_Backup = @"Backup\";
        public const string FOLDER_LOADER_Download = @"Download\";
        public const string FOLDER_LOADER_XML = "Data";
        /// <summary>
        /// LavieWizUpdate.zip
        /// </summary>
        public const string PACKAGE_StandaloneFileName = "LavieWizUpdate.zip";
        /// <summary>
        /// Dependency Library整合性チェック用フォルダ名
        /// </summary>
        public const string PACKAGE_HashFolder = "{5CBA7FDF-1350-4B3F-927B-DF2FC99F782C}";
        public const string ANALYTICS_ModuleName = @"mlanalyticsswitch.exe";
        #endregion


        public const string FOLDER_Agreement = @"SUWORK\agree\";
        public const string FILE_Agreement   = "agree.dat";
		public const string FILE_AgreementSU = "agree_su.dat";
		public const string FILE_DisableSU = "disable_su.dat";
        /// <summary>
        /// Program compares this file's creation time plus OobeStartDelay minutes against the
        /// current time to postpone updating right after setup.
        /// </summary>
        public const string FILE_Oobe = "oobeEnd.dat";

        //2024/6/7 CMS移設、ドメイン変更。
        public const string MEAS_GASettingURL = "https://download.swservice.example/ext/setting/ga4_setting.json";

        public const int HTTP_ServerTimeout = 5;
        public const int HTTP_DLRetryCount = 1;
    }
}
