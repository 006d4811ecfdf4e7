/*
 * Hosts an MQTT broker inside the application and links it both ways with MQTTManager. Messages
 * that clients publish to the broker become external MQTTMessages added to MQTTManager. Every
 * message added there raises a handler. That handler republishes internal, unhandled messages
 * through the broker, then mirrors the payload into a per-topic data-model tag and, where the tag
 * persists, into its IO metric. The broker is created and wired in InitializeComponent but started
 * only later, on a background task.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils;
using Library.Data;
using Library.MQTT;
using Unity;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MQTTBroker
{
    public class MQTTBrokerComponent : IComponent
    {
        /// <summary>
        /// Model type id passed to GetItems and CreateNew when tags for topics are looked up or
        /// created.
        /// </summary>
        private readonly Guid MQTT_DATA_TAG_GUID = Guid.Parse("47320308-7129-4614-909a-2299411ed8b1");

        private Task startMQTTServer;

        public Guid ComponentId
        {
            get { return Guid.Parse("744b5d48-a323-45a7-9a72-5fd5f3836a50"); }
        }

        public string ComponentCaption
        {
            get { return "MQTT Server Broker component"; }
        }

        private ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment Environment
        {
            get { return ALNEVIO.RSProduction.Framework.UI.Model.Environment.Current; }
        }

        public string ComponentDescription
        {
            get { return ""; }
        }

        public IComponent Clone()
        {
            return new MQTTBrokerComponent();
        }

        public List<ComponentSetting> GetDefaultComponentSettings()
        {
            return new List<ComponentSetting> {
                new ComponentSetting {
                    ComponentID = ComponentId,
                    Id =Guid.Parse("fb893f3c-d62f-43c9-8ba8-d7027e09d333"),
                    SettingName = "MQTTPort",
                    Value = ""
                }
            };
        }

        /// <summary>
        /// Static, so the broker is shared by all instances; each InitializeComponent call replaces
        /// it.
        /// </summary>
        public static MqttServer CurrentMQTTServer { get; set; }

        /// <summary>
        /// The port comes from the MQTTPort setting. If that value does not parse, as with its
        /// empty default, the port is installationID minus 270000: for example 271883 gives 1883. A
        /// result outside 1 to 65535, such as 270000 giving 0, falls back to 1883. The server is
        /// started only after a loop on a background task sees the framework initialized, polling
        /// every ten seconds.
        /// </summary>
        public void InitializeComponent(ISystemManager system, List<ComponentSetting> settings, long installationID)
        {
            MqttServerOptions options = new MqttServerOptions();
            CurrentMQTTServer = new MqttServerFactory().CreateMqttServer(options);

            int portNumber;
            if (!Int32.TryParse(settings.Where(x => x.Id == Guid.Parse("fb893f3c-d62f-43c9-8ba8-d7027e09d333")).Select(x => x.Value).FirstOrDefault(), out portNumber))
            {
                portNumber = (int)installationID - 270000;
                if (portNumber < 1 || portNumber > 65535)
                {
                    portNumber = 1883;
                }
            }
            system.Log.Information("MQTTBroker portnumber " + portNumber.ToString(), "MQTTBrokerComponent.InitializeComponent");

            options.DefaultEndpointOptions.IsEnabled = true;
            options.DefaultEndpointOptions.Port = portNumber;


            MQTTManager.Current.MqttMessageAddedTrigger += Current_MqttMessageAddedTrigger;
            CurrentMQTTServer.InterceptingPublishAsync += e =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(e.ApplicationMessage.Topic))
                    {
                        return Task.CompletedTask;
                    }

                    SendMessage(e.ApplicationMessage);
                }
                catch (Exception ex)
                {
                    Environment.Log.UnhandledException(ex, "MQTTBrokerComponent");
                }
                return Task.CompletedTask;
            };

            startMQTTServer = Task.Run(() =>
            {
                while (Environment == null || !Environment.FrameworkInitialized)
                {
                    Thread.Sleep(10 * 1000);
                }

                CurrentMQTTServer.StartAsync();
            });
        }

        private void Current_MqttMessageAddedTrigger(object sender, MqttMessageAddedEventArgs e)
        {
            Environment.Log.Information("Topic: " + e.Message.Topic + " created: " + e.Message.MessageCreated + " payload: " + e.Message.Payload, "MQTTMessage");

            // External messages came from the broker, so they are not injected back into it;
            // Handled keeps a message from being published twice.
            if (!e.Message.ExternalMessage && !e.Message.Handled)
            {
                var mqttMessage = new MqttApplicationMessageBuilder()
                    .WithTopic(e.Message.Topic)
                    .WithPayload(e.Message.Payload)
                    .WithContentType("application/json")
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce)
                    .Build();

                // Waited for, so a failed publish reaches the caller and the message stays unhandled.
                CurrentMQTTServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(mqttMessage)).Wait();

                e.Message.Handled = true;
            }
            // Runs for every message, internal or external, handled or not.
            HandleMessage(e.Message);
        }

        /// <summary>
        /// Topic-to-tag cache filled by GetOrCreateTag; entries are never removed.
        /// </summary>
        private Dictionary<string, object> topicsTags = new Dictionary<string, object>();

        private void HandleMessage(MQTTMessage message)
        {
            var tag = GetOrCreateTag(message);
            UpdateDataModelWithMessage(tag, message);
            UpdateIOMetric(tag, message);
        }

        private void UpdateDataModelWithMessage(dynamic tag, MQTTMessage message)
        {
            // When syncing is off, no save happens. The tag is still created and cached, and the
            // metric is still updated.
            if (Environment.Settings.MQTTSettings.SyncMessagesInModel)
            {
                tag.LastUpdated = message.MessageCreated;
                tag.Value = message.Payload;

                Environment.Model.Save(tag);
            }
        }

        private dynamic GetOrCreateTag(MQTTMessage message)
        {
            dynamic tag;
            if (!topicsTags.TryGetValue(message.Topic, out tag))
            {
                tag = Environment.Model.GetItems(MQTT_DATA_TAG_GUID, true).FirstOrDefault(x => x.Topic == message.Topic);

                if (tag == null)
                {
                    // A new tag is persisted only through the Save in UpdateDataModelWithMessage.
                    tag = Environment.Model.CreateNew(MQTT_DATA_TAG_GUID);
                    tag.Topic = message.Topic;
                }

                topicsTags.Add(message.Topic, tag);
            }

            return tag;
        }

        private void UpdateIOMetric(dynamic tag, MQTTMessage message)
        {
            try
            {
                // PropertyExist is checked first so tags without a Persist member are skipped.
                if (TypeHelper.PropertyExist(tag, "Persist") && tag.Persist && tag.IOMetric != null)
                {
                    double val;
                    // A comma is turned into a dot, so "3,5" parses as 3.5. A payload that does
                    // not parse adds no measure.
                    if (double.TryParse(message.Payload.Replace(',','.'), NumberStyles.Any, CultureInfo.InvariantCulture, out val))
                    {
                        Environment.Container.Resolve<ALNEVIO.RSProduction.Framework.Services.IIOMetricServiceClient>().AddMeasure(tag.IOMetric, message.MessageCreated, val);
                    }
                }
            }
            catch (Exception ex)
            {
                Environment.Log.UnhandledException(ex, "UpdateIOMetric");
            }


        }

        private void SendMessage(MqttApplicationMessage applicationMessage)
        {
            // ExternalMessage set to true stops Current_MqttMessageAddedTrigger from injecting
            // this message back into the broker.
            MQTTMessage message = new MQTTMessage
            {
                Topic = applicationMessage.Topic,
                Payload = Encoding.UTF8.GetString(applicationMessage.Payload),
                MessageCreated = RSDateTime.Now,
                ExternalMessage = true,
            };

            MQTTManager.Current.AddMessage(message);
        }
    }
}
