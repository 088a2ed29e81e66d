/*
 * Turns a numeric document version into a short label for a narrow column, for example "CC 2017"
 * or "1.7". Format first rejects IDML and any version that is NaN, infinite, zero or negative,
 * returning an empty string. Indd, PDF and Quark versions go to separate formatters that each look
 * the value up in their own fixed table. Any type or value without a table entry also yields an
 * empty string.
 */
using System;
using System.Collections.Generic;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// Maps wire <c>version_document</c> numerics to compact labels for narrow UI columns.
/// </summary>
public static class DocumentVersionDisplay
{
    /// <summary>
    /// Keys are whole major versions plus one 7.5 entry, which FormatInDesign reaches through its
    /// own range check.
    /// </summary>
    private static readonly Dictionary<double, string> InDesignShortNames = new()
    {
        {1.0,"1.0"},{2.0,"2"},{3.0,"CS"},{4.0,"CS2"},{5.0,"CS3"},{6.0,"CS4"},{7.0,"CS5"},
        {7.5,"CS5.5"},{8.0,"CS6"},{9.0,"CC"},{10.0,"CC 2014"},{11.0,"CC 2015"},{12.0,"CC 2017"},
        {13.0,"CC 2018"},{14.0,"CC 2019"},{15.0,"2020"},{16.0,"2021"},{17.0,"2022"},{18.0,"2023"},
        {19.0,"2024"},{20.0,"2025"},{21.0,"2026"},
    };

    /// <summary>
    /// Keys are tenths; FormatPdf divides its packed input by 100 before looking a value up here.
    /// </summary>
    private static readonly Dictionary<double, string> PdfShortNames = new()
    {
        {1.0,"1.0"},{1.1,"1.1"},{1.2,"1.2"},{1.3,"1.3"},{1.4,"1.4"},{1.5,"1.5"},{1.6,"1.6"},
        {1.7,"1.7"},{1.8,"1.8"},{1.9,"1.9"},{2.0,"2.0"},
    };

    /// <summary>
    /// Keys are whole numbers; QxpTemplate files share this table with Qxp.
    /// </summary>
    private static readonly Dictionary<int, string> QuarkShortNames = new()
    {
        {1,"1"},{2,"2"},{3,"3"},{4,"4"},{5,"5"},{6,"6"},{7,"7"},{8,"8"},{9,"9"},{10,"10"},
        {11,"2015"},{12,"2016"},{13,"2017"},{14,"2018"},{15,"2019"},{16,"2020"},{17,"2021"},
        {18,"2022"},{19,"2023"},{20,"2024"},{21,"2025"},{22,"2026"},
    };

    public static string Format(WizardDocumentType documentType, double version)
    {
        // IDML returns an empty label before the version is checked at all.
        if (documentType == WizardDocumentType.Idml)
            return string.Empty;
        if (double.IsNaN(version) || double.IsInfinity(version) || version <= 0)
            return string.Empty;

        return documentType switch
        {
            WizardDocumentType.Indd => FormatInDesign(version),
            WizardDocumentType.Pdf => FormatPdf(version),
            WizardDocumentType.Qxp or WizardDocumentType.QxpTemplate => FormatQuark(version),
            WizardDocumentType.Affinity => string.Empty,
            WizardDocumentType.Illustrator => string.Empty,
            WizardDocumentType.Photoshop => string.Empty,
            WizardDocumentType.Publisher => string.Empty,
            _ => string.Empty,
        };
    }

    private static string FormatInDesign(double version)
    {
        // Any value from 7.5 up to 8.0 maps to the 7.5 entry, so 7.9 shows "CS5.5"; other values
        // are floored, so 12.3 becomes key 12 and shows "CC 2017".
        if (version is >= 7.5 and < 8.0)
            return InDesignShortNames[7.5];
        var key = Math.Floor(version);
        return InDesignShortNames.TryGetValue(key, out var name) ? name : string.Empty;
    }

    private static string FormatPdf(double packedVersion)
    {
        // The input is floored to an integer, divided by 100 and rounded to one decimal, so 170
        // becomes 1.7 and shows "1.7", while an input of 1.7 floors to 1, becomes 0.0 and finds no
        // entry.
        var rounded = Math.Round((int)Math.Floor(packedVersion) / 100.0, 1, MidpointRounding.AwayFromZero);
        return PdfShortNames.TryGetValue(rounded, out var name) ? name : string.Empty;
    }

    private static string FormatQuark(double version)
    {
        // Floors to an integer key, so 11.4 becomes 11 and shows "2015".
        var key = (int)Math.Floor(version);
        return QuarkShortNames.TryGetValue(key, out var name) ? name : string.Empty;
    }
}
