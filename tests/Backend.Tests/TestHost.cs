using Library.Data;
using Library.Data.Classes.System;
using StandInServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;

// The program keeps its environment in statics (Environment.Current, the MQTT manager), as one
// process runs one installation: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Lays out installations as the host program reads them, and runs one stand-in server (with
    /// standin-data.json) for all tests.
    /// </summary>
    internal static class TestHost
    {
        public static readonly Guid Butler = new Guid("9c9430d7-fa51-4126-b08e-2d6238e9c928");
        public static readonly Guid Mqtt = new Guid("744b5d48-a323-45a7-9a72-5fd5f3836a50");

        /// <summary>
        /// Started on first use and never stopped; port 0 lets the system choose a free port, which
        /// Url then reports.
        /// </summary>
        private static readonly Lazy<StandIn> standIn = new Lazy<StandIn>(() =>
        {
            var server = StandIn.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", Path.Combine(AppContext.BaseDirectory, "standin-data.json") });
            // Blocks until the server listens, so Urls holds the address it is bound to.
            server.App.StartAsync().Wait();
            return server;
        });

        public static StandIn StandIn => standIn.Value;

        public static string Url => StandIn.App.Urls.First();

        /// <summary>
        /// root/InstallationConfiguration/id.config (when given) and the base directory
        /// root/Installation/id/ with its Settings.json and DataModel.json.
        /// </summary>
        public static string Installation(long id, SystemConfiguration config = null, string settings = null, string dataModel = "[]")
        {
            var root = Directory.CreateTempSubdirectory("rs").FullName;
            // Ends with a slash because callers append file names to it directly.
            var baseDirectory = Path.Combine(root, "Installation", id.ToString()) + "/";
            Directory.CreateDirectory(baseDirectory);
            Directory.CreateDirectory(Path.Combine(root, "InstallationConfiguration"));
            // Without a config no .config file is written, as on a first start.
            if (config != null)
                using (var stream = File.Create(ConfigPath(baseDirectory, id)))
                    new XmlSerializer(typeof(SystemConfiguration)).Serialize(stream, config);
            File.WriteAllText(baseDirectory + "Settings.json", settings ?? Settings());
            File.WriteAllText(baseDirectory + "DataModel.json", dataModel);
            return baseDirectory;
        }

        public static string ConfigPath(string baseDirectory, long id)
        {
            // For example, /tmp/rsX/Installation/7/ gives
            // /tmp/rsX/InstallationConfiguration/7.config.
            return Path.GetFullPath(baseDirectory + "../../InstallationConfiguration/" + id + ".config");
        }

        public static string Settings(string energySettings = "{}", bool syncMessages = true, string apiUrl = null)
        {
            return $@"{{ ""Installation"": {{ ""ID"": ""{Guid.NewGuid()}"" }}, ""IOMetricApiUrl"": ""{apiUrl ?? Url + "/IOMetricAPI/"}"",
                ""MQTTSettings"": {{ ""SyncMessagesInModel"": {(syncMessages ? "true" : "false")} }}, ""EnergySettings"": {energySettings} }}";
        }

        /// <summary>
        /// A configuration that starts these components, with these settings (component, id, value).
        /// </summary>
        public static SystemConfiguration Config(Guid[] components, params (Guid Component, string Id, string Value)[] settings)
        {
            // Setting ids arrive as strings and are parsed with new Guid, which throws on a
            // malformed id.
            return new SystemConfiguration
            {
                PluginManagers = components.ToList(),
                ComponentSettings = settings.Select(x => new ComponentSetting { ComponentID = x.Component, Id = new Guid(x.Id), Value = x.Value }).ToList()
            };
        }

        public static int FreePort()
        {
            // Port 0 asks the operating system for a free port, which is read back after Start;
            // stopping the listener releases it for the test to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Calls value every 200 ms until it returns non-null or the seconds run out; the last
        /// result is returned, which is null on timeout, so callers assert NotNull.
        /// </summary>
        public static T WaitFor<T>(Func<T> value, int seconds = 45) where T : class
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            T result;
            while ((result = value()) == null && DateTime.UtcNow < until)
                Thread.Sleep(200);
            return result;
        }
    }
}
