using ALNEVIO.RSProduction.Framework;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using Library.Data;
using Library.Data.Classes.System;
using Unity;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace RSSystemManager
{
    public class SystemManager : ISystemManager
    {
        private SystemConfiguration CurrentSettings;
        private List<IComponent> AvailableComponents;
        private string BaseDirectory;
        private long InstallationID;
        private IUnityContainer _container;
        private ILog _log;
        private IComponent _serverClient;
        private XmlEncryptionHelper encryption = new XmlEncryptionHelper();
        
        /// <summary>
        /// Constructor
        /// </summary>
        public SystemManager()
        {
            _container = new UnityContainer();
            _log = new Log();
            _container.RegisterInstance<ILog>(_log);
        }
        public void Initialize(string BaseDirectory, long InstallationID)
        {
            // NLogger 
            GlobalDiagnosticsContext.Set("installationIDLog", InstallationID);

            this.BaseDirectory = BaseDirectory;
            this.InstallationID = InstallationID;

            FileStream sf = null;

            //decrypt xml
            try
            {
                // The file is decrypted in place so XmlSerializer can read plain XML. A failure is
                // logged; for an existing file it is thrown on, so that the configuration is
                // neither read without its Password nor written over with defaults.
                encryption.DecryptXML(this.BaseDirectory + @"../../InstallationConfiguration/" + this.InstallationID.ToString() + @".config", "rsaKey");

                _log.Write(LogItemType.Debug, $"Initialize decryption success", "Initialize");
            }
            catch (Exception x)
            {
                _log.Write(LogItemType.Critical, $"Initialize decryption failed | {x.ToString()}", "Initialize");
                if (File.Exists(this.BaseDirectory + @"../../InstallationConfiguration/" + this.InstallationID.ToString() + @".config"))
                    throw;
            }

            // When the file is missing, OpenOrCreate makes an empty file and Deserialize throws on
            // it, so a missing file ends in the defaults branch.
            try
            {
                //read the config file
                XmlSerializer serial = new XmlSerializer(typeof(SystemConfiguration));
                sf = new FileStream(BaseDirectory + @"../../InstallationConfiguration/" + InstallationID.ToString() + ".config", FileMode.OpenOrCreate);
                CurrentSettings = (SystemConfiguration)serial.Deserialize(sf);
            }
            catch
            {
                //Sf may be Null
                if (sf != null)
                {
                    // The stream is closed before SetSystemConfiguration recreates the same path;
                    // an open handle would make that FileMode.Create fail. The finally block
                    // closes it again, which is harmless.
                    sf.Close();
                }

                CurrentSettings = new SystemConfiguration();
                CurrentSettings.ComponentSettings = new List<ComponentSetting>();

                //Set the InstallationID
                CurrentSettings.InstallationID = InstallationID;

                //Write the default values back to the config file
                SetSystemConfiguration(CurrentSettings);
            }
            finally
            {
                if (sf != null)
                {
                    sf.Close();
                }
            }

            //encrypt xml
            try
            {
                encryption.EncryptXML(this.BaseDirectory + @"../../InstallationConfiguration/" + this.InstallationID.ToString() + @".config", "rsaKey", "Password");

                _log.Write(LogItemType.Debug, $"Initialize encryption success", "Initialize");
            }
            catch (Exception x)
            {
                _log.Write(LogItemType.Critical, $"Initialize encryption failed | {x.ToString()}", "Initialize");
            }
        }

        public ILog Log
        {
            get { return _log; }
        }

        public IComponent ServerClient
        {
            get
            {
                return _serverClient;
            }
            private set
            {
                _serverClient = value;
            }
        }
        public SystemConfiguration GetSystemConfiguration()
        {
            return CurrentSettings;
        }

        /// <summary>
        /// Used to Pass all of the available components when a UI is going to be show for settings
        /// This will call GetDefaultComponentSettings and ensure the values are set properly
        /// </summary>
        public List<IComponent> InitializeComponents(List<IComponent> components)
        {
            AvailableComponents = components;

            List<ComponentSetting> defaultSettings = components.SelectMany(x => x.GetDefaultComponentSettings()).ToList();

            //this variable holds the default settings that already exist in the configuration
            List<ComponentSetting> storedSettings = defaultSettings.Join(CurrentSettings.ComponentSettings, c => c.Id, n => n.Id, (c, n) => c).ToList();
            // Default settings whose Id is not yet in the configuration: a component added since
            // the last save gets its defaults appended, while values already stored are kept.
            List<ComponentSetting> missingSettings = defaultSettings.Except(storedSettings).ToList();

            //Do we have any new components
            if (missingSettings.Count() > 0)
            {
                CurrentSettings.ComponentSettings.AddRange(missingSettings);
                SetSystemConfiguration(CurrentSettings);
            }

            // DataManagers is read without a null check, unlike PluginManagers; a configuration
            // lacking it reads as an empty list.
            var componentsToLoad = CurrentSettings.DataManagers.ToList();

            if (CurrentSettings.PluginManagers != null)
                componentsToLoad.AddRange(CurrentSettings.PluginManagers);

            componentsToLoad.Add(CurrentSettings.CacheManager);
            componentsToLoad.Add(CurrentSettings.UserManager);
            componentsToLoad.Add(CurrentSettings.DataStore);
            //load the ServerClient Id
            componentsToLoad.Add(new Guid("66ded596-fcee-4762-9258-09769d567a99"));
            // Only components whose ComponentId appears in the configured list are started; a
            // configured id with no matching component is skipped without error.
            List<IComponent> selComponents = components.Where(x => componentsToLoad.Any(y => y == x.ComponentId)).ToList();

            // Rebuilt on every call, so managers from an earlier call are dropped. DataRepository,
            // UserManager and DataStore are replaced only if a matching component is found.
            DataManagers = new List<IDataManager>();

            foreach (var comp in selComponents)
            {
                ServerMessage.SendMessage(comp.ComponentCaption, "Initializing", InstallationID);
                comp.InitializeComponent(this, CurrentSettings.ComponentSettings, InstallationID);

                //Add the Components to the System Settings if they have a Base Class
                if (comp is IDataRepository)
                {
                    DataRepository = (IDataRepository)comp;
                }
                else if (comp is IUserManager)
                {
                    UserManager = (IUserManager)comp;
                }
                else if (comp is IDataManager)
                {
                    DataManagers.Add((IDataManager)comp);
                }
                else if (comp is DataRepositoryShared.Syncronization.IDataStore)
                {
                    DataStore = (DataRepositoryShared.Syncronization.IDataStore)comp;
                }
            }

            // Both stay null when the configured id is not among the started data managers.
            DefaultDataManager = DataManagers.FirstOrDefault(x => x.ComponentId == CurrentSettings.DefaultDataManager);
            PreferedPluginManager = DataManagers.FirstOrDefault(x => x.ComponentId == CurrentSettings.PreferedPluginManager);
            // Stays null when no supplied component carries the server link id.
            ServerClient = selComponents.FirstOrDefault(x => x.ComponentId == (new Guid("66ded596-fcee-4762-9258-09769d567a99")));
            return selComponents;
        }

        public IDataRepository DataRepository { get; set; }

        public IUserManager UserManager { get; set; }

        public List<IDataManager> DataManagers { get; set; }

        public IDataManager DefaultDataManager { get; set; }

        public IDataManager PreferedPluginManager { get; set; }

        public DataRepositoryShared.Syncronization.IDataStore DataStore { get; set; }

        public List<IComponent> GetAvailableComponents()
        {
            return AvailableComponents;
        }

        /// <summary>
        /// The given configuration becomes the current settings and is written.
        /// </summary>
        public void SetSystemConfiguration(SystemConfiguration configuration)
        {
            CurrentSettings = configuration;

            //decrypt xml
            try
            {
                encryption.DecryptXML(BaseDirectory + @"../../InstallationConfiguration/" + InstallationID.ToString() + @".config", "rsaKey");

                _log.Write(LogItemType.Debug, $"SetSystemConfiguration decryption success", "SetSystemConfiguration");
            }
            catch (Exception x)
            {
                _log.Write(LogItemType.Critical, $"SetSystemConfiguration decryption failed | {x.ToString()}", "SetSystemConfiguration");
            }

            //write the config file, opened only once the settings are serialized, so a failure leaves it as it was
            FileStream sf = null;

            try
            {
                XmlSerializer serial = new XmlSerializer(typeof(SystemConfiguration));
                var buffer = new MemoryStream();
                serial.Serialize(buffer, CurrentSettings);
                sf = new FileStream(BaseDirectory + @"../../InstallationConfiguration/" + InstallationID.ToString() + @".config", FileMode.Create);
                buffer.WriteTo(sf);
            }
            catch (Exception x)
            {
                _log.Write(LogItemType.Critical, $"SetSystemConfiguration write failed | {x.ToString()}", "SetSystemConfiguration");
            }
            finally
            {
                sf?.Close();
            }

            //encrypt xml
            try
            {
                encryption.EncryptXML(BaseDirectory + @"../../InstallationConfiguration/" + InstallationID.ToString() + @".config", "rsaKey", "Password");

                _log.Write(LogItemType.Debug, $"SetSystemConfiguration encryption success", "SetSystemConfiguration");
            }
            catch (Exception x)
            {
                _log.Write(LogItemType.Critical, $"SetSystemConfiguration encryption failed | {x.ToString()}", "SetSystemConfiguration");
            }

        }

        /// <summary>
        /// Takes its own base directory rather than using the stored one, so it works before
        /// Initialize.
        /// </summary>
        public List<long> GetAllAvailableInstallationID(string BaseDirectory)
        {
            List<long> installationIDs = new List<long>();

            string[] files = Directory.GetFiles(BaseDirectory + @"../../InstallationConfiguration/", "*.config");
            var availableInstallationsIDs = files.Select(x => x.Replace(".config", "")).ToList();

            foreach (var i in availableInstallationsIDs)
            {
                long id = 0;
                // The path is removed by plain text replacement, so the prefix has to match how
                // GetFiles returns it. Names that are not numbers, such as "abc.config", are
                // skipped. Example: "…/InstallationConfiguration/42.config" gives 42.
                if (long.TryParse(i.Replace(BaseDirectory + @"../../InstallationConfiguration/", ""), out id))
                {
                    installationIDs.Add(id);
                }
            }

            return installationIDs;
        }

        /// <summary>
        /// Returns a fresh manager with its own container and log; no settings or components are
        /// carried over, so Initialize has to be called again.
        /// </summary>
        public ISystemManager Clone()
        {
            return new SystemManager();
        }

        public string GetBaseDirectory()
        {
            return BaseDirectory;
        }

        public IUnityContainer Container
        {
            get { return _container; }
        }
    }
}
