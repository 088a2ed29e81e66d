/*
 * Runs a JSON-RPC loop over two streams. RunAsync reads stdin into a growing buffer, and
 * TryExtractMessage cuts it into messages framed either by a Content-Length header or by a
 * newline. HandleMessage then parses and answers each message on the reading thread. Most methods
 * reply inline, but convert_file tool calls run as pool tasks so reading goes on and cancellation
 * notifications can reach the running convert through ConvertService. Every reply and progress
 * notification goes through WriteLine, which writes one JSON line per message under a lock, and at
 * end of input RunAsync waits for converts still running.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using SolvoZo.Convert;
using SolvoZo.Formats;
using SolvoZo.License;
using SolvoZo.Paths;
using SolvoZo.Tools;

namespace SolvoZo.JsonRpc;

internal sealed class McpJsonRpcServer
{
    private readonly Stream _stdin;
    private readonly Stream _stdout;
    private readonly ConvertService _convert = new();
    private readonly object _stdoutLock = new();
    /// <summary>
    /// Convert tasks still running, kept so RunAsync can await them at end of input; each task
    /// removes itself when it finishes.
    /// </summary>
    private readonly List<Task> _inflightConverts = new();
    private readonly object _inflightLock = new();

    public McpJsonRpcServer(Stream stdin, Stream stdout)
    {
        _stdin = stdin;
        _stdout = stdout;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        var pending = new ArrayBufferWriter<byte>();

        while (!cancellationToken.IsCancellationRequested)
        {
            var read = await _stdin.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            // A zero-byte read means stdin closed, which ends reading.
            if (read == 0)
                break;

            pending.Write(buffer.AsSpan(0, read));
            // One read can hold several messages or part of one. Complete messages are handled in
            // order, and the rest stays buffered for the next read.
            while (TryExtractMessage(pending, out var messageBytes))
                HandleMessage(messageBytes);
        }

        Task[] inflight;
        lock (_inflightLock)
            inflight = _inflightConverts.ToArray();
        if (inflight.Length > 0)
        {
            try
            {
                await Task.WhenAll(inflight).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    private void HandleMessage(byte[] messageBytes)
    {
        JsonDocument doc;
        try
        {
            // Unparseable input, including an empty line, is dropped without any reply.
            doc = JsonDocument.Parse(messageBytes);
        }
        catch
        {
            return;
        }

        using (doc)
        {
            var root = doc.RootElement;
            var method = root.TryGetProperty("method", out var methodEl) && methodEl.ValueKind == JsonValueKind.String
                ? methodEl.GetString()
                : null;
            var hasId = root.TryGetProperty("id", out var idEl);
            // The id keeps its JSON type (long, double, string or cloned element) so replies echo
            // it as sent.
            object? id = hasId ? CaptureId(idEl) : null;

            // Without a method, only a message carrying an id gets an Invalid Request error.
            if (string.IsNullOrEmpty(method))
            {
                if (hasId)
                    WriteRpcError(id, -32600, "Invalid Request");
                return;
            }

            if (method is "notifications/initialized" or "initialized")
                return;

            if (method == "notifications/cancelled")
            {
                // The cancel target goes through CaptureId like request ids, so it is compared
                // with the stored id by the same rules.
                if (root.TryGetProperty("params", out var cancelParams)
                    && cancelParams.TryGetProperty("requestId", out var requestIdEl))
                    _convert.Cancel(CaptureId(requestIdEl));
                return;
            }

            if (!hasId && method == "convert_file")
            {
                WriteRpcError(null, -32600, "convert_file requires an id");
                return;
            }

            try
            {
                switch (method)
                {
                    case "initialize":
                        WriteResult(id, new
                        {
                            protocolVersion = "2024-11-05",
                            capabilities = new { tools = new { } },
                            serverInfo = new { name = "SolvoZo", version = McpVersion.HelperVersion }
                        });
                        break;
                    case "ping":
                        WriteResult(id, new { });
                        break;
                    case "tools/list":
                        WriteResult(id, new { tools = ToolDescriptors() });
                        break;
                    case "tools/call":
                        HandleToolsCall(root, id);
                        break;
                    default:
                        WriteRpcError(id, -32601, "Method not found: " + method);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Unexpected failures while answering become a tool error result rather than a
                // JSON-RPC error, and only requests with an id get one.
                if (hasId)
                    WriteResult(id, ToolResultBuilder.Error(new
                    {
                        ok = false,
                        status = "error",
                        errorCode = "internal_error",
                        message = ex.Message
                    }));
            }
        }
    }

    private void HandleToolsCall(JsonElement root, object? id)
    {
        // This also catches an explicit null id, since CaptureId maps JSON null to null.
        if (id is null)
        {
            WriteRpcError(null, -32600, "tools/call requires an id");
            return;
        }

        if (!root.TryGetProperty("params", out var param))
        {
            WriteRpcError(id, -32602, "Missing params");
            return;
        }

        var toolName = param.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
        // The arguments are kept as raw text because the parsed document is disposed when
        // HandleMessage returns, while the convert task may run later and reparses them itself.
        var argsJson = param.TryGetProperty("arguments", out var argsEl) ? argsEl.GetRawText() : "{}";

        object? progressToken = null;
        // An optional progress token from _meta, passed to ConvertService together with
        // WriteNotification.
        if (param.TryGetProperty("_meta", out var meta) && meta.TryGetProperty("progressToken", out var progressTokenEl))
            progressToken = CaptureId(progressTokenEl);

        if (toolName == "convert_file")
        {
            // Runs on the pool so the reading loop keeps going and can deliver
            // notifications/cancelled while this convert works. Its result or error is written
            // from the pool thread.
            var inflightTask = Task.Run(() =>
            {
                try
                {
                    using var doc = JsonDocument.Parse(argsJson);
                    var payload = _convert.Call(doc.RootElement, id, progressToken, WriteNotification);
                    WriteResult(id, payload);
                }
                catch (Exception ex)
                {
                    WriteResult(id, ToolResultBuilder.Error(new
                    {
                        ok = false,
                        status = "error",
                        errorCode = "internal_error",
                        message = ex.Message
                    }));
                }
            });
            // Adding the task and registering its removal under the same lock means a task that
            // finishes at once cannot be removed before it is added.
            lock (_inflightLock)
            {
                _inflightConverts.Add(inflightTask);
                inflightTask.ContinueWith(t =>
                {
                    lock (_inflightLock)
                        _inflightConverts.Remove(t);
                }, TaskScheduler.Default);
            }
            return;
        }

        using var argsDoc = JsonDocument.Parse(argsJson);
        var arguments = argsDoc.RootElement;

        // Non-convert tools answer synchronously. An unknown or missing name yields null and an
        // Unknown tool error.
        object? payload = toolName switch
        {
            "list_conversion_formats" => ToolResultBuilder.Success(ConversionFormats.ListPayload()),
            "license_status" => ToolResultBuilder.Success(HeadlessLicenseGate.StatusPayload(HeadlessLicenseGate.Evaluate())),
            "probe_path" => ProbeTool(arguments),
            _ => null
        };

        if (payload is null)
        {
            WriteRpcError(id, -32602, "Unknown tool: " + toolName);
            return;
        }

        WriteResult(id, payload);
    }

    private static object ProbeTool(JsonElement arguments)
    {
        var path = arguments.TryGetProperty("path", out var pathEl) && pathEl.ValueKind == JsonValueKind.String
            ? pathEl.GetString()
            : null;
        var result = PathProbe.Probe(path);
        // PathProbe's own error payloads are wrapped as tool errors, and everything else as
        // success.
        return ToolResultBuilder.IsErrorPayload(result)
            ? ToolResultBuilder.Error(result)
            : ToolResultBuilder.Success(result);
    }

    private static object[] ToolDescriptors() =>
    [
        new
        {
            name = "list_conversion_formats",
            description = "List Windows OmniCaldenix SE MCP conversion formats (idml, mzjson).",
            inputSchema = new { type = "object", properties = new { } }
        },
        new
        {
            name = "license_status",
            description = "Read-only OmniCaldenix SE license preflight.",
            inputSchema = new { type = "object", properties = new { } }
        },
        new
        {
            name = "probe_path",
            description =
                "Inspect a path for convert_file usability without converting.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    path = new { type = "string" }
                },
                required = new[] { "path" }
            }
        },
        new
        {
            name = "convert_file",
            description =
                "Licensed in-process convert to idml and/or mzjson.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    source = new
                    {
                        type = "string"
                    },
                    formats = new
                    {
                        type = "string"
                    },
                    destination = new { },
                    subfolder = new { type = "boolean", @default = true },
                    lo_res_previews = new { type = "boolean", @default = false },
                    relink = new { type = "boolean", @default = false },
                    zip = new { type = "boolean", @default = false },
                    all_layouts = new { type = "boolean", @default = true },
                    timeoutSeconds = new { type = "integer" }
                },
                required = new[] { "source", "formats" }
            }
        }
    ];

    /// <summary>
    /// Responses always carry an id property, written as null when there is none.
    /// </summary>
    private void WriteResult(object? id, object result) =>
        WriteLine(new { jsonrpc = "2.0", id, result });

    private void WriteRpcError(object? id, int code, string message) =>
        WriteLine(new { jsonrpc = "2.0", id, error = new { code, message } });

    private void WriteNotification(object notification) => WriteLine(notification);

    private void WriteLine(object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        // The lock makes each serialized line reach stdout whole, since the reading thread and
        // convert tasks write concurrently.
        lock (_stdoutLock)
        {
            _stdout.Write(bytes, 0, bytes.Length);
            _stdout.Flush();
        }
    }

    /// <summary>
    /// Integer ids that fit in a long stay long, and others such as 1.5 become double. Objects and
    /// arrays are cloned so they outlive the disposed document.
    /// </summary>
    private static object? CaptureId(JsonElement idEl) =>
        idEl.ValueKind switch
        {
            JsonValueKind.Number => idEl.TryGetInt64(out var l) ? l : idEl.GetDouble(),
            JsonValueKind.String => idEl.GetString(),
            JsonValueKind.Null => null,
            _ => idEl.Clone()
        };

    /// <summary>
    /// Returns false and leaves the buffer untouched until a whole message is present. Example:
    /// "Content-Length: 12" followed by a blank line and 12 body bytes yields those 12 bytes and
    /// keeps whatever follows.
    /// </summary>
    private static bool TryExtractMessage(ArrayBufferWriter<byte> pending, out byte[] message)
    {
        message = Array.Empty<byte>();
        var span = pending.WrittenSpan;
        if (span.Length == 0)
            return false;

        // The header form is detected only when the buffer starts exactly with this case-sensitive
        // text; anything else is read as newline-delimited JSON.
        if (StartsWithAscii(span, "Content-Length:"))
        {
            var headerEnd = IndexOf(span, "\r\n\r\n"u8);
            var headerSep = 4;
            if (headerEnd < 0)
            {
                // Bare LF header endings are accepted too, with a 2-byte separator instead of 4.
                headerEnd = IndexOf(span, "\n\n"u8);
                headerSep = 2;
            }

            if (headerEnd < 0)
                return false;

            var headerText = Encoding.ASCII.GetString(span.Slice(0, headerEnd));
            // If several Content-Length lines appear, the last one wins.
            var contentLength = 0;
            foreach (var line in headerText.Split('\n'))
            {
                var trimmed = line.TrimEnd('\r');
                if (trimmed.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(trimmed["Content-Length:".Length..].Trim());
            }

            var bodyStart = headerEnd + headerSep;
            var bodyEnd = bodyStart + contentLength;
            if (span.Length < bodyEnd)
                return false;

            message = span.Slice(bodyStart, contentLength).ToArray();
            // The leftover bytes are copied out before Clear and written back, so the buffer
            // always begins at the next message.
            var remaining = span.Slice(bodyEnd).ToArray();
            pending.Clear();
            pending.Write(remaining);
            return true;
        }

        var newlineIndex = span.IndexOf((byte)'\n');
        if (newlineIndex < 0)
            return false;

        // A trailing carriage return before the newline stays in the message, and JSON parsing
        // treats it as whitespace.
        message = span.Slice(0, newlineIndex).ToArray();
        var rest = span.Slice(newlineIndex + 1).ToArray();
        pending.Clear();
        pending.Write(rest);
        // An empty line is returned too, and dropped by HandleMessage as unparseable, so the
        // messages after it are still extracted from this read.
        return true;
    }

    /// <summary>
    /// Compares raw bytes against chars, which only works for ASCII text.
    /// </summary>
    private static bool StartsWithAscii(ReadOnlySpan<byte> span, string ascii)
    {
        if (span.Length < ascii.Length)
            return false;
        for (var i = 0; i < ascii.Length; i++)
        {
            if (span[i] != ascii[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// Plain linear scan that returns the index of the first match, or -1.
    /// </summary>
    private static int IndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle)
    {
        for (var i = 0; i <= haystack.Length - needle.Length; i++)
        {
            if (haystack.Slice(i, needle.Length).SequenceEqual(needle))
                return i;
        }

        return -1;
    }
}
