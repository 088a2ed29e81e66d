using System.Text.Json;
using System.Text.Json.Serialization;

namespace Convert2IDML.ConversionWizard;

/// <summary>
/// One validation request line the host writes to a worker started with <see cref="WorkerSwitch"/>,
/// for example {"path":"C:\\a.indd","document_type":"Indd"}.
/// </summary>
public sealed class ValidationWorkerRequest
{
    /// <summary>Command-line switch that starts the worker as a validation session.</summary>
    public const string WorkerSwitch = "--validate";

    /// <summary>Both ends write one JSON object per line with these names.</summary>
    public static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter() }
    };

    public string Path { get; init; }
    public WizardDocumentType DocumentType { get; init; }
}

/// <summary>
/// The answer to one request: the worker writes "ok" or "invalid" and, when the reader reports one,
/// the document version; the host makes "timeout", "crashed" and "unavailable" itself.
/// </summary>
public sealed class ValidationWorkerResponse
{
    /// <summary>The path the answer is for, so the host can tell it from a stale one.</summary>
    public string Path { get; init; }
    public bool Valid { get; init; }
    public string Classification { get; init; }

    /// <summary>The reader's version number; see <see cref="DocumentVersionDisplay"/>.</summary>
    [JsonPropertyName("version_document")]
    public double? Version { get; init; }
}
