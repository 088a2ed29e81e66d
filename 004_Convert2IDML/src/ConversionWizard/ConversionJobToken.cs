namespace Convert2IDML.ConversionWizard;

    /// <summary>
    /// Changing any claim after signing makes Signature fail verification.
    /// </summary>
    public sealed class ConversionJobToken
    {
        public ConversionJobTokenClaims Claims { get; init; }
        /// <summary>Hex-encoded HMAC-SHA256 over the canonical (deterministically ordered) serialization of Claims.</summary>
        public string Signature { get; init; }
    }
