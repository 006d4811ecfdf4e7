/*
 * Defines what the running program hands its parts, and a settable implementation of it.
 * Program.Start fills one Environment, stores it in Current and registers it in the container
 * before the components start. The language members forward to Localization, so it must be set
 * before they are used.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Services;
using Unity;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    /// <summary>
    /// What the running program offers its parts: log, container, data model, settings,
    /// installation, licences and language strings.
    /// </summary>
    public interface IEnvironment
    {
        bool FrameworkInitialized { get; set; }
        ILog Log { get; }
        IUnityContainer Container { get; }
        IDataModel Model { get; }
        Settings Settings { get; }
        Installation Installation { get; }
        LicenseHandler LicenseHandler { get; }
        string LanguageCode { get; }
        string GetLanguageString(string key);
        dynamic GetLanguageStringInstance(string key);
    }

    public class Environment : IEnvironment
    {
        /// <summary>
        /// Set by Program.Start before components are initialized.
        /// </summary>
        public static IEnvironment Current { get; set; }

        public bool FrameworkInitialized { get; set; }
        public ILog Log { get; set; }
        public IUnityContainer Container { get; set; }
        public IDataModel Model { get; set; }
        public Settings Settings { get; set; }
        public Installation Installation { get; set; }
        /// <summary>
        /// Only LicenseHandler has a value at construction; the other properties stay null until
        /// set.
        /// </summary>
        public LicenseHandler LicenseHandler { get; set; } = new LicenseHandler();
        public ILocalizationService Localization { get; set; }

        public string LanguageCode
        {
            // A null current language gives "en-EN"; a null Localization throws
            // NullReferenceException.
            get { return Localization.CurrentLanguage?.Code ?? "en-EN"; }
        }

        public string GetLanguageString(string key)
        {
            return Localization.GetLanguageString(key);
        }

        public dynamic GetLanguageStringInstance(string key)
        {
            return Localization.GetLanguageStringInstance(key);
        }
    }

    /// <summary>
    /// Program.Start uses the instance from Settings for this, so Environment.Installation and
    /// Settings.Installation are the same object.
    /// </summary>
    public class Installation
    {
        public long InstallationID { get; set; }
        public System.Guid ID { get; set; }
    }
}
