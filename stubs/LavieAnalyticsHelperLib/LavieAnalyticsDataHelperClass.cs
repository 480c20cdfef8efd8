// Stand-in for the LAVIE analytics switch COM library (LavieAnalyticsHelperLib).
// Keeps the two switches in the current user's registry, HKCU\Software\CALTETIX\LavieAnalytics,
// values DataCollection / DataUploading (1 or 0), where a run can read them.
using Microsoft.Win32;

namespace LavieAnalyticsHelperLib
{
    public class LavieAnalyticsDataHelperClass
    {
        const string Key = @"Software\CALTETIX\LavieAnalytics";

        public bool DataCollection { get => Get(nameof(DataCollection)); set => Set(nameof(DataCollection), value); }

        public bool DataUploading { get => Get(nameof(DataUploading)); set => Set(nameof(DataUploading), value); }

        static bool Get(string name) => (int)(Registry.CurrentUser.OpenSubKey(Key)?.GetValue(name) ?? 0) != 0;

        static void Set(string name, bool value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
                key.SetValue(name, value ? 1 : 0, RegistryValueKind.DWord);
        }
    }
}
