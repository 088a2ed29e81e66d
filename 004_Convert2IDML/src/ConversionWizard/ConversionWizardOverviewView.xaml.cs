/*
 * Code-behind for the overview panel, which shows a total-files card, two donut charts and their
 * legends. Nothing is displayed until Initialize supplies the view model; before that, every
 * handler returns early. After Initialize, property-change notifications from the view model drive
 * two paths: an expanded-state change shows or hides the cards, and data changes copy the totals
 * and breakdowns into the donuts and rebuild both legends in code. The donuts and the legends use
 * the same colour functions, so each slice matches its swatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard;

public partial class ConversionWizardOverviewView : UserControl
{
    private ConversionWizardViewModel? _viewModel;

    public ConversionWizardOverviewView()
    {
        InitializeComponent();

        // These are the same functions RefreshOverview passes to BindLegend, which keeps slice
        // colours and legend swatches in step.
        FileTypeDonut.ColorSelector = ConversionWizardOverviewColors.FileType;
        StatusDonut.ColorSelector = ConversionWizardOverviewColors.Status;
    }

    public void Initialize(ConversionWizardViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.PropertyChanged += ViewModelOnPropertyChanged;

        // Both methods run once here because the view model raises no notification for values it
        // already holds.
        ApplyExpandedState();
        RefreshOverview();
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ConversionWizardViewModel.IsOverviewExpanded):
                ApplyExpandedState();
                break;

            case nameof(ConversionWizardViewModel.OverviewFormattedTotalFileCount):
            case nameof(ConversionWizardViewModel.OverviewTotalFilesSecondaryLine):
            case nameof(ConversionWizardViewModel.OverviewFileTypeBreakdown):
            case nameof(ConversionWizardViewModel.OverviewStatusBreakdown):
            // Phase and SearchProgress also trigger a full refresh; any other property name is
            // ignored.
            case nameof(ConversionWizardViewModel.Phase):
            case nameof(ConversionWizardViewModel.SearchProgress):
                RefreshOverview();
                break;
        }
    }

    private void ToggleOverviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null)
        {
            // Only the flag is changed here. Panel visibility and the chevron are updated by
            // ApplyExpandedState, which the IsOverviewExpanded case of ViewModelOnPropertyChanged
            // calls.
            _viewModel.IsOverviewExpanded = !_viewModel.IsOverviewExpanded;
        }
    }

    private void ApplyExpandedState()
    {
        if (_viewModel is null)
        {
            return;
        }

        OverviewCardsPanel.Visibility = _viewModel.IsOverviewExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;
        OverviewChevron.Text = _viewModel.IsOverviewExpanded ? "▴" : "▾";
    }

    /// <summary>
    /// The legends are rebuilt to pick up the current ThemeBrushes. The donuts are invalidated so
    /// they redraw with theme-dependent colours even when their Entries have not changed.
    /// </summary>
    public void RefreshTheme()
    {
        RefreshOverview();
        FileTypeDonut.InvalidateVisual();
        StatusDonut.InvalidateVisual();
    }

    private void RefreshOverview()
    {
        if (_viewModel is null)
        {
            return;
        }

        TotalFilesValue.Text = _viewModel.OverviewFormattedTotalFileCount;
        TotalFilesSecondary.Text = _viewModel.OverviewTotalFilesSecondaryLine;

        FileTypeDonut.Entries = _viewModel.OverviewFileTypeBreakdown;
        StatusDonut.Entries = _viewModel.OverviewStatusBreakdown;

        BindLegend(FileTypeLegend, _viewModel.OverviewFileTypeBreakdown, ConversionWizardOverviewColors.FileType);
        BindLegend(StatusLegend, _viewModel.OverviewStatusBreakdown, ConversionWizardOverviewColors.Status);
    }

    private static void BindLegend(
        ItemsControl legend,
        IReadOnlyList<ConversionWizardBreakdownEntry> entries,
        Func<string, Brush> colorSelector)
    {
        // Each refresh rebuilds the legend from scratch, so clearing first keeps rows from piling
        // up.
        legend.Items.Clear();

        // With no files, the file-type breakdown is empty and shows this placeholder. The status
        // breakdown still has six zero rows, so its legend lists them instead.
        if (entries is null || entries.Count == 0)
        {
            legend.Items.Add(new TextBlock
            {
                Text = "No data yet",
                Foreground = ThemeBrushes.TextMuted,
                FontSize = 11,
            });
            return;
        }

        foreach (var entry in entries)
        {
            // Three columns: a fixed-width swatch, a label that takes the spare width and is
            // trimmed with an ellipsis, and the stats text at the right.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var swatch = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = colorSelector(entry.Key),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            Grid.SetColumn(swatch, 0);

            var label = new TextBlock
            {
                Text = entry.Label,
                FontSize = 11,
                Foreground = ThemeBrushes.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 1);

            var stats = new TextBlock
            {
                Text = entry.LegendText,
                FontSize = 11,
                Foreground = ThemeBrushes.TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(stats, 2);

            row.Children.Add(swatch);
            row.Children.Add(label);
            row.Children.Add(stats);
            legend.Items.Add(row);
        }
    }
}
