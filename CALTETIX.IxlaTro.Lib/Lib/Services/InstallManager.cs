/*
 * Runs an updater's install steps against its download folder and removes that folder when every
 * step succeeds. InstallAsync rewrites each step's file name and parameters into a relative
 * command and arguments. ExecCommand then extracts a ZIP archive in-process when the command names
 * suunzip.exe. Otherwise it starts a process in the download folder, routing batch files through
 * the command interpreter in Sysnative when that exists. ZipArchiveEx adds an extraction that can
 * skip existing files.
 */
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Services
{
    public class InstallManager
    {
        /// <summary>
        /// Set once in the constructor: the ComSpec interpreter's file name under
        /// %SystemRoot%\Sysnative, and whether that file exists.
        /// </summary>
        private bool IsSysnativeExists = false;
        private string CmdPathSysnative = string.Empty;

        public InstallManager()
        {
            CmdPathSysnative = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "Sysnative", Path.GetFileName(Environment.GetEnvironmentVariable("ComSpec")));
            IsSysnativeExists = File.Exists(CmdPathSysnative);
        }

        /// <summary>
        /// Steps run in order. The first step whose setup throws, or whose command fails twice,
        /// ends with false and leaves the download folder in place. With no steps the method only
        /// pauses and deletes the folder, returning true.
        /// </summary>
        public async Task<bool> InstallAsync(Updater updater)
        {
            var upid = updater.UpdaterId;
            foreach (Execute ex in updater.UpdateProcedure.Execute)
            {
                var exec = string.Empty;
                var para = string.Empty;
                try
                {
                    exec = ex.Filename;
                    // For example, Filename "%WORKDIR%setup.exe" with UpdaterId "42" becomes
                    // ".\W_42\setup.exe", and the next line prefixes ".\" again.
                    exec = exec.Replace("%WORKDIR%", ".\\W_" + upid + "\\");
                    exec = ".\\" + exec;
                    // A null Params throws here and makes the whole install return false.
                    para = ex.Params.Replace(AppDomain.CurrentDomain.BaseDirectory + @"\SUWORK\sufolder\tempf\download\", @"\SUWORK\Data\Download\");
                    para = SmartUpdateAPIClient.ReplaceKnowFoldersPath(para);
                }
                catch (Exception)
                {
                    return false;
                }

                var d = new DirectoryInfo(APISettings.Instance.DownloadFolder(upid));

                var execok = false;
                // Post-decrement allows exactly two attempts: the test sees 2, then 1, and 0 stops
                // the loop. Any exception counts as a failed attempt.
                var retry = 2;
                while (retry-- > 0)
                {
                    try
                    {
                        ExecCommand(d, exec, para);
                        execok = true;
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }

                if (!execok)
                {
                    return execok;
                }
            }
            // Waits one second after the last step before deleting the download folder.
            await Task.Delay(1000);

            DirectoryEx.Delete(APISettings.Instance.DownloadFolder(upid));

            return true;
        }

        /// <summary>
        /// A process step waits until the started process exits. Its exit code is not read, so only
        /// an exception counts as failure.
        /// </summary>
        private void ExecCommand(DirectoryInfo dirInfo, string command, string para)
        {
            if (command.Contains("suunzip.exe"))
            {
                const int ZIPFILE = 0;
                const int ZIPDESTINATION = 1;

                // Parameters are split on spaces. The first token is the archive and the optional
                // second is the destination, both relative to the download folder.
                var arg = para.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (arg.Length == 0)
                {
                    return;
                }
                arg[ZIPFILE] = arg[ZIPFILE].Replace("\"", string.Empty);
                // A leading backslash is dropped because Path.Combine would otherwise treat the
                // token as rooted and ignore the download folder. For example, "\pkg.zip" with
                // quotes becomes "pkg.zip", then "<download folder>\pkg.zip".
                if (arg[ZIPFILE].StartsWith("\\"))
                {
                    arg[ZIPFILE] = arg[ZIPFILE].Substring(1);
                }
                var zippath = Path.Combine(dirInfo.FullName, arg[ZIPFILE]);
                var dstpath = string.Empty;
                if (arg.Length > 1)
                {
                    arg[ZIPDESTINATION] = arg[ZIPDESTINATION].Replace("\"", string.Empty);
                    if (arg[ZIPDESTINATION].StartsWith("\\"))
                    {
                        arg[ZIPDESTINATION] = arg[ZIPDESTINATION].Substring(1);
                    }
                    dstpath = Path.Combine(dirInfo.FullName, arg[ZIPDESTINATION]);
                }
                else
                {
                    // Without a destination token the archive is extracted into the download
                    // folder itself.
                    dstpath = dirInfo.FullName;
                }

                using (StreamReader s = new StreamReader(zippath))
                using (ZipArchive archive = new ZipArchive(s.BaseStream, ZipArchiveMode.Read))
                {
                    // This one-argument call is not ZipArchiveEx's overload, which requires the
                    // overwrite flag.
                    archive.ExtractToDirectory(dstpath);
                }
            }
            else
            {
                var cmd = new ProcessStartInfo()
                {
                    WorkingDirectory = dirInfo.FullName,
                    FileName = command,
                    Arguments = para,
                    CreateNoWindow = true,
                    UseShellExecute = true
                };

                // 32bit process read WINDOWS\SYSTEM32 even if give full path.
                // So give fullpath of Windows\Sysnative to com spec.
                var isbatch = Path.GetExtension(command).ToLower() == ".bat";
                if (IsSysnativeExists & isbatch)
                {
                    cmd.FileName = CmdPathSysnative;
                    // For example, command "run.bat" with para "x" becomes the arguments /C
                    // "run.bat" x.
                    cmd.Arguments = "/C \"" + command + "\" " + para;
                }

                using (var pro = Process.Start(cmd))
                {
                    pro.WaitForExit();
                }
            }
        }
    }

    public static class ZipArchiveEx
    {
        /// <summary>
        /// Creates directory entries as needed. File entries are written when overwrite is set, and
        /// otherwise only when no file exists at the path.
        /// </summary>
        public static void ExtractToDirectory(this ZipArchive source, string destinationDirectoryName, bool overwrite)
        {
            foreach (ZipArchiveEntry entry in source.Entries)
            {
                var path = Path.Combine(destinationDirectoryName, entry.FullName);
                if (entry.IsDirectory())
                {
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                else if (overwrite)
                {
                    entry.ExtractToFile(path, true);
                }
                else if (!File.Exists(path))
                {
                    entry.ExtractToFile(path, true);
                }
            }
        }

        /// <summary>
        /// Directory entries have an empty Name, since their full name ends in a separator.
        /// </summary>
        public static bool IsDirectory(this ZipArchiveEntry entry)
        {
            return string.IsNullOrEmpty(entry.Name);
        }
    }
}
