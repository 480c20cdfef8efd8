// Example: plays the front end (the LAVIE Wiz app) against the Core, and no more.
// Connects DataClient.Hub, prints each page, report and status it receives and answers the
// confirmation pages (True, or False with --refuse); calls each DataClient.Api method once.
// Usage: mono FrontEnd.exe [--refuse] [SECONDS to listen, default 60]
using CALTETIX.IxlaTro.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace LavieWiz.Examples
{
    class FrontEnd
    {
        static async Task Main(string[] args)
        {
            var answer = (!args.Contains("--refuse")).ToString();
            var seconds = int.TryParse(args.LastOrDefault(), out var s) ? s : 60;
            var hub = DataClient.Instance.Hub;
            DataHubBase<ClientWebSocket>.OnReportAction = r =>
                Console.WriteLine($"report {r.Action} {r.Title} {r.Contents} {r.UpdaterID} {r.State} progress {r.Progress} total {r.TotalProgress} reboot {r.Reboot}");
            DataHubBase<ClientWebSocket>.OnStatusChanged = st => Console.WriteLine("status");
            DataHubBase<ClientWebSocket>.OnPageRequestAction = async page =>
            {
                Console.WriteLine($"page {page.TargetName} {page.Template} {page.Title} {page.Contents} pid {page.PID}");
                if (!page.NoResponse)
                {
                    page.Response = answer;
                    await hub.ResponseAsync(page);
                    Console.WriteLine($"answered {answer}");
                }
            };
            await hub.Connect();
            Console.WriteLine($"hub connected: {hub.IsConnected}");

            var api = DataClient.Instance.Api;
            Console.WriteLine($"ping: {await api.PingAsync()}");
            var settings = await api.GetUserSettings() ?? new CALTETIX.IxlaTro.Core.Models.UserSettings();
            settings.ToastPosition = "LeftUp";
            Console.WriteLine($"set settings: {await api.SetUserSettings(settings)}, got {(await api.GetUserSettings())?.ToastPosition}");
            Console.WriteLine($"set selections: {await api.SetUpdateInfoSelections(BlockSelectors.GiftSet, new List<string> { "G2001" })}, got "
                + string.Join(",", (await api.GetUpdateInfoBlock(BlockSelectors.GiftSet)).First().Selections));
            Console.WriteLine($"start update: {(await api.StartUpdate())?.Count()} block(s)");
            Console.WriteLine($"gift action: {await api.StartGiftAction("G2001")}, cancel: {await api.CancelUpdate()}, reboot: {await api.Reboot(false)}");
            Console.WriteLine($"activity: {await api.SendActivityInfo(new ActivityInfo { Type = "PageView", Data = "Update" })}, toast: {await api.IsOSToastEnable()}");

            await Task.Delay(seconds * 1000);
        }
    }
}
