/*
 * Names the user folders that can be requested as known folders, from Contacts to Videos.
 */
namespace Services.Utils
{
    public enum KnownFolder
    {
        Contacts,
        Desktop,
        Documents,
        Downloads,
        Favorites,
        Links,
        Music,
        Pictures,
        SavedGames,
        SavedSearches,
        Videos
    }
}
