namespace Convert2IDML.ConversionWizard;

/// <summary>
/// The one rule the results grid and FilteredItems share, so conversion and export act on exactly
/// the rows the user sees.
/// </summary>
public static class ConversionWizardResultsFilter
{
    /// <summary>
    /// A null status filter passes every status. The text filter is trimmed; blank text passes
    /// every row, otherwise the text must appear, ignoring case, in the file name, the parent path
    /// or the file type shown in the row.
    /// </summary>
    public static bool IsVisible(
        ConversionWizardFileItem item,
        string textFilter,
        ConversionWizardFileItem.StatusKind? statusFilter)
    {
        if (item == null)
            return false;

        if (statusFilter.HasValue && item.Status != statusFilter.Value)
            return false;

        var text = textFilter?.Trim();
        if (string.IsNullOrEmpty(text))
            return true;

        return Contains(item.FileName, text)
               || Contains(item.ParentPath, text)
               || Contains(item.FullFileTypeTitle, text);
    }

    private static bool Contains(string value, string text) =>
        value != null && value.Contains(text, StringComparison.OrdinalIgnoreCase);
}
