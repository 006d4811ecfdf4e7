namespace ALNEVIO.RSProduction.Framework.Infrastructure.Services
{
    /// <summary>
    /// Handed to the localization service; it calls no member of it.
    /// </summary>
    public interface ITranslationService
    {
    }
}
