/*
 * Groups an activation version's id and name with its IV, private key and public key bytes in
 * settable properties.
 */
namespace Convert2IDML.Melrenex

{
    public class mzActivationKeys
    {

        public string VersionId { get; set; }
        public string VersionName { get; set; }
        public byte[] IvKey { get; set; }
        public byte[] PrivateKey { get; set; }
        public byte[] PublicKey { get; set; }
        public mzActivationKeys()
        {
        }
    }

}
