namespace Convert2IDML.ConversionWizard;

/// <summary>Payload sent from the Wizard host to the conversion worker per job.</summary>
public sealed class ConversionWorkerInput
{
    public ConversionJobSpec Job { get; init; }
    public ConversionJobToken Token { get; init; }
}

/// <summary>Payload sent from the conversion worker back to the Wizard host per job.</summary>
public sealed class ConversionWorkerResult
{
    public bool Success { get; init; }
    public string OutputPath { get; init; }
    public string Error { get; init; }
    public string Warning { get; init; }
    public string DocumentType { get; init; }
    public bool? Canceled { get; init; }
    /// <summary>
    /// A missing Canceled value counts as not canceled.
    /// </summary>
    public bool WasCanceled => Canceled ?? false;
}
