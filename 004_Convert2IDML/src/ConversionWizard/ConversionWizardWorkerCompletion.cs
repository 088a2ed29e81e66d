using System;

namespace Convert2IDML.ConversionWizard;

/// <summary>Carries worker completion data back to the Wizard UI.</summary>
public sealed class ConversionWizardWorkerCompletion
{
    /// <summary>
    /// Key used to match a completion to its waiting caller.
    /// </summary>
    public Guid ItemId { get; init; }
    public bool Succeeded { get; init; }
    public bool Canceled { get; init; }
    public string DocumentType { get; init; }
    public string ExportType { get; init; }
    public string ErrorMessage { get; init; }
    public string Warning { get; init; }
}
