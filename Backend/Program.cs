/*
 * Runs one installation's back end as a console process: Main checks the arguments, Start builds
 * everything, and Main then waits for Ctrl+C or process exit and stops the MQTT server. Start
 * works in a fixed order: it sets the working directory, initializes the system manager, loads
 * settings, the data model and language, then publishes the environment and registers the
 * services, and only then starts the components. Start is public and takes the component list, so
 * it can also run without Main.
 */
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Data;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.UI.Services;
using Library.Data;
using MQTTnet.Server;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Unity;
using Environment = ALNEVIO.RSProduction.Framework.UI.Model.Environment;

namespace RSSystemManager
{
    /// <summary>
    /// The host program: starts the back end of one installation and runs until stopped.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments, the second a 64-bit number, for example "Backend /srv/inst
            // 42".
            if (args.Length != 2 || !long.TryParse(args[1], out long installationId))
            {
                Console.Error.WriteLine("Usage: Backend <baseDirectory> <installationId>");
                return 1;
            }

            // Start runs only those of these components that the installation's configuration
            // names.
            Start(args[0], installationId, new List<IComponent> { new Component.ButlerService.ButlerService(), new MQTTBroker.MQTTBrokerComponent() });

            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event keeps the process alive so the MQTT server can be stopped
                // below.
                e.Cancel = true;
                stopped.Set();
            };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();
            stopped.Wait();
            // Waits for the MQTT server, if one was started, to stop before the process exits.
            MQTTBroker.MQTTBrokerComponent.CurrentMQTTServer?.StopAsync(new MqttServerStopOptions()).Wait();
            return 0;
        }

        /// <summary>
        /// Works in the installation's base directory (its Settings.json, DataModel.json and
        /// LocalStorage folder; its configuration lies in ../../InstallationConfiguration):
        /// initializes the system manager, sets up the environment and the services the
        /// components resolve, and starts the configured components among those given.
        /// </summary>
        public static SystemManager Start(string baseDirectory, long installationId, List<IComponent> components)
        {
            // Normalises the path to absolute with exactly one trailing separator: "inst" or
            // "inst/" becomes "/srv/inst/" when run from /srv.
            baseDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)) + Path.DirectorySeparatorChar;
            // This is process-wide, and the relative paths below ("LocalStorage", "Settings.json",
            // "DataModel.json") rely on it.
            Directory.SetCurrentDirectory(baseDirectory);
            Directory.CreateDirectory("LocalStorage");

            var system = new SystemManager();
            // Runs first because the log and container used below come from the system manager.
            system.Initialize(baseDirectory, installationId);

            var settings = Settings.Load("Settings.json");
            // The ID from the command line overrides the one in Settings.json.
            settings.Installation.InstallationID = installationId;
            // An absolute path is kept because DataModel writes to it again on every Save.
            var model = new DataModel(Path.GetFullPath("DataModel.json"));
            var localization = new LocalizationService(model, system.Log, null);
            localization.Initialize();
            // Picks the language item, unsaved ones included, whose Code equals the UI culture
            // name, e.g. "de-DE"; when none does, the fallback language is used. Initialize must
            // run before this.
            localization.SetLanguage(model.GetItems(RSEntityTypes.RSLanguage, true).FirstOrDefault(x => x.Code == CultureInfo.CurrentUICulture.Name) ?? localization.FallbackLanguage);

            var environment = new Environment
            {
                Log = system.Log,
                Container = system.Container,
                Model = model,
                Settings = settings,
                Installation = settings.Installation,
                Localization = localization
            };
            // Set before the components start, so they can read it during their initialization.
            Environment.Current = environment;

            var messenger = new Messenger();
            var container = system.Container;
            // Instances are registered as single shared objects, while IPowerCalculator is a type,
            // so each resolve creates a new PowerCalculator.
            container.RegisterInstance<IEnvironment>(environment);
            container.RegisterInstance<IMessenger>(messenger);
            container.RegisterInstance<ILocalizationService>(localization);
            container.RegisterInstance<ILocalDataStore>(new LocalDataStore { StoredInstallationID = installationId });
            container.RegisterInstance<IBannerService>(new BannerService());
            container.RegisterInstance<IPythonHost>(new PythonHost());
            container.RegisterInstance<IIOMetricServiceClient>(new IOMetricServiceClient(environment, system.Log, messenger, Path.GetFullPath("LocalStorage/IOMetricQueue")));
            container.RegisterType<IPowerCalculator, PowerCalculator>();

            // Components come last so that they can resolve everything registered above;
            // FrameworkInitialized turns true only after all of them return.
            system.InitializeComponents(components);
            environment.FrameworkInitialized = true;
            return system;
        }
    }
}
