namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Run modes set from the command line ("delaymode", "logmode", "logdetailmode"); all are off
    /// unless an argument turns them on.
    /// </summary>
    public static class ApplicationConfigurationPreferences
    {
        /// <summary>Each conversion waits a few seconds first, for testing.</summary>
        public static bool DelayMode { get; set; }
        public static bool LogMode { get; set; }
        /// <summary>Error log entries also name the method that logged them.</summary>
        public static bool LogDetailErrorMode { get; set; }
    }
}
