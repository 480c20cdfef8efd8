/*
 * Registers, reads back and removes custom URI scheme handlers under Software\Classes in
 * HKEY_LOCAL_MACHINE. Register writes the protocol description, the "URL Protocol" marker, the
 * default icon and an open command that passes up to nine arguments to the executable. GetRegistry
 * parses those same values back into a UriScheme, and Unregister deletes the whole scheme key.
 * Register and GetRegistry catch failures and return false or null, while Unregister lets
 * exceptions such as access denied reach the caller.
 */
using Microsoft.Win32;
using System;
using System.Reflection;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    /// <summary>
    /// カスタムURIスキームを登録、削除しバッチファイルなどを呼び出すことができる機能を提供する
    /// </summary>
    public class UriScheme
    {
        public static string AppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static RegistryKey RegRoot
        {
            get
            {
                return Registry.LocalMachine;
            }
        }

        public static bool Register(UriScheme scheme)
        {
            try
            {
                // Scheme and Protocol are required. ExePath and IconPath are optional and get
                // defaults below.
                if (string.IsNullOrWhiteSpace(scheme.Scheme) || string.IsNullOrWhiteSpace(scheme.Protocol))
                {
                    return false;
                }

                // Trailing colons are stripped, so "myapp:" and "myapp" use the same key. The
                // object passed in is modified in place, including the defaults filled in below.
                scheme.Scheme = scheme.Scheme.TrimEnd(':');
                // Without an explicit path, the entry assembly's file is used, and it also serves
                // as the icon.
                scheme.ExePath = scheme.ExePath ?? Assembly.GetEntryAssembly().Location;
                scheme.IconPath = scheme.IconPath ?? scheme.ExePath;

                var reg_scheme_root = RegRoot.CreateSubKey(@"Software")
                    .CreateSubKey(@"Classes")
                    .CreateSubKey(scheme.Scheme);

                // The default value becomes "URL:" plus the protocol. The empty "URL Protocol"
                // value is what marks the key as a URL handler for the Windows shell.
                reg_scheme_root.SetValue("", $@"URL:{scheme.Protocol}");
                reg_scheme_root.SetValue(@"URL Protocol", "");

                reg_scheme_root.CreateSubKey(@"DefaultIcon")
                    .SetValue("", $"\"{scheme.IconPath}\"");

                // %1 receives the full URI that was invoked.
                reg_scheme_root.CreateSubKey(@"shell")
                    .CreateSubKey(@"open")
                    .CreateSubKey(@"command")
                        .SetValue("", $"\"{scheme.ExePath}\" \"%1\" \"%2\" \"%3\" \"%4\" \"%5\" \"%6\" \"%7\" \"%8\" \"%9\"");

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool Unregister(string scheme)
        {
            // A null scheme throws here.
            scheme = scheme.TrimEnd(':');

            var key = RegRoot.OpenSubKey($@"Software\Classes\{scheme}");
            if (key != null)
            {
                key.Close();
                RegRoot.DeleteSubKeyTree($@"Software\Classes\{scheme}");
                return true;
            }

            return false;
        }

        public static UriScheme GetRegistry(string scheme)
        {
            if (string.IsNullOrWhiteSpace(scheme))
            {
                return null;
            }

            scheme = scheme.TrimEnd(':');

            try
            {
                var result = new UriScheme();

                var uri = RegRoot.OpenSubKey($@"Software\Classes\{scheme}");
                if (uri == null)
                {
                    return null;
                }

                result.Scheme = scheme;
                // Removes the "URL:" prefix that Register wrote.
                result.Protocol = ((string)uri.GetValue(""))?.Replace("URL:", "");

                var icon = uri.OpenSubKey("DefaultIcon");
                if (icon != null)
                {
                    result.IconPath = ((string)icon.GetValue(""))?.Trim('"');
                }

                var command = uri.OpenSubKey(@"shell\open\command");
                if (command != null)
                {
                    // Splitting on quotes and dropping empty entries turns "\"C:\app.exe\" \"%1\""
                    // into ["C:\app.exe", " ", "%1"], so the first element is the executable path.
                    var parts = ((string)command.GetValue(""))?.Split(new[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts != null)
                    {
                        if (parts[0] != null)
                        {
                            result.ExePath = parts[0];
                        }
                    }
                }

                uri.Close(); icon?.Close(); command?.Close();
                return result;
            }
            catch (Exception)
            {
            }

            return null;
        }

        public UriScheme()
        {
        }

        public string Scheme { get; set; }
        public string Protocol { get; set; }
        public string ExePath { get; set; }
        public string IconPath { get; set; }
    }
}
