using CALTETIX.IxlaTro.Lib.Helpers;
using System;
using System.Diagnostics;
using System.IO;

namespace CALTETIX.IxlaTro.Lib.Models
{
    /// <summary>
    /// LAVIE Wiz のフォルダと Core の実行ファイル情報
    /// </summary>
    public class AppConfig
    {
        public enum SpecialFolder
        {
            ApplicationData,
            LocalAppData,
            ProgramData,
            UwpAppLocal,
        }

        /// <summary>
        /// 実行ファイルの情報
        /// </summary>
        public class ExeInfo
        {
            public string Path { get; set; }
            public string FileVersion { get; set; }
            public string CompanyName { get; set; }
            public DateTime? CreationDate { get; set; }
        }

        public static AppConfig Instance => Singleton<AppConfig>.Instance;

        /// <summary>
        /// 設定・ログの保存フォルダ（なければ作成する）
        /// </summary>
        public string this[SpecialFolder folder]
        {
            get
            {
                string path;
                switch (folder)
                {
                    case SpecialFolder.ApplicationData:
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LavieWizConfig.COREASSEMBLYNAME);
                        break;
                    case SpecialFolder.LocalAppData:
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LavieWizConfig.COREASSEMBLYNAME);
                        break;
                    case SpecialFolder.UwpAppLocal:
                        // UWPアプリの ms-appdata:///local/
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", LavieWizConfig.UIPACKAGEFAMILYNAME, "LocalState");
                        break;
                    default:
                        path = CoreDataFolder;
                        break;
                }
                return DirectoryEx.Create(path);
            }
        }

        /// <summary>
        /// 実行ファイルの情報（"Core": SmartUpdate.exe）
        /// </summary>
        public ExeInfo this[string name]
        {
            get
            {
                if (name != "Core")
                {
                    return null;
                }
                var info = new ExeInfo { Path = Path.Combine(CoreDataFolder, "SUMAIN", LavieWizConfig.COREEXEFILE) };
                if (File.Exists(info.Path))
                {
                    var vi = FileVersionInfo.GetVersionInfo(info.Path);
                    info.FileVersion = vi.FileVersion;
                    info.CompanyName = vi.CompanyName;
                    info.CreationDate = File.GetCreationTime(info.Path);
                }
                return info;
            }
        }

        /// <summary>
        /// CommonAppData\SmartUpdate
        /// </summary>
        public static string CoreDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LavieWizConfig.COREASSEMBLYNAME);
    }
}
