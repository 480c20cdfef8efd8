// Example: plays the Core's part in an update run, and no more.
// Registers the real UpdateMonitor, looks the updaters and gifts up, runs each operation given
// (Auto, Selections, AutoGift, Gifts:ID[,ID]), reports the result page and prints what came back.
// The API host comes from mlcore.config (ApiHost), as in the Core, which also keeps its hub
// (DataProxy.Hub) connected from its start; with no Core server the reports are dropped.
using CALTETIX.IxlaTro.Core.Services;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Lib.Services;
using CALTETIX.IxlaTro.WebApi;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LavieWiz.Examples
{
    class UpdateEngine
    {
        static async Task Main(string[] args)
        {
            var hub = DataProxy.Instance.Hub;   // connects by itself
            for (int i = 0; i < 30 && !hub.IsConnected; i++) await Task.Delay(100);

            var smd = SMD.Instance;
            Console.WriteLine($"LookupUpdater: {await smd.LookupUpdater()}, profile {smd.ProfileID}");
            Console.WriteLine("updaters: " + string.Join(", ", smd.XUpdaters.Select(x => x.DataRoot.Updaters?[0].UpdaterId)));
            Console.WriteLine("gifts: " + string.Join(", ", smd.XGiftUpdaters.Select(x => x.DataRoot.Updaters?[0].UpdaterId)));

            foreach (var arg in args.Length > 0 ? args : new[] { "Auto", "Selections", "AutoGift" })
            {
                var op = (UpdateOperation)Enum.Parse(typeof(UpdateOperation), arg.Split(':')[0]);
                if (op == UpdateOperation.Gifts)
                {
                    smd.UpdateTargetGiftIDs = arg.Split(':')[1].Split(',').ToList();
                }
                DI<IUpdateMonitor>.Unregister();
                using (var monitor = DI<IUpdateMonitor>.Register(new UpdateMonitor()) as UpdateMonitor)
                using (var service = new UpdateService(op))
                {
                    var done = await service.UpdateAsync();
                    Console.WriteLine($"{op}: {done}");
                    foreach (var u in service.Updaters)
                    {
                        Console.WriteLine($"  {u.UpdaterId}: {u.State} (log: {UpdateInfoService.Instance.GetUpdateResult(u.UpdaterId)})");
                    }
                    try
                    {
                        Console.WriteLine($"  report page opened: {await service.ReportAsync()}");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"  report page: {e.Message}");
                    }
                }
            }
        }
    }
}
