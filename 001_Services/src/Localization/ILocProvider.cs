/*
 * Named provider that loads a StringTable for a language code, with a log callback.
 */
namespace Services.Localization
{
    public interface ILocProvider
    {
        string Name { get; }
        StringTable Load(string code, System.Action<string> log);
    }
}
