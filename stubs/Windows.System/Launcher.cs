// Stand-in for the UWP Launcher API (Windows.System.Launcher): hands the URI to the desktop's
// URI handler (xdg-open), as Windows hands it to the app registered for its scheme.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Windows.System
{
    public class LauncherOptions
    {
        public bool TreatAsUntrusted { get; set; }
    }

    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri, LauncherOptions options)
        {
            return Task.Run(() =>
            {
                using (var p = Process.Start(new ProcessStartInfo("xdg-open", uri.OriginalString) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            });
        }
    }
}
