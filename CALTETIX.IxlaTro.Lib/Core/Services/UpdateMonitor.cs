/*
 * Tracks one update or gift run and reports each step to the hub. Open sets the module total;
 * Start (with Processing) and Report each add one step to a shared counter and send module state;
 * the Progress setter sends percentages; Close sends 100. TotalProgress counts two steps per
 * module, so Open must run first to set _Total. A network drop fires a one-shot timer that resets
 * Problem and asks the user to continue, and recovery answers that dialog. Most hub calls swallow
 * exceptions, so a failed report never interrupts the caller.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using static CALTETIX.IxlaTro.Lib.Models.AppConfig;
using CALTETIX.IxlaTro.Lib.Services;
using CALTETIX.IxlaTro.WebApi;

using Timer = System.Timers.Timer;

namespace CALTETIX.IxlaTro.Core.Services
{
    /// <summary>
    /// ShowConfirmationTemplate is the one hub call that lets exceptions reach the caller;
    /// ThrowIfCancellationRequested throws on purpose.
    /// </summary>
    public class UpdateMonitor : IUpdateMonitor, IDisposable
    {
        #region フィールド

        /// <summary>
        /// UpdateInfoプロバイダ
        /// </summary>
        private UpdateInfoService _UIS;

        /// <summary>
        /// Http通信
        /// </summary>
        /// <remarks>
        /// シングルトンにすることで、進捗が途中で途切れるのを防ぐ
        /// </remarks>
        private DataHubProxy _Hub;

        /// <summary>
        /// ネットワーク状態の監視
        /// </summary>
        private readonly NetworkMonitor _NM;

        /// <summary>
        /// キャンセルトークン元
        /// </summary>
        private CancellationTokenSource _CTS;

        /// <summary>
        /// ネットワーク切断時のタイマー動作
        /// </summary>
        private Timer NetDown = new Timer(1) { AutoReset = false };
        /// <summary>
        /// ネットワーク復旧時のタイマー動作
        /// </summary>
        private Timer NetUp = new Timer(1) { AutoReset = false };

        /// <summary>
        /// 全体の処理数
        /// </summary>
        private int _Total;
        /// <summary>
        /// 全体での現在の処理数
        /// </summary>
        private int _Count;
        /// <summary>
        /// 再起動の要否フラグ
        /// </summary>
        private bool _Reboot;

        /// <summary>
        /// Last per-module percentage set through Progress; it is compared before each send.
        /// </summary>
        private int _Progress;
        #endregion

        #region プロパティ・インデクサー

        /// <summary>
        /// システムの設定
        /// </summary>
        private CoreConfig _Config => CoreConfig.Instance;

        /// <summary>
        /// 更新対象モジュール
        /// </summary>
        private Updater _Updater { get; set; }

        /// <summary>
        /// Each module counts twice, once at Start with Processing and once at Report, hence _Total
        /// * 2: with 3 modules and 4 steps done, 400 / 6 = 66.67 rounds to 67.
        /// </summary>
        private int TotalProgress => (int)Math.Round(_Count * 100.0 / (_Total * 2));

        public int Progress
        {
            get => _Progress;
            set
            {
                // Setting an unchanged value sends nothing; each real change sends one Progress
                // report and blocks until it is sent.
                if (_Progress != value)
                {
                    _Progress = value;

                    ReportProgress(_Progress);
                }
            }
        }

        /// <summary>
        /// 取消検知トークン
        /// </summary>
        public CancellationToken Token;

        /// <summary>
        /// ネットワーク異常フラグ
        /// </summary>
        /// <remarks>
        /// ネットワークから切断から再接続するまで処理が進まないように相互排他を作る
        /// Resetは途切れたタイミングで、Signalは接続回復時に実行し、WaitOneで処理停止（無限ループ）する
        /// </remarks>
        public CountdownEvent Problem { get; private set; } = new CountdownEvent(1);

        #endregion

        /// <summary>
        /// A random 32-hex-digit ID (format N) that tags this monitor's network dialog, so NetUp
        /// closes the same dialog NetDown opened.
        /// </summary>
        private string _PID = Guid.NewGuid().ToString("N");

        public UpdateMonitor()
        {
            _Hub = DataProxy.Instance.Hub;
            // キャンセルトークンの準備
            _CTS = new CancellationTokenSource();
            Token = _CTS.Token;

            // Problem starts at count 1; one Signal brings it to 0 and sets it, so waiters pass
            // until a network drop resets it.
            Problem.Signal();

            _UIS = UpdateInfoService.Instance;

            _NM = NetworkMonitor.Instance;
            _NM.Register(OnNetworkChanged);

            InitNetworkMonitor();
        }

        public async Task Cancel()
        {
            try
            {
                // The token is cancelled before the report, so code watching Token stops even if
                // the send then fails.
                _CTS.Cancel();

                await _Hub.SendReportAsync(new Report { Action = "CancelRequested" });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// キャンセルされているか、処理状態を確認し、setを実行し、キャンセル例外を送出する
        /// </summary>
        /// <param name="cancel">中断要求していない場合に、中断要求する</param>
        public void ThrowIfCancellationRequested(UpdateResults result = UpdateResults.Canceled, bool cancel = false)
        {
            // With cancel true, the token is cancelled here, so the report below is always sent
            // before the throw.
            if (cancel)
                _CTS.Cancel();

            ///キャンセルする前に送信しておく
            if (IsCancellationRequested)
                AsyncHelper.RunSync(() => Report(result));

            // Throws OperationCanceledException only once cancelled; otherwise the method returns
            // having done nothing.
            _CTS.Token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// キャンセル処理が実行されたかどうかを示す値を取得します
        /// </summary>
        public bool IsCancellationRequested => _CTS.IsCancellationRequested;


        public async Task Open(UpdateOperation ope, int max)
        {
            try
            {
                // _Count is not reset here; on a new monitor it is 0, so this first report carries
                // 0%.
                _Total = max;

                await _Hub.SendReportAsync(new Report
                {
                    Action = "Open",
                    Reboot = _Reboot,

                    TotalProgress = TotalProgress,
                }.Operation(ope));
            }
            catch (Exception) { }
        }
        public async Task Close(UpdateOperation ope, bool cancel = false)
        {
            try
            {
                // Close always reports 100% whatever the counter says; cancel only changes Action
                // to "Cancel".
                await _Hub.SendReportAsync(new Report
                {
                    Action = cancel ? "Cancel" : "Close",
                    Reboot = _Reboot,

                    TotalProgress = 100,
                }.Operation(ope));
            }
            catch (Exception) { }
        }

        public async Task Start(UpdateResults state, Updater updater = null)
        {
            try
            {
                // State changes are made under UpdateService.LockObj, the same write lock Report
                // takes.
                using (var wl = new WriteLock(UpdateService.LockObj))
                {
                    ///NULLなら上書きしない
                    _Updater = updater ?? _Updater;
                    // If updater is null and none was passed before, this throws and the catch
                    // drops the whole report, counter included.
                    _Updater.State = state.ToString();
                }

                // Only Processing counts as a step; other start states send a report without
                // moving TotalProgress.
                if (state == UpdateResults.Processing)
                    _Count++;

                await _Hub.SendReportAsync(new Report
                {
                    Action = "Start",
                    UpdaterID = _Updater.UpdaterId,
                    State = _Updater.State,
                    Progress = 0,

                    Reboot = _Reboot,

                    TotalProgress = TotalProgress,
                });

            }
            catch (Exception) { }
        }

        public async Task Report(UpdateResults result, bool? reboot = null, string message = null)
        {
            try
            {
                // A null reboot keeps the earlier flag, so a reboot request stays set until a
                // later call passes false.
                _Reboot = reboot ?? _Reboot;
                // The counter moves before sending, so this report already includes the finished
                // step.
                _Count++;
                using (var wl = new WriteLock(UpdateService.LockObj))
                {
                    _Updater.State = result.ToString();
                    _Updater.LastStateChanged = DateTime.Now;
                }
                // Convert builds an UpdaterInfo, and ReportUpdaterResult may save it to one of its
                // four logs.
                _UIS.ReportUpdaterResult(_Updater.Convert());

                // Progress 100 marks this module as finished.
                await _Hub.SendReportAsync(new Report
                {
                    Action = "Report",
                    UpdaterID = _Updater.UpdaterId,
                    State = _Updater.State,
                    Progress = 100,

                    Reboot = _Reboot,

                    TotalProgress = TotalProgress,

                    Contents = message,
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sends a caller-built report unchanged, without touching the counter, flags or module
        /// state.
        /// </summary>
        public async Task Report(Report report)
        {
            try
            {
                await _Hub.SendReportAsync(report);
            }
            catch (Exception) { }
        }

        private void ReportProgress(int rate)
        {
            // RunSync blocks until sending ends, because the Progress setter that calls this is
            // synchronous.
            AsyncHelper.RunSync(async () =>
            {
                try
                {
                    await _Hub.SendReportAsync(new Report
                    {
                        Action = "Progress",
                        UpdaterID = _Updater.UpdaterId,
                        State = _Updater.State,
                        Progress = rate,

                        Reboot = _Reboot,

                        TotalProgress = TotalProgress,
                    });
                }
                catch(Exception) { }
            });
        }


        public async Task<bool?> ShowConfirmationTemplate(string template, string pid = null)
        {
            // A null answer is passed through as is, and hub exceptions are not caught here.
            return await _Hub.ShowConfirmationTemplate(template, pid);
        }

        public async Task<bool> ShowInformation(string contents = null, string title = null, bool timeout = false)
        {
            try
            {
                // Passing a title or contents sets Issued to now; a null one still falls back to
                // the message subject or body. Timeout is -1 unless requested. The method returns
                // true only after the page call completes, false if anything threw.
                await _Hub.ShowPageAsync(
                    new PageInfo
                    {
                        Uri = "laviewiz:",
                        TargetName = "InformationDialog",
                        TargetType = RequestType.WizardBrowser,

                        Title = title ?? _Updater.Message.Subject,
                        Contents = contents ?? _Updater.Message.Body,

                        Issued = (title != null || contents != null) ? DateTime.Now : _Updater.Message.IssuedDateTime,

                        Timeout = timeout ? _Config.DialogAutoCloseDurationl : -1
                    }, -1);
                return true;
            }
            catch (Exception) { }
            return false;
        }
        public async Task<bool?> ShowEULA()
        {
            try
            {
                var ack = await _Hub.ShowPageAsync(
    new PageInfo
    {
        Uri = "laviewiz:",
        TargetType = RequestType.WizardBrowser,
        TargetName = "EULADialog",
        Contents = _Updater.EULA.Body
    }, -1);
                // The hub answers with text; only exactly "True" counts as acceptance, any other
                // text gives false, and null means the call failed.
                return ack == true.ToString();
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// ネットワーク監視の初期化
        /// </summary>
        private void InitNetworkMonitor()
        {
            //タイマーの設定。1ミリ秒後に発火してすぐ停止する
            NetDown.Elapsed += async (object s, ElapsedEventArgs e) =>
            {
                try
                {
                    NetDown.Stop();
                    // Reset brings Problem back to count 1, so anything waiting on it blocks while
                    // the dialog is open.
                    Problem.Reset();
                    // The finally signals Problem even if the dialog call throws, so waiters are
                    // not left blocked.
                    try
                    {
                        // Shown under _PID so NetUp can answer it; only an explicit false cancels
                        // the run, while null does not.
                        var ret = await ShowConfirmationTemplate("NoInternetConnection", _PID);
                        if (ret == false)
                            await this.Cancel(); // キャンセル要求
                    }
                    finally { Problem.Signal(); }
                }
                catch (Exception) { }
            };
            //タイマーの設定
            NetUp.Elapsed += async (object s, ElapsedEventArgs e) =>
            {
                try
                {
                    NetUp.Stop();
                    // Answers the pending dialog tagged with _PID with "Agree".
                    await _Hub.CloseConfirmation(_PID, "Agree");
                }
                catch (Exception) { }
            };
        }

        /// <summary>
        /// ネットワーク監視の登録メソッド
        /// </summary>
        private void OnNetworkChanged(bool act)
        {
            try
            {
                // false starts NetDown and true starts NetUp; each fires once about 1 ms later on
                // a pool thread, so this callback returns at once.
                if (!act)
                    NetDown.Start();
                else
                    NetUp.Start();
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            try
            {
                NetDown?.Dispose();
                NetUp?.Dispose();

                // Unregistering from the shared NetworkMonitor stops further network callbacks
                // into this instance.
                _NM.Unregister(OnNetworkChanged);
            }
            catch (Exception) { }
        }
    }
}
