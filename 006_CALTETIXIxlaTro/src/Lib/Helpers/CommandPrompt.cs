using System;
using System.Diagnostics;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    /// <summary>
    /// コマンドプロンプト（%ComSpec%）でコマンドを実行する
    /// </summary>
    public class CommandPrompt : IDisposable
    {
        private readonly bool _Admin;
        private Process _Process;

        public string StdError { get; private set; } = string.Empty;

        public CommandPrompt(bool admin = false)
        {
            _Admin = admin;
        }

        public void Command(string args, bool wait = true)
        {
            var si = new ProcessStartInfo(Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = wait,
            };
            if (_Admin)
            {
                si.Verb = "RunAs";
            }
            _Process = Process.Start(si);
            if (wait)
            {
                StdError = _Process.StandardError.ReadToEnd();
                _Process.WaitForExit();
            }
        }

        public void Dispose()
        {
            _Process?.Dispose();
        }
    }
}
