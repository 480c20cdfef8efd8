/*
 * Keeps the saved results of update and gift modules in four logs, split by regular update versus
 * gift and by admin versus user folder. ReportUpdaterResult picks one log, stamps the time, strips
 * display data, merges the entry by UpdaterID and writes the file. GetUpdateResult searches all
 * four logs in a fixed order and returns the state of the first match. One shared instance comes
 * from Singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using static CALTETIX.IxlaTro.Lib.Models.AppConfig;
using CALTETIX.IxlaTro.WebApi;

namespace CALTETIX.IxlaTro.Core.Services
{
    public class UpdateInfoService
    {
        /// <summary>
        /// シングルトン型のselfインスタンス
        /// </summary>
        public static UpdateInfoService Instance => Singleton<UpdateInfoService>.Instance;

        /// <summary>
        /// The admin and user logs share a file name and differ only in folder: ProgramData versus
        /// LocalAppData.
        /// </summary>
        UpdaterLog Log = SettingsManager<UpdaterLog>.Register("mlcore.updater.log", SpecialFolder.ProgramData);
        UpdaterLog UserLog = SettingsManager<UpdaterLog>.Register("mlcore.updater.log", SpecialFolder.LocalAppData);
        UpdaterLog GiftLog = SettingsManager<UpdaterLog>.Register("mlcore.gift.log", SpecialFolder.ProgramData);
        UpdaterLog GiftUserLog = SettingsManager<UpdaterLog>.Register("mlcore.gift.log", SpecialFolder.LocalAppData);

        public class UpdaterLog : SettingsManager<UpdaterLog>.SettingsBase
        {
            /// <summary>
            /// 更新モジュールの処理結果リスト
            /// </summary>
            /// <remarks>
            /// UpdaterIDの重複不許可
            /// </remarks>
            public List<UpdaterInfo> Results { get; set; } = new List<UpdaterInfo>();
            public DateTime? LastCheckDate { get; set; }

            public void Add(UpdaterInfo result)
            {
                // SingleOrDefault throws if a log already holds two entries with one ID, and
                // replacing rather than appending keeps IDs unique.
                var target = Results.SingleOrDefault(r => r.UpdaterID == result.UpdaterID);
                if (target != null)
                {
                    // A replacement carries the retry count forward: an old entry with RetryCount
                    // 2 makes the new one 3.
                    result.RetryCount = target.RetryCount + 1;
                    Results.Remove(target);
                }
                Results.Add(result);
            }
        }

        public void ReportUpdaterResult(UpdaterInfo updater)
        {
            // Gift URL and command results are saved only when Skipped or Error; any other state
            // for those two categories returns without writing.
            if ((updater.Category == UpdaterCategory.GiftUrl ||
                updater.Category == UpdaterCategory.GiftCommand ) &&
                updater.StateEnum != UpdaterState.Skipped &&
                updater.StateEnum != UpdaterState.Error)
                return;

            // Every category other than RegularUpdate, GiftApp included, goes to a gift log, and
            // NeedAdminAuth chooses the folder.
            var log = updater.Category == UpdaterCategory.RegularUpdate ?
                        (updater.NeedAdminAuth ? Log : UserLog) :
                            (updater.NeedAdminAuth ? GiftLog : GiftUserLog);

            log.LastCheckDate = updater.LastStateChanged = DateTime.Now;

            //ブレードには画像を表示しない
            updater.Type = UpdaterTypes.Other;
            updater.ImageLink = null;
            log.Add(updater);

            log.Write();
        }
        /// <summary>
        /// インストール結果の取得メソッド
        /// </summary>
        public UpdaterState GetUpdateResult(string updaterid)
        {
            // Order matters: an ID found in Log wins over the same ID in UserLog or either gift
            // log.
            var logs = new List<UpdaterLog> { Log, UserLog, GiftLog, GiftUserLog };
            foreach (var log in logs)
            {
                var find = log.Results.SingleOrDefault(o => o.UpdaterID == updaterid);
                if (find != null)
                    return find.StateEnum;
            }

            return UpdaterState.NotFound;
        }
    }
}
