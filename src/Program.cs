/*
 * Hands one service instance to the service control manager. ServiceBase.Run blocks until the
 * service stops, so the process lives exactly as long as the service.
 */
using System.ServiceProcess;
using Newtonsoft.Json;
using ADODB;
using Integrate.SharedFunctions;
using IntegrateVisionMitetoService.Interfaces;

namespace IntegrateVisionMitetoService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[]
            {
                new IntegrateVisionMitetoService()
            });
        }
    }
}
