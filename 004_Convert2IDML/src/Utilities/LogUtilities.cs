/*
 * Trims a text log file in place so that only entries dated within the last seven days remain.
 * TrimLogFile opens a temp file in the system temp folder and the source log.
 * CreateTrimmedTempLogFile copies the lines to keep, and FinishLogFileTrim moves the temp file
 * over the source. These steps share the reader, writer and paths held in fields, so they must run
 * in that order. Every step swallows its exceptions, so TrimLogFile never throws and reports no
 * outcome.
 */
using System;
using System.IO;

namespace Convert2IDML.Utilities
{
    public class LogUtilities
    {
        private StreamWriter _tmpLogSw;
        private StreamReader _sourceLogReader;
        private string _sourceLogFile;
        private string _tempLogFile;

        public LogUtilities()
        {
            _tmpLogSw = null;
            _sourceLogReader = null;
            _sourceLogFile = string.Empty;
            _tempLogFile = string.Empty;
        }

        public void TrimLogFile(string logPathFileName)
        {
            var tmpLogFileName = "tmp_log_" + Guid.NewGuid().ToString() + ".tmp";

            try
            {
                _sourceLogFile = logPathFileName;
                if (logPathFileName == null || logPathFileName == "")
                {
                    return;
                }

                var temporaryFilePath = Path.GetTempPath() + @"\" + tmpLogFileName;
                if (!CreateTempLogFile(temporaryFilePath))
                {
                    return;
                }

                _tempLogFile = temporaryFilePath;

                // If the source cannot be opened, the temp file already created is closed and
                // deleted, so no empty temp file is left behind.
                if (!OpenLogFile(logPathFileName))
                {
                    _tmpLogSw.Close();
                    File.Delete(_tempLogFile);
                    return;
                }

                if (!CreateTrimmedTempLogFile())
                {
                    return;
                }

                FinishLogFileTrim();
            }

            catch (Exception) { }
        }

        private bool CreateTrimmedTempLogFile()
        {
            try
            {

                string line = "";
                var keepLine = true;
                // keepLine starts true, so undated lines before the first dated one are kept. The
                // first 10 characters are parsed with the current culture and give midnight of
                // that date, while the age also counts today's time. At 09:00, a line dated six
                // days back is 6.375 days old and kept; one dated seven days back is 7.375 days
                // old and dropped.
                while ((line = _sourceLogReader.ReadLine()) != null)
                {
                    // A line that does not start with a 10-character date, such as a blank line or
                    // a stack trace line, is kept or dropped with the dated line above it.
                    if (line.Length >= 10 && DateTime.TryParse(line.Substring(0, 10), out var logLineDate))
                    {
                        keepLine = (DateTime.Now - logLineDate).TotalDays <= 7;
                    }

                    if (keepLine)
                    {
                         _tmpLogSw.WriteLine(line);
                    }
                }

                _tmpLogSw.Close();
                _sourceLogReader.Close();
            }

            catch (Exception) { }

            return true;
        }

        private void FinishLogFileTrim()
        {
            try
            {
                // The move replaces the source in one step, so a failed move leaves the log as it
                // was.
                File.Move(_tempLogFile, _sourceLogFile, true);
                // After a successful move the temp path no longer exists, and File.Delete does
                // nothing for a missing file.
                File.Delete(_tempLogFile);
            }
            catch (Exception) { }

        }

        private bool OpenLogFile(string logFileName)
        {
            bool success = true;
            try
            {
                _sourceLogReader = File.OpenText(logFileName);
            }
            catch (Exception) { success = false; }

            return success;
        }

        private bool CreateTempLogFile(string fileName)
        {
            bool tempLogFileCreated = true;

            try
            {
                _tmpLogSw = File.CreateText(fileName);
            }
            catch (Exception) { tempLogFileCreated = false; }
            return tempLogFileCreated;
        }

    }
}
