/*
 * Connects this process to a local service in two ways: DataApiClient posts JSON requests over
 * HTTP and reads typed replies, while DataHubClient and the other DataHubBase subclasses exchange
 * MessagePacket objects over a WebSocket. Outgoing packets pass through SendMessageAsync, which
 * waits briefly for an open socket and sends the JSON in SendChunkSize pieces. Incoming packets
 * are reassembled by StartMonitor and routed by DispatchMessage, either to static callbacks or to
 * a waiter keyed by PID. A request that needs an answer registers a MsgSignal in ResSignals before
 * sending, and WaitForResponse blocks on it until the matching ResponseAsync packet arrives, the
 * timeout passes or the socket drops. When the monitor ends it releases every waiter and raises
 * OnDisconnected, which DataHubClient uses to reconnect once a second.
 */
using CALTETIX.IxlaTro.Core.Models;
using CALTETIX.IxlaTro.Lib.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.WebApi
{
    /// <summary>
    /// Exposes the HTTP API client and the WebSocket hub, both taken from
    /// Singleton&lt;T&gt;.Instance.
    /// </summary>
    public class DataClient : IDisposable
    {
        public static DataClient Instance => Singleton<DataClient>.Instance;

        public IDataApi Api => Singleton<DataApiClient>.Instance;

        public DataHubClient Hub => Singleton<DataHubClient>.Instance;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Each method maps to one POST endpoint named by its string argument, and yields default(T)
    /// (false for bool, null for reference types) when the service answers with anything but 200 OK
    /// and a non-empty body.
    /// </summary>
    public class DataApiClient : IDataApi
    {
        private async Task<T> PostAsync<T>(string method, Dictionary<string, object> @params = null)
        {
            var json = JsonConvert.SerializeObject(@params, WebApiConfig.JsonSettings);
            // When @params is null the body is sent empty rather than as the serialized null;
            // otherwise the shared JsonSettings let polymorphic values carry type names.
            var body = new StringContent(@params == null ? "" : json, Encoding.UTF8, "application/json");
            using (var client = new HttpClient())
            {
                var uri = System.IO.Path.Combine(WebApiConfig.WebApiUrl, method);
                // Transport failures are not caught here and reach the caller as exceptions; only
                // non-200 statuses are folded into default(T).
                var res = await client.PostAsync(uri, body);
                if (res.StatusCode == HttpStatusCode.OK)
                {
                    var responseText = await res.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(responseText))
                    {
                        // A string result is the raw body rather than parsed JSON, so a plain-text
                        // reply needs no quotes.
                        if (typeof(T) == typeof(string))
                        {
                            return (T)(object)responseText;
                        }

                        return JsonConvert.DeserializeObject<T>(responseText, WebApiConfig.JsonSettings);
                    }
                }
            }

            return default(T);
        }

        public async Task<bool> CancelUpdate()
        {
            return await PostAsync<bool>("CancelUpdate");
        }

        /// <summary>
        /// With no arguments this asks for the UpdaterSet block without refresh; both values travel
        /// as named JSON properties.
        /// </summary>
        public async Task<IEnumerable<UpdateInfoBlock>> GetUpdateInfoBlock(BlockSelectors block= BlockSelectors.UpdaterSet, bool refresh=false)
        {
            return await PostAsync<IEnumerable<UpdateInfoBlock>>("GetUpdateInfoBlock", new Dictionary<string, object> { { "block", block }, { "refresh", refresh } });
        }

        public async Task<bool> SendActivityInfo(ActivityInfo activityInfo)
        {
            return await PostAsync<bool>("SendActivityInfo", new Dictionary<string, object> { { "activityInfo", activityInfo } });
        }

        public async Task<UserSettings> GetUserSettings()
        {
            return await PostAsync<UserSettings>("GetUserSettings");
        }

        public async Task<bool> Reboot(bool result, bool force = false)
        {
            return await PostAsync<bool>("Reboot", new Dictionary<string, object> { { "result", result }, { "force", force } });
        }

        public async Task<bool> SetUpdateInfoSelections(BlockSelectors block, List<string> selections)
        {
            return await PostAsync<bool>("SetUpdateInfoSelections", new Dictionary<string, object> { { "block", block }, { "selections", selections } });
        }

        public async Task<bool> SetUserSettings(UserSettings settings)
        {
            return await PostAsync<bool>("SetUserSettings", new Dictionary<string, object> { { "settings", settings } });
        }

        public async Task<IEnumerable<UpdateInfoBlock>> StartUpdate()
        {
            return await PostAsync<IEnumerable<UpdateInfoBlock>>("StartUpdate");
        }

        public async Task<bool> StartGiftAction(string updaterid)
        {
            return await PostAsync<bool>("StartGiftAction", new Dictionary<string, object> { { "updaterid", updaterid } });
        }

        /// <summary>
        /// Quick liveness probe: a GET with a 100 ms timeout whose failures, including the timeout,
        /// are all swallowed, so the result is the reply text or an empty string and never an
        /// exception.
        /// </summary>
        public async Task<string> PingAsync()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    client.Timeout = TimeSpan.FromMilliseconds(100);
                    var uri = System.IO.Path.Combine(WebApiConfig.WebApiUrl, "PingAsync");
                    var res = await client.GetAsync(uri);
                    if (res.StatusCode == HttpStatusCode.OK)
                    {
                        return await res.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception) { }

            }

            return "";
        }

        public async Task<bool> IsOSToastEnable()
        {
            return await PostAsync<bool>("IsOSToastEnable");
        }
    }

    /// <summary>
    /// WebSocket side that answers page requests and asks for status, and keeps itself reconnected
    /// after a connection drops.
    /// </summary>
    public class DataHubClient : DataHubBase<ClientWebSocket>
    {
        /// <summary>
        /// Set by OnDisconnected and unset at start, so the watcher stays idle until a connection
        /// has been made and lost; the first Connect call has to come from a caller.
        /// </summary>
        readonly AutoResetEvent _ConnectionDown = new AutoResetEvent(false);
        public DataHubClient()
        {
            // Starts the endless watcher loop; the handler subscribes to the static
            // OnDisconnected, which every DataHubBase<ClientWebSocket> instance shares.
            Task.Run(new Action(ConnectionWatcher));
            OnDisconnected += () => { _ConnectionDown.Set(); };
        }

        private async void ConnectionWatcher()
        {
            while (true)
            {
                // Each disconnection wakes this loop once; it then retries Connect every second
                // until Connect leaves a non-null Socket.
                _ConnectionDown.WaitOne();
                while (Socket == null)
                {
                    await Task.Delay(1000);
                    await Connect();
                }
            }
        }

        /// <summary>
        /// Static, so Connect calls from all DataHubClient instances are serialized and two callers
        /// cannot create two sockets at once.
        /// </summary>
        static SemaphoreSlim _Lock = new SemaphoreSlim(1, 1);
        public async Task Connect()
        {
            using (new SemaphoreLock(_Lock))
            {
                try
                {
                    // A socket that exists but is not open is connected again rather than
                    // replaced.
                    if (Socket == null) { Socket = new ClientWebSocket(); }

                    if (Socket.State != WebSocketState.Open)
                    {
                        await Socket.ConnectAsync(new Uri(WebApiConfig.WebSocketUrl), CancellationToken.None);
                    }

                    // StartMonitor is async void, so it returns at its first await and keeps
                    // receiving in the background.
                    StartMonitor();
                }
                catch (Exception)
                {
                    // Any failure discards the socket so the watcher's Socket == null loop keeps
                    // retrying.
                    Socket?.Dispose();
                    Socket = null;
                }
            }
        }

        /// <summary>
        /// Echoes the page's PID in the packet so the peer's DispatchMessage can hand the reply to
        /// the waiter registered for that PID.
        /// </summary>
        public override async Task ResponseAsync(PageInfo page)
        {
            await SendMessageAsync(new MessagePacket() { Message = "ResponseAsync", Page = page, PID = page.PID });
        }

        public override async Task RequestStatusAsync()
        {
            await SendMessageAsync(new MessagePacket() { Message = "RequestStatusAsync" });
        }
    }

    /// <summary>
    /// Shared WebSocket plumbing for both ends: receiving, dispatching, chunked sending and
    /// request/response matching. The request methods throw NotImplementedException here;
    /// subclasses override the ones they use.
    /// </summary>
    public class DataHubBase<T> : IDataHub, IDisposable where T : WebSocket
    {
        /// <summary>
        /// Hooks that DispatchMessage calls by packet type; being static in a generic class they
        /// are shared by all instances with the same T, and an unassigned hook simply drops the
        /// message.
        /// </summary>
        public static Action<PageInfo> OnPageRequestAction;
        public static Action<PageInfo> OnPageResponseAction;
        public static Action<MessagePacket> OnResponseAction;
        public static Action<string> OnResponseStrAction;
        public static Action<Report> OnReportAction;
        public static Action<MessagePacket> OnMessageAction;
        public static Action<Status> OnStatusChanged;
        public static Action OnRequestStatus;
        public static Action OnCancel;
        public static Action<MessagePacket> OnGetUpdaters;
        public static Action OnConnected;
        public static Action OnDisconnected;

        readonly ReaderWriterLockSlim _LockObj = new ReaderWriterLockSlim();
        private T _Socket;

        /// <summary>
        /// Pending request waiters keyed by packet PID; an entry lives from registration until
        /// WaitForResponse removes it or the monitor ends and releases it.
        /// </summary>
        protected ConcurrentDictionary<string, MsgSignal> ResSignals = new ConcurrentDictionary<string, MsgSignal>();

        public virtual Task<string> ShowPageAsync(PageInfo info, int timeout=-1)
        {
            throw new NotImplementedException();
        }

        public virtual Task<bool?> ShowConfirmationTemplate(string template, string pid = null)
        {
            throw new NotImplementedException();
        }

        public virtual Task CloseConfirmation(string pid, string result = "Agree")
        {
            throw new NotImplementedException();
        }

        public virtual Task ResponseAsync(PageInfo info)
        {
            throw new NotImplementedException();
        }

        public virtual Task RequestStatusAsync()
        {
            throw new NotImplementedException();
        }

        public virtual Task SendReportAsync(Report report)
        {
            throw new NotImplementedException();
        }

        public virtual Task SendStatusAsync(Status status)
        {
            throw new NotImplementedException();
        }

        public virtual Task CancelAsync()
        {
            throw new NotImplementedException();
        }

        public virtual Task<IEnumerable<UpdaterInfo>> GetUpdaters()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// One-shot rendezvous: DispatchMessage stores Response before calling Set, so the waiter
        /// reads a filled Response after Wait returns; after a timeout or a disconnect Response
        /// stays null.
        /// </summary>
        protected class MsgSignal:IDisposable
        {
            AutoResetEvent Event;
            public MessagePacket Response;

            public MsgSignal() 
            { 
                Event = new AutoResetEvent(false);
                Response = null;
            }

            public bool Wait(int timeout)
            {
                return Event.WaitOne(timeout);
            }

            public bool Set()
            {
                return Event.Set();
            }

            public void Dispose()
            {
                Event?.Dispose();
            }
        }

        /// <summary>
        /// Read and written under _LockObj because the monitor, the watcher and senders on other
        /// threads replace or clear it.
        /// </summary>
        protected T Socket
        {
            get
            {
                using (new ReadLock(_LockObj)) { return _Socket; }
            }
            set
            {
                using (new WriteLock(_LockObj)) { _Socket = value; }
            }
        }

        public bool IsConnected => Socket?.State == WebSocketState.Open;

        /// <summary>
        /// Receives until the socket stops being open. Frames are appended until EndOfMessage, then
        /// the whole text goes to DispatchMessage before the next message is read, so messages are
        /// handled one at a time in arrival order.
        /// </summary>
        protected virtual async void StartMonitor()
        {
            var buffer = new byte[WebApiConfig.ReceiveChunkSize];

            try
            {
                while (Socket.State == WebSocketState.Open)
                {
                    var stringResult = new StringBuilder();
                    var decoder = Encoding.UTF8.GetDecoder();   // 分割された文字をつなぐ
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                        // On a close frame the handshake is answered and the loop ends; the
                        // finally block still runs.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                            return;
                        }

                        // The decoder keeps a partial UTF-8 sequence between calls, e.g. a
                        // three-byte character split as two bytes at the end of one 4096-byte
                        // chunk and one byte in the next comes out whole with the second chunk.
                        var chars = new char[decoder.GetCharCount(buffer, 0, result.Count)];
                        decoder.GetChars(buffer, 0, result.Count, chars, 0);
                        var str = new string(chars);
                        stringResult.Append(str);
                    }
                    while (!result.EndOfMessage);

                    await DispatchMessage(stringResult.ToString());
                }
            }
            catch (Exception)
            {
                // Receive errors end monitoring quietly; the finally block below does all the
                // cleanup either way.
                return;
            }
            finally
            {
                // Order matters: the socket is cleared first so IsConnected turns false, then
                // every pending waiter is woken with a null Response so none blocks until its
                // timeout, and only then OnDisconnected fires to trigger reconnection.
                Socket?.Dispose();
                Socket = null;
                foreach (var pid in ResSignals.Keys)
                {
                    if (ResSignals.TryRemove(pid, out MsgSignal msg))
                    {
                        msg.Set();
                    }
                }
                OnDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// Routes by the Message name, which senders set with nameof of the matching method, so
        /// renaming one of these methods changes the wire protocol. Malformed JSON and exceptions
        /// thrown by handlers are swallowed.
        /// </summary>
        protected virtual async Task DispatchMessage(string json)
        {
            try
            {
                var msg = JsonConvert.DeserializeObject<MessagePacket>(json);
                if (msg != null)
                {
                    switch (msg.Message)
                    {
                        case nameof(ShowPageAsync):
                            OnPageRequestAction?.Invoke(msg.Page);
                            break;

                        case nameof(SendReportAsync):
                            OnReportAction?.Invoke(msg.Report);
                            break;

                        case nameof(ResponseAsync):
                            try
                            {
                                var page = msg.Page;
                                // A reply goes to the waiter registered for its PID if there is
                                // one, otherwise it is broadcast to the three response hooks; a
                                // null PID makes TryGetValue throw, which the inner catch absorbs.
                                if (ResSignals.TryGetValue(msg.PID, out MsgSignal wait))
                                {
                                    wait.Response = msg;
                                    wait.Set();
                                }
                                else
                                {
                                    OnPageResponseAction?.Invoke(page);
                                    OnResponseAction?.Invoke(msg);
                                    OnResponseStrAction?.Invoke(json);
                                }
                            }
                            catch (Exception) { }
                            break;

                        case nameof(SendStatusAsync):
                            OnStatusChanged?.Invoke(msg.Status);
                            break;

                        case nameof(RequestStatusAsync):
                            OnRequestStatus?.Invoke();
                            break;

                        case nameof(CancelAsync):
                            OnCancel?.Invoke();
                            break;

                        case nameof(GetUpdaters):
                            OnGetUpdaters?.Invoke(msg);
                            break;

                        default:
                            OnMessageAction?.Invoke(msg);
                            break;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Does nothing here; SendMessageAsync awaits it before sending when the page asks for
        /// ActivateAndSend, and then allows a longer connection wait.
        /// </summary>
        public virtual async Task Activate(string uri, int timeout = 5000)
        {
        }

        /// <summary>
        /// Serializes whole messages so chunks of two packets never interleave on the socket;
        /// ForwardMessageAsync shares this lock.
        /// </summary>
        private SemaphoreSlim _LockMsg = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Returns true when the caller should not wait for a reply: either the page's TargetType
        /// is Non, in which case nothing is sent, or the page is marked NoResponse. Throws
        /// NoConnectionException when no open socket appears in time.
        /// </summary>
        protected async Task<bool> SendMessageAsync(MessagePacket packet)
        {
            using (new SemaphoreLock(_LockMsg))
            {
                var activate = false;
                // When the page already carries a 32-character PID that differs from the packet's,
                // the page PID is overwritten with the packet PID so both fields match.
                if (CheckID(packet.Page?.PID) && packet.Page.PID != packet.PID)
                {
                    packet.Page.PID = packet.PID;
                }

                if (packet.Page?.ActivateAndSend ?? false)
                {
                    activate = true;
                    await Activate(packet.Page.Uri);
                }

                if (packet.Page?.TargetType == RequestType.Non)
                {
                    return true;
                }

                // Without activation the socket gets one check plus a one-second pause; with it,
                // up to three checks a second apart.
                if (!await Connecting(activate))
                {
                    throw new NoConnectionException();
                }

                var json = JsonConvert.SerializeObject(packet);
                var msgbuf = Encoding.UTF8.GetBytes(json);

                // Example with 4096-byte chunks: a 10000-byte message gives msgct = 3, sending
                // bytes 0-4095, 4096-8191 and 8192-9999 (split shrinks to 1808), and only the
                // third has endOfMessage set.
                var msgct = (int)Math.Ceiling(msgbuf.Length / (double)WebApiConfig.SendChunkSize);
                for (int i = 0; i < msgct; i++)
                {
                    var offset = WebApiConfig.SendChunkSize * i;
                    var split = WebApiConfig.SendChunkSize;
                    var last = i + 1 == msgct;
                    if (split * (i + 1) > msgbuf.Length) { split = msgbuf.Length - offset; };

                    await Socket.SendAsync(new ArraySegment<byte>(msgbuf, offset, split), WebSocketMessageType.Text, last, CancellationToken.None);
                }

                return packet.Page?.NoResponse ?? false;
            }
        }

        /// <summary>
        /// Accepts only non-blank strings of exactly 32 characters; their content is not checked.
        /// </summary>
        bool CheckID(string id)
        {
            return !string.IsNullOrWhiteSpace(id) && id.Length == 32;
        }

        /// <summary>
        /// Reuses the signal already registered for pid if one exists, so a reply that arrived
        /// between registration and this call is still seen. Returns the reply packet, or null on
        /// timeout or disconnect; the Wait result itself is unused, and the signal is removed and
        /// disposed afterwards.
        /// </summary>
        protected async Task<MessagePacket> WaitForResponse(string pid, int timeout=5000)
        {
            return await Task.Run(() =>
            {
                using (var wait = ResSignals.GetOrAdd(pid, (t) => { return new MsgSignal(); }))
                {
                    var result = wait.Wait(timeout);
                    var obj = wait.Response;

                    MsgSignal msg;
                    ResSignals.TryRemove(pid, out msg);

                    return obj;
                }
            });
        }

        /// <summary>
        /// Sends an already serialized packet unchanged, chunked like SendMessageAsync under the
        /// same lock, but with no PID fix-up, activation or connection wait, so the socket must
        /// already be open; an empty string sends no frame at all.
        /// </summary>
        public async Task ForwardMessageAsync(string packet)
        {
            using (new SemaphoreLock(_LockMsg))
            {
                var msgbuf = Encoding.UTF8.GetBytes(packet);

                var msgct = (int)Math.Ceiling(msgbuf.Length / (double)WebApiConfig.SendChunkSize);
                for (int i = 0; i < msgct; i++)
                {
                    var offset = WebApiConfig.SendChunkSize * i;
                    var split = WebApiConfig.SendChunkSize;
                    var last = i + 1 == msgct;
                    if (split * (i + 1) > msgbuf.Length) { split = msgbuf.Length - offset; };

                    await Socket.SendAsync(new ArraySegment<byte>(msgbuf, offset, split), WebSocketMessageType.Text, last, CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// Only polls Socket state; establishing a connection is left to Connect. Worst case it
        /// takes about one second without activation and three with it before returning false.
        /// </summary>
        protected async Task<bool> Connecting(bool activate)
        {
            return await Task.Run<bool>(async () =>
            {
                var ct = 3;
                if (!activate) { ct = 1; }

                while(ct-- > 0)
                {
                    if (Socket != null && Socket.State == WebSocketState.Open)
                    {
                        return true;
                    }
                    await Task.Delay(1000);
                }

                return false;
            });
        }

        public void Dispose()
        {
            // Releases only the socket; static hooks and pending waiters are left as they are.
            Socket?.Dispose();
        }
    }

    /// <summary>
    /// Sending side of page requests: it asks the peer to show pages and dialogs and waits for
    /// their answers.
    /// </summary>
    public class UpdateOperator<T> : DataHubBase<T> where T : WebSocket
    {
        public override async Task<string> ShowPageAsync(PageInfo page, int timeout=-1)
        {
            var packet = new MessagePacket()
            {
                Message = nameof(ShowPageAsync),
                Page = page,
                PID = page.PID
            };

            if (!page.NoResponse) { ResSignals.GetOrAdd(packet.PID, (t) => { return new MsgSignal(); }); }   // 送信直後に届く応答も待機先で受ける
            // A true result means nothing will answer (NoResponse or TargetType Non), so the
            // string "True" is returned at once; otherwise the page's Response text is awaited,
            // and the default timeout of -1 waits until a reply or a disconnect.
            if (await SendMessageAsync(packet))
            {
                return true.ToString();
            }

            return (await WaitForResponse(packet.PID, timeout))?.Page?.Response;
        }

        public override async Task SendReportAsync(Report report)
        {
            var packet = new MessagePacket()
            {
                Message = nameof(SendReportAsync),
                Report = report
            };
            await SendMessageAsync(packet);
        }

        public override async Task SendStatusAsync(Status status)
        {
            var packet = new MessagePacket()
            {
                Message = nameof(SendStatusAsync),
                Status = status
            };
            await SendMessageAsync(packet);
        }

        /// <summary>
        /// Returns null for a Non template and for any failure, including NoConnectionException;
        /// otherwise true only when the dialog answered exactly "True".
        /// </summary>
        public override async Task<bool?> ShowConfirmationTemplate(string template, string pid = null)
        {
            try
            {
                MessageTemplates templateType = template.Convert<MessageTemplates>(null);
                if (templateType == MessageTemplates.Non) return default(bool?);

                var page = new PageInfo()
                {
                    Uri = LavieWizConfig.UIURISCHEME,
                    TargetName = "ConfirmDialog",
                    TargetType = RequestType.Dialog,
                    Template = templateType
                };

                // A caller-given pid lets a later CloseConfirmation address this same dialog;
                // without one the PageInfo's own PID is kept.
                page.PID = pid ?? page.PID;
                var res = await ShowPageAsync(page);
                return res == true.ToString();
            }
            catch (Exception)
            { }

            return default(bool?);
        }

        public override async Task CloseConfirmation(string pid, string result = "Agree")
        {
            try
            {
                // NoResponse makes ShowPageAsync return right after sending, and the result word
                // travels in Title; errors are swallowed so closing never throws.
                var page = new PageInfo()
                {
                    Uri = LavieWizConfig.UIURISCHEME,
                    TargetType = RequestType.Dialog, 
                    TargetName = "CloseDialog",
                    Title = result,
                    NoResponse = true,
                };

                page.PID = pid;
                await ShowPageAsync(page);
            }
            catch (Exception)
            { }
        }

    }

    /// <summary>
    /// Raised by SendMessageAsync when no open socket appears within the Connecting wait.
    /// </summary>
    public class NoConnectionException : Exception
    {
    }
}
