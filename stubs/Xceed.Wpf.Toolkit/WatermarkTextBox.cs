// Stand-in for the Xceed WPF toolkit's WatermarkTextBox: a TextBox that shows its Watermark
// text, greyed, while it is empty and unfocused. Only the members the app's XAML uses.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit;

/// <summary>
/// Repaints on text and focus changes and draws Watermark.ToString() inside the padding and border;
/// the Xceed control shows Watermark as templated content, so a watermark that is not text appears
/// here only as its text.
/// </summary>
public class WatermarkTextBox : TextBox
{
    public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
        nameof(Watermark), typeof(object), typeof(WatermarkTextBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public object Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        InvalidateVisual();
    }

    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (!string.IsNullOrEmpty(Text) || IsKeyboardFocused || Watermark == null)
            return;
        var text = new FormattedText(Watermark.ToString(), System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize,
            Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(text, new Point(Padding.Left + BorderThickness.Left + 2, Padding.Top + BorderThickness.Top + 1));
    }
}
