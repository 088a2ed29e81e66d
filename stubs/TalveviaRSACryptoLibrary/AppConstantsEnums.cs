// Stand-in for the maker's TalveviaRSACryptoLibrary (not served by the registry): only the
// enum the app names, with the one application the app is built as.
namespace TalveviaRSACryptoLibrary;

public static class AppConstantsEnums
{
    /// <summary>The licensed applications; the app reports which one it is.</summary>
    public enum ApplicationsVersions
    {
        FenleLioSE,
    }
}
