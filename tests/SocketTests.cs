/*
 * One socket message as a client sends it: integrations registered, one worker per registered
 * integration of each request, one reply; and discovery over UDP.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace VisionMitetoTests
{
    /// <summary>
    /// Sends raw socket messages and checks how the reply is built: which integrations answer, how
    /// deprecated or unknown request types and malformed text are answered, and that the service
    /// keeps serving after an error. Discovery is checked by sending a UDP datagram and reading
    /// back the announcement.
    /// </summary>
    public class SocketTests
    {
        [Fact]
        public void EachRegisteredIntegrationOfARequestAnswers()
        {
            using (var service = new RunningService())
            {
                // Only a and b are registered in this message, so the third id gets no answer.
                JObject reply = JObject.Parse(service.Send("{\"integrations\": [{\"_id\": \"a\"}, {\"_id\": \"b\"}], " +
                    "\"request\": [{\"request_id\": \"r1\", \"type\": \"sentin\", \"integration_id\": [\"a\", \"b\", \"never-registered\"]}]}"));

                Assert.Equal("sentin", (string)reply["type"]);
                // The ids are sorted, so the check does not depend on the order in which answers
                // arrive.
                Assert.Equal(new[] { "a", "b" }, reply["response"].Select(answer => (string)answer["integration_id"]).OrderBy(id => id));
                Assert.All(reply["response"], answer => Assert.Equal("deprecated", (string)answer["error"]));
                // With two answers in one reply, the joined array must not end in a comma.
                Assert.DoesNotContain(",]", service.Send("{\"integrations\": [{\"_id\": \"a\"}, {\"_id\": \"b\"}], " +
                    "\"request\": [{\"request_id\": \"r2\", \"type\": \"appointmenttypes\", \"integration_id\": [\"a\", \"b\"]}]}"));
            }
        }

        [Fact]
        public void UnsupportedTypesAreDeprecatedAndUnknownOnesHaveNoApi()
        {
            using (var service = new RunningService())
            {
                Assert.Equal("deprecated", (string)service.Ask("addpatient")["error"]);
                Assert.Equal("no such API", (string)service.Ask("nosuchtype")["error"]);
                Assert.Equal("no such API", (string)service.Ask("")["error"]);
                Assert.Equal("no such API", (string)service.Ask("")["error"]);
            }
        }

        [Fact]
        public void TextThatIsNotJsonGetsAnErrorAndTheNextMessageIsServed()
        {
            using (var service = new RunningService())
            {
                // The error text only needs to be non-empty; the next ask shows the socket still
                // serves.
                Assert.NotEmpty(JObject.Parse(service.Send("{\"bad"))["error"]);
                Assert.Equal("deprecated", (string)service.Ask("sentin")["error"]);
            }
        }

        [Fact]
        public void DiscoveryAnswersTheSenderWithNamePortAndSites()
        {
            // Binding to port 0 on loopback lets the system pick a free port, which the answer is
            // sent back to.
            using (var service = new RunningService())
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = 200;
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] answer = null;
                // Each try waits up to 200 ms, so 25 tries give the service about five seconds to
                // start answering.
                for (int attempt = 0; answer == null && attempt < 25; attempt++)
                {
                    udp.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 31337));
                    try
                    {
                        answer = udp.Receive(ref from);
                    }
                    catch (SocketException)
                    {
                    }
                }

                JObject announced = JObject.Parse(Encoding.ASCII.GetString(answer));
                Assert.Equal("VISION-LA", (string)announced["integration"]);
                // The announced port is this run's TCP port, and the sites come from the settings
                // text.
                Assert.Equal(service.Port, (int)announced["port"]);
                Assert.Equal(new[] { "north", "south" }, announced["sites"].Values<string>());
            }
        }
    }
}
