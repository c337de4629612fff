/*
 * Replacement, written from its callers, for the maker's shared library: not the real thing.
 * The UDP responder that answers discovery, the TCP server that hands each client's message to a
 * parser, and the parser's base, which builds the one reply.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Integrate.SharedFunctions
{
    public class SharedUdpAnnouncer
    {
        private readonly int _port;
        private readonly string _integrationName;
        private readonly Log _log;
        private readonly BaseGlobalSettings _settings;
        private readonly IPAddress _bindAddress;

        /// <summary>
        /// Without a bind address, every address of the machine is bound.
        /// </summary>
        public SharedUdpAnnouncer(int port, string integrationName, Log log, BaseGlobalSettings settings, IPAddress bindAddress)
        {
            _port = port;
            _integrationName = integrationName;
            _log = log;
            _settings = settings;
            _bindAddress = bindAddress ?? IPAddress.Any;
        }

        /// <summary>
        /// Answers every datagram, to its sender only, with the integration's name, TCP port and
        /// sites, until the service monitor signals the threads to stop.
        /// </summary>
        public void Start()
        {
            WaitHandle stopSignal = IntegrateServiceMonitor.Instance.StopSignal;
            try
            {
                using (var udp = new UdpClient(new IPEndPoint(_bindAddress, _port)))
                {
                    while (!stopSignal.WaitOne(0))
                    {
                        if (!udp.Client.Poll(200000, SelectMode.SelectRead))
                        {
                            continue;
                        }
                        var sender = new IPEndPoint(IPAddress.Any, 0);
                        udp.Receive(ref sender);
                        string answer = JsonConvert.SerializeObject(new
                        {
                            Integration = _integrationName,
                            Port = _settings.GetPort(),
                            Sites = _settings.Sites.Select(site => site.Name)
                        });
                        byte[] reply = Encoding.ASCII.GetBytes(answer);
                        udp.Send(reply, reply.Length, sender);
                    }
                }
            }
            catch (SocketException e)
            {
                _log.LogError("SharedUdpAnnouncer", $"UDP port {_port}: {e.Message}");
            }
            _log.LogMessage("SharedUdpAnnouncer", "UDP announcer stopped");
        }
    }

    public abstract class AsyncSocketServer
    {
        private volatile bool _stopped;

        public Log RunningLog { get; set; }

        /// <summary>
        /// Accepts clients until Stop, each on a pool thread that reads the client's message to the
        /// end of its sending side and hands it on with the socket.
        /// </summary>
        public void StartListening(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                RunningLog.LogError("AsyncSocketServer", $"TCP port {port}: {e.Message}");
                return;
            }
            RunningLog.LogMessage("AsyncSocketServer", $"Listening on port {port}");
            while (!_stopped)
            {
                if (listener.Server.Poll(200000, SelectMode.SelectRead))
                {
                    Socket client = listener.AcceptSocket();
                    ThreadPool.QueueUserWorkItem(_ => Receive(client));
                }
            }
            listener.Stop();
            RunningLog.LogMessage("AsyncSocketServer", $"Stopped listening on port {port}");
        }

        public void Stop()
        {
            _stopped = true;
        }

        protected abstract void ParseReceivedMessage(Socket handlerSocket, string socketReceiveString);

        private void Receive(Socket client)
        {
            var message = new MemoryStream();
            var buffer = new byte[8192];
            try
            {
                int read;
                while ((read = client.Receive(buffer)) > 0)
                {
                    message.Write(buffer, 0, read);
                }
            }
            catch (SocketException e)
            {
                RunningLog.LogError("AsyncSocketServer", $"Client lost: {e.Message}");
                client.Close();
                return;
            }
            ParseReceivedMessage(client, Encoding.UTF8.GetString(message.ToArray()));
        }
    }

    public class BaseSocketParser
    {
        public Log RunningLog { get; set; }

        public object ReceivedJson { get; set; }

        public Socket ConnSocket { get; set; }

        public ErrorGenerator SharedErrorGenny { get; set; }

        /// <summary>
        /// The one reply: the request type, and every body (each already a comma-joined list of
        /// JSON values) in one JSON array.
        /// </summary>
        protected string ReponseJsonApis(string requestType, List<string> responseBodies)
        {
            return "{\"type\":" + JsonConvert.ToString(requestType) + ",\"response\":[" + string.Join(",", responseBodies.Where(body => body.Length > 0)) + "]}";
        }
    }
}
