using System;
using System.Collections.Generic;

namespace Convert2IDML.Utilities;

/// <summary>
/// Opens the host product's customer-support page, telling it which product, version and Windows
/// the report comes from.
/// </summary>
public class TalveviaSupport : BrowserUtilities
{
    private readonly MainWindow _mainWindow;

    public TalveviaSupport(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
    }

    /// <summary>
    /// The support link with product, user, app version and Windows version as query values.
    /// The callers pass the first two already escaped; blank values are left out.
    /// </summary>
    public string GetSupportUrl(string applicationName, string userName)
    {
        var supportLink = WindowBranding.TryGetHostApp().CustomerSupportLinkURLString();
        var query = new List<string>();
        AddQueryValue(query, "product", applicationName);
        AddQueryValue(query, "user", userName);
        AddQueryValue(query, "version", Uri.EscapeDataString(_mainWindow?.ApplicationPreferences?.ApplicationVersion ?? string.Empty));
        AddQueryValue(query, "os", Uri.EscapeDataString(PlatformUtilities.GetWindowsVersionUsedForTalveviaSupport() ?? string.Empty));
        if (query.Count == 0)
        {
            return supportLink;
        }

        return supportLink + (supportLink.Contains('?') ? "&" : "?") + string.Join("&", query);
    }

    private static void AddQueryValue(List<string> query, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            query.Add(name + "=" + value);
        }
    }
}
