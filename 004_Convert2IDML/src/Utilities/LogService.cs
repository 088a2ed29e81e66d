/*
 * Writes log entries through a Serilog logger. Each entry is a FenleLioSeLogData record serialized
 * to a JSON string and passed as the message text. Information entries carry severity 1. Error,
 * exception and fatal entries carry severity 3 and differ in Serilog level and in whether a method
 * name is added. Every entry uses status code 1000.
 */
using Convert2IDML.Convert2IdmlBase;
using Convert2IDML.Melrenex;
using Serilog;
using System.Text.Json;
using System.Threading.Channels;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Utilities
{
    public class LogService : ILogService
    {
        private ILogger _logger;
        private IC2IdmlBase _c2IdmlApplication;
    
        public LogService(ILogger logger)
        {
            _logger = logger;
            // Construction needs a running WPF application whose Properties hold a C2IdmlBase or
            // null under this key. Any other object makes the cast throw, and a null
            // Application.Current makes the lookup throw.
            _c2IdmlApplication = (C2IdmlBase)System.Windows.Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"];
        }

        public void AddInformationEntry(string logMessage)
        {
            var fenleLioSeInformationLogData = new FenleLioSeLogData()
            {
                SeverityLevel = 1,
                Message = logMessage,
                NativeErrorCode = 0,
                NativeMessage = "",
                StatusCode = 1000
            };

            // System.Text.Json writes the record's public properties as named JSON members, so the
            // log line can be parsed back into the same fields.
            var jsonString = JsonSerializer.Serialize(fenleLioSeInformationLogData);

            _logger.Information(jsonString);
          
        }

        public void AddErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage)
        {

            var fenleLioSeErrorLogData = new FenleLioSeLogData()
            {
                SeverityLevel = 3,
                Message = logMessage,
                NativeErrorCode = nativeErrorCode,
                NativeMessage = nativeMessage,
                StatusCode = 1000
            };

            var jsonString = JsonSerializer.Serialize(fenleLioSeErrorLogData);

            _logger.Error(jsonString);

        }

        /// <summary>
        /// The method name is included only when
        /// ApplicationConfigurationPreferences.LogDetailErrorMode is on, as in General Message:
        /// save failed || Method: Saver.Run. Otherwise the text ends in Method: not logged.
        /// </summary>
        public void AddExceptionErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage, string classMethod)
        {
            string methodAndCallerDetails = "";

            FenleLioSeLogData fenleLioSeErrorLogData = new FenleLioSeLogData();

            if (ApplicationConfigurationPreferences.LogDetailErrorMode)
            {
                methodAndCallerDetails = "General Message: " + logMessage + " || Method: " + classMethod;
            }
            else
            {
                methodAndCallerDetails = "General Message: " + logMessage + " || Method: not logged";
            }

            fenleLioSeErrorLogData = new FenleLioSeLogData()
            {

                SeverityLevel = 3,
                Message = methodAndCallerDetails,
                NativeErrorCode = nativeErrorCode,
                NativeMessage = nativeMessage,
                StatusCode = 1000
            };

            var jsonString = JsonSerializer.Serialize(fenleLioSeErrorLogData);
            _logger.Error(jsonString);
        }

        /// <summary>
        /// Builds the same message and record as AddExceptionErrorEntry, severity 3 included; only
        /// the Serilog level differs, Fatal instead of Error.
        /// </summary>
        public void AddFatalErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage, string classMethod)
        {
            string methodAndCallerDetails = "";

            FenleLioSeLogData fenleLioSeErrorLogData = new FenleLioSeLogData();

            if (ApplicationConfigurationPreferences.LogDetailErrorMode)
            {
                methodAndCallerDetails = "General Message: " + logMessage + " || Method: " + classMethod;
            }
            else
            {
                methodAndCallerDetails = "General Message: " + logMessage + " || Method: not logged";
            }

            fenleLioSeErrorLogData = new FenleLioSeLogData()
            {

                SeverityLevel = 3,
                Message = methodAndCallerDetails,
                NativeErrorCode = nativeErrorCode,
                NativeMessage = nativeMessage,
                StatusCode = 1000
            };

            var jsonString = JsonSerializer.Serialize(fenleLioSeErrorLogData);

            _logger.Fatal(jsonString);
        }
    }
}
