using CALTETIX.IxlaTro.Lib.Helpers;
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.WebApi
{
    /// <summary>
    /// 更新処理側から Core のハブへの接続（DataClient の Core 側）
    /// </summary>
    public class DataProxy : IDisposable
    {
        public static DataProxy Instance => Singleton<DataProxy>.Instance;

        public DataHubProxy Hub => Singleton<DataHubProxy>.Instance;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// 更新処理側のハブ（WebSocketProxyUrl へ接続し、切断されたら繋ぎ直す）
    /// </summary>
    public class DataHubProxy : UpdateOperator<ClientWebSocket>
    {
        readonly AutoResetEvent _ConnectionDown = new AutoResetEvent(true);

        public DataHubProxy()
        {
            OnDisconnected += () => { _ConnectionDown.Set(); };
            new Thread(ConnectionWatcher) { IsBackground = true }.Start();
        }

        private void ConnectionWatcher()
        {
            while (true)
            {
                _ConnectionDown.WaitOne();
                while (Socket == null)
                {
                    Connect().Wait();
                    if (Socket == null) Thread.Sleep(1000);
                }
            }
        }

        static SemaphoreSlim _Lock = new SemaphoreSlim(1, 1);
        public async Task Connect()
        {
            using (new SemaphoreLock(_Lock))
            {
                try
                {
                    if (Socket == null) { Socket = new ClientWebSocket(); }

                    if (Socket.State != WebSocketState.Open)
                    {
                        await Socket.ConnectAsync(new Uri(WebApiConfig.WebSocketProxyUrl), CancellationToken.None);
                    }

                    StartMonitor();
                }
                catch (Exception)
                {
                    Socket?.Dispose();
                    Socket = null;
                }
            }
        }
    }
}
