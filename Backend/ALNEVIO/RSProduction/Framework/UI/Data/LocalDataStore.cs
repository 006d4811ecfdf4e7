using System;
using System.IO;

namespace ALNEVIO.RSProduction.Framework.UI.Data
{
    /// <summary>
    /// Values the program keeps on this machine.
    /// </summary>
    public interface ILocalDataStore
    {
        string GetCurrentDataDirectory();
        string GetApplicationDirectory();
        bool BannerDisabled { get; }
        long StoredInstallationID { get; }
        string MetaServerAddress { get; }
        string StartupModule { get; }
    }

    public class LocalDataStore : ILocalDataStore
    {
        /// <summary>
        /// The "LocalStorage" folder of the working directory, where the installation's files live.
        /// </summary>
        public string GetCurrentDataDirectory()
        {
            return Path.GetFullPath("LocalStorage");
        }

        public string GetApplicationDirectory()
        {
            return AppContext.BaseDirectory;
        }

        public bool BannerDisabled { get; set; }
        public long StoredInstallationID { get; set; }
        public string MetaServerAddress { get; set; }
        public string StartupModule { get; set; }
    }
}
