/*
 * Holds per-user settings that are saved as JSON through SettingsManager, and reaches the
 * registered object through a static accessor. The EULA flag is kept in step with SUCompatible: a
 * read takes on an acceptance found there and saves it, and a write pushes the new value there and
 * saves. On initialization, the version, company name and creation date of the "Core" entry in
 * AppConfig are copied into properties that JSON skips. So they always describe what is loaded
 * now, never what was saved before.
 */
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System;

namespace CALTETIX.IxlaTro.Core.Models
{
    public class UserSettings : SettingsManager<UserSettings>.SettingsBase
    {
        private bool? _EULA;

        /// <summary>
        /// 設定情報管理クラスのインスタンスを取得する
        /// </summary>
        public static UserSettings Instance
        {
            get
            {
                // Throws if UserSettings has not yet been registered with SettingsManager, because
                // that accessor indexes its dictionary directly.
                return SettingsManager<UserSettings>.Instance;
            }
        }

        /// <summary>
        /// EULAの承認状態
        /// 未承認の場合は互換設定で承認済みであればそれを引き継ぐ
        /// </summary>
        public bool? EULA
        {
            get
            {
                // Only an unset or false local value consults SUCompatible. A true found there
                // turns null or false into true and saves the file at once, so reading this getter
                // can write to disk.
                if(_EULA == null || !(bool)_EULA)
                {
                    if (SUCompatible.EULA != null)
                    {
                        if((bool)SUCompatible.EULA)
                        {
                            _EULA = true;
                            Write();
                        }
                    }
                }
                return _EULA;
            }
            set
            {
                // Null is ignored, so the flag can never go back to unset. An equal value skips
                // both the SUCompatible update and the save.
                if (value != null && _EULA != value)
                {
                    _EULA = value;
                    SUCompatible.EULA = value;
                    Write();
                }
            }
        }

        /// <summary>
        /// ロード済みのDLファイルのバージョン
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string DLVersion { get; set; }

        /// <summary>
        /// ロード済みのDLファイルの製造社名
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string DLCompanyName { get; set; }

        /// <summary>
        /// ロード済みのDLファイルの作成日時
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime? DLCreationDate { get; set; }

        /// <summary>
        /// These defaults survive loading whenever the JSON file lacks the key, because
        /// deserialization starts from a new instance and sets only the keys that are present.
        /// </summary>
        public string UserName { get; set; } = $"{Environment.UserName}@{Environment.UserDomainName}";
        public int ToastReinform { get; set; } = 120;
        public string ToastPosition { get; set; } = "RightBottom";
        public bool UserUpdate { get; set; } = true;
        public bool AutoUpdate { get; set; } = true;
        public bool UseScreenTime { get; set; } = true;
        public bool UseNotification { get; set; } = true;
        public string NotificationTheme { get; set; } = string.Empty;
        public string IsFirstNotification { get; set; } = string.Empty;
        public int AutoReturnTime { get; set; } = 10800;

        /// <summary>
        /// 初期化
        /// </summary>
        public override void OnInit()
        {
            base.OnInit();

            // ロード済みのDLバージョンを保持する
            var dl = AppConfig.Instance?["Core"];
            // When AppConfig has no "Core" entry, the three DL properties stay null.
            if(dl != null)
            {
                DLVersion = dl.FileVersion;
                DLCompanyName = dl.CompanyName;
                DLCreationDate = dl.CreationDate;
            }
        }
    }
}
