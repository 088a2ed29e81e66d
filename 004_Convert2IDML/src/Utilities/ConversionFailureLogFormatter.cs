/*
 * Builds the failure texts for conversion errors in two sizes: a one-line log message capped at
 * 2048 characters and a tooltip text capped at 512. Error text is trimmed, or replaced by a
 * fallback built from an optional status code, before any cap applies. TryAddErrorEntry passes a
 * message to an ILogService without letting the call fail.
 */
using System;
using System.Text;

namespace Convert2IDML.Utilities
{
    public static class ConversionFailureLogFormatter
    {
        public const int LogMaxCharacters = 2048;
        public const int TooltipMaxCharacters = 512;
        public const string TruncationMarker = "…[truncated]";

        public const string MissingConversionOptions = "Missing conversion options";
        public const string MissingOverwriteFlag = "Missing overwrite flag";
        public const string DestinationCouldNotBeResolved = "Destination could not be resolved";
        public const string JobTokenCreationFailed = "Job/token creation failed";

        public static string BuildFallbackError(int? statusCode)
        {
            if (statusCode.HasValue)
            {
                return $"conversion failed with code {statusCode.Value}";
            }

            return "conversion failed";
        }

        /// <summary>
        /// Blank or whitespace-only text counts as missing. ResolveErrorText("  ", 7) gives
        /// conversion failed with code 7, and ResolveErrorText(null, null) gives conversion failed.
        /// </summary>
        public static string ResolveErrorText(string errorText, int? statusCode)
        {
            if (!string.IsNullOrWhiteSpace(errorText))
            {
                return errorText.Trim();
            }

            return BuildFallbackError(statusCode);
        }

        public static string TruncateForLog(string text)
        {
            return Truncate(text, LogMaxCharacters);
        }

        public static string TruncateForTooltip(string text)
        {
            return Truncate(text, TooltipMaxCharacters);
        }

        /// <summary>
        /// The marker is 12 characters long, so an over-long text keeps maxCharacters minus 12
        /// leading characters and ends up exactly maxCharacters long: 512 keeps 500, and 2048 keeps
        /// 2036. Below 12 the cutoff clamps to 0 and only the marker is returned. Null comes back
        /// as an empty string.
        /// </summary>
        public static string Truncate(string text, int maxCharacters)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxCharacters)
            {
                return text ?? string.Empty;
            }

            var cutoff = Math.Max(0, maxCharacters - TruncationMarker.Length);
            return text.Substring(0, cutoff) + TruncationMarker;
        }

        /// <summary>
        /// Fields are joined with " | " in a fixed order. Source always comes first, then error,
        /// then id, format and destination only when they are non-blank. Source a.indd with empty
        /// error text and status 3 gives source=a.indd | error=conversion failed with code 3. The
        /// whole line is truncated, not each field.
        /// </summary>
        public static string BuildMessage(
            string sourcePath,
            string errorText,
            string correlationId = null,
            string exportFormat = null,
            string destinationPath = null,
            int? statusCode = null)
        {
            var resolvedError = ResolveErrorText(errorText, statusCode);

            var builder = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                builder.Append("source=").Append(sourcePath.Trim());
            }
            else
            {
                builder.Append("source=(unavailable)");
            }

            builder.Append(" | error=").Append(resolvedError);

            if (!string.IsNullOrWhiteSpace(correlationId))
            {
                builder.Append(" | id=").Append(correlationId.Trim());
            }

            if (!string.IsNullOrWhiteSpace(exportFormat))
            {
                builder.Append(" | format=").Append(exportFormat.Trim());
            }

            if (!string.IsNullOrWhiteSpace(destinationPath))
            {
                builder.Append(" | destination=").Append(destinationPath.Trim());
            }

            return TruncateForLog(builder.ToString());
        }

        public static string BuildRetainedErrorForUi(string errorText, int? statusCode = null)
        {
            return TruncateForTooltip(ResolveErrorText(errorText, statusCode));
        }

        /// <summary>
        /// Returns at once for a null service, sends empty strings in place of nulls, and swallows
        /// any exception from the logger.
        /// </summary>
        public static void TryAddErrorEntry(ILogService logService, int nativeErrorCode, string message, string nativeMessage)
        {
            if (logService == null)
            {
                return;
            }

            try
            {
                logService.AddErrorEntry(nativeErrorCode, message ?? string.Empty, nativeMessage ?? string.Empty);
            }
            catch
            {
            }
        }
    }
}
