// Stand-in for the licence server, which is not rebuilt here. It ALWAYS refuses: every POST to
// /license/activation, /license/notification or /license/registration gets 403 with an empty body
// and none of the mz* response headers. It makes no licence, token or key.
//
// How the app reads that answer:
//  - MzActivation.SubmitPost returns null on a non-success status, TryReadLicense(null) is false,
//    so SubmitActivation ends as NotAccepted;
//  - MzNotify.SubmitPost's EnsureSuccessStatusCode throws and is swallowed: no registration key,
//    no mzNewTokenAvailable, so no re-activation is tried;
//  - Registration.SubmitRegistration's EnsureSuccessStatusCode throws, so it returns false.
// Anything else is 404.
//
// Usage: LicenseServer [--url http://127.0.0.1:5081/]
using System.Net;

string[] refusedPaths = { "/license/activation", "/license/notification", "/license/registration" };

return StandInListener.Run(args, "LicenseServer", "http://127.0.0.1:5081/", context =>
{
    string path = context.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
    bool known = context.Request.HttpMethod == "POST" && refusedPaths.Contains(path, StringComparer.OrdinalIgnoreCase);
    context.Response.StatusCode = known ? (int)HttpStatusCode.Forbidden : (int)HttpStatusCode.NotFound;
    context.Response.ContentLength64 = 0;
    return known ? "403 refused" : "404";
});
