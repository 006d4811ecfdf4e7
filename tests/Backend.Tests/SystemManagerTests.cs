using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Data;
using Component.ButlerService;
using Library.Data;
using Library.Data.Classes.System;
using MQTTBroker;
using MQTTnet.Server;
using RSSystemManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using Xunit;

namespace Backend.Tests
{
    public class SystemManagerTests
    {
        /// <summary>
        /// Setting ids that RecordingComponent offers as defaults: tests store a value under
        /// StoredId to see it win over the default, while DefaultId is only ever supplied by the
        /// default list.
        /// </summary>
        private static readonly Guid StoredId = new Guid("11111111-0000-4000-8000-000000000001");
        private static readonly Guid DefaultId = new Guid("11111111-0000-4000-8000-000000000002");

        /// <summary>
        /// A component that records the settings it is started with.
        /// </summary>
        private class RecordingComponent : IComponent
        {
            public static readonly Guid Id = new Guid("11111111-0000-4000-8000-000000000000");
            /// <summary>
            /// Null until InitializeComponent runs, so a null after InitializeComponents shows the
            /// component was never started.
            /// </summary>
            public List<ComponentSetting> Settings;
            /// <summary>
            /// Value offered for DefaultId; one test puts a control character here so the merged
            /// configuration cannot be written as XML.
            /// </summary>
            public string Default = "default";
            public Guid ComponentId => Id;
            public string ComponentCaption => "Recording";
            public string ComponentDescription => "";
            public IComponent Clone() => new RecordingComponent();
            public void InitializeComponent(ISystemManager system, List<ComponentSetting> settings, long InstallationID) => Settings = settings;
            /// <summary>
            /// Single throws when the id is absent or appears twice, so each lookup also checks
            /// that the merge left exactly one entry per id.
            /// </summary>
            public string Value(Guid id) => Settings.Single(x => x.Id == id).Value;

            /// <summary>
            /// Both defaults hold "default"; the StoredId entry is expected to lose to a stored
            /// value.
            /// </summary>
            public List<ComponentSetting> GetDefaultComponentSettings() => new List<ComponentSetting>
            {
                new ComponentSetting { ComponentID = Id, Id = StoredId, Value = "default" },
                new ComponentSetting { ComponentID = Id, Id = DefaultId, Value = Default }
            };
        }

        /// <summary>
        /// Minimal ILocalDataStore for LogService; DataDirectory is a delegate so a test can make
        /// it throw instead of returning a path.
        /// </summary>
        private class DataStore : ILocalDataStore
        {
            public Func<string> DataDirectory;
            public string AppDirectory;
            public string GetCurrentDataDirectory() => DataDirectory();
            public string GetApplicationDirectory() => AppDirectory;
            public bool BannerDisabled => false;
            public long StoredInstallationID => 0;
            public string MetaServerAddress => null;
            public string StartupModule => null;
        }

        [Fact]
        public async Task Host_starts_the_sample_installation_and_its_components()
        {
            // Works on a copy so the writes below never touch the sample tree itself.
            var root = Directory.CreateTempSubdirectory("rs").FullName;
            CopyDirectory(Path.Combine(AppContext.BaseDirectory, "../../../../../sample"), root);
            var baseDirectory = Path.Combine(root, "Installation/271883/");
            var configPath = TestHost.ConfigPath(baseDirectory, 271883);
            var port = TestHost.FreePort();
            File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("127.0.0.1:5080", TestHost.Url).Replace(">1883<", $">{port}<"));
            File.WriteAllText(baseDirectory + "Settings.json", File.ReadAllText(baseDirectory + "Settings.json").Replace("http://127.0.0.1:5080", TestHost.Url));

