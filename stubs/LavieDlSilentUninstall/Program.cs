// Stand-in for the old LAVIE Wiz uninstaller (LavieDlSilentUninstall.exe) that Update3200 runs.
// Removes the folder named by LAVIE_UNINSTALL_TARGET (the old installation) and records
// each run in LavieDlSilentUninstall.log in the current folder.
using System;
using System.IO;

namespace LavieDlSilentUninstall
{
    class Program
    {
        static int Main(string[] args)
        {
            var target = Environment.GetEnvironmentVariable("LAVIE_UNINSTALL_TARGET");
            if (!string.IsNullOrEmpty(target) && Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }
            File.AppendAllText("LavieDlSilentUninstall.log", $"uninstalled {target} {string.Join(" ", args)}\n");
            return 0;
        }
    }
}
