/*
 * Runs a version-check tool and, only when it exits with code 1 within five minutes, kills
 * processes with two listed names, runs a silent uninstaller, then a silent installer, and shows a
 * message if the install succeeds. Each step changes the working directory to a sibling folder, so
 * the check, uninstaller and installer folders must sit side by side.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Update3200
{
    class Program
    {
        static void Main(string[] args)
        {
            Directory.SetCurrentDirectory("check");
            var checkprocess = Process.Start("LAVIEWizUWPVersionCheck.exe");
            checkprocess.WaitForExit(5 * 60 * 1000);
            // HasExited is tested first because reading ExitCode throws while the process is still
            // running after the timeout.
            if (checkprocess.HasExited && checkprocess.ExitCode == 1)
            {
                var names = new List<string>
                {
                    "LAVIEアップデート","SmartUpdate"
                };
                var killprocess = Process.GetProcesses().Where(prc => names.Contains(prc.ProcessName)).ToList();
                killprocess.ForEach(y => { y.Kill(); });
                Directory.SetCurrentDirectory("..");
                Directory.SetCurrentDirectory("uninstaller");
                var uninstallerprocess = Process.Start("LavieDlSilentUninstall.exe");
                uninstallerprocess.WaitForExit(5 * 60 * 1000);
                Thread.Sleep(5000);
                Directory.SetCurrentDirectory("..");
                Directory.SetCurrentDirectory("installer");
                var installed = false;
                // The installer with the longer file name is run when present, otherwise the other
                // one; both get /s.
                if(File.Exists("setup_SmartUpdate_211Q_LAInstall.exe"))
                {
                    var installerprocess = Process.Start("setup_SmartUpdate_211Q_LAInstall.exe", "/s");
                    // The && short-circuits, so ExitCode is read only if the process exited within
                    // five minutes.
                    installed = installerprocess.WaitForExit(5 * 60 * 1000) && installerprocess.ExitCode == 0;
                }
                else
                {
                    var installerprocess = Process.Start("setup_SmartUpdate_211Q.exe", "/s");
                    installed = installerprocess.WaitForExit(5 * 60 * 1000) && installerprocess.ExitCode == 0;
                }
                if (installed)
                    MessageBox.Show("インストールが完了しました。", "LAVIE Wiz");
            }
        }
    }
}
