/*
 * Runs each helper job through a full JSON-RPC session on in-memory streams and reads the replies
 * as JSON. The jobs are the handshake and tool list, the formats list, licence status, path
 * probing, and a convert_file call that the licence check refuses. Each tools/call reply carries
 * its payload as JSON text inside the content, which McpSession.ToolResult parses together with
 * isError.
 */
using System.Text.Json;

namespace SolvoZo.Tests;

/// <summary>One test per job the helper serves, each driven through McpJsonRpcServer.</summary>
public class HelperJobTests
{
    [Fact]
    public async Task Initialize_and_tools_list_describe_the_helper_and_its_four_tools()
    {
        var replies = await McpSession.Run(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");

        // Three messages go in and two replies come out, because notifications/initialized has no
        // id and so gets no answer.
        Assert.Equal(2, replies.Count);
        var init = replies[0].GetProperty("result");
        Assert.Equal("2024-11-05", init.GetProperty("protocolVersion").GetString());
        Assert.Equal(McpVersion.HelperVersion, init.GetProperty("serverInfo").GetProperty("version").GetString());

        var tools = replies[1].GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        // The order of the names is checked too, and the convert_file schema is then read by
        // position at tools[3].
        Assert.Equal(
            ["list_conversion_formats", "license_status", "probe_path", "convert_file"],
            tools.Select(t => t.GetProperty("name").GetString()));
        // The convert_file schema names the options ConvertRequest reads.
        var options = tools[3].GetProperty("inputSchema").GetProperty("properties");
        Assert.True(options.TryGetProperty("lo_res_previews", out _));
        // A default of true matches ConvertRequest, which reads all_layouts as true when the
        // argument is absent.
        Assert.True(options.GetProperty("all_layouts").GetProperty("default").GetBoolean());
    }

    [Fact]
    public async Task List_conversion_formats_names_idml_and_mzjson()
    {
        var replies = await McpSession.Run(McpSession.Call(1, "list_conversion_formats", new { }));

        var (payload, isError) = McpSession.ToolResult(replies.Single());
        Assert.False(isError);
        Assert.Equal(["idml", "mzjson"], payload.GetProperty("formats").EnumerateArray().Select(f => f.GetString()));
    }

    [Fact]
    public async Task License_status_reports_that_no_licence_is_active()
    {
        var replies = await McpSession.Run(McpSession.Call(1, "license_status", new { }));

        var (payload, isError) = McpSession.ToolResult(replies.Single());
        Assert.False(isError);
        Assert.False(payload.GetProperty("licensed").GetBoolean());
        // Only the license_ prefix is pinned, so any licence code of that form passes.
        Assert.StartsWith("license_", payload.GetProperty("licenseStatus").GetString());
    }

    [Fact]
    public async Task Probe_path_reports_a_file_as_a_usable_source()
    {
        var file = Path.Combine(McpSession.TempDirectory(), "report.pdf");
        File.WriteAllText(file, "%PDF-1.4");

        var replies = await McpSession.Run(McpSession.Call(1, "probe_path", new { path = file }));

        var (payload, isError) = McpSession.ToolResult(replies.Single());
        Assert.False(isError);
        Assert.Equal(file, payload.GetProperty("path").GetString());
        Assert.True(payload.GetProperty("usableAsSource").GetBoolean());
        // A file counts as a source but not as a destination, and its extension is reported with
        // the dot.
        Assert.False(payload.GetProperty("usableAsDestination").GetBoolean());
        Assert.Equal(".pdf", payload.GetProperty("extension").GetString());
    }

    [Fact]
    public async Task Convert_file_is_refused_by_the_licence_check_before_any_output_is_made()
    {
        var folder = McpSession.TempDirectory();
        var source = Path.Combine(folder, "report.pdf");
        File.WriteAllText(source, "%PDF-1.4");

        var replies = await McpSession.Run(McpSession.Call(7, "convert_file", new { source, formats = "idml,mzjson" }));

        var reply = replies.Single();
        // The reply echoes the request id of 7, which lets a client pair the refusal with its
        // call.
        Assert.Equal(7, reply.GetProperty("id").GetInt32());
        var (payload, isError) = McpSession.ToolResult(reply);
        Assert.True(isError);
        Assert.StartsWith("license_", payload.GetProperty("errorCode").GetString());
        // Afterwards the folder holds only the source, so the refusal came before any output was
        // written.
        Assert.Equal([source], Directory.GetFileSystemEntries(folder));
    }
}
