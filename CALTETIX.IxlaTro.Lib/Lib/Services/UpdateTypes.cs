using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.WebApi;
using System.Threading;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Services
{
    /// <summary>
    /// 取得・更新の対象
    /// </summary>
    public enum UpdateTarget
    {
        Updater,
        Gift,
        All,
    }

    /// <summary>
    /// 更新処理の種類（0 が自動アップデート）
    /// </summary>
    public enum UpdateOperation
    {
        Auto = 0,
        AutoUpdate = Auto,
        Selections = 1,
        ManualUpdate = Selections,
        AutoGift = 2,
        Gifts = 3,
        ManualGift = Gifts,
    }

    /// <summary>
    /// 更新モジュールの処理状態
    /// </summary>
    public enum UpdateResults
    {
        Unknown,
        Processing,
        Downloading,
        Installing,
        Success,
        Failure,
        Interruption,
        Canceled,
    }

    /// <summary>
    /// 更新処理の進捗を通知する
    /// </summary>
    public interface IUpdateMonitor
    {
        int Progress { get; set; }
        CountdownEvent Problem { get; }
        bool IsCancellationRequested { get; }

        Task Cancel();
        void ThrowIfCancellationRequested(UpdateResults result = UpdateResults.Canceled, bool cancel = false);
        Task Open(UpdateOperation ope, int max);
        Task Close(UpdateOperation ope, bool cancel = false);
        Task Start(UpdateResults state, Updater updater = null);
        Task Report(UpdateResults result, bool? reboot = null, string message = null);
        Task Report(Report report);
        Task<bool?> ShowConfirmationTemplate(string template, string pid = null);
        Task<bool> ShowInformation(string contents = null, string title = null, bool timeout = false);
        Task<bool?> ShowEULA();
    }

    /// <summary>
    /// 自動実行のリトライ期限
    /// </summary>
    public interface IRetryLog
    {
        bool CheckRetry(string pid, bool updater);
    }

    /// <summary>
    /// 自動実行成功のトースト
    /// </summary>
    public interface IAutoSuccessToast
    {
        void ShowAutoSuccessToast(string updaterid);
    }
}
