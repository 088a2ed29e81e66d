/*
 * Drives the logging service: it logs a plain message, performs 1 / denominator inside a handler
 * that logs any exception (for example a denominator of 0), and performs the same division with no
 * handler so the exception reaches the caller.
 */
using System;

namespace Convert2IDML.Utilities
{
    public class TestExceptionClass
    {
        ILogService _loggingService;

        public TestExceptionClass(ILogService loggingService) 
        {
            _loggingService = loggingService;
        }

        public void GenerateLogMessage(string message)
        {
            _loggingService.AddInformationEntry(message);
        }

        public void GenerateErrorMessage(int theDenominator)
        {
            try
            {
                int x = 1;
                int y = theDenominator;

                var z = x / y;
            }
            catch (Exception ex)
            {
                // The source reads as declaring type plus method name, e.g.
                // Convert2IDML.Utilities.TestExceptionClass.GenerateErrorMessage.
                string strErrorSource = ex.TargetSite.ReflectedType.FullName + "." + ex.TargetSite.Name;

                _loggingService.AddExceptionErrorEntry(ex.HResult, "System generated error thrown", ex.Message, strErrorSource);
            }

        }

        public void ThrowUnandledError(int paramDenominator)
        {
            int x = 1;
            int y = paramDenominator;

            var z = x / y;
        }
    }
}
