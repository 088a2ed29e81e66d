/*
 * Builds a lookup table of activation key sets, keyed by a ten-digit version id string, for four
 * product families. The constructor fills the shared dictionary by calling one group builder per
 * family, and each group builder calls one builder per version. Every version builder follows the
 * same pattern: create an mzActivationKeys, set its name and id, attach a 16-byte IV, a 16-byte
 * private key and an empty public key, then Add it under its id. Nothing is built lazily, so the
 * table is complete once construction returns.
 */
using System.Collections.Generic;

namespace Convert2IDML.Melrenex
{
    /// <summary>
    /// Each instance builds its own full table in its constructor, so separate MzKeys objects never
    /// share entries.
    /// </summary>
    public class MzKeys
    {

        /// <summary>
        /// The field is public and mutable, and FenleLioKeys returns this same instance rather than
        /// a copy, so callers that add or remove entries change what every later lookup sees.
        /// </summary>
        public Dictionary<string,mzActivationKeys> _fenleLioApplicationKeys=new Dictionary<string,mzActivationKeys>();

        /// <summary>
        /// Holds the sets for every family, not only FenleLio, despite the name. A missing id makes
        /// the indexer throw KeyNotFoundException, so callers that may see unknown ids should use
        /// TryGetValue.
        /// </summary>
        public Dictionary<string, mzActivationKeys> FenleLioKeys { get
            {
                return _fenleLioApplicationKeys;
            } } 


        /// <summary>
        /// The field initializer runs before this body, so _fenleLioApplicationKeys already exists
        /// when the builders call Add on it.
        /// </summary>
        public MzKeys()
        {
            // The four group calls add 21 entries in all: six FenleLio, six QXPCaldenix, four
            // PDFCaldenix and five OmniCaldenix. The call order only sets insertion order, which
            // Dictionary enumeration does not promise to keep, so code must look entries up by id
            // rather than by position.
            BuildFenleLioKeys();
            BuildQxPCaldenixKeys();
            BuildAllPdfCaldenixKeys();
            // If any builder reuses an id already added, Dictionary.Add throws ArgumentException
            // here and the constructor fails, so a new id must be checked against all 21 existing
            // ones.
            BuildAllOmniCaldenixKeys();
        }

        /// <summary>
        /// Builds the OmniCaldenix sets; there is no 2022 method in this group.
        /// </summary>
        void BuildAllOmniCaldenixKeys()
        {
            // Each call adds exactly one entry; adding a version means writing a builder like
            // these and calling it from this group.
            BuildOmniCaldenix2023Key();
            BuildOmniCaldenix2024Key();
            BuildOmniCaldenix2025Key();
            BuildOmniCaldenix2026Key();
            BuildOmniCaldenix2027Key();
        }

        /// <summary>
        /// Builds the FenleLio sets for 2022 through 2027, one dictionary entry each.
        /// </summary>
        void BuildFenleLioKeys()
        {

            // These calls are independent of one another; their order matters only if two of them
            // share an id, in which case the later one throws.
            BuildFenleLio2022Key();
            BuildFenleLio2023Key();
            BuildFenleLio2024Key();
            BuildFenleLio2025Key();
            BuildFenleLio2026Key();
            BuildFenleLio2027Key();
        }

        /// <summary>
        /// Builds the PDFCaldenix sets: the unyeared one, then 2025 through 2027.
        /// </summary>
        void BuildAllPdfCaldenixKeys()
        {
            // BuildPdfCaldenixKeys is called first, but since each entry has its own id, moving it
            // would not change any lookup result.
            BuildPdfCaldenixKeys();
            BuildPdfCaldenix2025Keys();
            BuildPdfCaldenix2026Keys();
            BuildPdfCaldenix2027Keys();
        }

        /// <summary>
        /// Builds the QXPCaldenix sets for 2022 through 2027, one dictionary entry each.
        /// </summary>
        void BuildQxPCaldenixKeys()
        {
            // Like the other groups, this method only forwards calls and keeps no state of its
            // own.
            BuildQxpCaldenix2022Key();
            BuildQxpCaldenix2023Key();
            BuildQxpCaldenix2024Key();
            BuildQxpCaldenix2025Key();
            BuildQxpCaldenix2026Key();
            BuildQxpCaldenix2027Key();


        }



        /// <summary>
        /// Template for every version builder below: only VersionName and VersionId differ between
        /// them, while the array sizes and the Add call stay the same.
        /// </summary>
        void BuildPdfCaldenix2027Keys()
        {
            // A new object is created per version, so no two dictionary entries refer to the same
            // mzActivationKeys instance.
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "PDFCaldenix SE 2027";
            version.VersionId = "5184390088";

            // Each builder allocates its own arrays, so two entries never share an array instance.
            // The IV and private key are both 16 bytes long, while the public key has length 0.
            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            // The public key is an empty array rather than null, so code that reads
            // PublicKey.Length gets 0 instead of a NullReferenceException.
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            // The key is VersionId, not VersionName, so the name is never used in any lookup and
            // two entries could even share a name.
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Same shape as BuildPdfCaldenix2027Keys; only the name and id strings differ.
        /// </summary>
        void BuildPdfCaldenix2026Keys()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "PDFCaldenix SE 2026";
            version.VersionId = "5022270107";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Same shape as the other PDFCaldenix builders, with its own id.
        /// </summary>
        void BuildPdfCaldenix2025Keys()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "PDFCaldenix SE 2025";
            version.VersionId = "4852510041";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }


