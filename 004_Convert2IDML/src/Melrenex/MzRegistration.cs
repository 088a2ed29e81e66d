/*
 * Declares the JSON shapes of a decrypted license token, plus an empty registration class.
 * TokenClass, with Token, licenseType and product, is the shape that MzNotify and MzUtilities
 * deserialize; mzToken, mzTokenLicenseType and mzTokenProduct repeat the same fields.
 */
using System.Windows;

namespace Convert2IDML.Melrenex
{
    public class MzRegistration
    {
        private void PrepareRegistrationPostData()
        {

        }
    }

    public class mzToken
    {
        public string id { get; set; }
        public string certificateId { get; set; }
        public long creation  { get; set; }
        public long expiration  { get; set; }
        public bool hardexpired { get; set; }
        public string category  { get; set; }
        public mzTokenLicenseType licenseType { get; set; }
        public string[] platforms { get; set; }
        public mzTokenProduct product { get; set; }


    }

    public class TokenClass
    {
        public Token token { get; set; }
    }
    public class Token
    {
        public string? id { get; set; }
        public string? certificateId { get; set; }
        /// <summary>
        /// creation and expiration hold seconds since the Unix epoch, which MzUtilities adds to its
        /// base time to get the expiry.
        /// </summary>
        public long creation { get; set; }
        public long expiration { get; set; }
        public bool hardexpired { get; set; }
        public string? category { get; set; }
        /// <summary>
        /// Deserialize is called without options, so matching is case-sensitive and this property
        /// binds only a JSON key spelled licensetype.
        /// </summary>
        public licenseType licensetype { get; set; }
        public string[] platforms { get; set; }
        public product product { get; set; }


    }



    public class licenseType
    {
        public string? category { get; set; }
        public string? id { get; set; }
        public string? name { get; set; }
    }

    public class product
    {
        public string[] features { get; set; }
        public string group { get; set; }
        public string name { get; set; }
        public string variant { get; set; }
        public string version { get; set; }
        /// <summary>
        /// Nullable, so a missing or null JSON value leaves them null instead of failing.
        /// </summary>
        public int? revisionMac { get; set; }
        public int? revisionWin { get; set; }


    }

    public class mzTokenLicenseType
    {
        public string category { get; set; }
        public string id { get; set; }
        public string name { get; set; }
    }

    public class mzTokenProduct
    {
        public string[] features { get; set; }
        public string group { get; set; }
        public string name { get; set; }
        public string variant { get; set; }
        public string version { get; set; }
        public int? revisionMac { get; set; }
        public int? revisionWin { get; set; }
    }
}
