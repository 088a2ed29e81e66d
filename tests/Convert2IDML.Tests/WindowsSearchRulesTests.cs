/*
 * Pins the static rules behind search indexing. It checks which extensions each product claims and
 * how a product is read back from a folder name. It also checks how indexed text is built from
 * story and table-or-footnote pieces and capped, and which user profile a path's record belongs
 * to. None of the tests touches the disk.
 */
using Convert2IDML.Search;

namespace Convert2IDML.Tests
{
    /// <summary>Which product indexes which files in Windows Search, and what text an indexed file carries.</summary>
    public sealed class WindowsSearchRulesTests
    {
        [Theory]
        [InlineData(WindowsSearchProduct.OmniCaldenix)]
        [InlineData(WindowsSearchProduct.FenleLio)]
        [InlineData(WindowsSearchProduct.QXPCaldenix)]
        public void A_product_claims_exactly_the_extensions_it_catalogs(WindowsSearchProduct product)
        {
            // The candidate list includes pdf, which no product claims. Comparing the sorted lists
            // on both sides checks that ExtensionsFor and Claims agree in both directions.
            var all = new[] { "indd", "indt", "idml", "qxp", "qxd", "qxt", "qpt", "ai", "psd", "pub", "af", "afdesign", "afpub", "mzjson", "pdf" };

            // Claims gets an upper-case extension after a base name, so its match has to ignore
            // case and look only at the extension.
            Assert.Equal(WindowsSearchRules.ExtensionsFor(product).OrderBy(e => e),
                all.Where(e => WindowsSearchRules.Claims(product, "Report." + e.ToUpperInvariant())).OrderBy(e => e));
            // For example, FenleLio must come back from the folder name "FenleLioSE".
            Assert.Equal(product, WindowsSearchRules.FromDirectoryName(product + "SE"));
        }

        [Fact]
        public void No_product_claims_other_files_and_an_unknown_folder_names_none()
        {
            Assert.False(WindowsSearchRules.AnyClaim(".pdf"));
            Assert.False(WindowsSearchRules.AnyClaim(" "));
            Assert.Equal(WindowsSearchProduct.None, WindowsSearchRules.FromDirectoryName("PDFCaldenixSE"));
            Assert.Empty(WindowsSearchRules.ExtensionsFor(WindowsSearchProduct.None));
        }

        [Fact]
        public void Indexed_text_keeps_story_text_in_order_and_drops_evidence_already_present()
        {
            // The expected result keeps the leading table piece "Sale", the first "Spring Sale",
            // the story "Sale" and "Pricelist" with its soft hyphen removed, joined by \n. It
            // loses the table piece "Spring", the second story "Spring Sale" and the null piece.
            var text = WindowsSearchRules.AssembleIndexedText(new[]
            {
                new SearchTextPiece(SearchTextKind.TableOrFootnote, "Sale"),
                new SearchTextPiece(SearchTextKind.Story, "Spring Sale"),
                new SearchTextPiece(SearchTextKind.TableOrFootnote, "Spring"),
                new SearchTextPiece(SearchTextKind.Story, "Sale"),
                new SearchTextPiece(SearchTextKind.Story, "Spring Sale"),
                new SearchTextPiece(SearchTextKind.TableOrFootnote, "Price\u00adlist"),
                new SearchTextPiece(SearchTextKind.Story, null)
            });

            Assert.Equal("Sale\nSpring Sale\nSale\nPricelist", text);
            // CapScalars counts Unicode scalars, so the emoji is one unit. A cap of 2 stops before
            // it, and a cap of 3 keeps it whole rather than half a surrogate pair.
            Assert.Equal("ab", WindowsSearchRules.CapScalars("ab\U0001F600c", 2));
            Assert.Equal("ab\U0001F600", WindowsSearchRules.CapScalars("ab\U0001F600c", 3));
        }

        [Theory]
        [InlineData(@"C:\Users\ann\Documents\a.indd", @"C:\Users\bob", @"C:\Users\ann")]
        [InlineData(@"\\?\C:/Users/ann/a.indd", null, @"C:\Users\ann")]
        [InlineData(@"C:\Users\Public\a.indd", @"C:\Users\bob", @"C:\Users\bob")]
        [InlineData(@"C:\UsersOld\ann\a.indd", " ", null)]
        public void A_record_goes_to_the_profile_the_path_is_under_else_the_impersonated_one(
            string path, string impersonated, string expected)
        {
            // The profile root is passed in. A path under a profile picks that profile, and a \\?\
            // prefix with forward slashes still resolves. The Public folder falls back to the
            // impersonated profile. A look-alike root with a blank impersonated user gives null.
            Assert.Equal(expected, WindowsSearchRules.SelectUserProfile(path, impersonated, @"C:\Users\"));
        }
    }
}
