/*
 * Shows the install toast from inside the loader process. It creates a theme window by type name
 * from the mltoast assembly and fills in title, comment, position and duration. The constructor
 * registers the user settings and writes the normalised theme back into the in-memory settings.
 * Any failure while showing the toast is swallowed, so the calling install flow continues.
 */
using CALTETIX.IxlaTro.Core.Models;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Toast;
using CALTETIX.IxlaTro.Toast.Theme;
using System;

namespace CALTETIX.IxlaTro.Loader.Services
{
    //トースト表示はIxlaTro Coreプロセスに依頼するように実装
    //だが、インストール、アンインストール中に表示するトーストは自己表示する必要あり
    public class ToastNotificationService
    {
        public static ToastNotificationService Instance => Singleton<ToastNotificationService>.Instance;

        /// <summary>
        /// Resolves the settings singleton on every access instead of caching it in a field.
        /// </summary>
        private UserSettings _UserSettings => SettingsManager<UserSettings>.Instance;

        public ToastNotificationService()
        {
            //Program.csでRegisterしているが、複雑なので安全策です。保存はLoader内では行わない事。
            //例えば「ユーザー怠慢」と「ファイル破損」が重なると、この保存で怠慢が上書きされてしまいます。
            SettingsManager<UserSettings>.Register(LavieWizConfig.SETTINGS_CORE_USER, AppConfig.SpecialFolder.ApplicationData, false);

            // Afterwards NotificationTheme is never blank or "default" in memory; e.g. "DEFAULT"
            // becomes "Cool".
            _UserSettings.NotificationTheme = Theme;
        }

        public string Theme
        {
            get
            {
                // ToLower makes the "default" test case-insensitive, so "Default" also maps to
                // "Cool".
                if (string.IsNullOrWhiteSpace(_UserSettings.NotificationTheme) ||
                    _UserSettings.NotificationTheme.ToLower() == "default")
                    return "Cool";

                return _UserSettings.NotificationTheme;
            }
        }

        /// <summary>
        /// インストール通知
        /// </summary>
        public void ShowInstallNotification()
        {
            Show(new ToastMessageModel
            {
                Title = Properties.Resources.Install_Notification_Title,
                Comment = Properties.Resources.Install_Notification_Description,
            });
        }

        /// <summary>
        /// Intentionally empty; the uninstall flow in Program calls no toast.
        /// </summary>
        public void ShowUninstallNotification()
        {
        }

        private void Show(ToastMessageModel message)
        {
            try
            {
                ShowToast();    // WPF が読み込めない環境の失敗もここで捕捉する
            }
            catch (Exception)
            {
            }

            void ShowToast()
            {
                // The theme string must name a class in the Toast.Theme namespace, e.g.
                // "CALTETIX.IxlaTro.Toast.Theme.Cool,mltoast". An unknown name makes Type.GetType
                // return null, and CreateInstance then throws; Show catches that exception.
                var t = (ToastLayeredWindow)Activator.CreateInstance(
                    Type.GetType($"CALTETIX.IxlaTro.Toast.Theme.{Theme},mltoast"));
                t.Position = StringEx.Convert<ToastPositions>(_UserSettings.ToastPosition, null);
                t.Duration = 30;
                t.DataContext = new ToastLayeredWindow.Model
                {
                    Title = message.Title, //得に指定なし
                    Comment = message.Comment, //得に指定なし
                };
                t.ShowToast();
            }
        }
    }

    /// <summary>
    /// Only Title and Comment are read by Show; ImagePath and MessageID are carried but not used in
    /// this class.
    /// </summary>
    public class ToastMessageModel
    {
        public string Title { get; set; }
        public string Comment { get; set; }
        public string ImagePath { get; set; }       //未指定
        public string MessageID { get; set; }       //未指定
    }
}
