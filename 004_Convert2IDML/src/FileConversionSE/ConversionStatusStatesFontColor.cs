/*
 * Maps each conversion status to a text color string by brush key: both error statuses use the
 * error brush, completion with messages uses the info brush, and every other status uses the
 * primary text brush.
 */
using Convert2IDML.Utilities;
namespace Convert2IDML.FileConversionSE
{
    public static class ConversionStatusStatesFontColor
    {
        /// <summary>
        /// These are expression-bodied getters, so the ThemeBrushes lookup runs again on every read
        /// rather than once.
        /// </summary>
        public static string WaitingForStart =>             Primary();
        public static string InConversion =>                Primary();
        public static string CompletedSuccessfully =>       Primary();
        public static string CompletedWithError =>          Error();
        public static string AbortedWithError =>            Error();
        public static string Cancelled =>                   Primary();
        public static string CancellationRequested =>       Primary();
        public static string CompletedSuccessfullyWithMessages => Info();
        private static string Primary() => ThemeBrushes.GetColorHex("Brush.TextPrimary");
        private static string Error() => ThemeBrushes.GetColorHex("Brush.StatusRowError");
        private static string Info() => ThemeBrushes.GetColorHex("Brush.StatusRowInfo");
    }
}