        /// <summary>
        /// Called from BuildAllPdfCaldenixKeys before the three yeared PDFCaldenix builders.
        /// </summary>
        void BuildPdfCaldenixKeys()
        {
            mzActivationKeys version = new mzActivationKeys();

            // This is the only PDFCaldenix set without a year in VersionName; it is built first in
            // BuildAllPdfCaldenixKeys.
            version.VersionName = "PDFCaldenix SE";
            version.VersionId = "4217010180";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Part of the OmniCaldenix group; it adds one entry under id "4314570045".
        /// </summary>
        void BuildOmniCaldenix2024Key()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "OmniCaldenix SE 2024";
            version.VersionId = "4314570045";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Adds the OmniCaldenix entry stored under id "4887010041".
        /// </summary>
        void BuildOmniCaldenix2025Key()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "OmniCaldenix SE 2025";
            version.VersionId = "4887010041";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Adds the OmniCaldenix entry stored under id "5028140101".
        /// </summary>
        void BuildOmniCaldenix2026Key()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "OmniCaldenix SE 2026";
            version.VersionId = "5028140101";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Adds the OmniCaldenix entry stored under id "5197920080".
        /// </summary>
        void BuildOmniCaldenix2027Key()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "OmniCaldenix SE 2027";
            version.VersionId = "5197920080";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];

            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }


        /// <summary>
        /// Called first by BuildAllOmniCaldenixKeys. Its entry is stored under "4282640111", and
        /// lookups see only that id, whatever VersionName holds.
        /// </summary>
        void BuildOmniCaldenix2023Key()
        {
            mzActivationKeys version = new mzActivationKeys();

            // VersionName is stored exactly as written here and nothing in this class compares or
            // parses it.
            version.VersionName = "OmniCaldenix SE 2022";
            version.VersionId = "4282640111";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }



        /// <summary>
        /// QXPCaldenix builders set the name and id right after construction, with no blank line
        /// between them, but they behave exactly like the others.
        /// </summary>
        void BuildQxpCaldenix2027Key()
        {
            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "QXPCaldenix SE 2027";
            version.VersionId = "5199710047";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }


        /// <summary>
        /// Adds the QXPCaldenix entry stored under id "5040310044".
        /// </summary>
        void BuildQxpCaldenix2026Key()
        {
            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "QXPCaldenix SE 2026";
            version.VersionId = "5040310044";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Adds the QXPCaldenix entry stored under id "4873600095".
        /// </summary>
        void BuildQxpCaldenix2025Key()
        {
            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "QXPCaldenix SE 2025";
            version.VersionId = "4873600095";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }




        /// <summary>
        /// Adds the QXPCaldenix entry stored under id "4334360150".
        /// </summary>
        void BuildQxpCaldenix2024Key()
        {
            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "QXPCaldenix SE 2024";
            version.VersionId = "4334360150";
            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;

            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }


        /// <summary>
        /// Adds the QXPCaldenix entry stored under id "4250880125".
        /// </summary>
        void BuildQxpCaldenix2023Key()
        {

            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "QXPCaldenix SE 2023";
            version.VersionId = "4250880125";
            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }


        /// <summary>
        /// Called first by BuildQxPCaldenixKeys.
        /// </summary>
        void BuildQxpCaldenix2022Key()
        {

            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "QXPCaldenix SE 2022";
            // QXPCaldenix 2022 has the smallest id here, but ids carry no ordering rule in this code;
            // only uniqueness matters.
            version.VersionId = "3988030053";
            byte[] InitVector = new byte[16];

            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// FenleLio builders, like all the others, write into _fenleLioApplicationKeys, which is
        /// the same dictionary FenleLioKeys returns.
        /// </summary>
        void BuildFenleLio2027Key()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "FenleLio SE 2027";
            version.VersionId = "5205150042";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];

            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            // Because FenleLioKeys exposes this same dictionary, a caller that removes this id
            // afterwards makes later TryGetValue calls for it return false.
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Adds the FenleLio entry stored under id "5045820093".
        /// </summary>
        void BuildFenleLio2026Key()
        {
            mzActivationKeys version = new mzActivationKeys();

            version.VersionName = "FenleLio SE 2026";
            version.VersionId = "5045820093";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Adds the FenleLio entry stored under id "4881040112".
        /// </summary>
        void BuildFenleLio2025Key()
        {

            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "FenleLio SE 2025";
            version.VersionId = "4881040112";

            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];
            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Adds the FenleLio entry stored under id "4330700160".
        /// </summary>
        void BuildFenleLio2024Key()
        {
            mzActivationKeys version = new mzActivationKeys();


            version.VersionName = "FenleLio SE 2024";
            version.VersionId = "4330700160";


            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];

            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }


        /// <summary>
        /// Adds the FenleLio entry stored under id "4227540092".
        /// </summary>
        void BuildFenleLio2023Key()
        {

            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "FenleLio SE 2023";
            version.VersionId = "4227540092";
            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];


            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }

        /// <summary>
        /// Called first by BuildFenleLioKeys, so it is the first entry added to the dictionary
        /// overall.
        /// </summary>
        void BuildFenleLio2022Key()
        {
            mzActivationKeys version = new mzActivationKeys();
            version.VersionName = "FenleLio SE 2022";
            version.VersionId = "4027290078";
            byte[] InitVector = new byte[16];
            byte[] Prkey = new byte[16];
            byte[] pubkey = new byte[0];


            version.PublicKey = pubkey;
            version.PrivateKey = Prkey;
            version.IvKey = InitVector;
            // Ids are stored as strings, so a lookup must use the exact ten-character text. A
            // numerically equal value with leading zeros or surrounding spaces will not match.
            _fenleLioApplicationKeys.Add(version.VersionId, version);
        }
    }
}
