using SolvoZo.Tools;

namespace SolvoZo.Convert;

internal sealed class ConvertService
{
    private readonly ConvertBusyGate _busy = new();
    private readonly ConvertEngine _engine = new();

    public void Cancel(object? requestId) => _busy.CancelIfMatches(requestId);

    public object Call(System.Text.Json.JsonElement arguments, object? requestId, object? progressToken, Action<object> sendNotification)
    {
        // Only one conversion runs at a time. A second call is turned away with the gate's error
        // instead of waiting.
        if (!_busy.TryEnter(requestId, out var ct, out var busyError))
            return ToolResultBuilder.Error(busyError);

        try
        {
            if (!ConvertRequest.TryParse(arguments, out var request, out var parseError))
                return ToolResultBuilder.Error(parseError);

            var lastProgress = -1.0;
            var payload = _engine.Run(request, ct, (progress, message) =>
            {
                if (progressToken == null)
                    return;
                // Drops any update that would move reported progress backwards. The 0.0001
                // tolerance lets equal values pass despite rounding.
                if (progress + 0.0001 < lastProgress)
                    return;
                lastProgress = progress;
                sendNotification(new
                {
                    jsonrpc = "2.0",
                    method = "notifications/progress",
                    @params = new
                    {
                        progressToken,
                        progress,
                        total = 100,
                        message
                    }
                });
            });

            return ToolResultBuilder.IsErrorPayload(payload)
                ? ToolResultBuilder.Error(payload)
                : ToolResultBuilder.Success(payload);
        }
        finally
        {
            // The gate is released on every path, including parse errors and exceptions, so later
            // calls are not blocked.
            _busy.Exit();
        }
    }
}
