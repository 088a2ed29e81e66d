/*
 * Lets tests run the helper's JSON-RPC server over in-memory streams until it returns, then read
 * every reply line as JSON. It also builds tools/call requests, unwraps tool payloads, and makes
 * unique temporary folders.
 */
using System.Text;
using System.Text.Json;
using SolvoZo.JsonRpc;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvoZo.Tests;

/// <summary>Runs the helper's server over in-memory stdin/stdout, as Program joins it.</summary>
internal static class McpSession
{
    public static Task<List<JsonElement>> Run(params string[] lines) =>
        RunRaw(string.Concat(lines.Select(l => l + "\n")));

    public static async Task<List<JsonElement>> RunRaw(string input, Stream? stdin = null)
    {
        stdin ??= new MemoryStream(Encoding.UTF8.GetBytes(input));
        var stdout = new MemoryStream();
        // Replies are read only after RunAsync returns. Clone keeps each element usable after its
        // JsonDocument is no longer held.
        await new McpJsonRpcServer(stdin, stdout).RunAsync(CancellationToken.None);
        return Encoding.UTF8.GetString(stdout.ToArray())
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(line).RootElement.Clone())
            .ToList();
    }

    public static string Call(int id, string tool, object arguments) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method = "tools/call", @params = new { name = tool, arguments } });

    /// <summary>The tool payload inside a CallToolResult reply, and its isError flag.</summary>
    public static (JsonElement Payload, bool IsError) ToolResult(JsonElement reply)
    {
        var result = reply.GetProperty("result");
        // The payload is JSON text inside the first content item, so it is parsed a second time.
        var text = result.GetProperty("content")[0].GetProperty("text").GetString()!;
        return (JsonDocument.Parse(text).RootElement.Clone(), result.GetProperty("isError").GetBoolean());
    }

    public static string TempDirectory()
    {
        // A fresh GUID folder under solvozo-tests keeps each call's files apart from every other
        // call's.
        var path = Path.Combine(Path.GetTempPath(), "solvozo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
