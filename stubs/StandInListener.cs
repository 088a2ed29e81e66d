// Shared by the server stand-ins (stubs/LicenseServer, stubs/AnalyticsServer), which stand in for
// servers that are not rebuilt here: reads the listening address from the command line, listens
// until Ctrl+C, and prints one line per request.
using System.Net;

static class StandInListener
{
    /// <summary>
    /// Serves until Ctrl+C. The handler answers a request and returns the text printed after
    /// "METHOD path -> ". Returns the process exit code.
    /// </summary>
    public static int Run(string[] args, string name, string defaultUrl, Func<HttpListenerContext, string> handle)
    {
        string url = defaultUrl;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--url" && i + 1 < args.Length)
                url = args[++i];
            else
            {
                Console.Error.WriteLine($"Usage: {name} [--url {defaultUrl}]");
                return 2;
            }
        }
        if (!url.EndsWith('/'))
            url += "/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        try
        {
            listener.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or ArgumentException)
        {
            Console.Error.WriteLine($"Cannot listen on {url}: {ex.Message}");
            return 1;
        }
        Console.WriteLine($"{name} (stand-in) listening on {url}; Ctrl+C to stop");
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };

        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                break;
            }

            string outcome;
            try
            {
                using var response = context.Response;
                outcome = handle(context);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
            {
                // The listener already answered a malformed request (e.g. 411), or the client left.
                outcome = "not answered";
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {outcome}");
        }
        return 0;
    }
}
