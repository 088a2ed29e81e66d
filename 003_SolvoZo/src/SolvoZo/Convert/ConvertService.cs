/*
 * Handles one convert tool call. It claims the busy gate, parses the arguments, runs the engine
 * while forwarding progress as JSON-RPC notifications, and wraps the payload as a success or error
 * result. The gate is released in a finally block. Cancel forwards a request id to the same gate,
 * which supplies the token the engine receives.
 */
using System.Text.Json;
using SolvoZo.Tools;

namespace SolvoZo.Convert;

internal sealed class ConvertService
{
    private readonly ConvertBusyGate _busyGate = new();
    private readonly ConvertEngine _engine = new();

    public void Cancel(object? requestId) => _busyGate.CancelIfMatches(requestId);

    public object Call(
        JsonElement arguments,
        object? requestId,
        object? progressToken,
        Action<object> sendNotification)
    {
        // When the gate refuses entry, the call returns its error without parsing the arguments,
        // and the finally block below is never entered.
        if (!_busyGate.TryEnter(requestId, out var cancellationToken, out var busyError))
        {
            return ToolResultBuilder.Error(busyError!);
        }

        try
        {
            if (!ConvertRequest.TryParse(arguments, out var request, out var argError))
            {
                return ToolResultBuilder.Error(argError!);
            }

            // Starts at -1 so that the first report, even 0, passes the check below.
            double lastProgress = -1;
            var payload = _engine.Run(request, cancellationToken, (progress, message) =>
            {
                if (progressToken is null)
                {
                    return;
                }

                // Drops any report that falls back by more than 0.0001. For example, 40 after 55
                // is dropped, while a repeated 55 is still sent.
                if (progress + 0.0001 < lastProgress)
                {
                    return;
                }

                lastProgress = progress;
                sendNotification(new
                {
                    jsonrpc = "2.0",
                    method = "notifications/progress",
                    @params = new
                    {
                        progressToken = progressToken,
                        progress = progress,
                        total = 100,
                        message = message
                    }
                });
            });

            return ToolResultBuilder.IsErrorPayload(payload)
                ? ToolResultBuilder.Error(payload)
                : ToolResultBuilder.Success(payload);
        }
        finally
        {
            // Runs after argument errors and engine exceptions alike, so a failed call does not
            // leave the gate held.
            _busyGate.Exit();
        }
    }
}
