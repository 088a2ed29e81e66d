/*
 * Defines the logging contract. The three error entry kinds take a native error code, a log
 * message and a native message.
 */
namespace Convert2IDML.Utilities;

/// <summary>
/// Logging contract used by the conversion stack.
/// </summary>
public interface ILogService
{
    void AddInformationEntry(string logMessage);

    void AddErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage);

    /// <summary>
    /// Adds the name of the class and method that raised the error.
    /// </summary>
    void AddExceptionErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage, string classMethod);

    void AddFatalErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage, string classMethod);
}
