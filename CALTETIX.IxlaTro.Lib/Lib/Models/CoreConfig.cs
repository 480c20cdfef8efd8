using CALTETIX.IxlaTro.Lib.Helpers;
using System;

namespace CALTETIX.IxlaTro.Lib.Models
{
    /// <summary>
    /// Core の設定（ProgramData の mlcore.config）
    /// </summary>
    public class CoreConfig : SettingsManager<CoreConfig>.SettingsBase
    {
        private static readonly Lazy<CoreConfig> _Instance = new Lazy<CoreConfig>(
            () => SettingsManager<CoreConfig>.Register(LavieWizConfig.SETTINGS_CORE_CONFIG, AppConfig.SpecialFolder.ProgramData));

        public static CoreConfig Instance => _Instance.Value;

        /// <summary>SmartUpdate API の通信先ホスト</summary>
        public string ApiHost { get; set; } = LavieWizConfig.API_HOST;

        /// <summary>更新に必要なディスクの空き容量（MB）</summary>
        public int AvailableFreeSpace { get; set; } = 1024;

        /// <summary>ダイアログを自動で閉じるまでの時間（秒）</summary>
        public int DialogAutoCloseDurationl { get; set; } = 30;
    }
}
