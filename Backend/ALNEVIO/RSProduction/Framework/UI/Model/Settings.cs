/*
 * Plain settings types that Json.NET fills from Settings.json; a missing file gives all defaults.
 */
using Newtonsoft.Json;
using System.IO;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    /// <summary>
    /// The installation's settings, read from its Settings.json.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// The initializers keep a section non-null when the file leaves it out; an explicit JSON
        /// null still sets it to null.
        /// </summary>
        public Installation Installation { get; set; } = new Installation();

        /// <summary>
        /// The IO-metric API; empty for the service's own address.
        /// </summary>
        public string IOMetricApiUrl { get; set; }

        public MQTTSettings MQTTSettings { get; set; } = new MQTTSettings();
        public EnergySettings EnergySettings { get; set; } = new EnergySettings();

        public static Settings Load(string path)
        {
            // A file holding only the JSON literal null gives null here.
            return File.Exists(path) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path)) : new Settings();
        }
    }

    public class MQTTSettings
    {
        public bool SyncMessagesInModel { get; set; }
    }

    public class EnergySettings
    {
        /// <summary>
        /// There is no initializer, so this is null unless the file sets it.
        /// </summary>
        public EmissionLocation EmissionLocation { get; set; }
        public string PriceCurrency { get; set; }
        public string ElectricityDeliveryArea { get; set; }
    }

    public class EmissionLocation
    {
        public string CountryName { get; set; }

        /// <summary>
        /// Gives null when no country name is set.
        /// </summary>
        public override string ToString() => CountryName;
    }
}
