/*
 * Prepares C:\APSETUP\SmartUpdate as a folder that the local Users group can read and execute,
 * creating it when it is absent. It then copies selected setup files and folders from the current
 * working directory into it, running xcopy once per entry. Each step is appended to text files
 * under a log folder in the source directory. Finally it starts setup.exe from the source
 * directory. With command-line arguments it forwards them and waits; without any it starts
 * setup.exe and returns. Any exception is printed and turned into exit code 1.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.AccessControl;
using System.IO;
using System.Reflection;

namespace setup_SmartUpdate_211Q
{
    internal class Program
    {
        /// <summary>
        /// Control order matters: the access rule is applied after the folder exists, then the copy
        /// runs, then setup.exe is started, all inside one try block.
        /// </summary>
        static void Main(string[] args)
        {
            // 解凍先フォルダの絶対パス
            string targetfolder = @"C:\APSETUP\SmartUpdate";

            // Any exception thrown here or inside the copy helpers ends the whole run in the catch
            // below, so a later step never runs after an earlier one throws.
            try
            {
                //読み取りと実行を許可
                FileSystemAccessRule rule = new FileSystemAccessRule(
                    "Users",
                    FileSystemRights.ReadAndExecute,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow);

                //ユーザー情報のセット
                DirectorySecurity ds = new DirectorySecurity();
                // The rule is inherited by subfolders and files, so content copied in later also
                // gets read and execute for Users.
                ds.SetAccessRule(rule);

                //フォルダの存在チェック
                if (!Directory.Exists(targetfolder))
                {
                    //存在しなかったら、作成
                    Directory.CreateDirectory(targetfolder);
                }

                // ディレクトリにアクセス制御を設定
                Directory.SetAccessControl(targetfolder, ds);


                // 解凍対象フォルダの絶対パス
                string sourcepath = Environment.CurrentDirectory;

                // フォルダをコピーする処理
                CopyDirectorySubdivided(sourcepath, targetfolder);

                // The path is taken from sourcepath, the current working directory, not from the
                // copy target, so setup.exe runs from where this program was started.
                ProcessStartInfo psi = new ProcessStartInfo();

                // 実行するファイル名
                psi.FileName = Path.Combine(new string[] { sourcepath + "\\setup.exe" });

                // With no arguments the process is started and not waited on, so this program
                // exits while setup.exe may still be running.
                if (args.Length == 0) { Process.Start(psi); }
                else
                {
                    // A lone "/s" is expanded to a full silent switch set, for example args {"/s"}
                    // becomes "/s /v/qn"; with args {"/s", "/x"} the length check fails and both
                    // pass through unchanged as "/s /x".
                    if (args.Contains("/s") && args.Length == 1)
                    { args[0] = "/s /v/qn"; }
                    // Arguments are joined with single spaces, so an argument that itself contains
                    // spaces reaches setup.exe without quotes around it.
                    psi.Arguments = string.Join(" ", args);
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;

                    // 起動する
                    Process proc = Process.Start(psi);

                    // 終了するまで待つ
                    proc.WaitForExit(300000);
                }
            }
            catch (Exception e)
            {
                // The exception text goes to the console, and exit code 1 tells the caller the run
                // failed.
                Console.WriteLine(e);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Copies the whole source tree into the target in one xcopy call, then removes the copy of
        /// this program's own executable from the target root.
        /// </summary>
        static void CopyDirectoryRecur(string sourcepath, string targetfolder)
        {
            // Only the file name is kept, so the delete below looks for that name directly in
            // targetfolder.
            string currentfullname = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

            // コピー処理開始
            System.Diagnostics.Process proc = new System.Diagnostics.Process();

            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;

            proc.StartInfo.FileName = "xcopy";
            // The switches are /e for subfolders including empty ones, /i to treat the destination
            // as a folder, /h for hidden and system files, /y to overwrite without asking, and /r
            // to overwrite read-only files.
            proc.StartInfo.Arguments = "\"" + sourcepath + "\" " + targetfolder + " /e /i /h /y /r ";

            proc.Start();
            proc.StandardOutput.ReadToEndAsync();   // 出力を読み切らないと、ファイルが多いときにxcopyが書き込みで止まる

            // 終了するまで待つ
            proc.WaitForExit(5000);



            // 「自分」というパスファイルがあったら削除
            File.Delete(targetfolder + "\\" + currentfullname);
        }

        /// <summary>
        /// The log folder is created first because every later File.AppendAllText call writes into
        /// it and would throw if it were missing.
        /// </summary>
        static void CopyDirectorySubdivided(string sourcepath, string targetfolder)
        {
            // ログが格納されるフォルダが無ければ作成
            if (!Directory.Exists(sourcepath + "\\" + "log"))
            {
                Directory.CreateDirectory(sourcepath + "\\" + "log");
            }

            //setup.exeと「setup.exeから起動させたい*.msi(設定を無視して強制的に起動するので名前は無関係)」のコピー
            CopySetupAndDummyFile(sourcepath, targetfolder);

            //Lavie Wiz Installerの起動に必要な root直下にあるファイルとフォルダのコピー
            CopyLavieWizInstallerFolders(sourcepath, targetfolder);
            CopyLavieWizInstallerFiles(sourcepath, targetfolder);
        }

        /// <summary>
        /// Copies four single files one after another, pairing orgfile[i] with the target subfolder
        /// orgfolder[i] by index, so both arrays must stay the same length and order.
        /// </summary>
        static void CopySetupAndDummyFile(string sourcepath, string targetfolder)
        {
            //時間を求めて、ログファイルに付加
            string date_time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " ";

            // コピー処理開始
            System.Diagnostics.Process proc = new System.Diagnostics.Process();

            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            //すべてのファイルを指定する
            string[] orgfile = new string[] { @"CommonAppData\SmartUpdate\SUMAIN\SmartUpdate.exe",
                                              @"""program files""\NEC\SmartUpdate\app\programdata\SUMAIN\SmartUpdate.exe",
                                              @"setup.exe",
                                              @"""Smart Update.msi""" };
            //コピー元のフォルダを指定する
            //直前に「\\」をつける必要がある
            string[] orgfolder = new string[] { @"CommonAppData\SmartUpdate\SUMAIN\",
                                                @"""program files""\NEC\SmartUpdate\app\programdata\SUMAIN\",
                                                "",
                                                "" };

            proc.StartInfo.FileName = "xcopy";

            //すべてのファイルを指定する
            //コピーするファイルの数だけ繰り返し処理
            for (int i = 0; i < orgfile.Length; i++)
            {
                // Quotes go around sourcepath and around path parts with spaces. For example, with
                // sourcepath D:\pkg and i = 2 this gives "D:\pkg"\setup.exe
                // C:\APSETUP\SmartUpdate\ and then the switches; an empty orgfolder entry puts the
                // file in the target root.
                proc.StartInfo.Arguments = "\"" + sourcepath + "\"\\" + orgfile[i] + " " + targetfolder + "\\" + orgfolder[i] + " /i /h /y /r ";

                //処理の進捗をログに出力
                File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "execlog.txt", date_time + "xcopy " + sourcepath + "\\" + orgfile[i] + " " + targetfolder + "\\" + orgfolder[i] + " /e /i /h /y /r \n");

                // The same Process object is started again on each pass, with only its Arguments
                // changed.
                proc.Start();

                // 終了するまで待つ
                proc.WaitForExit();

                //コピーに失敗した場合の処理
                if (proc.ExitCode != 0)
                {
                    // Standard error is read only after a nonzero exit code, and the text is
                    // logged together with the entry that failed.
                    string cmdlog = proc.StandardError.ReadToEnd();

                    File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "errorlog.txt", date_time + " " + orgfile[i] + cmdlog + "\n");
                }
            }

            // Every log line written by this method shares the one date_time value captured when
            // the method began.
            proc.Close();
        }

        /// <summary>
        /// Copies the whole CommonAppData\CALTETIX subtree recursively in a single xcopy call, with
        /// the same logging and error handling as the other copy methods.
        /// </summary>
        static void CopyLavieWizInstaller(string sourcepath, string targetfolder)
        {
            //時間を求めて、ログファイルに付加
            string date_time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " ";

            // コピー処理開始
            System.Diagnostics.Process proc = new System.Diagnostics.Process();

            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            proc.StartInfo.FileName = "xcopy";
            // The source subtree keeps the same relative path under targetfolder.
            proc.StartInfo.Arguments = "\"" + sourcepath + "\"\\CommonAppData\\CALTETIX\\ " + targetfolder + "\\CommonAppData\\CALTETIX\\ /e /i /h /y /r ";

            //処理の進捗をログに出力
            File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "execlog.txt", date_time + "xcopy " + sourcepath + "\\CommonAppData\\CALTETIX\\ " + targetfolder + "\\CommonAppData\\CALTETIX\\ /e /i /h /y /r \n");

            proc.Start();
            proc.StandardOutput.ReadToEnd();   // 出力を読み切らないと、ファイルが多いときにxcopyが書き込みで止まる

            // 終了するまで待つ
            proc.WaitForExit();

            //コピーに失敗した場合の処理
            if (proc.ExitCode != 0)
            {
                string cmdlog = proc.StandardError.ReadToEnd();

                File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "errorlog.txt", date_time + " " + cmdlog + "\n");
            }

            proc.Close();
        }

        /// <summary>
        /// Copies 14 subfolders, each one recursively with /e to the same relative path under
        /// targetfolder. Files lying directly in the parent folder are not copied here;
        /// CopyLavieWizInstallerFiles copies them.
        /// </summary>
        static void CopyLavieWizInstallerFolders(string sourcepath, string targetfolder)
        {
            //時間を求めて、ログファイルに付加
            string date_time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " ";

            // コピー処理開始
            System.Diagnostics.Process proc = new System.Diagnostics.Process();

            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;


            //コピー先のフォルダの数だけ繰り返しコピー処理
            string[] dirList = { @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\cs\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\de\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\Download\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\es\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\fr\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\it\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\ja\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\ko\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\pl\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\pt-BR\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\ru\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\tr\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\zh-Hans\",
                                @"CommonAppData\CALTETIX\""Lavie Wiz Installer""\zh-Hant\" };

            proc.StartInfo.FileName = "xcopy";

            for (int i = 0; i < dirList.Length; i++)
            {
                // Each dirList entry already carries its own quotes around the part with spaces,
                // so it can be pasted unchanged into both the source and the destination path.
                proc.StartInfo.Arguments = "\"" + sourcepath + "\"\\" + dirList[i] + " " + targetfolder + "\\" + dirList[i] + " /e /i /h /y /r ";

                //処理の進捗をログに出力
                File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "execlog.txt", date_time + "xcopy " + sourcepath + "\\" + dirList[i] + " " + targetfolder + "\\" + dirList[i] + " /e /i /h /y /r \n");

                proc.Start();
                proc.StandardOutput.ReadToEnd();   // 出力を読み切らないと、ファイルが多いときにxcopyが書き込みで止まる

                // 終了するまで待つ
                proc.WaitForExit();

                //コピーに失敗した場合の処理
                if (proc.ExitCode != 0)
                {
                    string cmdlog = proc.StandardError.ReadToEnd();

                    File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "errorlog.txt", date_time + " " + dirList[i] + cmdlog + "\n");
                }
            }

            proc.Close();
        }

        /// <summary>
        /// Lists the files lying directly in the installer folder and logs them. It then copies
        /// each one with its own xcopy call into the matching target folder.
        /// </summary>
        static void CopyLavieWizInstallerFiles(string sourcepath, string targetfolder)
        {
            //時間を求めて、ログファイルに付加
            string date_time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " ";

            // コピー処理開始
            System.Diagnostics.Process proc = new System.Diagnostics.Process();

            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            string dirName = @"CommonAppData\CALTETIX\Lavie Wiz Installer";
            // If this folder does not exist, GetFiles throws and the run ends in Main's catch with
            // exit code 1.
            string[] fileList = Directory.GetFiles(sourcepath + "\\" + dirName, "*", SearchOption.TopDirectoryOnly);

            string[] quotedFileList = new string[fileList.Length];

            for (int i = 0; i < fileList.Length; i++ )
            {
                File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "filelist.txt", fileList[i] + "\n");

                // Each path starts with sourcepath, so the cut removes that prefix and puts it
                // back in quotes. Every occurrence of the folder name with spaces is then wrapped
                // in its own quotes. For sourcepath D:\pkg the cut is at index 6, giving "D:\pkg"
                // followed by the rest of the path.
                quotedFileList[i] = "\"" + sourcepath + "\"" + fileList[i].Substring(sourcepath.Length).Replace(@"Lavie Wiz Installer", "\"Lavie Wiz Installer\"");

                File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "filepathlist.txt", quotedFileList[i] + "\n");
            }

            proc.StartInfo.FileName = "xcopy";

            // This is the same relative folder as above, now written with quotes for the xcopy
            // destination.
            dirName = "CommonAppData\\CALTETIX\\\"Lavie Wiz Installer\"\\";

            for (int i = 0; i < quotedFileList.Length; i++)
            {
                // Files are copied without /e, so each call copies just the one quoted file.
                proc.StartInfo.Arguments = quotedFileList[i] + " " + targetfolder + "\\" + dirName + "\\ /i /h /y /r ";

                //処理の進捗をログに出力
                File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "execlog.txt", date_time + "xcopy " + quotedFileList[i] + " " + targetfolder + "\\" + dirName + "\\ /i /h /y /r \n");

                // Standard output is redirected but not read in this loop. Standard error is read
                // only when the exit code is nonzero.
                proc.Start();

                // 終了するまで待つ
                proc.WaitForExit();

                //コピーに失敗した場合の処理
                if (proc.ExitCode != 0)
                {
                    string cmdlog = proc.StandardError.ReadToEnd();

                    File.AppendAllText(sourcepath + "\\" + "log" + "\\" + "errorlog.txt", date_time + " " + quotedFileList[i] + cmdlog + "\n");
                }
            }

            proc.Close();
        }

        }
}
