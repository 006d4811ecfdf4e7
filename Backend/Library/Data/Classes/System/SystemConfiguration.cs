/*
 * Holds an installation's configuration: the components to start, their settings, and the IDs of
 * the chosen managers and data store.
 */
using System;
using System.Collections.Generic;

namespace Library.Data.Classes.System
{
    /// <summary>
    /// The installation configuration: the components to start and their settings.
    /// </summary>
    public class SystemConfiguration
    {
        public long InstallationID { get; set; }
        public string Password { get; set; }
        public List<ComponentSetting> ComponentSettings { get; set; }
        /// <summary>
        /// Only DataManagers starts as an empty list; ComponentSettings and PluginManagers stay
        /// null unless set.
        /// </summary>
        public List<Guid> DataManagers { get; set; } = new List<Guid>();
        public List<Guid> PluginManagers { get; set; }
        public Guid CacheManager { get; set; }
        public Guid UserManager { get; set; }
        public Guid DataStore { get; set; }
        public Guid DefaultDataManager { get; set; }
        public Guid PreferedPluginManager { get; set; }
    }
}
