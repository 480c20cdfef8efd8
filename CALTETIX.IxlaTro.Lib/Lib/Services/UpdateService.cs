/*
 * Runs a batch of updaters for one UpdateOperation and then reports the batch outcome. The
 * constructor picks the targets from the shared system data and asks SmartUpdateAPIClient to
 * prevent sleep, which Dispose releases, so each instance should be disposed. UpdateAsync walks
 * the targets in order. Each normal updater goes through download, disk, message, EULA and
 * drive-eject steps, then installation and a server result query, while gift entries take a
 * shorter command-and-query path. Each step reports through the IUpdateMonitor, whose cancellation
 * check and Problem wait let the user stop or pause between steps. ReportAsync afterwards reads
 * each updater's State and opens a result page in the browser.
 */
using Microsoft.Win32;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Services
{
    public class UpdateService : IDisposable
    {
        /// <summary>
        /// Clone taken at construction, and ReportAsync reads the profile from it, whereas
        /// MakeTarget reads SMD.Instance directly.
        /// </summary>
        SystemManagedData _SMD;
        IUpdateMonitor _UM;
        public static ReaderWriterLockSlim LockObj = new ReaderWriterLockSlim();

        /// <summary>
        /// Flags for SetThreadExecutionState. Combining Continuous with SystemRequired or
        /// DisplayRequired keeps the request in force until a later call with Continuous alone
        /// clears it.
        /// </summary>
        [Flags]
        public enum ExecutionState : uint
        {
            Null = 0,
            SystemRequired = 1,
            DisplayRequired = 2,
            Continuous = 0x80000000,
        }

        [DllImport("kernel32.dll")]
        internal static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

        /// <summary>
        /// MCI command-string interface that EjectOptDrive uses to open, eject and close CD drives
        /// by text commands.
        /// </summary>
        [DllImport("winmm", CharSet = CharSet.Auto)]
        internal static extern int mciSendString(string command, StringBuilder buffer, int bufferSize, IntPtr hwndCallback);

        /// <summary>
        /// Accumulates across updaters with |=, so once one successful updater needs a reboot,
        /// every later success report in the same run also passes true.
        /// </summary>
        bool Reboot = false;

        /// <summary>
        /// UpdateService Operation Type
        /// </summary>
        public UpdateOperation Operation { get; set; }

        /// <summary>
        /// Set of updaters to be executed
        /// </summary>
        private IEnumerable<Updater> Target;

        /// <summary>
        /// UpdateService Confirmation Administrative Privileges on List Execution
        /// </summary>
        private bool? _RunAsAdmin;

        /// <summary>
        /// updater List
        /// </summary>
        public IEnumerable<Updater> Updaters
        {
            // Returns a new List copy on each read, so callers cannot change Target. If copying
            // throws, for example because Target is null, the result is null.
            get
            {
                try
                {
                    return new List<Updater>(Target);
                }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// updater Initial
        /// </summary>
        /// <param name="target">Operation</param>
        public UpdateService(UpdateOperation target)
        {
            // Paired with PreventSleep(false) in Dispose. The targets are computed now, so later
            // changes to the shared data do not alter this run.
            SmartUpdateAPIClient.PreventSleep(true);
            _SMD = SMD.Clone;
            _UM = DI<IUpdateMonitor>.Instance;
            Operation = target;
            Target = MakeTarget(target);
        }

        public void Init()
        {
            // Replaces the monitor taken in the constructor with the one registered in DI at the
            // time of this call.
            _UM = DI<IUpdateMonitor>.Instance;
        }

        /// <summary>
        /// Create a list of updaters to task according to operation
        /// </summary>
        /// <param name="target">Operation</param>
        /// <returns>Set of target updaters</returns>
        public static IEnumerable<Updater> MakeTarget(UpdateOperation target)
        {
            //Excluded by the control ID (NotOrderAutoUpdaterID, NotOrderGiftUpdaterID)
            var _SMD = SMD.Instance;
            // Each XUpdaters or XGiftUpdaters entry contributes at most its first Updater. Entries
            // whose DataRoot or Updaters list is null or empty are dropped, because a null Count
            // compared with 0 is false. An operation not matched below returns an empty list.
            List<Updater> targets = new List<Updater>();

            switch (target)
            {
                case UpdateOperation.Selections:
                    // Selections takes auto-update items not listed in NotOrderAutoUpdaterIDs,
                    // with no retry check.
                    targets = _SMD.XUpdaters
                        .Where(x => x.DataRoot?.Updaters?.Count > 0)
                        .Select(x => x.DataRoot.Updaters[0])
                        .Where(u => u.IsAutoUpdate && !_SMD.NotOrderAutoUpdaterIDs.Contains(u.UpdaterId))
                        .ToList();
                    break;
                case UpdateOperation.Auto:
                    // Auto needs items that can run in the background, are not excluded, and are
                    // still allowed by the retry log.
                    targets = _SMD.XUpdaters
                        .Where(x => x.DataRoot?.Updaters?.Count > 0)
                        .Select(x => x.DataRoot.Updaters[0])
                        .Where(u => u.CanBackgroundExec && !_SMD.NotOrderAutoUpdaterIDs.Contains(u.UpdaterId) && CheckRetry(u.UpdaterId))
                        .ToList();
                    break;
                case UpdateOperation.AutoGift:
                    // AutoGift applies the same rule to the gift list, using the gift exclusion
                    // IDs and the application (false) mode of the retry check.
                    targets = _SMD.XGiftUpdaters
                        .Where(x => x.DataRoot?.Updaters?.Count > 0)
                        .Select(x => x.DataRoot.Updaters[0])
                        .Where(u => u.CanBackgroundExec && !_SMD.NotOrderGiftUpdaterIDs.Contains(u.UpdaterId) && CheckRetry(u.UpdaterId, false))
                        .ToList();
                    break;
                case UpdateOperation.Gifts:
                    // Gifts keeps the order of UpdateTargetGiftIDs. IDs with no matching gift are
                    // skipped, and a repeated ID adds the same updater again.
                    foreach (var id in _SMD.UpdateTargetGiftIDs)
                    {
                        var up = _SMD.XGiftUpdaters.Where(x => x.DataRoot?.Updaters?.Count > 0).Select(x => x.DataRoot.Updaters[0]).FirstOrDefault(u => u.UpdaterId == id);
                        if (up != null)
                            targets.Add(up);
                    }
                    break;
            }

            return targets;
        }

        /// <summary>
        /// Check opportunity to execute
        /// </summary>
        /// <param name="pid">Checked Product ID</param>
        /// <param name="updater">Update(true)or Application(false)</param>
        /// <returns>true:ok,false:Retry execution deadline</returns>
        private static bool CheckRetry(string pid, bool updater = true)
        {
            // With no IRetryLog registered, the check yields true, so no item is held back.
            return DI<IRetryLog>.Instance?.CheckRetry(pid, updater) ?? true;
        }

        /// <summary>
        /// Check administrative execution
        /// </summary>
        /// <param name="updaters">Execution Set</param>
        /// <returns>true:Administrator, false: No administrator</returns>
        private static bool CheckRunAsAdmin(IEnumerable<Updater> updaters)
        {
            // A batch whose first item is a gift command never needs elevation, whatever the rest
            // contain. Otherwise any item with NeedAdminAuth makes the batch need it, and a null
            // set gives false because a null count is not greater than zero.
            if (updaters?.FirstOrDefault()?.IsGiftCommand == true)
                return false;

            return updaters?.Count(t => t.NeedAdminAuth) > 0;
        }

        /// <summary>
        /// Set of updaters to be executed by administrator rights
        /// </summary>
        public bool RunAsAdmin
        {
            get
            {
                // Computed on first read and cached for the life of the instance.
                if (_RunAsAdmin == null)
                {
                    _RunAsAdmin = CheckRunAsAdmin(Target);
                }
                return _RunAsAdmin.Value;
            }
        }
        /// <summary>
        /// Whether the hard disk has enough free space for the updaters
        /// </summary>
        public bool CheckDiskFreeSpace
        {
            get
            {
                // Free space equal to the configured minimum counts as enough.
                int needMB = CoreConfig.Instance.AvailableFreeSpace;
                return SystemResourceMonitor.DiscFreeSpace >= needMB;
            }
        }

        /// <summary>
        /// Run set of updaters
        /// </summary>
        public async Task<bool> UpdateAsync()
        {
            bool cancel = false;
            try
            {
                // The monitor gets the total count before the first updater starts. Per-updater
                // failures are caught inside UpdateAsync(Updater), so only cancellation or an
                // unexpected error leaves the loop early. True means the loop finished, not that
                // every updater succeeded.
                await _UM?.Open(Operation, Target.Count());
                foreach (var u in Target)
                {
                    await UpdateAsync(u);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Marks the run as cancelled so Close receives true; any other exception closes
                // with false and returns false.
                cancel = true;
            }
            catch (Exception) { }
            finally
            {
                try
                {
                    // Runs on every exit path, and errors from Close are swallowed so they cannot
                    // replace the result.
                    await _UM?.Close(Operation, cancel);
                }
                catch (Exception) { }
            }
            return false;
        }

        private async Task UpdateAsync(Updater updater)
        {
            // Cancellation is rethrown so the batch loop in UpdateAsync() stops. Any other
            // exception becomes a Failure report for this updater only, and the batch continues.
            try
            {
                // Gift commands and gift URLs skip the download and install steps entirely.
                if (updater.IsGiftCommand || updater.IsGiftUrl)
                {
                    await DoGiftActionAsync(updater);
                    return;
                }

                //==== ==== download ==== ==== begin ==== ==== ====

                await _UM?.Start(UpdateResults.Downloading, updater);

                _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption, false);//cancel or throw OperationCanceledException
                _UM?.Problem.Wait();//suspend

                // Too little space shows the notice and ends this updater after one more
                // cancellation check tagged Failure.
                if (!CheckDiskFreeSpace)//check free space
                {
                    _UM?.ShowConfirmationTemplate("NotEnoughDiskSpace");

                    //no more processing
                    _UM?.ThrowIfCancellationRequested(UpdateResults.Failure, true);
                    return;
                }

                // download process create
                DownloadManager dm = new DownloadManager();
                // A failed download is retried only while Problem.CurrentCount stays above zero.
                // At zero the loop ends with downloaded false, and the updater is reported as
                // failed. Each attempt first rechecks cancellation and waits while paused.
                bool downloaded = false;
                do
                {
                    _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption, false);//cancel or throw OperationCanceledException
                    _UM?.Problem.Wait();//suspend

                    if (await dm.DownloadAsync(updater)) { downloaded = true; break; }
                }
                while (_UM?.Problem.CurrentCount > 0);

                if (!downloaded)
                {
                    await _UM?.Report(UpdateResults.Failure);
                    return;
                }

                // A procedure with no Execute steps has nothing to install, so it is reported as a
                // failure after the download.
                if ((updater.UpdateProcedure?.Execute?.Count ?? 0) == 0)
                {
                    await _UM?.Report(UpdateResults.Failure);
                    return;
                }

                _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption, false);//cancel or throw OperationCanceledException
                _UM?.Problem.Wait();//suspend

                if (updater.UpdateProcedure.ShowMessage != null)
                {
                    // Declining the information message fails the updater.
                    if (!(await _UM?.ShowInformation()))
                    {
                        await _UM?.Report(UpdateResults.Failure);
                        return;
                    }
                }

                _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption, false);//cancel or throw OperationCanceledException
                _UM?.Problem.Wait();//suspend

                if (updater.UpdateProcedure.ShowEULA != null)
                {
                    // Only an explicit refusal stops the update, recorded as Interruption rather
                    // than Failure; a null answer lets installation go on.
                    bool? agree = await _UM?.ShowEULA();
                    if (agree.HasValue && !agree.Value)
                    {
                        await _UM?.Report(UpdateResults.Interruption);
                        return;
                    }
                }

                _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption, false);//cancel or throw OperationCanceledException
                _UM?.Problem.Wait();//suspend

                // The user is notified before every CD drive is opened by EjectOptDrive.
                if (updater.UpdateProcedure.EjectODDTray != null)
                {
                    _UM?.ShowConfirmationTemplate("EjectOpticalDrive");
                    EjectOptDrive();
                }

                _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption, false);//cancel or throw OperationCanceledException
                _UM?.Problem.Wait();//suspend

                //==== ==== Download ==== ==== end ==== ==== ==== ====

                //==== ==== install ==== ==== begin ==== ==== ===

                await _UM?.Start(UpdateResults.Installing);

                // install process create
                InstallManager im = new InstallManager();
                // Install is retried in the same way as the download, but this loop ends without a
                // failure report. Whether the update counts as done is decided by the server
                // result query that follows.
                do
                {
                    _UM?.ThrowIfCancellationRequested(UpdateResults.Interruption, false);//cancel or throw OperationCanceledException
                    _UM?.Problem.Wait();//suspend

                    if (await im.InstallAsync(updater))
                        break;
                }
                while (_UM?.Problem.CurrentCount > 0);

                do
                {
                    // The cancellation check here is tagged Success instead of Interruption.
                    _UM?.ThrowIfCancellationRequested(UpdateResults.Success, false);//cancel or throw OperationCanceledException
                    _UM?.Problem.Wait();//suspend

                    //If the query status is OK or NoCheckList (no query is set), the update is reported as successful
                    StatusCode result = await SmartUpdateAPIClient.Instance.SendQueryResult(updater);
                    // OK and NoCheckList both count as success. The toast appears only for Auto
                    // and AutoGift runs. Any other status repeats the query while
                    // Problem.CurrentCount is above zero, and otherwise falls through to Failure.
                    if (result == StatusCode.OK || result == StatusCode.NoCheckList)
                    {
                        Reboot |= (updater.UpdateProcedure?.Reboot != null);
                        await _UM?.Report(UpdateResults.Success, Reboot);
                        if (Operation == UpdateOperation.Auto || Operation == UpdateOperation.AutoGift)
                        {
                            DI<IAutoSuccessToast>.Instance?.ShowAutoSuccessToast(updater.UpdaterId);
                        }
                        return;
                    }
                }
                while (_UM?.Problem.CurrentCount > 0);

                //Failure when failure is reached
                await _UM?.Report(UpdateResults.Failure);
            }
            catch (OperationCanceledException x) { throw x; }
            catch (Exception) { if (_UM != null) await _UM.Report(UpdateResults.Failure); }
        }

        /// <summary>
        /// Gift command items run their command first and stop if it fails, while gift URL items go
        /// straight to the result query. Unlike the normal path, NoCheckList is reported as Unknown
        /// rather than Success. Every exception, cancellation included, is swallowed, so the batch
        /// moves on to the next item.
        /// </summary>
        private async Task DoGiftActionAsync(Updater updater)
        {
            try
            {
                await _UM?.Start(UpdateResults.Installing, updater);

                if (updater.IsGiftCommand)
                {
                    // ExecComAsync reports Failure itself when the command writes to standard
                    // error or throws.
                    if (!(await ExecComAsync(updater)))
                        return;
                }

                StatusCode result = await SmartUpdateAPIClient.Instance.SendQueryResult(updater);
                if (result == StatusCode.OK)
                {
                    Reboot |= (updater.UpdateProcedure?.Reboot != null);
                    await _UM?.Report(UpdateResults.Success, Reboot);
                    if (Operation == UpdateOperation.Auto || Operation == UpdateOperation.AutoGift)
                    {
                        DI<IAutoSuccessToast>.Instance?.ShowAutoSuccessToast(updater.UpdaterId);
                    }
                }
                else if (result == StatusCode.NoCheckList)
                {
                    await _UM?.Report(UpdateResults.Unknown);
                    return;
                }
                else
                {
                    await _UM?.Report(UpdateResults.Failure);
                }
            }
            catch (Exception) { }
        }
        private async Task<bool> ExecComAsync(Updater updater)
        {
            //コマンド文字列
            try
            {
                string command = updater.UpdateProcedure?.LavieGiftCommand?.Command;

                if (!string.IsNullOrWhiteSpace(command))
                {
                    using (var cmd = new CommandPrompt(updater.NeedAdminAuth))
                    {
                        // The command is wrapped for the command prompt and elevated when the
                        // updater needs admin rights. For example, Command setup.exe /q runs as /c
                        // "setup.exe /q".
                        cmd.Command($"/c \"{command}\"", true);

                        // Any text on standard error counts as failure and is passed along with
                        // the report.
                        if (!string.IsNullOrWhiteSpace(cmd.StdError))
                        {
                            await _UM.Report(UpdateResults.Failure, false, cmd.StdError);
                            return false;
                        }
                    }

                    return true;
                }
                return false;
            }
            catch (Exception) { }

            //失敗した
            await _UM.Report(UpdateResults.Failure);
            return false;
        }

        public void Dispose()
        {
            // Releases the sleep prevention requested in the constructor.
            SmartUpdateAPIClient.PreventSleep(false);
        }

        /// <summary>
        /// Updater Reporting UpdaterService.Update ()After Execution
        /// </summary>
        public async Task<bool> ReportAsync()
        {
            Profile profile = _SMD.Profile;
            // Makes at most three attempts: retry starts at 3, and --retry > 0 allows passes with
            // retry at 3, 2 and 1.
            int retry = 3;
            do
            {
                // IDs are grouped by each updater's State string, matched against the names
                // Success, Failure and Interruption; other states are left out. Each read of
                // Updaters makes a new copy.
                string[][] results = new[] {
                    Updaters.Where(u => u.State == UpdateResults.Success.ToString()).Select(u =>u.UpdaterId).ToArray(),
                    Updaters.Where(u => u.State == UpdateResults.Failure.ToString()).Select(u => u.UpdaterId).ToArray(),
                    Updaters.Where(u => u.State == UpdateResults.Interruption.ToString()).Select(u => u.UpdaterId).ToArray()

                };

                int count = 0;
                foreach (var r in results)
                    count += r.Length;
                // No updater ended in a reportable state, so no page is opened.
                if (count == 0) return false;

                // For example, with token T, ID P, items a and b succeeded and c failed, the URL
                // is InstallResult?profileToken=T&profileID=P&success=a;b&failed=c&version=1.0.
                // Interrupted IDs go under refused.
                string url = $"{ profile.InstallResult }?profileToken={ profile.ProfileToken }&profileID={ profile.ProfileId }";
                if (results[0].Length != 0) url += $"&success=" + string.Join(";", results[0]);
                if (results[1].Length != 0) url += $"&failed={string.Join(";", results[1])}";
                if (results[2].Length != 0) url += $"&refused={string.Join(";", results[2])}";
                url += $"&version=1.0";
                // The gift category is decided by the first updater alone.
                if (Updaters.Count() > 0 && Updaters.First().IsGift) url += $"&category=laviegift";

                //dummy access
                if (await SmartUpdateAPIClient.Instance.CanAccessHtml(url))
                {
                    //Open the installResult page in the default browser
                    ProcessStartInfo psInfo = new ProcessStartInfo(url);
                    // Shell execute opens the URL in the default browser. Disposing the Process at
                    // once releases only the handle, not the browser.
                    psInfo.UseShellExecute = true;
                    using (Process p = Process.Start(psInfo)) ;
                    return true;
                }
                else if (await SmartUpdateAPIClient.Instance.LookupProfile() == StatusCode.OK)
                {
                    //Get new profile information
                    profile = _SMD.Profile;
                }
                else return false;
            }
            while (--retry > 0);
            // Reached when the page stayed unreachable through all three attempts, each followed
            // by a successful profile lookup and a rebuilt URL.
            return false;
        }
        /// <summary>
        /// Eject the data tray of the CD drive.
        /// </summary>
        private void EjectOptDrive()
        {
            // Enumerate all drives
            string[] drives = Environment.GetLogicalDrives();

            // Every logical drive of type CDRom is opened in turn under the same MCI alias, which
            // is closed before the next drive reuses it.
            foreach (string drive in drives)
            {
                //Check if it is a CD drive
                DriveInfo driveInfo = new DriveInfo(drive);
                if (driveInfo.DriveType == DriveType.CDRom)
                {
                    //Open Door CD Drive
                    mciSendString("open " + drive + " type cdaudio alias orator", null, 0, IntPtr.Zero);
                    mciSendString("capability orator can eject", null, 0, IntPtr.Zero);
                    // Setting the door open ejects the tray of the drive bound to the alias.
                    mciSendString("set orator door open", null, 0, IntPtr.Zero);
                    mciSendString("close orator", null, 0, IntPtr.Zero);
                }
            }
        }

    }
}
