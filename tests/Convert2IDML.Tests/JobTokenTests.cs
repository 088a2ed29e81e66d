/*
 * Validates tokens in this process with ConversionJobTokenIssuer and ConversionJobTokenValidator:
 * a null result means the token holds, and a passing check also uses it up, so later checks of the
 * same Jti give Reused. Each refusal maps to one error value, and a refusal leaves the token
 * unused.
 */
using Convert2IDML.ConversionWizard;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.Tests
{
    /// <summary>The single-use signed token each conversion job carries to the worker.</summary>
    public sealed class JobTokenTests
    {
        /// <summary>
        /// The default destination is the one tokens are issued for; another destination gives a
        /// different job digest.
        /// </summary>
        private static ConversionJobSpec Job(string destination = "/out/a_idml/a.idml") =>
            ConversionJobSpec.Make("/in/a.indd", destination, "idml", "license-1", "FenleLioSE",
                LowResolutionPreferenceStates.None, linkToLowResolutionImages: false, sourceDocumentType: "indd");

        [Fact]
        public void An_issued_token_passes_once_and_is_refused_when_reused()
        {
            var job = Job();
            var token = ConversionJobTokenIssuer.Issue(job);

            // The first check passes and records the Jti; the same call again is refused.
            Assert.Null(ConversionJobTokenValidator.Validate(token, job));
            Assert.Equal(ConversionJobTokenValidationError.Reused, ConversionJobTokenValidator.Validate(token, job));
        }

        [Fact]
        public void A_token_the_host_marked_consumed_is_refused()
        {
            var job = Job();
            var token = ConversionJobTokenIssuer.Issue(job);

            ConversionJobTokenIssuer.MarkConsumed(token.Claims.Jti);

            Assert.Equal(ConversionJobTokenValidationError.Reused, ConversionJobTokenValidator.Validate(token, job));
        }

        [Fact]
        public void Tampered_mismatched_and_expired_tokens_are_refused()
        {
            var job = Job();
            var token = ConversionJobTokenIssuer.Issue(job);
            var claims = token.Claims;
            // Claims copied with only LicenseId changed but the old signature kept, so the
            // signature no longer fits the claims.
            var otherLicense = new ConversionJobToken
            {
                Claims = new ConversionJobTokenClaims
                {
                    Jti = claims.Jti, Exp = claims.Exp, HostBundleIdentifier = claims.HostBundleIdentifier,
                    LicenseId = "license-2", JobDigest = claims.JobDigest
                },
                Signature = token.Signature
            };
            // Freshly signed with a new Jti and Exp one second in the past, so expiry is the only
            // fault.
            var expiredClaims = new ConversionJobTokenClaims
            {
                Jti = Guid.NewGuid().ToString(), Exp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1,
                HostBundleIdentifier = claims.HostBundleIdentifier, LicenseId = claims.LicenseId, JobDigest = claims.JobDigest
            };
            var expired = new ConversionJobToken { Claims = expiredClaims, Signature = ConversionJobTokenSigner.Sign(expiredClaims) };

            Assert.Equal(ConversionJobTokenValidationError.InvalidSignature, ConversionJobTokenValidator.Validate(otherLicense, job));
            // The same token against a job with another destination: the signature holds but the
            // job digest differs.
            Assert.Equal(ConversionJobTokenValidationError.DigestMismatch, ConversionJobTokenValidator.Validate(token, Job("/elsewhere/a.idml")));
            Assert.Equal(ConversionJobTokenValidationError.Expired, ConversionJobTokenValidator.Validate(expired, job));
            // A default token with no claims or signature is Malformed.
            Assert.Equal(ConversionJobTokenValidationError.Malformed, ConversionJobTokenValidator.Validate(new ConversionJobToken(), job));
            // None of the refusals used the token up.
            Assert.Null(ConversionJobTokenValidator.Validate(token, job));
        }
    }
}
