using System;

namespace Convert2IDML.Search
{
    /// <summary>
    /// The indexing marker and the decision whether a converted document sets it.
    /// </summary>
    public static class SearchIndexMarker
    {
        /// <summary>
        /// The single registered custom property. Talvevia-prefixed so a query on it
        /// cannot match any other product's documents.
        /// </summary>
        public const string PropertyName = "Talvevia.Search.ContentIndexed";

        /// <summary>
        /// True when the conversion produced searchable body text or emitted any of the
        /// title, author, keyword or page-count properties.
        /// </summary>
        public static bool ShouldSet(string body, bool titleEmitted, bool authorEmitted,
            bool keywordEmitted, bool pageCountEmitted)
        {
            // Example: a whitespace-only body with only the page count emitted still sets the
            // marker; the same body with nothing emitted does not.
            return HasNonWhitespace(body) || titleEmitted || authorEmitted || keywordEmitted || pageCountEmitted;
        }

        /// <summary>True when the text contains any non-whitespace character.</summary>
        public static bool HasNonWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            for (int i = 0; i < text.Length; i++)
            {
                // char.IsWhiteSpace also treats Unicode spaces such as the non-breaking space as
                // whitespace, so text made only of such spaces counts as empty.
                if (!char.IsWhiteSpace(text[i]))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
