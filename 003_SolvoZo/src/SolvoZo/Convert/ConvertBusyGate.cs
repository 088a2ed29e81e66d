/*
 * Lets only one conversion run at a time and owns that run's cancellation source. TryEnter claims
 * the gate and hands out a fresh token, or returns a ready busy-error payload. Exit frees the gate
 * and disposes the source, so every successful TryEnter needs a matching Exit. CancelIfMatches
 * cancels only the run whose request id matches, and all three work on the same fields under one
 * lock.
 */
using System.Text.Json;

namespace SolvoZo.Convert;

/// <summary>Single native convert at a time (v1). Synchronous for background-thread tool calls.</summary>
internal sealed class ConvertBusyGate
{
    private readonly object _gate = new();
    private bool _busy;
    private object? _activeRequestId;
    private CancellationTokenSource? _cts;

    public bool TryEnter(object requestId, out CancellationToken cancellationToken, out object? busyPayload)
    {
        lock (_gate)
        {
            if (_busy)
            {
                cancellationToken = CancellationToken.None;
                busyPayload = new
                {
                    ok = false,
                    status = "error",
                    errorCode = "busy",
                    message = "A convert_file is already in progress in this helper. Wait for it to finish, then retry."
                };
                return false;
            }

            _busy = true;
            _activeRequestId = requestId;
            _cts = new CancellationTokenSource();
            cancellationToken = _cts.Token;
            busyPayload = null;
            return true;
        }
    }

    public void Exit()
    {
        lock (_gate)
        {
            _busy = false;
            _activeRequestId = null;
            _cts?.Dispose();
            _cts = null;
        }
    }

    public void CancelIfMatches(object requestId)
    {
        lock (_gate)
        {
            if (!_busy || _cts is null)
                return;
            // An id that doesn't match the active request leaves the run untouched, so a cancel
            // for an earlier, finished request cannot stop a newer one.
            if (!RequestIdsEqual(_activeRequestId, requestId))
                return;
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }
        }
    }

    private static bool RequestIdsEqual(object? a, object? b)
    {
        if (a is null || b is null)
            return false;
        // Two JsonElement ids must agree on kind and text, so number 7 and string "7" differ.
        // Other ids also match by ordinal ToString, so long 7 and string "7" match.
        if (a is JsonElement ae && b is JsonElement be)
            return ae.ValueKind == be.ValueKind && ae.ToString() == be.ToString();
        return Equals(a, b) || string.Equals(a.ToString(), b.ToString(), StringComparison.Ordinal);
    }
}
