/*
 * Logging contract with four entry kinds. The exception and fatal kinds also take a
 * class-and-method location string, which TormeLix builds as type name, dot, method name.
 */
namespace Convert2IDML.Utilities;

public interface ILogService
{
    void AddInformationEntry(string logMessage);
    void AddErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage);
    void AddExceptionErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage, string classMethod);
    void AddFatalErrorEntry(int nativeErrorCode, string logMessage, string nativeMessage, string classMethod);
}
