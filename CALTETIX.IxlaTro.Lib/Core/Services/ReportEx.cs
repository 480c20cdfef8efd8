/*
 * Stamps a Report with two labels taken from an UpdateOperation: Title says automatic or manual,
 * and Contents says update or gift. It changes the same instance and returns it, so Open and Close
 * can chain it after an object initializer.
 */
using System;
using CALTETIX.IxlaTro.Lib.Services;
using CALTETIX.IxlaTro.WebApi;

namespace CALTETIX.IxlaTro.Core.Services
{
    internal static class ReportEx
    {
        public static Report Operation(this Report self, UpdateOperation ope)
        {
            // Any value outside the four listed operations throws here, before Title or Contents
            // is assigned.
            self.Title = ope switch
            {
                UpdateOperation.AutoGift => "Auto",
                UpdateOperation.AutoUpdate => "Auto",
                UpdateOperation.ManualGift => "Manual",
                UpdateOperation.ManualUpdate => "Manual",
                _ => throw new ArgumentOutOfRangeException(nameof(ope)),
            };
            self.Contents = ope switch
            {
                UpdateOperation.AutoUpdate => "Update",
                UpdateOperation.ManualUpdate => "Update",
                UpdateOperation.AutoGift => "Gift",
                UpdateOperation.ManualGift => "Gift",
                _ => throw new ArgumentOutOfRangeException(nameof(ope)),
            };

            return self;
        }
    }
}
