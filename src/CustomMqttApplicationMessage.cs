using System;
using MQTTnet;

namespace localMQTT
{
    /// <summary>
    /// Subclass adds arrival time so received messages can be ordered by when they came in.
    /// </summary>
    public class CustomMqttApplicationMessage : MqttApplicationMessage
    {
        public CustomMqttApplicationMessage()
        {
            // Inicializar la propiedad Timestamp con la fecha y hora actual
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// Local time, not UTC, so ordering can jump across daylight-saving changes.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
