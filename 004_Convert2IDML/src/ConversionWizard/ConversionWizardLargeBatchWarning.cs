/*
 * Holds the text, threshold and analytics fields for confirming a large Convert request, plus
 * event arguments that carry the file count out and the user's choice back. Whether to prompt
 * depends on the enqueue count and on a stored preference that defaults to showing the warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>Large-batch Convert confirmation threshold and analytics helpers.</summary>
    internal static class ConversionWizardLargeBatchWarning
    {
        public const int Threshold = 25;

        public const string DialogTitle = "Convert many files?";

        public const string DialogBodyFormat =
            "You are about to start {0} conversions. This can take some time. You can pause the queue at any time. Do you want to continue?";

        public const string SuppressionCheckboxTitle = "Do not show this message again";

        public const string ConvertButtonTitle = "Convert";
        public const string CancelButtonTitle = "Cancel";

        public static bool ShouldPrompt(int enqueueCount, bool showWarning)
        {
            // Strictly greater than: 25 files convert with no prompt, while 26 files prompt when
            // the warning is enabled.
            return enqueueCount > Threshold && showWarning;
        }

        public static bool ResolvedShowWarning(bool? stored)
        {
            // With no stored preference the warning is shown; only an explicit false hides it.
            return stored ?? true;
        }

        public static string FormatBody(int fileCount)
        {
            return string.Format(CultureInfo.InvariantCulture, DialogBodyFormat, fileCount);
        }

        public static Dictionary<string, string> AnalyticsParameters(int fileCount, Outcome outcome, bool showAgain)
        {
            // All values are strings: show_again is "true" or "false" rather than bool.ToString's
            // "True" or "False", and file_count uses invariant digits.
            return new Dictionary<string, string>
            {
                ["file_count"] = fileCount.ToString(CultureInfo.InvariantCulture),
                ["outcome"] = OutcomeValue(outcome),
                ["show_again"] = showAgain ? "true" : "false"
            };
        }

        public static string OutcomeValue(Outcome outcome)
        {
            switch (outcome)
            {
                case Outcome.Converted:
                    return "converted";
                case Outcome.Canceled:
                    return "canceled";
                case Outcome.Skipped:
                    return "skipped";
                default:
                    // Reached only by an integer cast outside the enum's three members, which is
                    // then reported as canceled.
                    return "canceled";
            }
        }

        public enum Outcome
        {
            Converted,
            Canceled,
            Skipped,
        }
    }

    internal sealed class ConversionWizardLargeBatchWarningRequestEventArgs : EventArgs
    {
        public ConversionWizardLargeBatchWarningRequestEventArgs(int fileCount)
        {
            FileCount = fileCount;
        }

        public int FileCount { get; }
        /// <summary>
        /// These two are settable so a handler can report whether Convert was chosen and whether
        /// the suppression box was ticked.
        /// </summary>
        public bool DidConvert { get; set; }
        public bool SuppressionChecked { get; set; }
    }
}