            // Assertions right after this call rely on the start having already rewritten the
            // configuration and written the log.
            Program.Start(baseDirectory, 271883, new List<IComponent> { new ButlerService(), new MQTTBrokerComponent() });
            try
            {
                Assert.DoesNotContain("<Password>", File.ReadAllText(configPath));
                Assert.Contains("MQTTBroker portnumber " + port, File.ReadAllText(baseDirectory + "LocalStorage/logs/271883.log"));
                // Polls for up to 45 seconds; the empty string only marks success, because WaitFor
                // stops on any non-null value.
                Assert.NotNull(TestHost.WaitFor(() => Connects(port) ? "" : null));
                Assert.NotNull(TestHost.WaitFor(() => TestHost.StandIn.Data.Items("271883").FirstOrDefault(x => x["ComputerName"]?.ToString() == System.Environment.MachineName)));
            }
            finally
            {
                // The broker lives in a static, so it is stopped here to free its port and server
                // before later tests.
                await MQTTBrokerComponent.CurrentMQTTServer.StopAsync(new MqttServerStopOptions());
            }
        }

        [Fact]
        public void First_start_writes_a_default_configuration_that_starts()
        {
            // No configuration is passed, so no .config file exists before Initialize.
            var baseDirectory = TestHost.Installation(280001);
            var system = new SystemManager();
            system.Initialize(baseDirectory, 280001);

            using (var stream = File.OpenRead(TestHost.ConfigPath(baseDirectory, 280001)))
                Assert.Equal(280001, ((SystemConfiguration)new XmlSerializer(typeof(SystemConfiguration)).Deserialize(stream)).InstallationID);
            var component = new RecordingComponent();
            // The written default configuration starts no component, so none is returned and
            // Settings stays null.
            Assert.Empty(system.InitializeComponents(new List<IComponent> { component }));
            Assert.Null(component.Settings);
        }

        [Fact]
        public void Configured_component_starts_with_defaults_merged_and_stored_values_kept()
        {
            // Enables RecordingComponent and stores only StoredId = "stored".
            var baseDirectory = TestHost.Installation(280002, TestHost.Config(new[] { RecordingComponent.Id }, (RecordingComponent.Id, StoredId.ToString(), "stored")));
            var first = new RecordingComponent();
            var system = new SystemManager();
            system.Initialize(baseDirectory, 280002);
            Assert.Single(system.InitializeComponents(new List<IComponent> { first }));
            Assert.Equal("stored", first.Value(StoredId));
            Assert.Equal("default", first.Value(DefaultId));

            var configPath = TestHost.ConfigPath(baseDirectory, 280002);
            // By now only the merged DefaultId entry holds "default" in the file, so this edit
            // shows the merged default was written back and is read on the next start in place of
            // the component's own default.
            File.WriteAllText(configPath, File.ReadAllText(configPath).Replace(">default<", ">changed<"));
            var again = new RecordingComponent();
            system = new SystemManager();
            system.Initialize(baseDirectory, 280002);
            system.InitializeComponents(new List<IComponent> { again });
            Assert.Equal("changed", again.Value(DefaultId));
            // Still two entries: merging defaults again adds no duplicates.
            Assert.Equal(2, again.Settings.Count);
        }

        [Fact]
        public void A_configuration_that_fails_to_serialize_stays_as_stored()
        {
            var baseDirectory = TestHost.Installation(280005, TestHost.Config(new[] { RecordingComponent.Id }, (RecordingComponent.Id, StoredId.ToString(), "stored")));
            var system = new SystemManager();
            system.Initialize(baseDirectory, 280005);
            // XML holds no control character, so writing the merged defaults fails.
            system.InitializeComponents(new List<IComponent> { new RecordingComponent { Default = "bell\u0007" } });

            // A fresh manager rereads the file; a single stored setting shows the failed write
            // left it as it was.
            system = new SystemManager();
            system.Initialize(baseDirectory, 280005);
            Assert.Equal("stored", system.GetSystemConfiguration().ComponentSettings.Single().Value);
        }

