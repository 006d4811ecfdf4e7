/*
 * Starts the system with the MQTT broker component and talks to it as an ordinary MQTTnet client
 * on the local address. Published topics become items of the Tag entity type in the model. Tags
 * linked to an IO metric also feed the IO-metric client's queue, and messages added to
 * MQTTManager.Current go out to subscribers. Each test stops the broker held in
 * MQTTBrokerComponent.CurrentMQTTServer in finally, so it is stopped even when an assertion fails.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Library.Data;
using Library.MQTT;
using MQTTBroker;
using MQTTnet;
using MQTTnet.Server;
using RSSystemManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity;
using Xunit;

namespace Backend.Tests
{
    public class MQTTBrokerTests
    {
        private static readonly Guid Tag = new Guid("47320308-7129-4614-909a-2299411ed8b1");
        private const string PortSetting = "fb893f3c-d62f-43c9-8ba8-d7027e09d333";

        /// <summary>
        /// The metric measures Power. The tag listens on meter/power, is persisted, and feeds that
        /// metric.
        /// </summary>
        private const string DataModel = @"[
            { ""ID"": ""d0000000-0000-4000-8000-000000000001"", ""Caption"": ""Meter"", ""PhysicalQuantity"": { ""Name"": ""Power"" } },
            { ""ID"": ""d0000000-0000-4000-8000-000000000002"", ""EntityTypeID"": ""47320308-7129-4614-909a-2299411ed8b1"",
              ""Topic"": ""meter/power"", ""Persist"": true, ""IOMetric"": { ""ID"": ""d0000000-0000-4000-8000-000000000001"" } } ]";

        /// <summary>
        /// Settings are passed on to TestHost.Config for the TestHost.Mqtt component. With none,
        /// the broker takes its port from the installation id.
        /// </summary>
        private static IEnvironment StartBroker(long installationId, string dataModel = "[]", params (Guid, string, string)[] settings)
        {
            var system = Program.Start(TestHost.Installation(installationId, TestHost.Config(new[] { TestHost.Mqtt }, settings), dataModel: dataModel),
                installationId, new List<IComponent> { new MQTTBrokerComponent() });
            return system.Container.Resolve<IEnvironment>();
        }

        private static async Task<IMqttClient> Connect(int port)
        {
            var client = new MqttClientFactory().CreateMqttClient();
            var options = new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build();
            // The broker may not be listening yet, so connecting is retried every 500 ms. The
            // filter swallows failures while i is below 60, and the 61st failure propagates,
            // roughly 30 seconds in.
            for (var i = 0; ; i++)
            {
                try
                {
                    await client.ConnectAsync(options);
                    return client;
                }
                catch (Exception) when (i < 60)
                {
                    await Task.Delay(500);
                }
            }
        }

        private static void Stop()
        {
            MQTTBrokerComponent.CurrentMQTTServer.StopAsync(new MqttServerStopOptions()).Wait();
        }

        [Fact]
        public async Task Broker_updates_tags_stores_measures_and_publishes_program_messages()
        {
            var port = TestHost.FreePort();
            var environment = StartBroker(275001, DataModel, (TestHost.Mqtt, PortSetting, port.ToString()));
            try
            {
                var client = await Connect(port);
                var received = new List<string>();
                client.ApplicationMessageReceivedAsync += e =>
                {
                    // The handler runs on the client's receive path, so the list is locked against
                    // the test's reads.
                    lock (received)
                        received.Add(e.ApplicationMessage.Topic + "=" + e.ApplicationMessage.ConvertPayloadToString());
                    return Task.CompletedTask;
                };
                await client.SubscribeAsync("program/out");

                // An unknown topic creates one tag, and the second publish updates its value
                // instead of adding another tag.
                await client.PublishStringAsync("sensor/new", "on");
                await client.PublishStringAsync("sensor/new", "off");
                Assert.NotNull(TestHost.WaitFor(() => environment.Model.GetItems(Tag, false).FirstOrDefault(x => x.Topic == "sensor/new" && x.Value == "off"), 10));
                Assert.Single(environment.Model.GetItems(Tag, true), x => x.Topic == "sensor/new");

                // The payload uses a decimal comma and is stored as 12.5.
                await client.PublishStringAsync("meter/power", "12,5");
                var queue = environment.Container.Resolve<IIOMetricServiceClient>();
                Assert.NotNull(TestHost.WaitFor(() => queue.GetDiskQueueSize() > 0 ? "" : null, 10));
                // The new tag, with its latest value, is saved into DataModel.json in the current
                // directory.
                Assert.Contains(new DataModel(Path.GetFullPath("DataModel.json")).GetItems(Tag, false), x => x.Topic == "sensor/new" && x.Value == "off");
                environment.LicenseHandler.RSEnergyLicense = new RSEnergyLicense { APIKey = "test key" };
                environment.Container.Resolve<IMessenger>().Send(new LicenseLoadedMessage());
                // Measures queued before the licence are posted once it loads. The list is
                // returned only when it is non-empty, which ends the wait.
                var measures = TestHost.WaitFor(() => TestHost.StandIn.Metrics.Measures.Where(x => x.Bucket == "275001").ToList() is var list && list.Count > 0 ? list : null, 10);
                Assert.All(measures, x => Assert.Equal(12.5, x.Value));
                Assert.Equal("d0000000-0000-4000-8000-000000000001", measures[0].Tags["Metric"]);

                // A message added to MQTTManager reaches the subscribed client through the broker.
                MQTTManager.Current.AddMessage(new MQTTMessage { Topic = "program/out", Payload = "hello", MessageCreated = DateTime.Now });
                Assert.NotNull(TestHost.WaitFor(() => { lock (received) return received.Contains("program/out=hello") ? "" : null; }, 10));
            }
            finally
            {
                Stop();
            }
        }

        [Fact]
        public async Task Broker_port_comes_from_the_installation_without_a_setting()
        {
            var port = TestHost.FreePort();
            // With no port setting, installation id 270000 + port gives that port.
            StartBroker(270000 + port);
            try
            {
                await Connect(port);
            }
            finally
            {
                Stop();
            }

            // Id 270000 itself gives 1883, the standard MQTT port.
            StartBroker(270000);
            try
            {
                await Connect(1883);
            }
            finally
            {
                Stop();
            }
        }
    }
}
