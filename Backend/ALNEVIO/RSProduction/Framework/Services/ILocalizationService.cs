/*
 * Declares the language service: the current and fallback language, and lookups of language
 * strings by key.
 */
namespace ALNEVIO.RSProduction.Framework.Services
{
    public interface ILocalizationService
    {
        dynamic CurrentLanguage { get; set; }
        dynamic FallbackLanguage { get; set; }
        void Initialize();
        void SetLanguage(dynamic language);
        string GetLanguageString(string parameter, bool addIfNew = false);
        dynamic GetLanguageStringInstance(string key);
    }
}
