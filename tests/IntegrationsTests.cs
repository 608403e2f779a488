/*
 * Starts the kafka-broker helper from the working folder with the topic "orders" and reads the
 * bootstrap address from its first output line. The test sends two messages with SendToKafka and
 * expects the broker to print them in sending order. The broker is killed in every case.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace RPAUtils.Tests
{
    public class IntegrationsTests
    {
        [Fact]
        public void SendToKafkaDeliversEachMessageInOrder()
        {
            var broker = Process.Start(new ProcessStartInfo(Path.GetFullPath("kafka-broker"), "orders")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                string bootstrap = broker.StandardOutput.ReadLine();
                var kafka = new Integrations();
                kafka.SendToKafka(bootstrap, "orders", "first order");
                kafka.SendToKafka(bootstrap, "orders", "second order");

                // ReadLine blocks, so both reads run in a task whose Wait sets the 20-second
                // limit.
                var received = Task.Run(() => broker.StandardOutput.ReadLine() + "|" + broker.StandardOutput.ReadLine());
                Assert.True(received.Wait(20000));
                Assert.Equal("first order|second order", received.Result);
            }
            finally { broker.Kill(); }
        }
    }
}
