using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LavieWiz.Tests
{
    /// <summary>Starts the built programs under mono, as a user would, with no display.</summary>
    static class Programs
    {
        public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "laviewiz-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static (int Code, string Out) Run(string exe, string args, string cwd, Dictionary<string, string> env = null)
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                WorkingDirectory = cwd,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables.Remove("DISPLAY");
            foreach (var kv in env ?? new Dictionary<string, string>())
                psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output + err.Result);
            }
        }
    }
}
