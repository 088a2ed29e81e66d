/*
 * Builds small WPF TextBlocks that draw LockGlyph in the Segoe MDL2 Assets font, either alone or
 * after a label in a horizontal panel. The trailing and leading variants differ only in which side
 * carries the 4-unit margin, and the overloads without a brush use ThemeBrushes.TextMuted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    public static class ConversionWizardLockIcon
    {
        private const string LockGlyph = "\uE72E";
        private const string LockFontFamily = "Segoe MDL2 Assets";
        private const double LockFontSize = 12;

        public static TextBlock CreateLockIcon()
        {
            return CreateLockIcon(ThemeBrushes.TextMuted);
        }

        public static TextBlock CreateLockIcon(Brush lockForeground)
        {
            // The left margin leaves a gap between the icon and any text placed before it.
            var icon = new TextBlock
            {
                Text = LockGlyph,
                FontFamily = new FontFamily(LockFontFamily),
                FontSize = LockFontSize,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            };
            // With a null brush Foreground stays unset, so the icon inherits its color from its
            // parent element.
            if (lockForeground != null)
            {
                icon.Foreground = lockForeground;
            }

            return icon;
        }

        /// <summary>
        /// The right margin puts the gap after the icon, for placing it before text; the brush
        /// defaults to null, so the color is inherited unless one is passed.
        /// </summary>
        public static TextBlock CreateLeadingLockIcon(Brush lockForeground = null)
        {
            var icon = new TextBlock
            {
                Text = LockGlyph,
                FontFamily = new FontFamily(LockFontFamily),
                FontSize = LockFontSize,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            };
            if (lockForeground != null)
            {
                icon.Foreground = lockForeground;
            }

            return icon;
        }

        public static StackPanel CreateLabelWithLock(string labelText)
        {
            return CreateLabelWithLock(labelText, ThemeBrushes.TextMuted);
        }

        public static StackPanel CreateLabelWithLock(string labelText, Brush lockForeground)
        {
            // The label comes first and the trailing icon second, both centered vertically in one
            // row.
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = labelText,
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(CreateLockIcon(lockForeground));
            return panel;
        }
    }
}
