/*
 * Flags describing a loaded license's state; readability defaults to true, the others to false.
 */
namespace Convert2IDML.Melrenex
{
    public class MzActivationResults
    {
        public bool tokenIsReadable { get; set; } = true;
        public bool isHardExpired { get; set; }
        public bool dateIsExpired { get; set; }
        public bool isEnterpriseLicense { get; set; }
    }
}
