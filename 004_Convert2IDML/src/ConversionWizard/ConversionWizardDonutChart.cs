/*
 * Draws the Overview status breakdown as a fixed-size donut with the total count in the middle.
 * Entries is a dependency property registered to affect rendering, so setting a new list redraws
 * the chart. OnRender drops zero counts and then draws a grey placeholder ring, one full ring or
 * one clockwise arc per entry. ColorSelector supplies each entry's brush by key. It is a plain
 * property, so changing it does not trigger a redraw on its own.
 */
using Convert2IDML.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Convert2IDML.ConversionWizard
{
    /// <summary>
    /// Donut chart for the Overview pane.
    ///
    /// One status renders as a complete ring, multiple statuses render as
    /// proportional arcs in entry order, and an empty set renders an
    /// intentionally muted placeholder instead of a blank chart host.
    /// </summary>
    public sealed class ConversionWizardDonutChart : FrameworkElement
    {
        /// <summary>
        /// AffectsRender makes WPF call OnRender again whenever the Entries value is replaced.
        /// Changes made inside the same list instance are not seen.
        /// </summary>
        public static readonly DependencyProperty EntriesProperty =
            DependencyProperty.Register(
                nameof(Entries),
                typeof(IReadOnlyList<ConversionWizardBreakdownEntry>),
                typeof(ConversionWizardDonutChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public IReadOnlyList<ConversionWizardBreakdownEntry>? Entries
        {
            get => (IReadOnlyList<ConversionWizardBreakdownEntry>?)GetValue(EntriesProperty);
            set => SetValue(EntriesProperty, value);
        }

        /// <summary>
        /// Maps an entry key to its stroke brush. When it is unset or returns null, ResolveBrush
        /// falls back to the muted theme brush.
        /// </summary>
        public Func<string, Brush>? ColorSelector { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Fixed square, not a percentage sizer: the donut is decorative and
            // should not consume row height as the left pane grows.
            return new Size(92, 92);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Zero-count entries are removed first, so they take no arc and do not affect which of
            // the three branches is chosen.
            var nonZeroEntries = (Entries ?? Array.Empty<ConversionWizardBreakdownEntry>())
                .Where(entry => entry.Count > 0)
                .ToList();
            int total = nonZeroEntries.Sum(entry => entry.Count);

            // Before layout has run, the actual size is 0, so the 92-unit size from
            // MeasureOverride is used instead.
            double width = ActualWidth > 0 ? ActualWidth : 92;
            double height = ActualHeight > 0 ? ActualHeight : 92;
            var center = new Point(width / 2.0, height / 2.0);
            double outerRadius = Math.Min(width, height) / 2.0;
            // The stroke is centred on pathRadius, so the ring's outer edge lands exactly on the
            // bounds. For 92 units: outer radius 46, stroke 12.88, path radius 39.56, and 39.56 +
            // 6.44 = 46.
            double strokeThickness = outerRadius * 0.28;
            double pathRadius = outerRadius - strokeThickness / 2.0;

            // With no counted entries, a translucent grey ring is drawn. Total is 0 in that case,
            // and it is still printed in the centre.
            if (nonZeroEntries.Count == 0 || total == 0)
            {
                drawingContext.DrawEllipse(
                    null,
                    new Pen(new SolidColorBrush(Color.FromArgb(64, 128, 128, 128)), strokeThickness),
                    center,
                    pathRadius,
                    pathRadius);
            }
            else if (nonZeroEntries.Count == 1)
            {
                // A single status is drawn as a full ellipse, because an arc whose start and end
                // points are the same would not draw a full circle.
                Brush brush = ResolveBrush(nonZeroEntries[0].Key);
                drawingContext.DrawEllipse(
                    null,
                    new Pen(brush, strokeThickness),
                    center,
                    pathRadius,
                    pathRadius);
            }
            else
            {
                // An angle of -90 degrees is the top of the circle, since WPF's y axis points
                // down. Arcs then go clockwise in entry order.
                double startAngle = -90;
                foreach (var entry in nonZeroEntries)
                {
                    // Each entry's sweep is its share of 360 degrees. For counts 3 and 1, the
                    // total is 4, so the sweeps are 270 and 90 and the second arc starts at 180.
                    double sweep = 360.0 * entry.Count / total;
                    var geometry = new StreamGeometry();
                    using (StreamGeometryContext ctx = geometry.Open())
                    {
                        Point startPoint = PointOnCircle(center, pathRadius, startAngle);
                        ctx.BeginFigure(startPoint, isFilled: false, isClosed: false);
                        // The large-arc flag must be set for sweeps of 180 degrees or more, or WPF
                        // draws the shorter arc between the same two points.
                        ctx.ArcTo(
                            PointOnCircle(center, pathRadius, startAngle + sweep),
                            new Size(pathRadius, pathRadius),
                            0,
                            sweep >= 180,
                            SweepDirection.Clockwise,
                            isStroked: true,
                            isSmoothJoin: true);
                    }
                    // Freezing makes the geometry read-only before it is handed to the drawing
                    // context.
                    geometry.Freeze();
                    drawingContext.DrawGeometry(null, new Pen(ResolveBrush(entry.Key), strokeThickness), geometry);
                    startAngle += sweep;
                }
            }

            string centerValue = ConversionWizardOverviewFormatting.GroupedCount(total);
            var typeface = new Typeface("Segoe UI");
            Brush textPrimary = ThemeBrushes.TextPrimary;
            Brush textSecondary = ThemeBrushes.TextMuted;
            var valueText = new FormattedText(
                centerValue,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                12,
                textPrimary,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var labelText = new FormattedText(
                "Total Files",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                10,
                textSecondary,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

            // The count is drawn just above the centre line and the label just below it, each
            // centred on its width with a 1-unit gap.
            drawingContext.DrawText(
                valueText,
                new Point(center.X - valueText.Width / 2, center.Y - valueText.Height - 1));
            drawingContext.DrawText(
                labelText,
                new Point(center.X - labelText.Width / 2, center.Y + 1));
        }

        private Brush ResolveBrush(string key)
        {
            // Missing keys should be visible-but-neutral rather than crashing
            // the chart or returning an invisible WPF null paint.
            return ColorSelector?.Invoke(key) ?? ThemeBrushes.TextMuted;
        }

        private static Point PointOnCircle(Point center, double radius, double angleDegrees)
        {
            double angle = angleDegrees * Math.PI / 180.0;
            // Converts degrees to radians. Angle 0 is to the right of centre and 90 is straight
            // down in WPF coordinates.
            return new Point(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
        }
    }
}
