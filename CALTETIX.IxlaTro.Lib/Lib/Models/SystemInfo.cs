using CALTETIX.IxlaTro.Lib.Helpers;
using System;
using System.Globalization;
using System.IO;
using System.Management;

namespace CALTETIX.IxlaTro.Lib.Models
{
    /// <summary>
    /// WMI から取得するPCの情報（取得できない項目は空文字）
    /// </summary>
    public class WMI
    {
        public static WMI Instance => Singleton<WMI>.Instance;

        public string modelNo { get; } = Query("Win32_ComputerSystem", "Model");
        public string lang { get; } = CultureInfo.CurrentUICulture.Name;
        public string laneNo { get; } = LavieWizConfig.SETTINGS_CALTETIX_PC_DEVICE;

        public static string Query(string classname, string property)
        {
            try
            {
                using (var cls = new ManagementClass(classname))
                {
                    foreach (var obj in cls.GetInstances())
                    {
                        return obj[property]?.ToString() ?? string.Empty;
                    }
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }
    }

    /// <summary>
    /// プロファイルの照会に使うPCデバイスの情報
    /// </summary>
    public class NECPC
    {
        public static NECPC Instance => Singleton<NECPC>.Instance;

        public string ManufactureName { get; } = WMI.Query("Win32_ComputerSystem", "Manufacturer");
        public string ModelNo => WMI.Instance.modelNo;
        public string LaneNo => WMI.Instance.laneNo;
    }

    public static class SystemResourceMonitor
    {
        /// <summary>
        /// 作業フォルダのドライブの空き容量（MB）
        /// </summary>
        public static long DiscFreeSpace => new DriveInfo(Path.GetPathRoot(AppConfig.Instance[AppConfig.SpecialFolder.ProgramData])).AvailableFreeSpace / (1024 * 1024);
    }

    /// <summary>
    /// SmartUpdate 互換の利用同意（SUWORK\agree\ の agree_su.dat / disable_su.dat）
    /// </summary>
    public static class SUCompatible
    {
        private static string AgreeFile => Path.Combine(AppConfig.CoreDataFolder, LavieWizConfig.FOLDER_Agreement, LavieWizConfig.FILE_AgreementSU);
        private static string DisableFile => Path.Combine(AppConfig.CoreDataFolder, LavieWizConfig.FOLDER_Agreement, LavieWizConfig.FILE_DisableSU);

        /// <summary>true: 同意済み、false: 同意OFF、null: 未回答</summary>
        public static bool? EULA
        {
            get
            {
                if (File.Exists(AgreeFile)) return true;
                if (File.Exists(DisableFile)) return false;
                return null;
            }
            set
            {
                if (value == null) return;
                DirectoryEx.Create(Path.GetDirectoryName(AgreeFile));
                File.WriteAllText(value.Value ? AgreeFile : DisableFile, string.Empty);
                FileEx.Delete(value.Value ? DisableFile : AgreeFile);
            }
        }
    }
}
