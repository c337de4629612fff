/*
 * Parses a JSON message received on a socket, adds or updates each integration account it lists in
 * the global settings, then starts one worker thread for each valid integration of each request.
 * Workers are limited by a semaphore per request type, shared through SemaphoreManager. After
 * every started thread is joined, each request's returns are joined into one body, a single
 * response is built from those bodies and sent, and the socket is shut down. Any exception sends
 * an "error" JSON instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.SocketReturns;

namespace IntegrateVisionMitetoService
{
    using Schemas;

    internal class VisionMitetoSocketParser : BaseSocketParser
    {
        private readonly VisionMitetoGlobalSettings _globalSettings;
        /// <summary>
        /// Request types in this list get a semaphore of 100 slots the first time they are seen,
        /// and any other type gets one slot. Because the semaphore is registered by type name,
        /// later requests of the same type reuse it.
        /// </summary>
        private static readonly string[] _postRequestTypes = new string[] 
        { 
            "arrival" , "ctquestions" , "demographics" , "sentin" , "addappointment" , "cancelappointment", "confirmappoiment" , "addpatient" , "updatepatient" , "addmessagetorecord" , "addclinicalnote"
        };
        /// <summary>
        /// ReceivedJson must hold a JSON string, because Start casts it to string before
        /// deserializing.
        /// </summary>
        public VisionMitetoSocketParser(object received, System.Net.Sockets.Socket sockHandle, Log log, VisionMitetoGlobalSettings globalSettings)
        {
            RunningLog = log;
            ReceivedJson = received;
            ConnSocket = sockHandle;
            SharedErrorGenny = new ErrorGenerator(RunningLog);
            _globalSettings = globalSettings;
        }

        public void Start()
        {
            try{
                dynamic jdeserial = JsonConvert.DeserializeObject<dynamic>((string)ReceivedJson);

                foreach (var workingAccount in jdeserial.integrations)
                {
                    // A CId of null on the looked-up setting marks an account that is not stored
                    // yet, and that case takes the else branch.
                    _globalSettings.GetIntegrationSetting((string)workingAccount._id, out IntegrationSettings existingIgSet);
                    SharedErrorGenny.AddIntegrationSet((string)JsonConvert.SerializeObject(workingAccount));
                    if (existingIgSet.CId !=null)
                    {
                        // The stored CId is kept. Type, data source and credentials are replaced
                        // with the values from the message.
                        IntegrationSettings updatedIgSet = new IntegrationSettings();
                        updatedIgSet.CId = existingIgSet.CId;
                        updatedIgSet.TsId = workingAccount._id;
                        updatedIgSet.Type = workingAccount.type;
                        updatedIgSet.DataSource = workingAccount.datasource;
                        updatedIgSet.UserName = workingAccount.username;
                        updatedIgSet.Password = workingAccount.password;

                        _globalSettings.UpdateIntegrationSetting((string)workingAccount._id, updatedIgSet, out bool workdone);
                    }else {
                        IntegrationSettings newIgSet = new IntegrationSettings();

                        // The new CId is the current number of stored settings as text. For
                        // example, with three settings stored, the new one gets "3".
                        newIgSet.CId = _globalSettings.CountIntegrationSetting().ToString();
                        newIgSet.TsId = workingAccount._id;
                        newIgSet.Type = workingAccount.type;
                        newIgSet.DataSource = workingAccount.datasource;
                        newIgSet.UserName = workingAccount.username;
                        newIgSet.Password = workingAccount.password;
                        _globalSettings.NewIntegrationSetting(newIgSet);
                    }
                    
                }

                List<Thread> myThreads = new List<Thread>();
                ReturnReturns bigReturn = new ReturnReturns();

                string initialRequestType = "";
                string initialRequestId = "";
                List<string> responseBodies = new List<string>();

                foreach (var workingReq in jdeserial.request)
                {
                    foreach (var workingIg in workingReq.integration_id)
                    {
                        // Integration ids that fail this check get no worker. The collection loop
                        // below skips them the same way, so they add nothing to the response.
                        if (_globalSettings.CheckIntegrationValid((string)workingIg)) {
                            Query newReq = new Query();
                            newReq.RequestId = "" + workingReq.request_id;
                            newReq.Request = JsonConvert.SerializeObject(workingReq);

                            // The worker and the collection loop read this shared ReturnReturns,
                            // so it is filled before any thread starts.
                            bigReturn.AddRequest(newReq);

                            SharedErrorGenny.AddRequest(bigReturn.ReadRequest((string)workingIg));
                            SemaphoreSlim tempSemaphore = SemaphoreManager.GetSemaphoreByResource("" + workingReq.type);

                            if (tempSemaphore == null)
                            {
                                // For example, a "demographics" request gets 100 slots, while a
                                // type not in the list gets 1, so only one worker of that type can
                                // hold it at once.
                                int maxCount = _postRequestTypes.Contains((string)workingReq.type)?100:1;
                                tempSemaphore = new SemaphoreSlim(initialCount: maxCount, maxCount: maxCount);
                                SemaphoreManager.AddSemaphoreForResource("" + workingReq.type, tempSemaphore);
                            }
                            // Wait(0) does not block. When no slot is free, no worker is started
                            // for this integration; the return for this request id is still read
                            // later.
                            if (tempSemaphore.Wait(0))
                            {
                                RunningLog.LogMessage(string.Format("Semaphore acquired for request '{0}'.", workingReq.type));
                                RunningLog.LogMessage("Start", (string)workingReq.request_id, (string)workingIg, "  Starting request type: " + workingReq.type);

                                // The worker gets the semaphore it acquired here, together with
                                // the shared return store and error generator.
                                VisionMitetoWorker newWorkerObj = new VisionMitetoWorker("" + workingReq.request_id, "" + workingIg, "" + workingReq.type, bigReturn, RunningLog, _globalSettings, tempSemaphore);
                                newWorkerObj.SetError(SharedErrorGenny);
                                Thread newWorkerThread = new Thread(newWorkerObj.Start);
                                newWorkerThread.Start();
                                myThreads.Add(newWorkerThread);
                            }
                            else
                            {
                                RunningLog.LogMessage(string.Format("Semaphore not acquired for request '{0}'. Another thread is processing. Skipping new thread.", workingReq.type));
                            }
                        }
                        
                    }
                }

                // All workers must finish before returns are read, because they fill bigReturn on
                // other threads.
                foreach (var mythread in myThreads)
                {
                    mythread.Join();
                }
                foreach (var workingReq in jdeserial.request)
                {
                    string tempResJson = "";
                    // Returns are read by request_id, once for each valid integration of the
                    // request, and the pieces are joined with commas.
                    foreach (var workingIg in workingReq.integration_id)
                    {
                        if (_globalSettings.CheckIntegrationValid((string)workingIg)) {
                            SocketReturn tempReturn = new SocketReturn();
                            bigReturn.ReadReturn((string)workingReq.request_id, ref tempReturn);
                            // A comma is added only when text is already collected and the next
                            // piece is not null. For example, pieces A, null, B give "A,B".
                            if (!tempResJson.Equals("") && tempReturn.ReturnJson != null){
                                tempResJson += ",";
                            }
                            tempResJson += tempReturn.ReturnJson;
                        }
                    }
                    RunningLog.DebugLogMessage("VisionMitetoSocketParser", "" + workingReq.request_id , "  Crafting response for: " + workingReq.type + " colated JSON:\n" + tempResJson);
                    responseBodies.Add(tempResJson);
                    // These are overwritten on every pass, so after the loop they hold the type
                    // and id of the last request. Those values are used to build the response and
                    // to log it.
                    initialRequestType = "" + workingReq.type;
                    initialRequestId = "" + workingReq.request_id;
                }

                // The response is built from the per-request bodies in request order, using the
                // last request's type.
                string sentJson = ReponseJsonApis(initialRequestType, responseBodies);
                RunningLog.DebugLogMessage("VisionMitetoSocketParser", initialRequestId , "  Crafting response for:" + initialRequestType + " Sent JSON: \n" + sentJson);
                var msg = Encoding.UTF8.GetBytes(sentJson);
                ConnSocket.Send(msg);
                ConnSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                ConnSocket.Close();
            }catch (Exception ex){
                // The exception is turned into error text by SharedErrorGenny, which has gathered
                // integration and request details along the way, and is wrapped in an "error"
                // array.
                string sentJson = "{ \"error\":[" + SharedErrorGenny.GetError(ex) + "]}";
                RunningLog.LogError("VisionMitetoSocketParser", "Issue with the prasing process..\n" + ex);
                var msg = Encoding.UTF8.GetBytes(sentJson);
                // Sending can fail if the connection has already dropped. The inner catch logs
                // that failure and closes the socket without sending.
                try {ConnSocket.Send(msg);
                ConnSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                ConnSocket.Close();
                } catch (Exception e){RunningLog.LogError("VisionMitetoSocketParser", " Socket connection collapsed, potentially affecting ongoing operations.\n" + e);
                ConnSocket.Close();}
            }
        }


    }
    
}
