namespace Convert2IDML.Melrenex
{
    /// <summary>What the user enters to activate a licence.</summary>
    public class ActivationData
    {
        public string EmailAddress { get; set; }
        public string LicenseId { get; set; }
    }
}
