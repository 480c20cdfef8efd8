/*
 * Defines the saved update-history log. UpdaterLog is handled by SettingsManager and holds a list
 * of UpdateResult entries, each with an updater's IDs, display text, size, state, and publish and
 * update times.
 */
using System;
using System.Collections.Generic;
using CALTETIX.IxlaTro.Lib.Helpers;

namespace CALTETIX.IxlaTro.Lib.Models
{
    public class UpdaterLog : SettingsManager<UpdaterLog>.SettingsBase
    {
        public List<UpdateResult> Results { get; set; }    
    }

    public class UpdateResult
    {
        public string UpdaterID { get; set; }
        public string UpdaterModuleID { get; set; }
        public string Importance { get; set; }
        public string Title { get; set; }
        public string FileSize { get; set; }
        public string Description { get; set; }
        public string State { get; set; }
        public DateTime? Published { get; set; }
        public DateTime? Updated { get; set; }
    }
}
