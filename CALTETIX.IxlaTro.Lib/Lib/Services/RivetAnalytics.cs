/*
 * Switches analytics data collection and uploading on or off through
 * LavieAnalyticsDataHelperClass, with uploading following the profile's SendDataRivet setting.
 */
using LavieAnalyticsHelperLib;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;
using System;

namespace CALTETIX.IxlaTro.Lib.Services
{
    public class RivetAnalytics
    {
        private bool _Operation = false;

        public static RivetAnalytics Instance
        {
            get
            {
                return Singleton<RivetAnalytics>.Instance;
            }
        }

        public RivetAnalytics()
        {
            // Reapplies the current setting whenever a profile state arrives, so uploading tracks
            // the latest profile value.
            SmartUpdateAPIClient.OnGetProfileState += (state) =>
            {
                Operation = _Operation;
            };
        }

        private bool? IsSend
        {
            get
            {
                // Null when any link in the chain is missing.
                return SMD.Instance?.XProfileState?.DataRoot?.ProfileState?.SendDataRivet;
            }
        }

        public bool Operation
        {
            get
            {
                return _Operation;
            }
            // When switched on, collection is enabled and uploading follows SendDataRivet, staying
            // off when that is unknown. When switched off, both are disabled. If the helper
            // throws, the exception is swallowed and the stored value keeps its old state.
            set
            {
                try
                {
                    var hp = new LavieAnalyticsDataHelperClass();
                    if (value)
                    {
                        hp.DataUploading = IsSend.GetValueOrDefault();
                        hp.DataCollection = true;
                    }
                    else
                    {
                        hp.DataUploading = false;
                        hp.DataCollection = false;
                    }
                    _Operation = value;
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
