using System;
using System.Globalization;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>
    /// Formats Conversion Center durations to hundredths of a second.
    ///
    /// This intentionally truncates rather than rounding so transient values do
    /// not appear to overshoot the actual elapsed time while a row is still
    /// converting. TimeSpan's default formatter is not fine-grained enough here.
    /// </summary>
    public static class ConversionWizardDurationFormatter
    {
        public static string Format(TimeSpan elapsed)
        {
            // Never show an impossible negative elapsed time.
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            // Floor hundredths so transient values do not overstate elapsed
            // time.
            long totalHundredths = (long)Math.Floor(elapsed.TotalSeconds * 100.0);
            // Guards the floor result against a negative value even after clamping the input
            // above.
            if (totalHundredths < 0)
            {
                totalHundredths = 0;
            }

            long wholeSeconds = totalHundredths / 100L;
            long hundredths = totalHundredths % 100L;
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}.{1:D2}s",
                wholeSeconds,
                hundredths);
        }
    }
}
