using CALTETIX.IxlaTro.Core.Models;
using CALTETIX.IxlaTro.Core.Services;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Lib.Services;
using CALTETIX.IxlaTro.WebApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LavieWiz.Tests
{
    public class HubTests : IClassFixture<CoreServerFixture>
    {
        readonly CoreServerFixture _Core;
        readonly BlockingCollection<Report> _Reports = new BlockingCollection<Report>();
        readonly BlockingCollection<PageInfo> _Pages = new BlockingCollection<PageInfo>();

        public HubTests(CoreServerFixture core)
        {
            _Core = core;
            (DI<IUpdateMonitor>.Instance as IDisposable)?.Dispose();   // only this test's monitor listens to the network
            DI<IUpdateMonitor>.Unregister();
            // the front end: keeps what arrives, answers a confirmation True unless it asks about the optical drive
            DataHubBase<ClientWebSocket>.OnReportAction = r => _Reports.Add(r);
            DataHubBase<ClientWebSocket>.OnPageRequestAction = async page =>
            {
                _Pages.Add(page);
                if (page.NoResponse) return;
                page.Response = (page.Template != MessageTemplates.EjectOpticalDrive).ToString();
                await DataClient.Instance.Hub.ResponseAsync(page);
            };
        }

        Report NextReport() => _Reports.TryTake(out var r, 10000) ? r : throw new TimeoutException();
        PageInfo NextPage() => _Pages.TryTake(out var p, 10000) ? p : throw new TimeoutException();

        [Fact]
        public void UpdateMonitorReportsARunToTheFrontEnd()
        {
            var updater = new Updater { UpdaterId = "U1001", UpdateProcedure = new UpdateProcedure { Reboot = "" } };
            using (var monitor = new UpdateMonitor())
            {
                AsyncHelper.RunSync(() => monitor.Open(UpdateOperation.Auto, 2));
                var open = NextReport();
                Assert.Equal(("Open", "Auto", "Update", 0), (open.Action, open.Title, open.Contents, open.TotalProgress));
                AsyncHelper.RunSync(() => monitor.Start(UpdateResults.Downloading, updater));
                Assert.Equal(("Start", "U1001", "Downloading"), (NextReport() is var s ? (s.Action, s.UpdaterID, s.State) : default));
                monitor.Progress = 40;
                Assert.Equal(("Progress", 40), (NextReport() is var p ? (p.Action, p.Progress) : default));
                AsyncHelper.RunSync(() => monitor.Report(UpdateResults.Success, true));
                var done = NextReport();
                Assert.Equal(("Report", "Success", 25, true), (done.Action, done.State, done.TotalProgress, done.Reboot));
                AsyncHelper.RunSync(() => monitor.Close(UpdateOperation.Auto));
                Assert.Equal(("Close", 100, true), (NextReport() is var c ? (c.Action, c.TotalProgress, c.Reboot) : default));

                AsyncHelper.RunSync(() => monitor.Cancel());
                Assert.Equal("CancelRequested", NextReport().Action);
                Assert.True(monitor.IsCancellationRequested);
            }
        }

        [Fact]
        public void ReportTitlesFollowTheOperation()
        {
            using (var monitor = new UpdateMonitor())
            {
                foreach (var (op, title, contents) in new[] { (UpdateOperation.AutoGift, "Auto", "Gift"), (UpdateOperation.ManualUpdate, "Manual", "Update"), (UpdateOperation.Gifts, "Manual", "Gift") })
                {
                    AsyncHelper.RunSync(() => monitor.Open(op, 1));
                    var r = NextReport();
                    Assert.Equal((title, contents), (r.Title, r.Contents));
                }
            }
        }

        [Fact]
        public void ConfirmationsGetTheFrontEndsAnswerByPid()
        {
            using (var monitor = new UpdateMonitor())
            {
                // two questions at once: each answer goes back to its own page
                var drive = monitor.ShowConfirmationTemplate("EjectOpticalDrive");
                var space = monitor.ShowConfirmationTemplate("NotEnoughDiskSpace");
                Assert.Equal((false, true), (drive.Result, space.Result));
                Assert.Null(AsyncHelper.RunSync(() => monitor.ShowConfirmationTemplate("NoSuchTemplate")));

                // a page over 4096 bytes goes in chunks and arrives whole
                var body = string.Concat(Enumerable.Repeat("お知らせ本文。", 800));
                _Pages.TryTake(out _); _Pages.TryTake(out _);
                Assert.True(AsyncHelper.RunSync(() => monitor.ShowInformation(body, "長いお知らせ")));
                Assert.Equal(body, NextPage().Contents);
            }
        }

        /// <summary>A front end that answers each page before the send returns, as a fast peer can.</summary>
        class InstantPeer : UpdateOperator<WebSocket>
        {
            public InstantPeer() { Socket = new Answering { Hub = this }; }

            class Answering : WebSocket
            {
                public InstantPeer Hub;
                public override WebSocketState State => WebSocketState.Open;
                public override Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType type, bool end, CancellationToken token)
                {
                    var packet = Newtonsoft.Json.JsonConvert.DeserializeObject<MessagePacket>(System.Text.Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count));
                    packet.Message = "ResponseAsync";
                    packet.Page.Response = true.ToString();
                    return Hub.DispatchMessage(Newtonsoft.Json.JsonConvert.SerializeObject(packet));
                }
                public override WebSocketCloseStatus? CloseStatus => null;
                public override string CloseStatusDescription => null;
                public override string SubProtocol => null;
                public override void Abort() { }
                public override Task CloseAsync(WebSocketCloseStatus s, string d, CancellationToken t) => Task.CompletedTask;
                public override Task CloseOutputAsync(WebSocketCloseStatus s, string d, CancellationToken t) => Task.CompletedTask;
                public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken t) => throw new NotSupportedException();
                public override void Dispose() { }
            }
        }

        [Fact]
        public void AnAnswerArrivingWhileThePageIsSentReachesItsWaiter()
        {
            var page = new PageInfo { Uri = "laviewiz:", TargetName = "ConfirmDialog", TargetType = RequestType.Dialog, Template = MessageTemplates.NotEnoughDiskSpace };
            Assert.Equal("True", AsyncHelper.RunSync(() => new InstantPeer().ShowPageAsync(page, 3000)));
        }

        [Fact]
        public void ANetworkDropAsksTheFrontEndAndARefusalCancels()
        {
            DataHubBase<ClientWebSocket>.OnPageRequestAction = async page =>
            {
                _Pages.Add(page);
                if (page.NoResponse) return;
                page.Response = false.ToString();
                await DataClient.Instance.Hub.ResponseAsync(page);
            };
            using (var monitor = new UpdateMonitor())
            {
                var changed = (Action<bool>)typeof(NetworkMonitor).GetField("OnNetworkAvailabilityChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(NetworkMonitor.Instance);
                changed(false);
                var question = NextPage();
                Assert.Equal(MessageTemplates.NoInternetConnection, question.Template);
                for (int i = 0; i < 50 && !monitor.IsCancellationRequested; i++) Thread.Sleep(100);
                Assert.True(monitor.IsCancellationRequested);
                changed(true);
                var close = NextPage();
                Assert.Equal(("CloseDialog", question.PID, "Agree"), (close.TargetName, close.PID, close.Title));
            }
        }

        [Fact]
        public void DataApiCallsRoundTripThroughTheCore()
        {
            var api = DataClient.Instance.Api;
            Assert.Equal("LAVIE Wiz Core", AsyncHelper.RunSync(() => api.PingAsync()));
            var settings = new UserSettings { ToastPosition = "LeftUp", NotificationTheme = "Goat" };
            Assert.True(AsyncHelper.RunSync(() => api.SetUserSettings(settings)));
            var got = AsyncHelper.RunSync(() => api.GetUserSettings());
            Assert.Equal(("LeftUp", "Goat"), (got.ToastPosition, got.NotificationTheme));
            Assert.True(AsyncHelper.RunSync(() => api.SetUpdateInfoSelections(BlockSelectors.GiftSet, new List<string> { "G2001", "G2002" })));
            Assert.Equal(new[] { "G2001", "G2002" }, AsyncHelper.RunSync(() => api.GetUpdateInfoBlock(BlockSelectors.GiftSet)).Single().Selections);
            Assert.Single(AsyncHelper.RunSync(() => api.StartUpdate()));
            Assert.True(AsyncHelper.RunSync(() => api.StartGiftAction("G2001")) && AsyncHelper.RunSync(() => api.CancelUpdate())
                && AsyncHelper.RunSync(() => api.Reboot(true)) && AsyncHelper.RunSync(() => api.IsOSToastEnable())
                && AsyncHelper.RunSync(() => api.SendActivityInfo(new ActivityInfo { Type = "Click", Data = "G2001" })));
            var calls = System.IO.File.ReadAllText(_Core.CallLog);
            Assert.Contains("StartGiftAction {\"updaterid\":\"G2001\"}", calls);
            Assert.Contains("\"$type\":\"ActivityInfo\",\"Type\":\"Click\"", calls);
        }
    }
}
