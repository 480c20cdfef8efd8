using System;
using System.IO;
using System.Threading;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    public static class DirectoryEx
    {
        /// <summary>
        /// フォルダがなければ作成する
        /// </summary>
        public static string Create(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// フォルダを中身ごと削除する（失敗は無視）
        /// </summary>
        /// <param name="wait">削除が反映されるまで待つかどうか</param>
        public static void Delete(string path, bool wait = true)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                for (int i = 0; wait && i < 50 && Directory.Exists(path); i++)
                {
                    Thread.Sleep(100);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// フォルダを空にする（なければ作成する）
        /// </summary>
        public static void Clean(string path)
        {
            Delete(path);
            Create(path);
        }

        /// <summary>
        /// フォルダの中身をサブフォルダごと上書きコピーする
        /// </summary>
        public static void Xcopy(string src, string dst)
        {
            Create(dst);
            foreach (var file in Directory.GetFiles(src))
            {
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(src))
            {
                Xcopy(dir, Path.Combine(dst, Path.GetFileName(dir)));
            }
        }
    }

    public static class FileEx
    {
        /// <summary>
        /// ファイルがあれば削除する（失敗は無視）
        /// </summary>
        public static void Delete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
