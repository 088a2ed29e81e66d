namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Describes an external program by its ProgId, display name and icon.
    /// </summary>
    public class InstalledApplication
    {
        public string ApplicationProgId { get; set; }
        public string ExternalApplicationName { get; set; }
        public string ImageName { get; set; }

    }

}
