/*
 * Turns a list of wizard file items into a total count, a ready count and two percentage
 * breakdowns, one by document type title and one by status. Build reads the input once, tallies
 * each grouping in a dictionary and hands ordered (key, label, count) tuples to MakeEntries.
 * MakeEntries rounds with the largest-remainder method, so the integer percentages add up to 100
 * whenever there is at least one file. Status rows go through MakeStatusEntries, which fixes their
 * order and keeps zero-count statuses. A null input is treated as an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Pure aggregation logic for the Overview donut charts - no UI dependencies,
/// so it can be unit tested in isolation.
/// </summary>
public static class ConversionWizardOverviewBreakdown
{
    public static ConversionWizardOverviewBreakdownResult Build(IEnumerable<ConversionWizardFileItem>? items)
    {
        // ToList materialises the input once, so the several counting passes below do not
        // re-enumerate a lazy sequence.
        var allItems = items?.ToList() ?? [];
        int totalFileCount = allItems.Count;
        int readyFileCount = allItems.Count(i => i.Status == ConversionWizardFileItem.StatusKind.Ready);

        // Titles are grouped ignoring case, so "PDF" and "pdf" share one bucket keyed by the first
        // spelling seen. A null title is counted under the empty string.
        var fileTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in allItems)
        {
            string title = item.DocumentTypeTitle ?? string.Empty;
            fileTypeCounts[title] = fileTypeCounts.GetValueOrDefault(title) + 1;
        }
        // Slices are ordered by count, largest first, with ties broken alphabetically ignoring
        // case. The key and the label are the same title string.
        var fileTypeBreakdown = MakeEntries(
            from key in fileTypeCounts.Keys
                .OrderByDescending(key => fileTypeCounts[key])
                .ThenBy(key => key, StringComparer.OrdinalIgnoreCase)
                .ToList()
            select (key, Label: key, fileTypeCounts[key]),
            totalFileCount);

        // Only statuses that actually occur get a dictionary entry; MakeStatusEntries reads
        // missing ones as 0.
        var statusCounts = new Dictionary<ConversionWizardFileItem.StatusKind, int>();
        foreach (var item in allItems)
        {
            statusCounts[item.Status] = statusCounts.GetValueOrDefault(item.Status) + 1;
        }
        var statusBreakdown = MakeStatusEntries(statusCounts, totalFileCount);

        return new ConversionWizardOverviewBreakdownResult
        {
            TotalFileCount = totalFileCount,
            ReadyFileCount = readyFileCount,
            FileTypeBreakdown = fileTypeBreakdown,
            StatusBreakdown = statusBreakdown,
        };
    }

    private static IReadOnlyList<ConversionWizardBreakdownEntry> MakeStatusEntries(
        Dictionary<ConversionWizardFileItem.StatusKind, int> statusCounts,
        int total)
    {
        // Fixed, stable slice order.
        var orderedStatuses = new[]
        {
            ConversionWizardFileItem.StatusKind.Ready,
            ConversionWizardFileItem.StatusKind.Queued,
            ConversionWizardFileItem.StatusKind.Converting,
            ConversionWizardFileItem.StatusKind.Converted,
            ConversionWizardFileItem.StatusKind.Canceled,
            ConversionWizardFileItem.StatusKind.Errored,
        };
        // All six statuses are always emitted, including those with a count of 0. The key is the
        // enum name, which ConversionWizardOverviewColors.Status(string) parses back to pick a
        // colour.
        var keysAndCounts = orderedStatuses
            .Select(status => (
                Key: status.ToString(),
                Label: StatusLabel(status),
                Count: statusCounts.GetValueOrDefault(status)))
            .ToList();

        if (total == 0)
        {
            // MakeEntries returns nothing for an empty total, but the legend still gets one
            // explicit "0" row per status.
            return keysAndCounts
                .Select(entry => new ConversionWizardBreakdownEntry
                {
                    Key = entry.Key,
                    Label = entry.Label,
                    Count = 0,
                    Percentage = 0,
                })
                .ToList();
        }

        return MakeEntries(keysAndCounts, total);
    }

    /// <summary>
    /// Any value outside the six listed statuses falls back to its enum name.
    /// </summary>
    private static string StatusLabel(ConversionWizardFileItem.StatusKind status) => status switch
    {
        ConversionWizardFileItem.StatusKind.Ready => "Ready",
        ConversionWizardFileItem.StatusKind.Queued => "Queued",
        ConversionWizardFileItem.StatusKind.Converting => "Converting",
        ConversionWizardFileItem.StatusKind.Converted => "Converted",
        ConversionWizardFileItem.StatusKind.Canceled => "Canceled",
        ConversionWizardFileItem.StatusKind.Errored => "Errored",
        _ => status.ToString(),
    };

    /// <summary>
    /// Builds percentage entries using Hamilton's method (largest remainder): each key gets its
    /// floor percentage first, then the leftover percentage points are handed out one at a time,
    /// largest fractional remainder first - largest count breaks ties, then label - so the
    /// donut's middle always reads 100%.
    /// </summary>
    private static IReadOnlyList<ConversionWizardBreakdownEntry> MakeEntries(
        IEnumerable<(string Key, string Label, int Count)> keysAndCounts,
        int total)
    {
        // With no files there are no slices, so the file-type breakdown comes back empty for empty
        // input.
        if (total <= 0)
        {
            return [];
        }

        var drafts = keysAndCounts
            .Select(entry =>
            {
                double exact = entry.Count / (double)total * 100d;
                int floor = (int)Math.Floor(exact);
                return new { entry.Key, entry.Label, entry.Count, FloorPercent = floor, Remainder = exact - floor };
            })
            .ToList();

        // In exact arithmetic the leftover equals the sum of the remainders. Each remainder is
        // below 1, so at least leftover + 1 entries have a positive remainder, and zero-count
        // entries never receive a point. Example: counts 1, 1, 1 out of 3 give 33.33 each; the
        // floors sum to 99, leaving 1.
        int leftover = 100 - drafts.Sum(d => d.FloorPercent);
        var extraPercents = new Dictionary<int, int>();
        // Only indices are ranked; the output keeps the input order. In the 1/1/1 example the
        // remainders and counts tie, so the label that sorts first gets 34 and the others keep 33.
        var rankedIndices = drafts
            .Select((draft, index) => (Draft: draft, Index: index))
            .OrderByDescending(x => x.Draft.Remainder)
            .ThenByDescending(x => x.Draft.Count)
            .ThenBy(x => x.Draft.Label, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.Index)
            .ToList();
        // The modulo wraps only if the leftover exceeds the entry count. The Count > 0 check
        // avoids a division by zero when there are no entries.
        for (int pass = 0; leftover > 0 && rankedIndices.Count > 0; pass++)
        {
            int index = rankedIndices[pass % rankedIndices.Count];
            extraPercents[index] = extraPercents.GetValueOrDefault(index) + 1;
            leftover--;
        }

        return drafts
            .Select((draft, draftIndex) => new ConversionWizardBreakdownEntry
            {
                Key = draft.Key,
                Label = draft.Label,
                Count = draft.Count,
                Percentage = draft.FloorPercent + extraPercents.GetValueOrDefault(draftIndex),
            })
            .ToList();
    }
}
