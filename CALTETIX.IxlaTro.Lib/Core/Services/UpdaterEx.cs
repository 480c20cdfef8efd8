/*
 * Maps an Updater to the UpdaterInfo that other code shows and logs, with one branch per category.
 * CategoryEnum picks the branch. The gift categories share one mapping with a display image
 * fetched synchronously, and regular updates split into an automatic form and a manual form.
 * IsApply is true unless the ID is in the matching NotOrder list of SMD.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CALTETIX.IxlaTro.Core.Services;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using CALTETIX.IxlaTro.Lib.Services;
using CALTETIX.IxlaTro.WebApi;

namespace CALTETIX.IxlaTro.Core.Services
{
    internal static class UpdaterEx
    {
        public static UpdaterInfo Convert(this Updater up)
        {
            var SMD = CALTETIX.IxlaTro.Lib.Models.SMD.Instance;

            var type = up.CategoryEnum();
            switch (type)
            {
                // CategoryEnum returns only four values, so default covers GiftUrl, GiftCommand
                // and GiftApp.
                default:
                {
                    // The image is resolved before the URL and command checks, so it is fetched
                    // even when the method then returns null.
                    var img = AsyncHelper.RunSync(async () => await ImageStocker.Instance.GetImageUriAsync(up.UpdateProcedure?.LavieGiftDisplayImage));

                    // A gift URL entry without a non-blank URL, or a gift command entry without a
                    // command, gives null; GiftApp has no such check.
                    if(type == UpdaterCategory.GiftUrl)
                    {
                        if (string.IsNullOrWhiteSpace(up.UpdateProcedure?.LavieGiftURL?.URL))
                            return null;
                    }
                    else if (type == UpdaterCategory.GiftCommand)
                    {
                        if (string.IsNullOrWhiteSpace(up.UpdateProcedure?.LavieGiftCommand?.Command))
                            return null;
                    }

                    // FileSize is null when the text is missing or not a valid long, such as
                    // "12a"; TitleLink is the gift URL, or empty.
                    return new UpdaterInfo
                    {
                        IsApply = SMD.NotOrderGiftUpdaterIDs.Contains(up.UpdaterId) == false,

                        UpdaterID = up.UpdaterId,
                        UpdaterModuleID = up.UpdaterModuleId,

                        Importance = up.Importance,
                        Title = up.Title,
                        FileSize = long.TryParse(up.UpdateProcedure?.Download?.FileSize, out long fileSize) ? fileSize : (long?)null,
                        Published = up.PublishedDateTime,
                        Category = type,

                        Description = up.Description,
                        TitleLink = up.UpdateProcedure?.LavieGiftURL?.URL ?? string.Empty,
                        ImageLink = img,

                        CanBackgroundExec = up.CanBackgroundExec,

                        NeedAdminAuth = up.NeedAdminAuth,

                        NeedReboot = up.NeedReboot,

                        StateEnum = Enum.TryParse<UpdaterState>(up.State, out UpdaterState state) ? state : UpdaterState.Unknown,

                        LastStateChanged = up.LastStateChanged,
                    };
                }
                case UpdaterCategory.RegularUpdate:
                    // Automatic updates carry download size, state and flags; the manual branch
                    // below carries none of these.
                    if(up.IsAutoUpdate)
                    {
                        //URL取得
                        string description = null;
                        // When several links have class Description, the last one wins.
                        if (up.Links != null)
                            foreach (var link in up.Links)
                            {
                                if (link.LinkClass == "Description")
                                    description = link.URL;
                            }

                        // Missing or unknown State text maps to UpdaterState.Unknown; silent
                        // updaters get Type AppSilent instead of App.
                        return new UpdaterInfo
                        {
                            IsApply = SMD.NotOrderAutoUpdaterIDs.Contains(up.UpdaterId) == false,

                            UpdaterID = up.UpdaterId,
                            UpdaterModuleID = up.UpdaterModuleId,

                            Importance = up.Importance,
                            Title = up.Title,
                            FileSize = long.TryParse(up.UpdateProcedure?.Download?.FileSize, out long fileSize) ? fileSize : (long?)null,
                            Published = up.PublishedDateTime,
                            Category = up.CategoryEnum(),

                            Description = up.Description,
                            TitleLink = description ?? string.Empty,

                            CanBackgroundExec = up.CanBackgroundExec,

                            NeedAdminAuth = up.NeedAdminAuth,

                            NeedReboot = up.NeedReboot,

                            StateEnum = Enum.TryParse<UpdaterState>(up.State, out UpdaterState state) ? state : UpdaterState.Unknown,
                            Type = up.IsSilentUpdater ? UpdaterTypes.AppSilent : UpdaterTypes.App,

                            LastStateChanged = up.LastStateChanged,
                        };
                    }
                    else
                    {
                        //URL取得
                        string description = null;
                        string manual = null;
                        // Both link classes are read in one pass, and for each class the last
                        // matching link wins.
                        if (up.Links != null)
                            foreach (var link in up.Links)
                            {
                                if (link.LinkClass == "Description")
                                    description = link.URL;
                                if (link.LinkClass == "Manual")
                                    manual = link.URL;
                            }

                        // File size, state, flags and timestamp keep the UpdaterInfo defaults
                        // here, and Type is always AppManual.
                        return new UpdaterInfo
                        {
                            IsApply = SMD.NotOrderManualUpdaterIDs.Contains(up.UpdaterId) == false,

                            UpdaterID = up.UpdaterId,
                            UpdaterModuleID = up.UpdaterModuleId,

                            Importance = up.Importance,
                            Title = up.Title,
                            Published = up.PublishedDateTime,
                            Category = up.CategoryEnum(),

                            Description = up.Description,
                            TitleLink = description ?? "",
                            ManualGuidLink = manual ?? "",

                            Type = UpdaterTypes.AppManual,
                        };
                    }
            }
        }

        /// <summary>
        /// Blank Category text means RegularUpdate without checking the flags. Otherwise the flags
        /// are tested in the order URL, command, app, so an Updater with several flags set takes
        /// the first one, and one with none falls back to RegularUpdate.
        /// </summary>
        public static UpdaterCategory CategoryEnum(this Updater self)
        {
            if (string.IsNullOrWhiteSpace(self.Category))
                return UpdaterCategory.RegularUpdate;

            if (self.IsGiftUrl)
                return UpdaterCategory.GiftUrl;
            if (self.IsGiftCommand)
                return UpdaterCategory.GiftCommand;
            if (self.IsGiftApp)
                return UpdaterCategory.GiftApp;

            return UpdaterCategory.RegularUpdate;
        }
    }
}
