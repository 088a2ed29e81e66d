using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Entities;
using Convert2IDML.Utilities;
using Newtonsoft.Json;

namespace Convert2IDML.Countly
{
    /// <summary>
    /// Usage analytics in Countly's shape: sessions, and events with segmentation and an optional
    /// duration. Nothing leaves the machine unless the settings name an analytics server and its
    /// app key (AnalyticsServerUrl, AnalyticsAppKey); by default neither is set and every call
    /// records nothing. Sends run in the background and a failed send is only traced.
    /// </summary>
    public class CountlyAnalytics
    {
        private const string ConversionEventKey = "indesign_conversion";

        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // One id per run, so no lasting identifier of the user or machine is ever sent.
        private static readonly string DeviceId = Guid.NewGuid().ToString("N");
        private static readonly ConcurrentDictionary<string, DateTime> TimedEvents = new ConcurrentDictionary<string, DateTime>();
        private static readonly object SessionLock = new object();
        private static DateTime? _sessionStartedUtc;

        private readonly MainWindow _mainWindow;

        public CountlyAnalytics(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }

        public void BeginSession()
        {
            lock (SessionLock)
                _sessionStartedUtc = DateTime.UtcNow;

            Send(Settings(), new Dictionary<string, string> { ["begin_session"] = "1" });
        }

        /// <summary>Ends the session begun in this run, with its length in whole seconds.</summary>
        public void EndSession()
        {
            DateTime? started;
            lock (SessionLock)
            {
                started = _sessionStartedUtc;
                _sessionStartedUtc = null;
            }

            var values = new Dictionary<string, string> { ["end_session"] = "1" };
            if (started.HasValue)
                values["session_duration"] = ((int)(DateTime.UtcNow - started.Value).TotalSeconds).ToString();
            Send(Settings(), values);
        }

        public void SubmitSuccessfulInDesignConversion(IC2IdmlBase application, string sourcePath, string source) =>
            SubmitConversion(application, "succeeded", sourcePath, source);

        public void SubmitFailedInDesignConversion(IC2IdmlBase application, string sourcePath, string source) =>
            SubmitConversion(application, "failed", sourcePath, source);

        public void SubmitCancelledInDesignConversion(IC2IdmlBase application, string sourcePath, string source) =>
            SubmitConversion(application, "cancelled", sourcePath, source);

        /// <summary>
        /// Only the file's extension is reported, never its path. A null source means the main
        /// window's own conversion.
        /// </summary>
        private void SubmitConversion(IC2IdmlBase application, string result, string sourcePath, string source)
        {
            SendEvent(Settings(), ConversionEventKey, new Dictionary<string, string>
            {
                ["result"] = result,
                ["source"] = source ?? "main_window",
                ["build"] = application?.ApplicationBuildName() ?? string.Empty,
                ["file_type"] = Path.GetExtension(sourcePath ?? string.Empty).TrimStart('.').ToLowerInvariant()
            }, null);
        }

        public static void RecordEvent(string key, Dictionary<string, string> segmentation)
        {
            SendEvent(HostSettings(), key, segmentation, null);
        }

        /// <summary>Starts timing one instance of an event; EndEvent records it with its duration.</summary>
        public static void StartEvent(string key, string instanceId)
        {
            TimedEvents[TimedEventKey(key, instanceId)] = DateTime.UtcNow;
        }

        /// <summary>An end with no matching start records nothing.</summary>
        public static void EndEvent(string key, string instanceId, Dictionary<string, string> segmentation)
        {
            if (TimedEvents.TryRemove(TimedEventKey(key, instanceId), out var startedUtc))
                SendEvent(HostSettings(), key, segmentation, (DateTime.UtcNow - startedUtc).TotalSeconds);
        }

        /// <summary>Drops a started event without recording it.</summary>
        public static void CancelEvent(string key, string instanceId)
        {
            TimedEvents.TryRemove(TimedEventKey(key, instanceId), out _);
        }

        private static string TimedEventKey(string key, string instanceId) => key + "\u001f" + instanceId;

        private xxCaldenixSE Settings() => _mainWindow?.ApplicationPreferences ?? HostSettings();

        private static xxCaldenixSE HostSettings() => WindowBranding.TryGetHostApp()?.GetCurrentApplicationSettings();

        private static void SendEvent(xxCaldenixSE settings, string key, Dictionary<string, string> segmentation, double? durationSeconds)
        {
            var analyticsEvent = new Dictionary<string, object>
            {
                ["key"] = key,
                ["count"] = 1,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            if (segmentation != null && segmentation.Count > 0)
                analyticsEvent["segmentation"] = segmentation;
            if (durationSeconds.HasValue)
                analyticsEvent["dur"] = durationSeconds.Value;

            Send(settings, new Dictionary<string, string> { ["events"] = JsonConvert.SerializeObject(new[] { analyticsEvent }) });
        }

        private static void Send(xxCaldenixSE settings, Dictionary<string, string> values)
        {
            var server = settings?.AnalyticsServerUrl;
            var appKey = settings?.AnalyticsAppKey;
            if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(appKey))
                return;

            values["app_key"] = appKey;
            values["device_id"] = DeviceId;
            values["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            _ = PostAsync(server.TrimEnd('/') + "/i", values);
        }

        private static async Task PostAsync(string url, Dictionary<string, string> values)
        {
            try
            {
                using var content = new FormUrlEncodedContent(values);
                using var response = await Client.PostAsync(url, content).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    Trace.TraceWarning("Analytics server answered {0}", (int)response.StatusCode);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Analytics could not be sent: {0}", ex.Message);
            }
        }
    }
}
