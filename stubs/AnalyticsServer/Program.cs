// Stand-in for the analytics server, which is not rebuilt here. It accepts what the app's
// Countly/CountlyAnalytics sends (a form-encoded POST to <AnalyticsServerUrl>/i carrying app_key,
// device_id, timestamp and one of begin_session, end_session [+ session_duration] or events),
// prints one line per request to stdout and keeps nothing. CountlyAnalytics only checks for a
// success status; the answer is {"result":"Success"}. Anything else is 404.
//
// Usage: AnalyticsServer [--url http://127.0.0.1:5082/]
using System.Net;
using System.Text;

byte[] success = Encoding.UTF8.GetBytes("{\"result\":\"Success\"}");

return StandInListener.Run(args, "AnalyticsServer", "http://127.0.0.1:5082/", context =>
{
    var request = context.Request;
    var response = context.Response;
    // The app posts to its AnalyticsServerUrl (which may carry a path) followed by "/i".
    if (request.HttpMethod != "POST" || request.Url?.AbsolutePath.EndsWith("/i", StringComparison.Ordinal) != true)
    {
        response.StatusCode = (int)HttpStatusCode.NotFound;
        return "404";
    }

    string body;
    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
        body = reader.ReadToEnd();
    string fields = string.Join(" ", body
        .Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split('=', 2))
        .Select(kv => WebUtility.UrlDecode(kv[0]) + "=" + (kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "")));

    response.StatusCode = (int)HttpStatusCode.OK;
    response.ContentType = "application/json";
    response.ContentLength64 = success.Length;
    response.OutputStream.Write(success);
    return "200 " + fields;
});
