/*
 * Where the app keeps its per-user data: the main app data folder that services build their
 * file paths under.
 */
namespace Services.Interfaces.Utils
{
    public interface IAppDataFolderUtils
    {
        /// <summary>Full path of the main app data folder; it may not exist yet.</summary>
        string GetMainAppDataFolderPath();
    }
}
