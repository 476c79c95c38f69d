/*
 * Declares the event and field names as stored and sent, and the per-event lists of fields that
 * Build keeps. A field survives only when this table lists it for the event and FieldKinds gives
 * it a check, so adding a field means changing both. The constants are the literal keys in the
 * state file and on the wire. BatchJson flattens fields into each event next to the envelope keys
 * "e", "t", "v", "p", "l" and "i", and the envelope wins on a clash.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Localization;

namespace Services.Utils
{
    public static partial class UsageStats
    {
        // ------------------------------------------------------------------ fields

        // Stored names and values are these byte-for-byte, so changing any of them strands
        // itemized data. Additive changes only.
        public static class Events
        {
            public const string FirstScanStarted = "first_scan_started";
            public const string FirstScanFinished = "first_scan_finished";
            public const string ScanResult = "scan_result";
            public const string CleanClicked = "clean_clicked";
            public const string ScanCompleteNoteShown = "scan_complete_note_shown";
            public const string CheckoutOpened = "checkout_opened";
            public const string PopupShown = "popup_shown";
            public const string PopupClosed = "popup_closed";
            public const string PopupClicked = "popup_clicked";
            public const string ScreenOpened = "screen_opened";
            public const string AppUpdated = "app_updated";
            public const string ScanNotChecked = "scan_not_checked";
            public const string PopupTriggered = "popup_triggered";
            public const string PopupSuppressed = "popup_suppressed";
            public const string PopupFailed = "popup_failed";
            public const string SalesPointViewed = "sales_point_viewed";
            public const string SalesPointClicked = "sales_point_clicked";
            public const string MilestoneReached = "milestone_reached";
			/// <summary>
			/// Describe has no case for the two scan-step names, so their uninstall lines show the
			/// bare name.
			/// </summary>
			public const string ScanSlowStep = "scan_slow_step";
            public const string ScanStepTime = "scan_step_time";
        }

        /// <summary>
        /// A field with the same name as an envelope key would be overwritten in batches, so these
        /// avoid the one-letter envelope names.
        /// </summary>
        public static class Fields
        {
            public const string ScanKind = "kind";
            public const string JunkMb = "junkMb";
            public const string Cookies = "cookies";
            public const string Spyware = "spyware";
            public const string SpywareCount = "spywareCount";
            public const string Outdated = "outdatedPrograms";
            public const string Note = "note";
            public const string Offer = "offer";
            public const string Campaign = "campaign";
            public const string Medium = "medium";
            public const string Via = "via";
            public const string Popup = "popup";
            public const string Clicked = "clicked";
            public const string Screen = "screen";
            public const string From = "from";
            /// <summary>
            /// Both are checked as versions, so they must match VersionRx, not IdRx.
            /// </summary>
            public const string To = "to";
            public const string Category = "category";
            public const string Reason = "reason";
            public const string Trigger = "trigger";
            public const string Why = "why";
            public const string Detail = "detail";
            public const string Button = "button";
            public const string How = "how";
            public const string Stage = "stage";
            public const string Src = "src";
            public const string OfferId = "offer_id";
            public const string Milestone = "milestone";
            /// <summary>
            /// A count, clamped to 0..MaxCount by Clean; Describe prints it after the milestone id.
            /// </summary>
            public const string Value = "value";
            public const string Step = "step";
            /// <summary>
            /// Counts: a number is kept and clamped, while a numeric string is dropped.
            /// </summary>
            public const string Seconds = "seconds";
            public const string Files = "files";
            public const string Items = "items";
            /// <summary>
            /// Checked as an identifier, not a count, so a value must be a lower-case id string; a
            /// number passed here is dropped.
            /// </summary>
            public const string Limit = "limit";
        }

        /// <summary>Exact whitelist per name. Unknown names and unknown fields are dropped locally.
        /// Lists and dictionaries are rejected by design.</summary>
        public static readonly IReadOnlyDictionary<string, string[]> EventFields =
            new Dictionary<string, string[]>
            {
                { Events.FirstScanStarted,     new string[0] },
                { Events.FirstScanFinished,    new string[0] },
                { Events.ScanResult,           new[] { Fields.ScanKind, Fields.JunkMb, Fields.Cookies,
                                                        Fields.Spyware, Fields.SpywareCount, Fields.Outdated } },
                { Events.CleanClicked,         new string[0] },
                { Events.ScanCompleteNoteShown,new[] { Fields.Note, Fields.Offer } },
                { Events.CheckoutOpened,       new[] { Fields.Campaign, Fields.Medium, Fields.Via, Fields.Src, Fields.OfferId } },
                { Events.PopupShown,           new[] { Fields.Popup, Fields.OfferId } },
                { Events.PopupClosed,          new[] { Fields.Popup, Fields.Clicked, Fields.How } },
                { Events.PopupClicked,         new[] { Fields.Popup, Fields.Button, Fields.OfferId } },
                { Events.ScreenOpened,         new[] { Fields.Screen } },
                { Events.AppUpdated,           new[] { Fields.From, Fields.To } },
                { Events.ScanNotChecked,       new[] { Fields.Category, Fields.Reason } },
                { Events.PopupTriggered,       new[] { Fields.Popup, Fields.Trigger } },
                { Events.PopupSuppressed,      new[] { Fields.Popup, Fields.Why, Fields.Detail } },
                { Events.PopupFailed,          new[] { Fields.Popup, Fields.Stage } },
                { Events.SalesPointViewed,     new[] { Fields.Src } },
                { Events.SalesPointClicked,    new[] { Fields.Src, Fields.OfferId } },
                { Events.MilestoneReached,     new[] { Fields.Milestone, Fields.Value } },
                { Events.ScanSlowStep,         new[] { Fields.Category, Fields.Step, Fields.Seconds,
                                                        Fields.Files, Fields.Items, Fields.Limit, Fields.ScanKind } },
                { Events.ScanStepTime,         new[] { Fields.Category, Fields.Seconds, Fields.ScanKind } }
            };
    }
}
