/*
 * Listens on the port taken from the global settings and, for each received message string, starts
 * a new thread that runs a VisionMitetoSocketParser with that message, the reply socket, the log
 * and the shared settings.
 */
using System.Net.Sockets;
using System.Threading;
using Integrate.SharedFunctions;

namespace IntegrateVisionMitetoService
{
    internal class VisionMitetoSocketServer : AsyncSocketServer
    {
        private readonly VisionMitetoGlobalSettings _globalSettings;

        public VisionMitetoSocketServer(Log log, VisionMitetoGlobalSettings globalSettings)
        {
            RunningLog = log;
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            StartListening(_globalSettings.GetPort());
        }

        protected override void ParseReceivedMessage(Socket handlerSocket, string socketReceiveString)
        {
            var socketParserThread = new Thread(new VisionMitetoSocketParser(socketReceiveString, handlerSocket, RunningLog, _globalSettings).Start);
            socketParserThread.Start();
        }
    }
}
