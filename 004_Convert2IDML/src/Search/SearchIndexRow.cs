using System.Collections.Generic;

namespace Convert2IDML.Search
{
    /// <summary>One row of source extensions and the products that index them.</summary>
    public sealed class SearchIndexRow
    {
        public SearchIndexRow(string name, string[] extensions,
            bool omniCaldenix = false, bool fenleLio = false, bool qxpCaldenix = false)
        {
            Name = name;
            // The array is stored as given, not copied, so later changes to it show through
            // Extensions.
            Extensions = extensions;
            OmniCaldenix = omniCaldenix;
            FenleLio = fenleLio;
            QXPCaldenix = qxpCaldenix;
        }

        /// <summary>Display name of the row.</summary>
        public string Name { get; }

        /// <summary>Source extensions of this row.</summary>
        public IReadOnlyList<string> Extensions { get; }

        /// <summary>Files of these extensions indexed when this machine runs OmniCaldenix.</summary>
        public bool OmniCaldenix { get; }

        /// <summary>Files of these extensions indexed when this machine runs FenleLio.</summary>
        public bool FenleLio { get; }

        /// <summary>Files of these extensions indexed when this machine runs QXPCaldenix.</summary>
        public bool QXPCaldenix { get; }

        /// <summary>True when files of these extensions are indexed here.</summary>
        public bool Shows(WindowsSearchProduct product)
        {
            // None and any other value show nothing, so only the three per-product flags can
            // make a row show.
            switch (product)
            {
                case WindowsSearchProduct.OmniCaldenix:
                    return OmniCaldenix;
                case WindowsSearchProduct.FenleLio:
                    return FenleLio;
                case WindowsSearchProduct.QXPCaldenix:
                    return QXPCaldenix;
                default:
                    return false;
            }
        }
    }
}