        [Fact]
        public void Available_installations_are_the_numeric_configuration_names()
        {
            // An empty configuration only creates 280003.config next to the files written below.
            var baseDirectory = TestHost.Installation(280003, new SystemConfiguration());
            var folder = Path.GetDirectoryName(TestHost.ConfigPath(baseDirectory, 280003));
            File.WriteAllText(Path.Combine(folder, "42.config"), "");
            File.WriteAllText(Path.Combine(folder, "abc.config"), "");
            File.WriteAllText(Path.Combine(folder, "43.txt"), "");

            // Only .config files with a numeric name count, so abc.config and 43.txt are skipped,
            // leaving 42 and 280003.
            Assert.Equal(new[] { 42L, 280003L }, new SystemManager().GetAllAvailableInstallationID(baseDirectory).OrderBy(x => x));
        }

        [Fact]
        public void Password_is_encrypted_on_disk_and_reads_back()
        {
            var baseDirectory = TestHost.Installation(280004, new SystemConfiguration { Password = "s3cret-word" });
            var system = new SystemManager();
            system.Initialize(baseDirectory, 280004);

            var text = File.ReadAllText(TestHost.ConfigPath(baseDirectory, 280004));
            Assert.DoesNotContain("s3cret-word", text);
            Assert.Contains("EncryptedData", text);
            // Read back twice: from the manager that encrypted the value, then from a new manager
            // decrypting the file.
            Assert.Equal("s3cret-word", system.GetSystemConfiguration().Password);
            system = new SystemManager();
            system.Initialize(baseDirectory, 280004);
            Assert.Equal("s3cret-word", system.GetSystemConfiguration().Password);

            // Under another user's application data the key differs: the start fails and writes nothing.
            var dataHome = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("data").FullName);
                Assert.ThrowsAny<Exception>(() => new SystemManager().Initialize(baseDirectory, 280004));
            }
            finally
            {
                // Restored even when the assertion fails, because the starts below and later tests
                // need the original key.
                System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            }
            // The failed start left the file unchanged, so the original key still decrypts it.
            system = new SystemManager();
            system.Initialize(baseDirectory, 280004);
            Assert.Equal("s3cret-word", system.GetSystemConfiguration().Password);
        }

        [Fact]
        public void Log_directory_falls_back_from_version_helper_to_data_then_application_then_local_data()
        {
            var chosen = Directory.CreateTempSubdirectory("log").FullName;
            var data = Directory.CreateTempSubdirectory("data").FullName;
            var app = Directory.CreateTempSubdirectory("app").FullName;
            var service = new LogService();
            try
            {
                // First choice: the directory named by this environment variable, with logs
                // appended.
                System.Environment.SetEnvironmentVariable("RSPRODUCTION_LOG_DIRECTORY", chosen);
                Assert.Equal(Path.Combine(chosen, "logs"), service.GetLogDirectory(new DataStore { DataDirectory = () => data, AppDirectory = app }));
            }
            finally
            {
                // Cleared so the remaining cases fall through to the data store.
                System.Environment.SetEnvironmentVariable("RSPRODUCTION_LOG_DIRECTORY", null);
            }
            Assert.Equal(Path.Combine(data, "logs"), service.GetLogDirectory(new DataStore { DataDirectory = () => data, AppDirectory = app }));
            // A throwing data directory falls back to the application directory.
            Assert.Equal(Path.Combine(app, "logs"), service.GetLogDirectory(new DataStore { DataDirectory = () => throw new IOException(), AppDirectory = app }));
            // A data directory that does not exist skips the application directory as well and
            // ends in local application data.
            Assert.Equal(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "logs"),
                service.GetLogDirectory(new DataStore { DataDirectory = () => Path.Combine(data, "missing"), AppDirectory = app }));
        }

        /// <summary>
        /// True once something accepts a TCP connection on the loopback port; a refused connection
        /// surfaces as SocketException.
        /// </summary>
        private static bool Connects(int port)
        {
            try
            {
                using (var client = new TcpClient())
                    client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Recreates every subfolder of from under to; File.Copy throws when a target already
        /// exists, so to is expected to be empty.
        /// </summary>
        private static void CopyDirectory(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
