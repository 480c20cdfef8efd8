/*
 * Finds the newest installed version of one Windows Store app package by scanning the package
 * folder names under the WindowsApps directory, then sorts that version into ranges with regular
 * expressions. An older version makes it show two message boxes telling the user to update, with
 * the Store product page opened between them, and return 0. Otherwise it returns 1.
 */
using System;
using System.Linq;

namespace LAVIEWizUWPVersionCheck
{
    class Program
    {
        static int Main(string[] args)
        {
            string MsgTitle = "LAVIE Wizからのお知らせ";
            string Msg1 = "最新バージョンのLAVIE WizがMicrosoft Storeで公開されています。" + Environment.NewLine +
                "「OK」ボタンを押してMicrosoft Storeで最新バージョンへアップデートしてください。";
            string Msg2 = "Microsoft StoreのLAVIE Wizのページにある「起動」ボタン横の「…」をクリックした後、「更新」をクリックしてください。（「更新」ボタンがある場合は、そちらをクリックしてください。）" + Environment.NewLine + Environment.NewLine +
                "Microsoft Storeでのアップデート完了後、再度「update3201」もしくは「update3201.exe」をダブルクリックしてください。";
            bool IsHigherVersion = true;

            // get UWP app version
            string[] Dirs = System.IO.Directory.GetFileSystemEntries(@"C:\Program Files\WindowsApps", @"B3CD3740.1401243BC6640_*_md25j3s46526j");
            string VersionString = "0.0.0.0";
            if (Dirs.Count() >= 1)
            {
                for (int i = 0; i < Dirs.Count(); i++)
                {
                    // Parts are split on underscores, and the second part is taken as the dotted
                    // version.
                    string[] NameParts = Dirs[i].Split('_');
                    int[] PackageVersion = NameParts[1].Split('.').Select(int.Parse).ToArray();
                    int[] NewestVersion = VersionString.Split('.').Select(int.Parse).ToArray();
                    for (int j = 0; j < NewestVersion.Count(); j++)
                    {
                        int x = NewestVersion[j];
                        int y = PackageVersion[j];
                        if (x < y)
                        {
                            VersionString = NameParts[1];
                            break;
                        }
                        else if (x > y)
                        {
                            break;
                        }
                    }
                }
            }
            if (System.Text.RegularExpressions.Regex.IsMatch(VersionString, @"^[4-9][.][0-9]+[.][0-9]+[.][0-9]+$"))
            {
                // Program higher than 4.0.0.0 exists.
                IsHigherVersion = true;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(VersionString, @"^[0-2][.][0-9]+[.][0-9]+[.][0-9]+$"))
            {
                // Program 0.0.0.0 - 2.9.9.0 exist(s).
                // Needed to update.
                IsHigherVersion = false;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(VersionString, @"^3[.]1?[0-9][.][0-9]+[.][0-9]+$"))
            {
                // Program 3.0.0.0 - 3.19.9.0 exist.
                // Needed to update.
                IsHigherVersion = false;
            }

            if (IsHigherVersion == true)
            {
                return 1;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(Msg1, MsgTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                // The Store page is opened between the two messages, so the step-by-step update
                // message appears while the Store is open.
                System.Diagnostics.Process.Start("ms-windows-store://pdp/?ProductId=9pcnjb7zsqfm");
                System.Windows.Forms.MessageBox.Show(Msg2, MsgTitle, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return 0;
            }

        }
    }
}
