namespace Convert2IDML.ConversionWizard;

    /// <summary>
    /// Every field is in the signed payload. Adding one means updating SignableClaimsData and the
    /// broker's matching serialization.
    /// </summary>
    public sealed class ConversionJobTokenClaims
    {
        /// <summary>UUID, single-use token id, replay protection.</summary>
        public string Jti { get; init; }
        /// <summary>Unix-epoch seconds, ~90s after issue.</summary>
        public int Exp { get; init; }
        /// <summary>The calling app, bound to this token.</summary>
        public string HostBundleIdentifier { get; init; }
        /// <summary>
        /// May be null; it is signed as an empty string.
        /// </summary>
        public string LicenseId { get; init; }
        /// <summary>SHA256 of the canonicalized job, signed so the broker can reject mismatched jobs.</summary>
        public string JobDigest { get; init; }
    }
