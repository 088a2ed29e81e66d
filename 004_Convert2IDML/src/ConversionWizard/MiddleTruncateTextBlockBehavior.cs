using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Shows a text in a TextBlock shortened in the middle ("C:\Users\…\Report") so both ends stay
/// readable, and shortens it again whenever the room it is given changes. While shortened, the
/// full text is the tooltip.
/// </summary>
public static class MiddleTruncateTextBlockBehavior
{
    private const string Ellipsis = "…";

    private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
        "State", typeof(TruncationState), typeof(MiddleTruncateTextBlockBehavior), new PropertyMetadata(null));

    /// <summary>
    /// The text to fit, how to shorten it, and the width it was last fitted to. A clipped TextBlock
    /// keeps the width of its whole text, so the width that counts is the slot its parent gives it,
    /// checked after each layout pass while the TextBlock is loaded.
    /// </summary>
    private sealed class TruncationState
    {
        public string FullText = string.Empty;
        public MiddleTruncateMode Mode;
        public double FittedWidth = -1;
        public EventHandler LayoutUpdated;
    }

    /// <summary>
    /// Can be called again on the same TextBlock with a new text; the layout handler is attached
    /// once, while the TextBlock is loaded. Until the first layout the full text shows.
    /// </summary>
    public static void Apply(TextBlock textBlock, string text, MiddleTruncateMode mode)
    {
        if (textBlock.GetValue(StateProperty) is not TruncationState state)
        {
            state = new TruncationState();
            state.LayoutUpdated = (_, _) => Update(textBlock, state);
            textBlock.SetValue(StateProperty, state);
            textBlock.Loaded += (_, _) =>
            {
                textBlock.LayoutUpdated -= state.LayoutUpdated;
                textBlock.LayoutUpdated += state.LayoutUpdated;
            };
            textBlock.Unloaded += (_, _) => textBlock.LayoutUpdated -= state.LayoutUpdated;
            if (textBlock.IsLoaded)
                textBlock.LayoutUpdated += state.LayoutUpdated;
        }

        state.FullText = text ?? string.Empty;
        state.Mode = mode;
        state.FittedWidth = -1;
        textBlock.Text = state.FullText;
        textBlock.ToolTip = null;
        Update(textBlock, state);
    }

    /// <summary>
    /// Does nothing until the slot is known or while it keeps the width last fitted, so setting the
    /// shortened text, which starts another layout pass, ends there.
    /// </summary>
    private static void Update(TextBlock textBlock, TruncationState state)
    {
        var available = LayoutInformation.GetLayoutSlot(textBlock).Width
                        - textBlock.Margin.Left - textBlock.Margin.Right
                        - textBlock.Padding.Left - textBlock.Padding.Right;
        if (available <= 0 || double.IsInfinity(available) || available == state.FittedWidth)
            return;

        state.FittedWidth = available;
        var shown = Fit(textBlock, state.FullText, state.Mode, available);
        textBlock.Text = shown;
        textBlock.ToolTip = shown == state.FullText ? null : state.FullText;
    }

    /// <summary>
    /// Keeps as many characters of the text as fit, found by halving: the longest shortened form
    /// that fits wins.
    /// </summary>
    private static string Fit(TextBlock textBlock, string text, MiddleTruncateMode mode, double available)
    {
        if (text.Length == 0 || Width(textBlock, text) <= available)
            return text;

        var protectedTail = ProtectedTailLength(text, mode);
        var best = Ellipsis;
        int low = 0, high = text.Length - 1;
        while (low <= high)
        {
            var keep = (low + high) / 2;
            var candidate = Shorten(text, keep, protectedTail);
            if (Width(textBlock, candidate) <= available)
            {
                best = candidate;
                low = keep + 1;
            }
            else
            {
                high = keep - 1;
            }
        }

        return best;
    }

    /// <summary>
    /// Shows <paramref name="keep"/> characters of the text around the ellipsis, half at each end;
    /// the end gets more when that is needed to keep the protected tail whole.
    /// </summary>
    private static string Shorten(string text, int keep, int protectedTail)
    {
        var tail = Math.Max(keep - keep / 2, Math.Min(protectedTail, keep));
        var head = keep - tail;
        return text.Substring(0, head) + Ellipsis + text.Substring(text.Length - tail);
    }

    /// <summary>
    /// The end that must stay readable: a file name keeps its extension, an output location summary
    /// its last folder, and generic text nothing in particular.
    /// </summary>
    private static int ProtectedTailLength(string text, MiddleTruncateMode mode)
    {
        int index;
        switch (mode)
        {
            case MiddleTruncateMode.FileName:
                index = text.LastIndexOf('.');
                return index > 0 ? text.Length - index : 0;
            case MiddleTruncateMode.OutputLocationSummary:
                index = text.TrimEnd('\\', '/').LastIndexOfAny(new[] { '\\', '/' });
                return index >= 0 ? text.Length - index : 0;
            default:
                return 0;
        }
    }

    private static double Width(TextBlock textBlock, string text)
    {
        var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            textBlock.FlowDirection,
            typeface,
            textBlock.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
        return formatted.WidthIncludingTrailingWhitespace;
    }
}
