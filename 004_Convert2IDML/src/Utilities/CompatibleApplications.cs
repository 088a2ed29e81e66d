/*
 * Describes one known install location of an application, with paths stored without a drive
 * letter, and whether its executable was found there.
 */
namespace Convert2IDML.Utilities
{
    public class CompatibleApplications
    {
        public string ApplicationName { get; set; }
        public string ApplicationExecutableName { get; set; }
        public string PathOnlyNoDriveLetter { get; set; }
        public string PathWithExeNameNoDriveLetter { get; set; }
        public bool IsOnCurrentMachine { get; set; }
    }
}
