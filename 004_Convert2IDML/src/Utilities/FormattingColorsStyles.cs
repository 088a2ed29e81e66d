/*
 * Toggles a WPF button's IsEnabled and clears its local Background and Foreground values, so its
 * style or default colors show again.
 */
using System.Windows.Controls;

namespace Convert2IDML.Utilities
{
    public class FormattingColorsStyles
    {

        /// <summary>
        /// Both methods clear the same two values and differ only in IsEnabled. Each returns the
        /// button it was given.
        /// </summary>
        public Button SetButtonEnabled(Button theButton)
        {
            theButton.ClearValue(Button.BackgroundProperty);
            theButton.ClearValue(Button.ForegroundProperty);
            theButton.IsEnabled = true;

            return theButton;
        }

        public Button SetButtonDisabled(Button theButton)
        {
            theButton.ClearValue(Button.BackgroundProperty);
            theButton.ClearValue(Button.ForegroundProperty);
            theButton.IsEnabled = false;

            return theButton;
        }
    }
}
