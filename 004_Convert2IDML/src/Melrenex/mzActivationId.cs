namespace Convert2IDML.Melrenex
{
    public static class mzActivationId
    {
        /// <summary>
        /// The enterprise key and the crypto object that derives it both come from this value.
        /// </summary>
        public static string CurrentActivationVersionId()
        {
            return "5045820093";
        }
    }
}
