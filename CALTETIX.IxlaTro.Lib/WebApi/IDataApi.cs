using CALTETIX.IxlaTro.Core.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.WebApi
{
    /// <summary>
    /// Core のローカル Web API
    /// </summary>
    public interface IDataApi
    {
        Task<bool> CancelUpdate();
        Task<IEnumerable<UpdateInfoBlock>> GetUpdateInfoBlock(BlockSelectors block = BlockSelectors.UpdaterSet, bool refresh = false);
        Task<bool> SendActivityInfo(ActivityInfo activityInfo);
        Task<UserSettings> GetUserSettings();
        Task<bool> Reboot(bool result, bool force = false);
        Task<bool> SetUpdateInfoSelections(BlockSelectors block, List<string> selections);
        Task<bool> SetUserSettings(UserSettings settings);
        Task<IEnumerable<UpdateInfoBlock>> StartUpdate();
        Task<bool> StartGiftAction(string updaterid);
        Task<string> PingAsync();
        Task<bool> IsOSToastEnable();
    }

    /// <summary>
    /// Core と画面の間のハブ
    /// </summary>
    public interface IDataHub
    {
        Task<string> ShowPageAsync(PageInfo info, int timeout = -1);
        Task<bool?> ShowConfirmationTemplate(string template, string pid = null);
        Task CloseConfirmation(string pid, string result = "Agree");
        Task ResponseAsync(PageInfo info);
        Task RequestStatusAsync();
        Task SendReportAsync(Report report);
        Task SendStatusAsync(Status status);
        Task CancelAsync();
        Task<IEnumerable<UpdaterInfo>> GetUpdaters();
    }
}
