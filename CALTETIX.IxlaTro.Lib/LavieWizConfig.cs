namespace CALTETIX.IxlaTro
{
    /// <summary>
    /// LAVIE Wiz 定数管理クラス
    /// </summary>
    class LavieWizConfig
    {
        /// <summary>
        /// アプリ案内情報管理定数
        /// </summary>

        // ★ !! 注意 !!
        // これらの情報を変更する場合は、システム全体への影響を考慮の上、十分にテストを行ったうえで
        // 変更してください。


        #region アプリ
        #region 案内アプリ
        /// <summary>
        /// UWP App nameプロパティ
        /// </summary>
        public const string UIASSEMBLYNAME = "LAVIEアップデート";


        /// <summary>
        /// UWP App URIスキーム
        /// </summary>
        public const string UIURISCHEME = "laviewiz:";

        /// <summary>
        /// UWP App PackageFamilyName
        /// </summary>
        public const string UIPACKAGEFAMILYNAME = "YOUR_PACKAGE_NAME_YOUR_PUBLISHER_ID"; 


        /// <summary>
        /// PublisherID MicrosoftID
        /// </summary>
        public const string PUBLISHERID = "YOUR_PUBLISHER_ID";      // = PackageFamilyName の末尾
        #endregion

        #region コアアプリ
        /// <summary>
        /// Desktop App Assemblyプロパティ
        /// </summary>
        public const string COREASSEMBLYNAME = "SmartUpdate";


        /// <summary>
        /// Desktop App 起動EXEファイル名
        /// </summary>
        public const string COREEXEFILE = "SmartUpdate.exe";


        /// <summary>
        /// Desktop App レジストリ ShellOpenCommand keyname
        /// </summary>
        public const string COREURISCHEME = "laviewiz32:";

        public const string COREURIPROTOCOL = "LAVIE Wiz Desktop App";

#endregion


        #endregion

        #region Synchonization
        /// <summary>
        /// UWP セマフォープレフィクス
        /// </summary>
        public const string UISEMAPHORENAME = "7881D0EC-F617-4C19-8E9F-92B8C602618F-lavie-wiz-uwp";


        /// <summary>
        /// Desktop セマフォ―名
        /// </summary>
        public const string CORESEMAPHORENAME = "7BBAE606-3D3A-40AA-85BE-D818AF6B7DBF-lavie-wiz-core";
        #endregion


        
        #region ショートカット
        /// <summary>
        /// スタートメニューショートカット名
        /// </summary>
        public const string SHORTCUTNAME = "LAVIE Wiz ヘルプ";



        #endregion

        #region Toast
        /// <summary>
        /// アプリケーションユーザーモデルID
        /// </summary>
        public const string TOASTAUMID = "CALTETIX.IxlaTro.Core.1.0.0";

        /// <summary>
        /// Toast COMサーバー用GUID
        /// </summary>
        public const string TOASTCSGUID = "74A7AA0B-26F0-4798-812C-D0C9D704BC55";

        #endregion

        #region タスクトレイ
        /// <summary>
        /// 名前
        /// </summary>
        public const string NOTIFY_ICON_NAME = "LAVIE Wiz";

        #endregion

        #region ヘルプ
        /// <summary>
        /// ヘルプページのURI
        /// </summary>
        public const string HELP_URI = "https://help.updateservice.example/help/3.3/index.html";
        #endregion

        #region アプリ通信用の設定
        #region アプリが自動で通信する設定
        /// <summary>
        /// ローダーから情報を取得するためのステータスコード
        /// </summary>
        public const string LOADERSTATUSCODE = "LoaderStatusCode";
#endregion

        #region 廃止予定
        /// <summary>
        /// 本体アプリスタートアップ用
        /// </summary>
        public const string STARTERREGISTRYNAME = "LAVIE Wiz Starter";
        #endregion

        #region アプリ間通信用のオブジェクト（SU連携）
        /// <summary>
        /// UWP 連携用バックグラウンドサービスアプリコネクション名
        /// </summary>
        public const string UIBRIDGEAPPSERVICE = "BridgeAppService";
        #endregion

        #endregion

        #region 画面制御パラメータ
        /// <summary>
        /// ギフト画面の固定値
        /// </summary>
        public const string UIURI_PAGE_GIFT = "Gift";


        /// <summary>
        /// 更新予定画面の固定値
        /// </summary>
        public const string UIURI_PAGE_UPDATE = "Update";


        /// <summary>
        /// 設定画面の固定値
        /// </summary>
        public const string UIURI_PAGE_SETTINGS = "Configuration";


        /// <summary>
        /// ヘルプ画面の固定値
        /// </summary>
        public const string UIURI_PAGE_HELP = "Help";

        #region ページパラメータ
        /// <summary>
        /// 新着一覧画面for ギフト
        /// </summary>
        public const string UIURI_GIFT_NEW = "新着";
        /// <summary>
        /// 削除済み一覧画面 for ギフト
        /// </summary>
        public const string UIURI_GIFT_TRASH = "削除済み";
        /// <summary>
        /// 履歴一覧 for ギフト
        /// </summary>
        public const string UIURI_GIFT_HISTORY = "履歴";

        #endregion
        #endregion

        #region 設定ファイル名
        /// <summary>
        /// Core設定ファイル名
        /// </summary>
        public const string SETTINGS_CORE_CONFIG = @"mlcore.config";
        /// <summary>
        /// Coreユーザーデータ保存用ファイル名
        /// </summary>
        public const string SETTINGS_CORE_USER = @"mlcore.user";
        /// <summary>
        /// 本体アップデータログファイル名
        /// </summary>
        public const string SETTINGS_UPDATER_LOG = @"mlcore.updater.log";
        /// <summary>
        /// 更新箇所アップデータログファイル名
        /// </summary>
        public const string SETTINGS_UPDATER_USER_LOG = @"mlcore.updater.log";
        /// <summary>
        /// ギフトアップデータログファイル名
        /// </summary>
        public const string SETTINGS_GIFT_APP_LOG = @"mlcore.gift.log";
        /// <summary>
        /// ギフトアップデータログファイル名
        /// </summary>
        public const string SETTINGS_GIFT_USER_LOG = @"mlcore.gift.log";
        /// <summary>
        /// 定期取得タイマー設定ファイル名
        /// </summary>
        public const string SETTINGS_TIMER_GET_PROFILE = @"mlcore.timer.profile";
        /// <summary>
        /// Toast表示タイマー設定ファイル名
        /// </summary>
        public const string SETTINGS_TIMER_TOAST = @"mlcore.timer.toast";
        /// <summary>
        /// ImageStockerログファイル名
        /// </summary>
        public const string IMAGE_STOCKER_LOG = @"mlcore.imagestocker.log";
        #endregion

        #region デバイス識別名
        /// <summary>
        /// デバイス識別用文字列 - Set in Profile
        /// </summary>
        public const string SETTINGS_CALTETIX_PC_DEVICE = "NECPC";
        #endregion


        /// <summary>
        /// API用定数
        /// </summary>
        #region APIの通信設定
        /// <summary>
        /// API通信先ホスト
        /// </summary>
        public const string API_HOST = "https://api.updateservice.example"; // 本番用

        public const string API_URL_GetCheckList = "rest/getChecklistByProfileID";
        public const string API_URL_GetProfileState = @"rest/getProfileState";
        public const string API_URL_LookupProfile = @"rest/lookupProfile";
        public const string API_URL_LookupSelfUpdater = @"rest/lookupUpdaterByComponentID";
        public const string API_URL_LookupUpdater = @"rest/lookupUpdaterByID";
        public const string API_URL_LookupLavieGift = @"rest/lookupLavieGiftByID";
        public const string API_URL_QueryResult = @"rest/queryResult";
        public const string API_URL_QueryResultGift = @"rest/queryResultLavieGift";
        public const string API_URL_GetLavieGifts = "rest/getLavieGiftList";
        public const string API_VERSION = @"20170331";
        public const string API_VERSION11 = @"20110601";
        public const string API_VERSION20 = @"20200901";
        #endregion
        #region API_Configファイル設定
        /// <summary>
        /// システムリプライ用システムファイル名
        /// </summary>
        public const string API_XML_SystemManagedData = @"SystemManagedData.xml";
        /// <summary>
        /// 取得対応リスト用XMLファイル名
        /// </summary> 
        public const string API_XML_GetCheckList = "GetCheckList.{0}.xml";
        public const string API_XML_GetGiftCheckList = "GetGiftCheckList.{0}.xml";
        /// <summary>
        /// プロファイル情報ステータス用XMLファイル名
        /// </summary>
        public const string API_XML_GetProfileState = @"GetProfileState.xml";
        /// <summary>
        /// プロファイル情報用XMLファイル名
        /// </summary>
        public const string API_XML_LookupProfile = @"LookupProfile.xml";
        /// <summary>
        /// Core自更新更新情報用XMLファイル名
        /// </summary>
        public const string API_XML_LookupSelfUpdater = @"LookupSelfUpdater.xml";
        /// <summary>
        /// 単体アップデータ用XMLファイル名テンプレート
        /// </summary>
        public const string API_XML_LookupUpdater = @" LookupUpdater.{0}.{1}.xml";
        /// <summary>
        /// 単体ギフト用XMLファイル名テンプレート
        /// </summary>
        public const string API_XML_LookupGift = @" LookupGift.{0}.{1}.xml";
        /// <summary>
        /// 結果リプライ用XMLフォーマットnamespace名
        /// </summary>
        public const string API_XmlNameSpace = @"http://specs.updateservice.example/";
        #endregion

        #region フォルダ関係
        /// <summary>
        /// レスポンスXMLの出力先
        /// </summary>
        public const string FOLDER_XmlOutput = @"SUWORK\Data\";
        /// <summary>
        /// レスポンスXMLの出力先
        /// </summary>
        public const string FOLDER_XmlResponseOutput = @"SUWORK\Data\Updaters\";
        /// <summary>
        /// ダウンロードファイルの出力先
        /// </summary>
        public const string FOLDER_DownLoad = @"SUWORK\Data\Download\";
        #endregion

        #region ローダーMSI用
        #region ローダー用 API関連
        /// <summary>
        /// API仕様バージョン
        /// </summary>
        public const string API_LOADER_VERSION = @"20120423";


        #endregion

        #region ローダー動作関連
        /// <summary>
        /// ベースフォルダ生成先
        /// </summary>
        public const string FOLDER_LOADER_Base = @"LAVIE Wiz Installer\";

        /// <summary>
        /// Backupフォルダ
        /// </summary>
        public const string FOLDER_LOADER_Backup = @"Backup\";

        /// <summary>
        /// Downloadフォルダ
        /// </summary>
        public const string FOLDER_LOADER_Download = @"Download\";

        /// <summary>
        /// XMLフォルダ
        /// </summary>
        public const string FOLDER_LOADER_XML = @"Data";
        #endregion

        #region パッケージの格納先・名称
        #region リソースパッケージ名本番
        /// <summary>
        /// ローダーリソースコアパッケージファイル名 
        /// </summary>
        public const string PACKAGE_StandaloneFileName = @"LavieWizUpdate.zip";
        #endregion

        /// <summary>
        /// リソースコアパッケージハッシュ値置き場
        /// </summary>
        public const string PACKAGE_HashFolder = @"{5CBA7FDF-1350-4B3F-927B-DF2FC99F782C}";
        #endregion
        #endregion

        #region 解析情報採取 
        /// <summary>
        /// module
        /// </summary>
        public const string ANALYTICS_ModuleName = @"mlanalyticsswitch.exe";
        #endregion

        #region 利用に関する同意確認
        /// <summary>
        /// 同意ファイルフォルダ
        /// </summary>
        public const string FOLDER_Agreement = @"SUWORK\agree\";

        /// <summary>
        /// LAVIE Wizの同意ファイル名
        /// </summary>
        public const string FILE_Agreement = @"agree.dat";

        /// <summary>
        /// SUの同意ファイル名
        /// </summary>
        public const string FILE_AgreementSU = @"agree_su.dat";

        /// <summary>
        /// SUの同意OFFファイル名
        /// </summary>
        public const string FILE_DisableSU = @"disable_su.dat";

        /// <summary>
        /// 初回表示完了ファイル名
        /// </summary>
        public const string FILE_Oobe = @"oobeEnd.dat";

        #endregion

        #region MEAS連携設定

        public const string MEAS_GASettingURL = @"https://download.updateservice.example/ext/setting/ga4_setting.json";
        #endregion

        /// <summary>
        /// Httpタイムアウト設定（秒）
        /// </summary>
        public const int HTTP_ServerTimeout = 5;

        /// <summary>
        /// DLリトライ回数
        /// </summary>
        public const int HTTP_DLRetryCount = 1;
    }
}
