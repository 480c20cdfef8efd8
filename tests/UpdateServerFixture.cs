using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using LavieWiz.Stubs;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace LavieWiz.Tests
{
    /// <summary>
    /// The update-server stand-in on a free local port, serving a copy of its sample data;
    /// the library's ApiHost points at it.
    /// </summary>
    public class UpdateServerFixture : IDisposable
    {
        public string Data { get; } = Programs.TempDir();
        public UpdateServer Server { get; }

        public UpdateServerFixture()
        {
            DirectoryEx.Xcopy(Path.Combine(Programs.Bin, "../../../../stubs/UpdateServer/data"), Data);
            DirectoryEx.Delete(APISettings.Instance.XmlOutputDir);
            DirectoryEx.Delete(APISettings.Instance.XmlResOutputDir);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new UpdateServer(Data, port);
            CoreConfig.Instance.ApiHost = Server.BaseUrl;
            Environment.SetEnvironmentVariable("SystemRoot", Data);
            Environment.SetEnvironmentVariable("ComSpec", Path.GetFullPath(Path.Combine(Programs.Bin, "../../../../stubs/cmd/cmd")));
        }

        public string Requests => File.Exists(Path.Combine(Data, "requests.log")) ? File.ReadAllText(Path.Combine(Data, "requests.log")) : "";
        public string QueryResults => File.Exists(Path.Combine(Data, "queryResults.log")) ? File.ReadAllText(Path.Combine(Data, "queryResults.log")) : "";

        public void Edit(string file, string from, string to)
        {
            var path = Path.Combine(Data, file);
            File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
