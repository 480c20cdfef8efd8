/*
 * Entry point of the loader. It enforces a single instance through a named semaphore, registers
 * the user settings, and picks a mode from the arguments. It then kills the running core and runs
 * uninstall, install or update. When not an administrator, it relaunches itself elevated with
 * "-admin" and waits, so the real work happens in the elevated child. In Update mode the order is:
 * EULA check, setup-end delay, CheckUpdate, Download, toast (first pass only), elevation, then
 * Install. Every path ends in Environment.Exit, and exceptions are swallowed.
 */
using CALTETIX.IxlaTro.Core.Models;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Lib.Services;
using CALTETIX.IxlaTro.Loader.Services;
using UpdateService = CALTETIX.IxlaTro.Loader.Services.UpdateService;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace CALTETIX.IxlaTro.Loader
{
    class Program
    {
        /// <summary>
        /// With an initial and maximum count of 1, a second loader sees created as false and exits
        /// with -1.
        /// </summary>
        const string SemaphoreName = "3CB5230E-B80D-4CDF-805C-7E3AD3D0EAC9-lavie-wiz-loader";
        /// <summary>
        /// Example: a marker created at 10:00 makes any update run before 11:20 only launch the
        /// core and exit.
        /// </summary>
        const int OobeStartDelay = 80; //minute

        enum ExecModes { Update, Install, Uninstall };

        [STAThread]
        static void Main(string[] args)
        {
            using (var semaphore = new Semaphore(1, 1, SemaphoreName, out var created))
            {
                try
                {
                    if (!created)
                    {
                        Environment.Exit(-1);
                    }

                    // Registration must come before the EULA read in the Update branch, which goes
                    // through SettingsManager<UserSettings>.Instance.
                    SettingsManager<UserSettings>.Register(LavieWizConfig.SETTINGS_CORE_USER, AppConfig.SpecialFolder.ApplicationData, false);

                    ExecModes mode = ParseArgs(args);

                    var service = new UpdateService();
                    if (mode == ExecModes.Update)
                    {
                        // This check runs before ShutdownCore, so in Update mode a live core
                        // semaphore stops the loader without killing anything. Install and
                        // Uninstall kill the core regardless.
                        if (Semaphore.TryOpenExisting(LavieWizConfig.CORESEMAPHORENAME, out var _))
                        {
                            Environment.Exit(-1);
                        }
                    }
                    service.ShutdownCore();

                    switch (mode)
                    {
                        case ExecModes.Uninstall:
                            // A non-elevated process never reaches Uninstall here: RestartIfNeed
                            // relaunches as "-uninstall -admin" and exits.
                            RestartIfNeed(mode, semaphore);
                            service.Uninstall();
                            Environment.Exit(0);
                            break;

                        case ExecModes.Update:
                            var eula = SettingsManager<UserSettings>.Instance.EULA;
                            // EULA is tested with patterns: an explicit false exits here, while
                            // null continues but is caught at the skip check below, so only true
                            // can reach Install.
                            if (eula is false)
                            {
                                Environment.Exit(0);
                            }

                            //OOBE中
                            var oobeEndFile = new FileInfo(Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LavieWizConfig.COREASSEMBLYNAME), LavieWizConfig.FOLDER_Agreement), LavieWizConfig.FILE_Oobe));
                            if(oobeEndFile.Exists == true)
                            {
                                if(DateTime.Now < (oobeEndFile.CreationTime.AddMinutes(OobeStartDelay)))
                                {
                                    // Environment.Exit inside the lambda ends the process, so none
                                    // of the update steps below run during the delay window.
                                    AsyncHelper.RunSync(async () =>
                                    {
                                        await service.LaunchUriAsync(LavieWizConfig.COREURISCHEME);
                                        Environment.Exit(0);
                                    });
                                }
                            }

                            AsyncHelper.RunSync(async () =>
                            {
                                // skipInstall becomes true if either CheckUpdate or Download
                                // reports false; in that case the core is launched instead of
                                // installing.
                                var skipInstall = !await service.CheckUpdate();
                                if (!skipInstall)
                                {
                                    skipInstall = !await service.Download();
                                }
                                if (skipInstall || eula is null)
                                {
                                    await service.LaunchUriAsync(LavieWizConfig.COREURISCHEME);
                                    Environment.Exit(0);
                                }
                            });
                            // Only the non-elevated first pass shows the toast. The elevated child
                            // carries "-admin" and repeats the EULA, delay, check and download
                            // steps before installing.
                            if (!Reboot(args))
                            {
                                ToastNotificationService.Instance.ShowInstallNotification();
                            }

                            RestartIfNeed(mode, semaphore);
                            AsyncHelper.RunSync(async () =>
                            {
                                await service.Install();
                                Environment.Exit(0);
                            });
                            break;

                        case ExecModes.Install:
                            RestartIfNeed(mode, semaphore);
                            AsyncHelper.RunSync(async () =>
                            {
                                await service.Install();
                                Environment.Exit(0);
                            });
                            break;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 管理者権限必要時、再起動する
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="semaphore"></param>
        /// <returns></returns>
        private static bool RestartIfNeed(ExecModes mode, Semaphore semaphore)
        {
            // Setting the principal policy makes Thread.CurrentPrincipal a WindowsPrincipal, which
            // the cast on the next line needs.
            Thread.GetDomain().SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            var wp = (WindowsPrincipal)Thread.CurrentPrincipal;
            if (!wp.IsInRole(WindowsBuiltInRole.Administrator))
            {
                // Releasing the semaphore before starting the child lets the child create the name
                // itself. Otherwise it would see created as false and exit with -1.
                semaphore.Dispose();
                try
                {
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = Process.GetCurrentProcess().MainModule.FileName;
                        p.StartInfo.Verb = "RunAs";
                        p.StartInfo.UseShellExecute = true;
                        // Example: Update gives "-update -admin". ParseArgs ignores "-update" and
                        // falls back to Update, so the mode still survives the relaunch.
                        p.StartInfo.Arguments = $"-{mode.ToString().ToLower()} -admin";
                        p.Start();
                        // The parent waits for the elevated child and then exits with 0, whatever
                        // the child's exit code was.
                        p.WaitForExit();
                    }
                    Environment.Exit(0);
                }
                catch (Exception)
                {
                    Environment.Exit(-1);   // 昇格できなければ、権限なしで続けない
                }
                return false;
            }
            return true;
        }

        private static ExecModes ParseArgs(string[] args)
        {
            //パラメータなしはUpdate
            var mode = ExecModes.Update;
            // Later arguments override earlier ones, so "-install -uninstall" yields Uninstall;
            // unrecognised arguments are ignored.
            foreach (var arg in args)
            {
                switch (arg)
                {
                    case "-install": mode = ExecModes.Install; break;
                    case "-uninstall": mode = ExecModes.Uninstall; break;
                }
            }
            return mode;
        }

        private static bool Reboot(string[] args)
        {
            // Exact, case-sensitive match; it identifies the elevated child started by
            // RestartIfNeed.
            return args.FirstOrDefault(a => a == "-admin") is not null;
        }
    }
}
