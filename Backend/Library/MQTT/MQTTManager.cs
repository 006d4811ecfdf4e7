using System;

namespace Library.MQTT
{
    /// <summary>
    /// A message on an MQTT topic; an external one came in from a client of the broker.
    /// </summary>
    public class MQTTMessage
    {
        public string Topic { get; set; }
        public string Payload { get; set; }
        public DateTime MessageCreated { get; set; }
        public bool ExternalMessage { get; set; }
        public bool Handled { get; set; }
    }

    public class MqttMessageAddedEventArgs : EventArgs
    {
        public MQTTMessage Message { get; set; }
    }

    /// <summary>
    /// The program's MQTT messages: each message added is handed to those that listen.
    /// </summary>
    public class MQTTManager
    {
        public static MQTTManager Current { get; } = new MQTTManager();

        public event EventHandler<MqttMessageAddedEventArgs> MqttMessageAddedTrigger;

        public void AddMessage(MQTTMessage message)
        {
            MqttMessageAddedTrigger?.Invoke(this, new MqttMessageAddedEventArgs { Message = message });
        }
    }
}
