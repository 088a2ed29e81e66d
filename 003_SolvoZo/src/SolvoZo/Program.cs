using System.Diagnostics;
using Convert2IDML.Utilities;
using SolvoZo.JsonRpc;

namespace SolvoZo;

internal static class Program
{
    /// <summary>
    /// Serves JSON-RPC on stdin/stdout until stdin closes. The raw stdout stream is taken before
    /// Console.Out is pointed at stderr, so nothing but JSON-RPC lines ever reaches stdout.
    /// </summary>
    private static async Task Main()
    {
        var stdout = Console.OpenStandardOutput();
        Console.SetOut(Console.Error);

        try
        {
            // As the desktop app does: the native readers load from the helper's own folder. A
            // failure is only traced; a convert then reports that no reader accepted the file.
            NativePreloader.SetDllImportResolver();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Native library resolver not set: {0}", ex.Message);
        }

        await new McpJsonRpcServer(Console.OpenStandardInput(), stdout).RunAsync(CancellationToken.None);
    }
}
