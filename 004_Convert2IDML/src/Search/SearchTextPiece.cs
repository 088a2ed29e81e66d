/*
 * Holds an immutable kind-and-text pair; null text becomes an empty string.
 */
namespace Convert2IDML.Search;


public readonly struct SearchTextPiece
{
    public SearchTextPiece(SearchTextKind kind, string text)
    {
        Kind = kind;
        Text = text ?? "";
    }

    public SearchTextKind Kind { get; }
    public string Text { get; }
}
