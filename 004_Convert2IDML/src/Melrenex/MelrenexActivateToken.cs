/*
 * Plain data holders with public get/set properties and no logic; melrenexToken wraps a single
 * mzToken value in tokenData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Convert2IDML.Melrenex
{
    public class melrenexToken
    {
        public mzToken tokenData { get; set; }
    }

    /// <summary>
    /// Every property is a string with no default, so any left unset stays null.
    /// </summary>
    public class mzActivateData
    {
        public string systemIdentifier { get; set; }
        public string hostOs { get; set; }
        public string userEmail { get; set; }
        public string userIdentifier { get; set; }
        public string mcBuildNumber { get; set; }
        public string hostName { get; set; }
        public string versionId { get; set; }
        public string macAddress { get; set; }
        public string hostModel { get; set; }
        public string certificateId { get; set; }
        public string platform { get; set; }

    }
}
