/*
 * Keeps the update-lookup state that is saved as XML: the last lookup time, the counts of updates
 * found and lists of updater IDs to leave out. It also holds in-memory views of the downloaded XML
 * response files for the profile, the check lists and each updater. The constructor loads those
 * files. LookupUpdater, under SMD.SemaLock, fetches the profile, fetches each check list with
 * retries, replaces the per-updater files and then runs Aggregate, which hands the counting to an
 * IUpdaterAggregation and saves through SMD.Write. Each way a lookup ends is reported to the retry
 * timer LURT.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Services;

namespace CALTETIX.IxlaTro.Lib.Models
{
    [XmlRoot("SystemManagedData")]
    public class SystemManagedData
    {
        public DateTime? UpdateDateTime;    // LookauUpdaterを行った最後の時刻（期間は未定）
        public ToastStates ToastState;      // ソフトウェア更新Toastの表示状態
        public int ImportantUpdaterCount;       // 重要なソフトウェア更新発見数
        public int RecommendedUpdaterCount;     // 推奨のソフトウェア更新発見数
        public int AutoImportantUpdaterCount;       // 自動アップデートの対象となる重要なソフトウェア更新発見数
        public int AutoRecommendedUpdaterCount;     // 自動アップデートの対象となる推奨のソフトウェア更新発見数

        public int ManualImportantUpdaterCount;     // 手動アップデートの対象となる重要なソフトウェア更新発見数
        public int ManualRecommendedUpdaterCount;       // 手動アップデートの対象となる推奨のソフトウェア更新発見数

        public bool LookupUpdaterResult;        // ソフトウェア更新を調べた最終結果

        public bool LookupGiftResult;        // 特別な贈り物を調べた最終結果

        /// <summary>
        /// The four ID lists are written as XML arrays of UpdaterID elements. They start empty, so
        /// the Contains checks in the InOrder methods work on a new instance.
        /// </summary>
        [XmlArray(ElementName = "NotOrderAutoUpdaterIDs"), XmlArrayItem(ElementName = "UpdaterID", Type = typeof(string))]
        public List<string> NotOrderAutoUpdaterIDs = new List<string>();
        [XmlArray(ElementName = "NotOrderManualUpdaterIDs"), XmlArrayItem(ElementName = "UpdaterID", Type = typeof(string))]
        public List<string> NotOrderManualUpdaterIDs = new List<string>();

        [XmlArray(ElementName = "NotOrderGiftUpdaterIDs"), XmlArrayItem(ElementName = "UpdaterID", Type = typeof(string))]
        public List<string> NotOrderGiftUpdaterIDs = new List<string>();

        [XmlArray(ElementName = "UpdateTargetGiftIDs"), XmlArrayItem(ElementName = "UpdaterID", Type = typeof(string))]
        public List<string> UpdateTargetGiftIDs = new List<string>();

        #region Xmlが置かれている場所
        /// <summary>
        /// None of these fields is saved with the class. The constructor fills them from the
        /// response files on disk.
        /// </summary>
        [XmlIgnore] public XmlLookupProfile XProfile;
        [XmlIgnore] public XmlGetProfileState XProfileState;
        [XmlIgnore] public XmlGetCheckList XCheckList;
        [XmlIgnore] public List<XmlLookupUpdater> XUpdaters = new List<XmlLookupUpdater>();
        [XmlIgnore] public XmlGetCheckList XGiftCheckList;
        [XmlIgnore] public List<XmlLookupUpdater> XGiftUpdaters = new List<XmlLookupUpdater>();
        #endregion

        /// <summary>
        /// Each access resolves the current instance again. LURT is always called with ?., so a
        /// missing registration only skips the retry report.
        /// </summary>
        private SmartUpdateAPIClient _API => SmartUpdateAPIClient.Instance;
        private ILookupUpdateRetryTimer LURT => DI<ILookupUpdateRetryTimer>.Instance;
        private ILookupGiftRetryTimer LGRT => DI<ILookupGiftRetryTimer>.Instance;

        /// <summary>
        /// Only the first profile of the first profile group is used. ProfileID feeds every
        /// response-file path built in the constructor.
        /// </summary>
        [XmlIgnore] public Profile Profile => XProfile?.DataRoot?.ProfileGroups?[0].Profiles?[0];
        [XmlIgnore] public string ProfileID => Profile?.ProfileId;

        /// <summary>
        /// These have no null checks, so XCheckList or XGiftCheckList and their DataRoot must
        /// already be set.
        /// </summary>
        [XmlIgnore] public UpdatersChecklist UpdatersCheckList => XCheckList.DataRoot.Updaters;
        [XmlIgnore] public UpdatersChecklist GiftsCheckList => XGiftCheckList.DataRoot.Updaters;

        public bool HasCheckItem(string upid, string target = "All")
        {
            // "All" checks the updater check list first and falls back to the gift list; any other
            // string returns false. Example: an ID listed only in the gift list gives updater =
            // false, then gift = true, so the result is true.
            switch (target)
            {
                case "Gift":
                    return GiftsCheckList?.GetUpdaterCheckList(upid)?.HasValidCheckItem == true;
                case "Updater":
                    return UpdatersCheckList?.GetUpdaterCheckList(upid)?.HasValidCheckItem == true;
                case "All":
                    bool updater = UpdatersCheckList?.GetUpdaterCheckList(upid)?.HasValidCheckItem == true;
                    if (!updater)
                    {
                        bool gift = GiftsCheckList?.GetUpdaterCheckList(upid)?.HasValidCheckItem == true;
                        return gift;
                    }
                    
                    return updater;
                default:
                    return false;
            }
        }

        public SystemManagedData()
        {
            try
            {
                // XProfile must be loaded first, because ProfileID comes from it and is part of
                // the check-list and updater file paths below.
                XProfile         = new XmlLookupProfile();
                XProfileState    = new XmlGetProfileState();
                // 通常アップデータチェックリスト取得
                XCheckList = new XmlGetCheckList(APISettings.Instance.XmlFilePath("GetCheckList", ProfileID, null));
                if (XCheckList.DataRoot.Updaters != null)
                {
                    // Adds one XmlLookupUpdater per check-list entry, loaded from a file named by
                    // the profile ID and that entry's UpdaterId.
                    foreach (var updater in XCheckList.DataRoot.Updaters)
                    {
                        XUpdaters.Add(new XmlLookupUpdater(APISettings.Instance.XmlFilePath("LookupUpdater", ProfileID, updater.UpdaterId)));
                    }
                }
                // 特別な贈り物チェックリスト取得
                XGiftCheckList = new XmlGetCheckList(APISettings.Instance.XmlFilePath("GetGiftCheckList", ProfileID, null));
                if (XGiftCheckList.DataRoot.Updaters != null)
                {
                    foreach (var updater in XGiftCheckList.DataRoot.Updaters)
                    {
                        XGiftUpdaters.Add(new XmlLookupUpdater(APISettings.Instance.XmlFilePath("LookupGift", ProfileID, updater.UpdaterId)));
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        public async Task<bool> LookupUpdater(UpdateTarget target = UpdateTarget.All)
        {
            // The lock is held for the whole sequence, so a lookup does not overlap UpdateProfile
            // or GetProfileState.
            using (new SMD.SemaLock(false))
            {
                try
                {
                    // The time is recorded before any network call, so a failed attempt also
                    // updates it.
                    UpdateDateTime = DateTime.Now;
                    // プロファイルは必ず取る
                    if (await 
                        SmartUpdateAPIClient.Instance.LookupProfile() != Services.StatusCode.OK)
                    {
                        LURT?.SetRetry(LookupUpdateResult.Error);
                        throw new LookupUpdaterException();
                    }
                    // target=allでない場合はそのターゲットだけ取る（ボタンによるリトライ）
                    if (target == UpdateTarget.All)
                    {
                        // 通常アップデータチェックリスト取ってプロファイルステータス取る
                        await GetUpdaters(UpdateTarget.Updater);
                        // 集計する
                        Aggregate(UpdateTarget.Updater);
                        // 特別な贈り物チェックリスト取ってプロファイルステータス取る
                        await GetUpdaters(UpdateTarget.Gift);
                        // 集計する
                        Aggregate(UpdateTarget.Gift);
                    }
                    else
                    {
                        await GetUpdaters(target);
                        // 集計する
                        Aggregate(target);
                    }
                    // LURTもGIFTも成功
                    LURT?.SetRetry(LookupUpdateResult.Success);
                    // Success is reported to LURT only after every requested list has been fetched
                    // and aggregated. The bool result is also stored in LookupUpdaterResult.
                    return LookupUpdaterResult = true;
                }
                catch (Exception)
                {
                    // 何かしらの理由でダメ
                    return LookupUpdaterResult = false;
                }
            }
        }

        /// <summary>
        /// Old per-updater files are deleted first, so none from an earlier lookup remain. Up to
        /// three check-list requests are made, 300 ms apart: retry goes 3→2, 2→1, 1→0. Only the
        /// third failure, with retry at 0, is sorted into a retry result and throws.
        /// </summary>
        async Task GetUpdaters(UpdateTarget target = UpdateTarget.Updater)
        {
            // チェックリストを取得する（Statusレコードのステータスが４後だとチェックリストが取れないのでリトライしておく）
            ClearUpdaters(target);
            int retry = 3;
            while (retry-- > 0)
            {
                var sc = await _API.GetCheckList(target);
                if (sc != StatusCode.OK)
                {
                    // リトライしても駄目
                    if (retry == 0)
                    {
                        // NoContent and NotModified report Success to the timer, but the exception
                        // still makes LookupUpdater return false and skips Aggregate.
                        if (sc == StatusCode.NoContent || sc == StatusCode.NotModified)
                        {
                            LURT?.SetRetry(LookupUpdateResult.Success);
                            throw new LookupUpdaterException();
                        }
                        else if (sc == StatusCode.ServiceUnavailable)
                        {
                            // これはリトライ可能な状態
                            LURT?.SetRetry(LookupUpdateResult.ServerBudy);
                            // いずれにしても例外発生
                            throw new LookupUpdaterException();
                        }
                        else if (sc != StatusCode.OK)
                        {
                            // リトライ不可の状態
                            LURT?.SetRetry(LookupUpdateResult.Error);
                            throw new LookupUpdaterException();
                        }
                    }
                    // Only reached while retry is above zero, because every branch at zero throws.
                    await Task.Delay(300);
                    continue;
                }
                break;
            }
            // チェックリストが取れたのでアップデータを取得
            if (!await _API.LookupUpdater(target))
            {
                LURT?.SetRetry(LookupUpdateResult.Error);
                throw new LookupUpdaterException();
            }
            
        }

        void ClearUpdaters(UpdateTarget target)
        {
            var settings = APISettings.Instance;
            var filename = target==UpdateTarget.Updater ? settings.LookupUpdaterXML : settings.LookupGiftXML;
            // The {0} and {1} placeholders become wildcards, so matching files for every profile
            // and updater in the output folder are deleted. Any target other than Updater uses the
            // gift file pattern.
            filename = filename.Replace("{0}","*").Replace("{1}","*");
            var dir = settings.XmlResOutputDir;
            var files = System.IO.Directory.EnumerateFiles(dir, filename, System.IO.SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                FileEx.Delete(file);
            }
        }

        // アップデータIDからインストーラーが利用するUpdaterModuleIDを返す
        public (string UpdaterModuleID, bool IsNow) UpdaterIDtoUpdaterModuleID(UpdateTarget target, string updaterid)
        {
            // Returned unchanged, with IsNow false, when no updater has this ID.
            string UpdaterModuleId = "999999";
            bool IsNow = false;

            // Updater lookups are searched before gift lookups, and the first match wins. IsNow
            // can only become true for a gift entry whose Category equals the fixed string below.
            if (target == UpdateTarget.Updater || target == UpdateTarget.All)
            {
                foreach (XmlLookupUpdater XmlUpdater in XUpdaters)
                {
                    foreach (Updater u in XmlUpdater.DataRoot.Updaters)
                    {
                        if (u.UpdaterId == updaterid)
                        {
                            UpdaterModuleId = u.UpdaterModuleId;
                            return (UpdaterModuleId, IsNow);
                        }
                    }
                }
            }

            if (target == UpdateTarget.Gift || target == UpdateTarget.All)
            {
                foreach (XmlLookupUpdater XmlUpdater in XGiftUpdaters)
                {
                    foreach (Updater u in XmlUpdater.DataRoot.Updaters)
                    {
                        if (u.UpdaterId == updaterid)
                        {
                            if (u.Category == "LAVIEギフト - デスクトップアプリ")
                            {
                                IsNow = true;
                            }

                            UpdaterModuleId = u.UpdaterModuleId;
                            return (UpdaterModuleId, IsNow);
                        }
                    }
                }
            }
            return (UpdaterModuleId, IsNow);  //見つからなかった場合はそのまま返す
        }


        public void Aggregate(UpdateTarget target, bool nowrite=false)
        {
            // If no IUpdaterAggregation is registered, the counting is skipped but the save still
            // happens. nowrite = true leaves the save to the caller.
            DI<IUpdaterAggregation>.Instance?.Aggregate(target, this);
            if (!nowrite) SMD.Write(false);
        }

        public async Task <StatusCode> UpdateProfile(bool forced = false)
        {
            using (new SMD.SemaLock(false))
            {
                // The profile is fetched only when forced or when no profile group is loaded.
                // Otherwise Unnecessary is returned with no request. A non-null XProfile must have
                // a DataRoot.
                if (forced || XProfile == null ||
                    XProfile.DataRoot.ProfileGroups == null ||
                    XProfile.DataRoot.ProfileGroups.Count == 0)
                {
                    // プロファイルを取る
                    return await _API.LookupProfile();
                }
                // 必要なかったので戻る
                return StatusCode.Unnecessary;
            }
        }

        public async Task<StatusCode> GetProfileState()
        {
            using (new SMD.SemaLock(false))
            {
                // Runs under the same lock as LookupUpdater, so it cannot overlap a lookup.
                return await _API.GetProfileState();
            }
        }

        #region InOrderかどうかの判別
        /// <summary>
        /// Only the first updater in each lookup file is checked. It is skipped if its ID is in
        /// either not-order list, and the first remaining one with a Reboot step returns true.
        /// </summary>
        public bool IsRebootInOrderUpdaterIDs()
        {
            foreach (XmlLookupUpdater XmlUpdater in XUpdaters)
            {
                // NotOrderUpdaterIDs か判別する
                if (XmlUpdater.DataRoot.Updaters != null && 
                    !NotOrderAutoUpdaterIDs.Contains(XmlUpdater.DataRoot.Updaters[0].UpdaterId) &&
                    !NotOrderManualUpdaterIDs.Contains(XmlUpdater.DataRoot.Updaters[0].UpdaterId))
                {
                    // NotOrderUpdaterIDsでないなら
                    if (XmlUpdater.DataRoot.Updaters[0].UpdateProcedure != null && XmlUpdater.DataRoot.Updaters[0].UpdateProcedure.Reboot != null)
                    {
                        // アップデーターのReboot依存が有り
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same filtering as the reboot check, but looks for an EjectODDTray step.
        /// </summary>
        public bool IsEjectODDTrayInOrderUpdaterIDs()
        {
            foreach (XmlLookupUpdater XmlUpdater in XUpdaters)
            {
                // NotOrderUpdaterIDs か判別する
                if (XmlUpdater.DataRoot.Updaters != null && 
                    !NotOrderAutoUpdaterIDs.Contains(XmlUpdater.DataRoot.Updaters[0].UpdaterId) &&
                    !NotOrderManualUpdaterIDs.Contains(XmlUpdater.DataRoot.Updaters[0].UpdaterId))

                {
                    // NotOrderUpdaterIDsでないなら
                    if (XmlUpdater.DataRoot.Updaters[0].UpdateProcedure != null && XmlUpdater.DataRoot.Updaters[0].UpdateProcedure.EjectODDTray != null)
                    {
                        // アップデーターのEjectODDTray依存が有り
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as any lookup file's first updater ID is in the auto not-order list.
        /// </summary>
        public bool IsExistNotOrderAutoUpdaterIDs()
        {
            foreach (XmlLookupUpdater XmlUpdater in XUpdaters)
            {
                // NotOrderUpdaterIDs か判別する
                if (XmlUpdater.DataRoot.Updaters != null && NotOrderAutoUpdaterIDs.Contains(XmlUpdater.DataRoot.Updaters[0].UpdaterId))
                {
                    // NotOrderUpdaterIDs の依存が有り
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The same check as above, against the manual not-order list.
        /// </summary>
        public bool IsExistNotOrderManualUpdaterIDs()
        {
            foreach (XmlLookupUpdater XmlUpdater in XUpdaters)
            {
                // NotOrderUpdaterIDs か判別する
                if (XmlUpdater.DataRoot.Updaters != null && NotOrderManualUpdaterIDs.Contains(XmlUpdater.DataRoot.Updaters[0].UpdaterId))
                {
                    // NotOrderUpdaterIDs の依存が有り
                    return true;
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Thrown by GetUpdaters and LookupUpdater after the retry result has been reported.
        /// LookupUpdater catches it and returns false.
        /// </summary>
        class LookupUpdaterException : Exception
        {
        }
    }
}
