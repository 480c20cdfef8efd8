using CALTETIX.IxlaTro.WebApi;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;

namespace LavieWiz.Tests
{
    /// <summary>
    /// The Core-server stand-in (a .NET program) on localhost:7213, and a connected front-end hub client.
    /// </summary>
    public class CoreServerFixture : IDisposable
    {
        public string CallLog { get; } = Path.Combine(Programs.TempDir(), "core.log");
        readonly Process _Server;

        public CoreServerFixture()
        {
            _Server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(Programs.Bin, "../../../../stubs/CoreServer/bin/Debug/net10.0/CoreServer.dll")}\" \"{CallLog}\"") { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("localhost", 7213)) break; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            DataClient.Instance.Hub.Connect().Wait();
            for (int i = 0; i < 50 && !DataProxy.Instance.Hub.IsConnected; i++) Thread.Sleep(200);   // the update side reconnects by itself
        }

        public void Dispose()
        {
            DataHubBase<ClientWebSocket>.OnPageRequestAction = null;
            DataHubBase<ClientWebSocket>.OnReportAction = null;
            _Server.Kill();
        }
    }
}
