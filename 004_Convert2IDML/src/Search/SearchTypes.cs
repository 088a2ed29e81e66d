/*
 * Three small enums used by search: product, visibility of index contents, and text kind.
 */
namespace Convert2IDML.Search;

public enum WindowsSearchProduct
{
    None,
    OmniCaldenix,
    FenleLio,
    QXPCaldenix
}

public enum SearchIndexContentsState
{
    Hidden,
    Shown,
    Unreadable
}

public enum SearchTextKind
{
    Story,
    TableOrFootnote
}
