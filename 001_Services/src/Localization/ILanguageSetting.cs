/*
 * Reads and stores the selected language code as a string.
 */
namespace Services.Localization
{
    public interface ILanguageSetting
    {
        string Get();
        void Set(string code);
    }
}
