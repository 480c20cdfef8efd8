// Stand-in for the LAVIE Wiz Core program (SmartUpdate.exe) that the Loader installs and runs
// with -install / -uninstall: records each run's arguments in SmartUpdate.calls.log in the folder
// above its own (CommonAppData\SmartUpdate), and carries a file version (3.3.0.0).
using System;
using System.IO;
using System.Reflection;

namespace SmartUpdate
{
    class Program
    {
        static void Main(string[] args)
        {
            var dir = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            File.AppendAllText(Path.Combine(dir, "SmartUpdate.calls.log"), string.Join(" ", args) + "\n");
        }
    }
}
