/*
 * Tests the rules the helper's jobs rest on. These are message framing on the server's input,
 * argument parsing in ConvertRequest, the one-at-a-time ConvertBusyGate, and the PathAllowlist
 * read from an environment variable. They also cover the order in which ConvertEngine refuses a
 * request, and an unreadable licence token. Tests that change environment variables restore them
 * in finally blocks. The assembly attribute in McpSession turns off parallel runs, and these tests
 * need that because the environment is shared by the whole process.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolvoZo.Convert;
using SolvoZo.License;
using SolvoZo.Paths;

namespace SolvoZo.Tests;

/// <summary>The rules the helper's jobs rest on: framing, arguments, the busy gate, paths.</summary>
public class HelperRuleTests
{
    /// <summary>Hands the server at most three bytes per read, so messages arrive in pieces.</summary>
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Cutting each read to three bytes splits the Content-Length headers, the two-byte UTF-8 é
        /// and the line ends across reads.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(3, buffer.Length)], cancellationToken);
    }

    /// <summary>
    /// The length counts UTF-8 bytes, not chars, so the é makes the first frame's length one more
    /// than its string length.
    /// </summary>
    private static string Frame(string json, string separator) =>
        $"Content-Length: {Encoding.UTF8.GetByteCount(json)}{separator}{json}";

    [Fact]
    public async Task Content_length_and_newline_framed_messages_are_answered_in_order_as_lines()
    {
        // Six inputs. A frame with a \r\n\r\n separator, a newline-ended message with a string id,
        // and a line that is not JSON. Then a frame with a \n\n separator, a message with no
        // method, and one with an unknown method.
        var input =
            Frame("""{"jsonrpc":"2.0","id":1,"method":"ping","params":{"note":"é"}}""", "\r\n\r\n") +
            """{"jsonrpc":"2.0","id":"two","method":"ping"}""" + "\n" +
            "not json\n" +
            Frame("""{"jsonrpc":"2.0","id":3,"method":"ping"}""", "\n\n") +
            """{"jsonrpc":"2.0","id":4}""" + "\n" +
            """{"jsonrpc":"2.0","id":5,"method":"resources/list"}""" + "\n";

        var replies = await McpSession.RunRaw(input, new TrickleStream(Encoding.UTF8.GetBytes(input)));

        // Five replies for six inputs, because the unparseable line gets none. The string id "two"
        // comes back as a string, so every id is compared through ToString.
        Assert.Equal(["1", "two", "3", "4", "5"], replies.Select(r => r.GetProperty("id").ToString()));
        Assert.All(replies.Take(3), r => Assert.True(r.TryGetProperty("result", out _)));
        // These are the JSON-RPC codes for an invalid request and for a method that is not found.
        Assert.Equal(-32600, replies[3].GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(-32601, replies[4].GetProperty("error").GetProperty("code").GetInt32());
    }

    /// <summary>
    /// A blank source counts as missing, a number for formats is a type error, and a list of only
    /// separators is empty. An unsupported entry is named in the message along with the supported
    /// list.
    /// </summary>
    [Theory]
    [InlineData("""{}""", "invalid_arguments", "source is required.")]
    [InlineData("""{"source":"  ","formats":"idml"}""", "invalid_arguments", "source is required.")]
    [InlineData("""{"source":"a.pdf"}""", "invalid_arguments", "formats is required.")]
    [InlineData("""{"source":"a.pdf","formats":5}""", "invalid_arguments", "formats must be a string or array of strings.")]
    [InlineData("""{"source":"a.pdf","formats":" , "}""", "invalid_arguments", "formats must not be empty.")]
    [InlineData("""{"source":"a.pdf","formats":["idml","pdf"]}""", "unsupported_format", "Unsupported format 'pdf'. Windows v1 supports: idml, mzjson.")]
    public void Convert_request_rejects_bad_arguments(string arguments, string errorCode, string message)
    {
        // The error is checked after serialising, so the test pins the JSON names errorCode and
        // message.
        Assert.False(ConvertRequest.TryParse(JsonDocument.Parse(arguments).RootElement, out _, out var error));

        var payload = JsonSerializer.SerializeToElement(error);
        Assert.Equal(errorCode, payload.GetProperty("errorCode").GetString());
        Assert.Equal(message, payload.GetProperty("message").GetString());
    }

    /// <summary>
    /// Formats are trimmed and lower-cased, a duplicate keeps only its first place, and a
    /// non-string array item is skipped. When absent, all_layouts reads as true and lo_res_previews
    /// as false.
    /// </summary>
    [Theory]
    [InlineData("""{"source":"a.pdf","formats":" IDML ,mzjson,idml"}""", "idml,mzjson", true, false)]
    [InlineData("""{"source":"a.pdf","formats":["mzjson",7,"idml"],"all_layouts":false,"lo_res_previews":true}""", "mzjson,idml", false, true)]
    public void Convert_request_reads_formats_and_options(string arguments, string formats, bool allLayouts, bool loResPreviews)
    {
        Assert.True(ConvertRequest.TryParse(JsonDocument.Parse(arguments).RootElement, out var request, out _));

        Assert.Equal(formats, string.Join(",", request.Formats));
        Assert.Equal(allLayouts, request.AllLayouts);
        Assert.Equal(loResPreviews, request.LoResPreviews);
    }

    [Fact]
    public void Busy_gate_admits_one_convert_and_cancels_only_the_matching_request()
    {
        var gate = new ConvertBusyGate();
        // Request id 5 enters and holds the gate until Exit. Its token is the one that cancelling
        // should reach.
        Assert.True(gate.TryEnter(5L, out var token, out _));

        Assert.False(gate.TryEnter(6L, out _, out var busy));
        Assert.Equal("busy", JsonSerializer.SerializeToElement(busy).GetProperty("errorCode").GetString());
        // Cancelling the refused id 6 must leave the running request's token alone.
        gate.CancelIfMatches(6L);
        Assert.False(token.IsCancellationRequested);
        // A string id matches the same number.
        gate.CancelIfMatches("5");
        Assert.True(token.IsCancellationRequested);

        gate.Exit();
        // After Exit the next request enters and gets a token that is not cancelled.
        Assert.True(gate.TryEnter(6L, out var next, out _));
        Assert.False(next.IsCancellationRequested);
    }

    /// <summary>
    /// Roots are a semicolon-separated list, and null means any path is allowed. A root admits only
    /// paths under whole segments, so docs/ does not admit docs2. The relative root does not admit
    /// a path under the temporary folder.
    /// </summary>
    [Theory]
    [InlineData(null, "docs/a.pdf", true)]
    [InlineData("docs;out", "docs", true)]
    [InlineData("docs;out", "out/sub/a.pdf", true)]
    [InlineData("docs/", "docs2/a.pdf", false)]
    [InlineData("docs", "elsewhere/a.pdf", false)]
    [InlineData("relative-only", "relative-only/a.pdf", false)]
    public void Allowlist_admits_paths_under_the_listed_roots(string? roots, string path, bool allowed)
    {
        var root = McpSession.TempDirectory();
        // Every root except relative-only is made absolute under the temporary folder, so no case
        // touches real directories.
        string Rooted(string p) => p == "relative-only" ? p : Path.Combine(root, p);
        WithAllowedRoots(
            roots is null ? null : string.Join(";", roots.Split(';').Select(Rooted)),
            () => Assert.Equal(allowed, PathAllowlist.IsPathAllowed(Path.Combine(root, path))));
    }

    /// <summary>
    /// Each row stops at a different check: a relative source, a missing source, a missing
    /// destination folder, the allowlist refusing the destination, then the allowlist refusing the
    /// source. Only the last row passes every path check and reaches the licence.
    /// </summary>
    [Theory]
    [InlineData("report.pdf", null, null, "invalid_source")]
    [InlineData("{root}/in/missing.pdf", null, null, "invalid_source")]
    [InlineData("{root}/in/report.pdf", "{root}/missing", null, "invalid_destination")]
    [InlineData("{root}/in/report.pdf", "{root}/out", "{root}/out", "allowlist_rejected")]
    [InlineData("{root}/in/report.pdf", "{root}/out", "{root}/in", "allowlist_rejected")]
    [InlineData("{root}/in/report.pdf", "{root}/out", "{root}/in;{root}/out", "license_")]
    public void Engine_checks_paths_before_the_licence(string source, string? destination, string? roots, string errorCode)
    {
        var root = McpSession.TempDirectory();
        Directory.CreateDirectory(Path.Combine(root, "in"));
        Directory.CreateDirectory(Path.Combine(root, "out"));
        File.WriteAllText(Path.Combine(root, "in", "report.pdf"), "%PDF-1.4");
        var request = new ConvertRequest
        {
            Source = source.Replace("{root}", root),
            Destination = destination?.Replace("{root}", root),
            Formats = ["idml"]
        };

        WithAllowedRoots(roots?.Replace("{root}", root), () =>
        {
            var payload = JsonSerializer.SerializeToElement(new ConvertEngine().Run(request, CancellationToken.None, null));
            Assert.StartsWith(errorCode, payload.GetProperty("errorCode").GetString());
        });
        // Whichever check refuses the request, nothing is written into out.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "out")));
    }

    [Fact]
    public async Task A_token_the_app_classes_cannot_read_leaves_no_licence_and_refuses_convert()
    {
        // The token folder follows ApplicationData, which reads XDG_CONFIG_HOME here. The file is
        // random bytes, not a token.
        var config = McpSession.TempDirectory();
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The old value is saved first and put back in finally, because the variable affects the
        // whole process.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            Directory.CreateDirectory(HeadlessLicenseGate.TokenDirectory());
            // The bytes are written where the licence gate looks, so both the status tool and
            // convert_file meet the unreadable file.
            File.WriteAllBytes(Path.Combine(HeadlessLicenseGate.TokenDirectory(), "licence.mztok"), RandomNumberGenerator.GetBytes(64));
            var source = Path.Combine(config, "report.pdf");
            File.WriteAllText(source, "%PDF-1.4");

            var (status, _) = McpSession.ToolResult((await McpSession.Run(McpSession.Call(1, "license_status", new { }))).Single());
            var (refusal, isError) = McpSession.ToolResult((await McpSession.Run(McpSession.Call(2, "convert_file", new { source, formats = "idml" }))).Single());

            Assert.False(status.GetProperty("licensed").GetBoolean());
            // The status tool and the convert refusal agree on the exact code license_unavailable,
            // not just the prefix.
            Assert.Equal("license_unavailable", status.GetProperty("licenseStatus").GetString());
            Assert.True(isError);
            Assert.Equal("license_unavailable", refusal.GetProperty("errorCode").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }

    /// <summary>
    /// Sets the allowlist variable only while the action runs and clears it even when an assertion
    /// throws, so one case's roots never reach the next. Setting it to null deletes the variable.
    /// </summary>
    private static void WithAllowedRoots(string? roots, Action action)
    {
        Environment.SetEnvironmentVariable(PathAllowlist.EnvironmentVariable, roots);
        try
        {
            action();
        }
        finally
        {
            Environment.SetEnvironmentVariable(PathAllowlist.EnvironmentVariable, null);
        }
    }
}
