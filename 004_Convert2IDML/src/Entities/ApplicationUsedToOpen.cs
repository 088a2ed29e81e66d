namespace Convert2IDML.Entities
{
    /// <summary>
    /// A product that can open converted IDML files, and whether its executable is registered on
    /// this machine.
    /// </summary>
    public class ApplicationUsedToOpen
    {
        public string ImageName { get; set; }
        public bool IsDefaultSystemApp { get; set; }
        public string ApplicationProductName { get; set; }
        public string ApplicationExeFileName { get; set; }
        /// <summary>Null when the executable is not registered.</summary>
        public string ApplicationPathFileName { get; set; }
        public bool IsAvailable { get; set; }
    }
}
