using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Convert2IDML.Utilities;
using static Convert2IDML.Utilities.FenleLioSeEnums;

namespace Convert2IDML.ConversionWizard;

    /// <summary>
    /// Job description handed to the worker. Only fields listed in JobDigestMaterial are bound by
    /// the token digest, so a new field needs adding there to be covered.
    /// </summary>
    public sealed class ConversionJobSpec
    {
        public string SourcePath { get; init; }
        public string DestinationPath { get; init; }
        public string Format { get; init; }
        public Dictionary<string, bool> Options { get; init; }
        public string LicenseId { get; init; }
        public string HostBundleIdentifier { get; init; }

        public LowResolutionPreferenceStates LowResolutionPreferences { get; init; }
        public bool LinkToLowResolutionImages { get; init; }

        /// <summary>
        /// Optional internal format id (e.g. indd, publisher, qxp) that is bound into the job
        /// digest so it is covered by the same signed-claims guarantees as the other job fields.
        /// When null or empty, the field is omitted from the digest material so legacy callers
        /// continue to produce identical digests as before this field was introduced.
        /// </summary>
        public string SourceDocumentType { get; init; }

        public static ConversionJobSpec Make(string sourcePath, string destinationPath, string format,
            string licenseId, string hostBundleIdentifier,
            LowResolutionPreferenceStates lowResolutionPreferences, bool linkToLowResolutionImages,
            string sourceDocumentType = null)
        {
            // Any of these four missing gives null rather than an exception, so callers must
            // null-check. LicenseId may be null or empty.
            if (string.IsNullOrEmpty(sourcePath) ||
                string.IsNullOrEmpty(destinationPath) ||
                string.IsNullOrEmpty(format) ||
                string.IsNullOrEmpty(hostBundleIdentifier))
            {
                return null;
            }

            // Whitespace-only becomes null so it drops out of the digest; for example " QXP " is
            // stored as "qxp".
            string normalizedSourceDocumentType = string.IsNullOrWhiteSpace(sourceDocumentType)
                ? null
                : sourceDocumentType.Trim().ToLowerInvariant();

            // Ask the worker to convert every layout in the file.
            var options = new Dictionary<string, bool>
            {
                ["AllLayouts"] = true
            };

            return new ConversionJobSpec
            {
                SourcePath = sourcePath,
                DestinationPath = destinationPath,
                Format = format.ToLowerInvariant(),
                Options = options,
                LicenseId = licenseId,
                HostBundleIdentifier = hostBundleIdentifier,
                LowResolutionPreferences = lowResolutionPreferences,
                LinkToLowResolutionImages = linkToLowResolutionImages,
                SourceDocumentType = normalizedSourceDocumentType
            };
        }

        /// <summary>
        /// Deterministic string covering all job fields; any change to source/destination/format/
        /// options yields a different digest. Pipe-separated for trivial cross-platform parsing
        /// if the digest is ever logged or compared outside C#. The optional source document type
        /// segment is appended only when non-empty so legacy digests stay byte-identical.
        /// </summary>
        public string JobDigestMaterial()
        {
            // Keys are sorted ordinally so dictionary insertion order cannot change the digest;
            // for example {AllLayouts=true} gives "AllLayouts=1". An empty Options gives an empty
            // segment, and a null Options throws.
            string optionsSegment = string.Join("&", Options.Keys
                .OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => k + "=" + (Options[k] ? "1" : "0")));

            // LicenseId is not in this material; it is bound through the signed claims instead.
            var parts = new List<string>
            {
                SourcePath,
                DestinationPath,
                Format,
                optionsSegment,
                $"LowResMode={(int)LowResolutionPreferences}",
                $"LinkLoRes={(LinkToLowResolutionImages ? 1 : 0)}",
                HostBundleIdentifier
            };

            if (!string.IsNullOrEmpty(SourceDocumentType))
            {
                parts.Add("SourceDocumentType=" + SourceDocumentType);
            }

            return string.Join("|", parts);
        }

        /// <summary>
        /// Minimum bar: both keys exist and LowResolutionPreferences is a defined enum value.
        /// Booleans bind as false when missing from JSON, so LinkToLowResolutionImages cannot be
        /// checked for presence with this binder.
        /// </summary>
        public static string ValidateLoResFields(JsonElement jobElement, ConversionJobSpec job)
        {
            // This checks presence in the raw JSON only; values are read from the already bound
            // job.
            if (!jobElement.TryGetProperty("lowResolutionPreferences", out _))
            {
                return "Missing lowResolutionPreferences";
            }

            if (!jobElement.TryGetProperty("linkToLowResolutionImages", out _))
            {
                return "Missing linkToLowResolutionImages";
            }

            int prefsInt = (int)job.LowResolutionPreferences;
            // Catches integers the binder accepted that match no enum member.
            if (!Enum.IsDefined(typeof(LowResolutionPreferenceStates), prefsInt))
            {
                return "Invalid lowResolutionPreferences";
            }

            // Null means valid; any other return is the error text.
            return null;
        }
    }
