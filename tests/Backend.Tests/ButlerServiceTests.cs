/*
 * Starts the system with ButlerService as its only component and checks what it does unaided: it
 * registers at the job server, runs the jobs served for the installation and posts their results
 * back. Component settings go through TestHost.Config under the TestHost.Butler component, keyed
 * by the setting ids held in the constants. Outcomes are awaited with TestHost.WaitFor because the
 * butler keeps working after Program.Start returns. The last test covers ServerButlerSettings on
 * its own.
 */
using Component.ButlerService;
using Library.Data;
using RSSystemManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace Backend.Tests
{
    public class ButlerServiceTests
    {
        private const string IntegrationServer = "ecb76143-7035-4f59-9947-e1dd507c49f8";
        private const string CheckForJobDelay = "859299ae-840a-460c-aa5d-6914909c6d01";

        /// <summary>
        /// Yields the job only once the server marks it executed. Until then it returns null, which
        /// keeps WaitFor waiting.
        /// </summary>
        private static JsonObject Item(string installation, string id)
        {
            return TestHost.StandIn.Data.Items(installation).FirstOrDefault(x => x["ID"].ToString() == id && x["Executed"]?.GetValue<bool>() == true);
        }

        [Fact]
        public void Started_butler_registers_runs_served_jobs_and_reports_them()
        {
            var baseDirectory = TestHost.Installation(272001, TestHost.Config(new[] { TestHost.Butler }, (TestHost.Butler, IntegrationServer, TestHost.Url)));
            Program.Start(baseDirectory, 272001, new List<IComponent> { new ButlerService() });

            var done = TestHost.WaitFor(() => Item("272001", "a1000000-0000-4000-8000-000000000011"));
            Assert.Equal("3", done["Result"]?.ToString());
            Assert.True(done["Succeeded"].GetValue<bool>());
            var failed = TestHost.WaitFor(() => Item("272001", "a1000000-0000-4000-8000-000000000012"));
            Assert.False(failed["Succeeded"].GetValue<bool>());
            Assert.Contains("no luck", failed["Error"].ToString());

            // The butler registers under the machine name. Its settings file in LocalStorage under
            // the base directory holds the URL built from the configured server and the
            // installation id, plus the terminal type RSIntegrationServer.
            Assert.Contains(TestHost.StandIn.Data.Items("272001"), x => x["ComputerName"]?.ToString() == System.Environment.MachineName);
            var saved = ServerButlerSettings.Load(Path.Combine(baseDirectory, "LocalStorage/ButlerSettings.xml"));
            Assert.Equal(TestHost.Url + "/272001/api/data/", saved.JobServerUrl);
            Assert.Equal("RSIntegrationServer", saved.TerminalType);
            Assert.NotNull(saved.InstanceID);
        }

        [Fact]
        public void Production_server_settings_name_the_installation_and_the_butler()
        {
            // Three butler settings: True, the server host without its scheme, and the name
            // fuel-7. With them the butler registers in fuel-7's data, reporting the installation
            // id as its computer name and RSProductionServer as its terminal type.
            var baseDirectory = TestHost.Installation(272002, TestHost.Config(new[] { TestHost.Butler },
                (TestHost.Butler, "55d72aef-90ee-4504-affa-b002e19f7c61", "True"),
                (TestHost.Butler, "df112001-cfef-4bab-84e6-9072b1320294", TestHost.Url.Replace("http://", "")),
                (TestHost.Butler, "8e9ecf88-5fec-4b5a-bc2e-053ffa7c22dc", "fuel-7")));
            Program.Start(baseDirectory, 272002, new List<IComponent> { new ButlerService() });

            var butler = TestHost.WaitFor(() => TestHost.StandIn.Data.Items("fuel-7").FirstOrDefault(x => x["TerminalType"] != null));
            Assert.Equal("272002", butler["ComputerName"].ToString());
            Assert.Equal("RSProductionServer", butler["TerminalType"].ToString());
            Assert.Equal("fuel-7", butler["Installation"].ToString());
        }

        [Fact]
        public void A_delay_setting_without_a_number_fails_the_start()
        {
            var baseDirectory = TestHost.Installation(272003, TestHost.Config(new[] { TestHost.Butler },
                (TestHost.Butler, IntegrationServer, TestHost.Url), (TestHost.Butler, CheckForJobDelay, "")));

            // An empty delay value fails number parsing during Program.Start, so the start throws
            // FormatException instead of going on with a default.
            Assert.Throws<FormatException>(() => Program.Start(baseDirectory, 272003, new List<IComponent> { new ButlerService() }));
        }

        [Fact]
        public void Saved_butler_settings_load_back_with_the_delay_floor()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("butler").FullName, "ButlerSettings.xml");
            var settings = ServerButlerSettings.Load(path);
            settings.InstanceID = Guid.NewGuid();
            settings.JobServerUrl = "http://server/1/api/data/";
            settings.CheckForJobDelay = 1000;
            settings.TimeBetweenAliveMessages = 1000;
            settings.Save();

            var loaded = ServerButlerSettings.Load(path);
            Assert.Equal(settings.InstanceID, loaded.InstanceID);
            Assert.Equal("http://server/1/api/data/", loaded.JobServerUrl);
            // A saved delay of 1000 loads back as 5000, so CheckForJobDelay has a floor of 5000.
            // TimeBetweenAliveMessages is kept at 1000.
            Assert.Equal(5000, loaded.CheckForJobDelay);
            Assert.Equal(1000, loaded.TimeBetweenAliveMessages);
            Assert.Equal(path, loaded.Settingspath);
        }
    }
}
