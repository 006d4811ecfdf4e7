/*
 * Runs a job-fetching worker as a host component: it supplies default settings, and on
 * initialization builds a settings object from the host's settings and starts the worker on a
 * thread-pool task. LoadButlerSettings picks one of two naming layouts from a boolean setting, and
 * SetButlerSettings writes those values over settings loaded from a local XML file.
 * InitializeButler retries until the host framework is initialized and the worker starts without
 * throwing, and only then sets ButlerInitialized. InitializeComponent returns before that happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Library.Data;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using Unity;
using System.Threading;

namespace Component.ButlerService
{
    public class ButlerService : IComponent
    {
        private readonly Guid _componentId = new Guid("9c9430d7-fa51-4126-b08e-2d6238e9c928");
        private readonly string _componentCaption = "Butler service";
        private readonly string _componentDescription = "Butler - a service for fetching and executing jobs";

        /// <summary>
        /// Settings are matched by these ids, not by SettingName.
        /// </summary>
        private readonly Guid SERVICE_ADDRESS_GUID = new Guid("93df163e-83e4-462c-ae08-e69c92284010");
        private readonly Guid CHECKFORJOBDELAY_GUID = new Guid("859299ae-840a-460c-aa5d-6914909c6d01");
        private readonly Guid TRYCONNECTBUTLERDELAY_GUID = new Guid("62d4cdb8-d592-408f-83bb-b0e62d027897");
        private readonly Guid TIMEBETWEENALIVEMESSAGES_GUID = new Guid("f35df297-b61f-40da-91b2-9f4f6d1dbe75");
        private readonly Guid MINCONNECTDELAY_GUID = new Guid("0c83191a-d436-4262-9456-20efece8f007");
        private readonly Guid FORWARDPROXYCREDENTIALS_GUID = new Guid("7396eb8f-461e-4c3f-ab42-3c3b53d8dc21");


        private IUnityContainer _container;
        private ILog _log;
        private long _installationId;
        private PriroRia.Services.RSButler _butler;

        public Guid ComponentId
        {
            get { return _componentId; }
        }

        public string ComponentCaption
        {
            get { return _componentCaption; }
        }

        public string ComponentDescription
        {
            get { return _componentDescription; }
        }

        /// <summary>
        /// Values are strings that SetButlerSettings parses with int.Parse or bool.Parse, so
        /// replacements must stay in those formats.
        /// </summary>
        public List<ComponentSetting> GetDefaultComponentSettings()
        {
            var defaults = new List<ComponentSetting>();

            defaults.Add(new ComponentSetting()
            {
                ComponentID = ComponentId,
                Id = SERVICE_ADDRESS_GUID,
                SettingName = "JobServerUrl",
                Value = "http://localhost"
            });

            defaults.Add(new ComponentSetting()
            {
                ComponentID = ComponentId,
                Id = CHECKFORJOBDELAY_GUID,
                SettingName = "CheckForJobDelay",
                Value = "15000"
            });
            defaults.Add(new ComponentSetting()
            {
                ComponentID = ComponentId,
                Id = TRYCONNECTBUTLERDELAY_GUID,
                SettingName = "TryConnectButlerDelay",
                Value = "30000"
            });
            defaults.Add(new ComponentSetting()
            {
                ComponentID = ComponentId,
                Id = TIMEBETWEENALIVEMESSAGES_GUID,
                SettingName = "TimeBetweenAliveMessages",
                Value = "60000"
            });
            defaults.Add(new ComponentSetting()
            {
                ComponentID = ComponentId,
                Id = MINCONNECTDELAY_GUID,
                SettingName = "MinConnectDelay",
                Value = "5000"
            });
            defaults.Add(new ComponentSetting()
            {
                ComponentID = ComponentId,
                Id = FORWARDPROXYCREDENTIALS_GUID,
                SettingName = "ForwardProxyCredentials",
                Value = "false"
            });

            return defaults;
        }

        /// <summary>
        /// Settings are parsed before the task starts, so a malformed value throws from this call.
        /// _log is resolved first because InitializeButler uses it at once.
        /// </summary>
        public void InitializeComponent(ISystemManager system, List<ComponentSetting> settings, long InstallationID)
        {
            _installationId = InstallationID;
            var butlerSettings = LoadButlerSettings(settings, InstallationID);
            _container = system.Container;
            _log = _container.Resolve<ILog>();

            Task.Run(() => InitializeButler(system, butlerSettings));


        }

        /// <summary>
        /// Set only after Start returns without throwing, which ends the retry loop.
        /// </summary>
        public bool ButlerInitialized { get; set; }

        private void InitializeButler(ISystemManager system, PriroRia.Data.IButlerSettings butlerSettings)
        {
            // Polls every 20 seconds until the environment exists and reports
            // FrameworkInitialized.
            while (!ButlerInitialized)
            {
                if (ALNEVIO.RSProduction.Framework.UI.Model.Environment.Current != null &&
                    ALNEVIO.RSProduction.Framework.UI.Model.Environment.Current.FrameworkInitialized)
                {
                    // Any failure in construction, Initialize or Start is logged at Debug level
                    // and retried ten minutes later with a new instance. Thread.Sleep holds a
                    // thread-pool thread during each wait.
                    try
                    {
                        _log.Information("Starting RS Butler", ComponentCaption);
                        _butler = new PriroRia.Services.RSButler(_container, _log, butlerSettings);
                        _butler.Initialize(true);
                        _butler.Start();
                        _log.Information("RS Butler started", ComponentCaption);
                        ButlerInitialized = true;
                    }
                    catch (Exception butlerEx)
                    {
                        _log.Debug("Error while trying to start RS Butler " + butlerEx.Message, ComponentCaption);
                        Thread.Sleep(TimeSpan.FromMinutes(10));
                    }
                }
                else
                {
                    _log.Debug("Environment not initialized", ComponentCaption);
                    Thread.Sleep(TimeSpan.FromSeconds(20));
                }
            }
        }

        /// <summary>
        /// The flag defaults to "False" when absent, but any other text that is not true or false
        /// makes bool.Parse throw. Example with InstallationID 12: flag true and number setting "7"
        /// give installation "7" and butler name "12". Flag false gives installation "12" and the
        /// machine name.
        /// </summary>
        private PriroRia.Data.IButlerSettings LoadButlerSettings(List<ComponentSetting> settings, long InstallationID)
        {
            var FuelConsoleServer = bool.Parse(settings.Where(x => x.Id == new Guid("55d72aef-90ee-4504-affa-b002e19f7c61")).Select(x => x.Value).FirstOrDefault() ?? "False");
            if (FuelConsoleServer)
            {
                var serverURL = settings.Where(x => x.Id == new Guid("df112001-cfef-4bab-84e6-9072b1320294")).Select(x => x.Value).FirstOrDefault();
                var installationNumber = settings.Where(x => x.Id == new Guid("8e9ecf88-5fec-4b5a-bc2e-053ffa7c22dc")).Select(x => x.Value).FirstOrDefault();
                return SetButlerSettings(settings, InstallationID, serverURL, installationNumber, InstallationID.ToString(), "RSProductionServer");
            }
            else
            {
                var serverURL = settings.Where(x => x.Id == new Guid("ecb76143-7035-4f59-9947-e1dd507c49f8")).Select(x => x.Value).FirstOrDefault();
                return SetButlerSettings(settings, InstallationID, serverURL, InstallationID.ToString(), Environment.MachineName, "RSIntegrationServer");
            }
        }

        /// <summary>
        /// Values already in LocalStorage/ButlerSettings.xml survive unless replaced below. The
        /// merged object is returned, not saved.
        /// </summary>
        private PriroRia.Data.IButlerSettings SetButlerSettings(List<ComponentSetting> settings, long InstallationID, string serverURL, string installationNumber, string butlerName, string terminalType)
        {
            var butlerSettings = ServerButlerSettings.Load(@"LocalStorage/ButlerSettings.xml");
            butlerSettings.TerminalType = terminalType;
            butlerSettings.JobServerUrl = (serverURL.Contains("://") ? string.Empty : "http://") + serverURL + "/" + installationNumber + "/api/data/";
            butlerSettings.Installation = installationNumber;
            butlerSettings.ButlerName = butlerName;
            // A missing delay becomes an empty string, which int.Parse rejects with a
            // FormatException, so these three settings must be present.
            butlerSettings.CheckForJobDelay = int.Parse(settings.Where(x => x.Id == CHECKFORJOBDELAY_GUID).Select(x => x.Value).FirstOrDefault() ?? "");
            butlerSettings.TryConnectButlerDelay = int.Parse(settings.Where(x => x.Id == TRYCONNECTBUTLERDELAY_GUID).Select(x => x.Value).FirstOrDefault() ?? "");
            butlerSettings.TimeBetweenAliveMessages = int.Parse(settings.Where(x => x.Id == TIMEBETWEENALIVEMESSAGES_GUID).Select(x => x.Value).FirstOrDefault() ?? "");
            butlerSettings.ForwardProxyCredentials = bool.Parse(settings.Where(x => x.Id == FORWARDPROXYCREDENTIALS_GUID).Select(x => x.Value).FirstOrDefault() ?? "false");
            return butlerSettings;
        }

        /// <summary>
        /// Returns a fresh instance with no settings and no worker, so InitializeComponent must be
        /// called on it.
        /// </summary>
        public IComponent Clone()
        {
            return new ButlerService();
        }

        public string ServiceAddress { get; set; }
    }
}
