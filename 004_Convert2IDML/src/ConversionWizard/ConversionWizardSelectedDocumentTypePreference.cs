/*
 * Turns the saved document type names into a set of types and back again, keeping only types found
 * in the supported set.
 */
using System.Collections.Generic;

namespace Convert2IDML.ConversionWizard;

public static class ConversionWizardSelectedDocumentTypePreference
{
    public static HashSet<WizardDocumentType> Resolve(
        IReadOnlyList<string>? savedNames,
        IEnumerable<WizardDocumentType> supportedTypes)
    {
        var supported = supportedTypes as HashSet<WizardDocumentType> ?? supportedTypes.ToHashSet();
        // A null list, as when nothing was ever saved, selects every supported type; an empty list
        // selects none.
        if(savedNames is null)
            return new HashSet<WizardDocumentType>(supported);

        var resolved = new HashSet<WizardDocumentType>();
        foreach(var name in savedNames)
        {
            if(string.IsNullOrWhiteSpace(name))
                continue;
            // Names are trimmed and matched ignoring case; unknown or unsupported names are
            // dropped without error.
            if(Enum.TryParse<WizardDocumentType>(name.Trim(), ignoreCase: true, out var type)
               && supported.Contains(type))
                resolved.Add(type);
        }

        return resolved;
    }

    public static List<string> ToPersistedNames(
        IEnumerable<WizardDocumentType>? selected,
        IEnumerable<WizardDocumentType> supportedTypes)
    {
        var supported = supportedTypes as HashSet<WizardDocumentType> ?? supportedTypes.ToHashSet();
        // Filtered, de-duplicated and sorted ordinally, so the same selection always saves as the
        // same list.
        return (selected ?? Enumerable.Empty<WizardDocumentType>())
            .Where(supported.Contains)
            .Distinct()
            .Select(static type => type.ToString())
            .OrderBy(static name => name, StringComparer.Ordinal)
            .ToList();
    }
}
