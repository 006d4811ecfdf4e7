namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// Holds the loaded licences. The program loads none, so it has no valid RS Energy licence.
    /// </summary>
    public class LicenseHandler
    {
        public RSEnergyLicense RSEnergyLicense { get; set; }

        public bool HasValidRSEnergyLicense
        {
            get { return RSEnergyLicense != null && !string.IsNullOrEmpty(RSEnergyLicense.APIKey); }
        }
    }

    public class RSEnergyLicense
    {
        public string APIKey { get; set; }
        public int DataHistoryDays { get; set; }
    }

    /// <summary>
    /// Sent once a licence has been loaded into the licence handler.
    /// </summary>
    public class LicenseLoadedMessage
    {
    }
}
