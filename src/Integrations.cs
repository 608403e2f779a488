/*
 * Publishes one keyless string message to a Kafka topic, building and disposing a new producer on
 * each call; servers is the bootstrap server list.
 */
using Confluent.Kafka;
using System;
using System.Runtime.InteropServices;

namespace RPAUtils
{
    [ComVisible(true)]
    [ProgId("RPAUtils.Integrations")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("2332952D-02AC-41A9-9DF2-32B8CFAA318B")]
    public class Integrations
    {
        public void SendToKafka(string servers, string topic, string message)
        {
            var config = new ProducerConfig { BootstrapServers = servers };

            using (var producer = new ProducerBuilder<Null, string>(config).Build())
            {
                producer.Produce(topic, new Message<Null, string> { Value = message});
                // Produce only queues the message, so Flush waits up to ten seconds for delivery
                // before disposal.
                producer.Flush(TimeSpan.FromSeconds(10));
            }
        }
    }
}
