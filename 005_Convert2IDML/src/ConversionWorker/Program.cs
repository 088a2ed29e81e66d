using System.IO;
using System.Text;
using System.Text.Json;
using Convert2IDML.ConversionWizard;
using Convert2IDML.Utilities;

namespace ConversionWorker;

/// <summary>
/// The worker process. Without arguments it reads one <see cref="ConversionWorkerInput"/> as JSON
/// from stdin, converts it, writes one <see cref="ConversionWorkerResult"/> as JSON to stdout and
/// exits with a <see cref="ConversionWorkerExitCode"/>. With <see cref="ValidationWorkerRequest.WorkerSwitch"/>
/// it answers validation requests, one JSON line each, until stdin closes.
/// </summary>
internal static class Program
{
    /// <summary>camelCase, the names ConversionJobSpec.ValidateLoResFields looks for.</summary>
    internal static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web)
    {
        IgnoreReadOnlyProperties = true
    };

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    internal static int Main(string[] args)
    {
        // The native readers are loaded by file name from the worker's own folder.
        NativePreloader.SetDllImportResolver();

        using var input = new StreamReader(Console.OpenStandardInput(), Utf8);
        using var output = new StreamWriter(Console.OpenStandardOutput(), Utf8) { AutoFlush = true };

        if (args.Length > 0 && args[0] == ValidationWorkerRequest.WorkerSwitch)
        {
            WorkerValidation.Serve(input, output);
            return (int)ConversionWorkerExitCode.Success;
        }

        var (result, exitCode) = Convert(input.ReadToEnd());
        output.WriteLine(JsonSerializer.Serialize(result, WireOptions));
        return (int)exitCode;
    }

    /// <summary>
    /// Checks run in order: the input's shape and low-resolution fields (malformed job), the token
    /// (refused), then the conversion itself.
    /// </summary>
    internal static (ConversionWorkerResult Result, ConversionWorkerExitCode ExitCode) Convert(string inputJson)
    {
        ConversionWorkerInput request;
        try
        {
            using var document = JsonDocument.Parse(inputJson);
            request = document.Deserialize<ConversionWorkerInput>(WireOptions);
            var loResError = request?.Job == null
                ? "Missing job"
                : ConversionJobSpec.ValidateLoResFields(JobElement(document.RootElement), request.Job);
            if (loResError != null)
            {
                return Refused($"Malformed job: {loResError}", ConversionWorkerExitCode.MalformedJob);
            }
        }
        catch (JsonException ex)
        {
            return Refused($"Malformed job: {ex.Message}", ConversionWorkerExitCode.MalformedJob);
        }

        var tokenError = ConsumedJobTokenLedger.Validate(request.Token, request.Job);
        if (tokenError != null)
        {
            return Refused($"Conversion job token refused: {tokenError}", ConversionWorkerExitCode.Unauthorized);
        }

        var result = new WorkerConversionEngine(request.Job).Run();
        return (result, result.Success ? ConversionWorkerExitCode.Success : ConversionWorkerExitCode.ConversionError);
    }

    private static JsonElement JobElement(JsonElement root)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (string.Equals(property.Name, "job", StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return default;
    }

    private static (ConversionWorkerResult, ConversionWorkerExitCode) Refused(string error, ConversionWorkerExitCode exitCode)
        => (new ConversionWorkerResult { Success = false, Error = error }, exitCode);
}
