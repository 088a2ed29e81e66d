using System.Text.Encodings.Web;
using System.Text.Json;

namespace SolvoZo.Tools;

/// <summary>
/// Wraps a tool payload as an MCP CallToolResult: the payload as one JSON text item, plus isError.
/// </summary>
internal static class ToolResultBuilder
{
    private static readonly JsonSerializerOptions TextOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static object Success(object payload) => Build(payload, isError: false);

    public static object Error(object payload) => Build(payload, isError: true);

    /// <summary>
    /// The helper's error payloads carry ok=false, success=false or status="error"; any of them
    /// marks the payload as an error.
    /// </summary>
    public static bool IsErrorPayload(object payload)
    {
        var element = JsonSerializer.SerializeToElement(payload);
        if (element.ValueKind != JsonValueKind.Object)
            return false;
        return element.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False
            || element.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False
            || element.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String && status.GetString() == "error";
    }

    private static object Build(object payload, bool isError) =>
        new
        {
            content = new[] { new { type = "text", text = JsonSerializer.Serialize(payload, TextOptions) } },
            isError
        };
}
