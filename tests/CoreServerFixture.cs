using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.WebApi;
using System;
using System.Diagnostics;
using System.IO;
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
            // up once the Web API answers a ping within its own 100 ms (a new machine's first requests are slower)
            for (int i = 0; i < 100 && AsyncHelper.RunSync(() => DataClient.Instance.Api.PingAsync()) == ""; i++) Thread.Sleep(200);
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
