/*
 * Flat set of fields for one log entry, which LogService fills and serializes to JSON.
 */
namespace Convert2IDML.Utilities
{
    public class FenleLioSeLogData
    {
        public int SeverityLevel { get; set; }
        public int StatusCode { get; set; }
        public int NativeErrorCode { get; set; }
        public string NativeMessage { get; set; }
        public string Message { get; set; }
    }
}
