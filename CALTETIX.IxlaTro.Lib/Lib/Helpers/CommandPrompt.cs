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
                UseShellExecute = _Admin,                   // 昇格（RunAs）はシェル実行でしか働かない
                RedirectStandardError = wait && !_Admin,    // シェル実行ではリダイレクトできない
            };
            if (_Admin)
            {
                si.Verb = "RunAs";
            }
            _Process?.Dispose();
            _Process = Process.Start(si);
            if (wait)
            {
                if (!_Admin) StdError = _Process.StandardError.ReadToEnd();
                _Process.WaitForExit();
            }
        }

        public void Dispose()
        {
            _Process?.Dispose();
        }
    }
}
