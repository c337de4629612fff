/*
 * Handles one queued request against the Vision database. It reads the serialized request from the
 * returns store by request id, looks up the integration setting, builds a database connector, and
 * then picks a VisionRequestHandler call based on the query type. Each supported query serializes
 * its result into a SocketReturn, which is added to the returns store at the end. Deprecated and
 * unknown query types produce their own return types instead, and failures become an
 * IntFailedReturn carrying the exception message. An optional semaphore from the caller is
 * released when the work ends.
 */
using System;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.LocalServiceApi.Appointment;
using Integrate.SharedSchemas.LocalServiceApi.Demographic;
using Integrate.SharedSchemas.Requests;
using Integrate.SharedSchemas.SocketReturns;
using IntegrateVisionMitetoService.Enums;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Integrate.SharedFunctions;

namespace IntegrateVisionMitetoService
{
    internal class VisionMitetoWorker : BaseWorker
    {
        private readonly VisionMitetoGlobalSettings _globalSettings;
        /// <summary>
        /// May be null; when given, Start releases it on the empty-query return and in the finally
        /// block.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;


        public VisionMitetoWorker(string requestId, string integrationId, string qType, ReturnReturns returns, Log log,
            VisionMitetoGlobalSettings globalSettings, SemaphoreSlim semaphore = null)
            : base(log, returns, requestId, integrationId, qType)
        {
            _globalSettings = globalSettings;
            _semaphore = semaphore;
        }

        public void Start()
        {
            // The raw JSON is kept because some cases deserialize it again into a more specific
            // request type (RequestArrival, RequestDemographicsUpdate).
            var requestSerialized = _returns.ReadRequest(_requestId);

            var request = JsonConvert.DeserializeObject<Request>(requestSerialized);

            // If no setting matches the integration id, this yields an empty IntegrationSettings,
            // and the connection string below is built from whatever user name and password that
            // empty object holds.
            _globalSettings.GetIntegrationSetting(_integrationId, out var integrationSetting);

            if (string.IsNullOrEmpty(_queryType))
            {
                // This return sits outside the try, so the finally block does not run; that is why
                // the semaphore is released explicitly here.
                NoApiReturn();
                _semaphore?.Release();
                return;
            }

            // Stays null on paths that send their own return (deprecated, unknown, or empty
            // appointment types), so nothing extra is added after the switch.
            SocketReturn socketReturn = null;

            try
            {
                // Constants.ConnectionStringTemplate is filled with the user name as argument 0
                // and the password as argument 1.
                var dataSource = string.Format(Constants.ConnectionStringTemplate, integrationSetting.UserName, integrationSetting.Password);

                var requestHandler =new VisionRequestHandler(request.RequestId, integrationSetting, new DatabaseConnector(dataSource), _log);

                switch (_queryType)
                {
                    case "doctors":
                        var doctors = requestHandler.GetAllUsers();

                        _log.LogMessage("VisionMitetoWorker : doctors", _requestId, $"Vision returned {doctors.Count()} doctors.");
                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(doctors),
                        };
                        break;
                    case "arrival":

                        var req = JsonConvert.DeserializeObject<RequestArrival>(requestSerialized);

                        // Convert.ToInt32 throws on non-numeric ids; the exception lands in the
                        // outer catch and becomes an IntFailedReturn carrying its message.
                        requestHandler.SetAppointmentArrived(Convert.ToInt32(req.IntegrationAppointmentId), 
                            Convert.ToInt32(req.IntegrationPatientId), 
                            out var arrivedStatus, 
                            out var arrivedReason);

                        // The reply echoes the request identifiers back together with the status
                        // and reason set by SetAppointmentArrived; Tsid is carried as CoronaId.
                        var slot = new Arrival
                        {
                            Type = "arrival",
                            Dob = req.Dob,
                            CoronaId = req.Tsid,
                            RequestId = request.RequestId,
                            IntegrationId = _integrationId,
                            IntegrationAppointmentId = req.IntegrationAppointmentId,
                            IntegrationPatientId = req.IntegrationPatientId,
                            Status = arrivedStatus,
                            Reason = arrivedReason,
                        };

                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(slot),
                        };
                        break;
                    case "getpatients":

                        // Starts empty, so when the limiter blocks the fetch a reply is still
                        // sent, holding an empty JSON array "[]".
                        var patients = new List<PatientDemographics>();

                        try
                        {
                            if (!_globalSettings.TheEyeChecks.PatientLimiterChecker()) // Limits PAtient data-calls to max. 1 per 8 hours
                            {
                                patients = requestHandler.GetAllPatients();
                                // The limiter window starts only after GetAllPatients returns; if
                                // the fetch throws, no window is started and the next request may
                                // try again.
                                _globalSettings.TheEyeChecks.PatientLimiterGO();
                                _log.LogMessage("VisionMitetoWorker : getpatients", _requestId, $" Vision returned {patients.Count} patients.");
                            }
                            else
                            {
                                _log.LogMessage("VisionMitetoWorker : getpatients", $"'getpatients' requests restricted for 8 hours after a successful fetch, effective until  {_globalSettings.TheEyeChecks.GetPatientLimiterEnd()}");
                            }
                        }
                        catch (Exception e)
                        {
                            _log.LogError("VisionMitetoWorker : getpatients", _requestId, $" Error message: {e}");
                            // Rethrown after logging, so the outer catch logs it a second time and
                            // sends an IntFailedReturn instead of a patient list.
                            throw;
                        }

                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(patients),
                        };

                        break;
                    case "getonepatient":

                        var getPatientRequest = JsonConvert.DeserializeObject<RequestDemographicsUpdate>(requestSerialized);

                        // PatientId is converted the same way as the arrival ids, so a non-numeric
                        // id ends in the outer catch.
                        var requestPatient = requestHandler.GetPatientById(Convert.ToInt32(getPatientRequest.PatientId));

                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(requestPatient),
                        };
                        break;
                    case "appointmenttypes":

                        var appointmentTypes = requestHandler.GetAppointmentTypesCodes();

                        // An empty result is treated as a failure: IntFailedReturn is sent and
                        // socketReturn stays null.
                        if (appointmentTypes.Count > 0)
                        {
                            _log.LogMessage("VisionMitetoWorker : appointmenttypes", _requestId, $" Vision returned {appointmentTypes.Count} appointment types.");
                            socketReturn = new SocketReturn
                            {
                                RequestId = _requestId,
                                ReturnJson = JsonConvert.SerializeObject(appointmentTypes),
                            };
                        }
                        else
                            IntFailedReturn();

                        break;
                    case "locations":

                        var locations = requestHandler.GetLocations();

                        _log.LogMessage("VisionMitetoWorker : locations", _requestId, $" Vision returned {locations.Count} locations.");

                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(locations),
                        };

                        break;
                    case "bookedappointments":

                        // Both date arguments are default DateTime values. The status filter
                        // compares against the enum's decimal form from ToString("D"), so
                        // AppointmentStatus must hold the numeric value as a string: "2" if Booked
                        // were 2, not the name "Booked".
                        var bookedSlots = requestHandler
                            .GetAllAppointments(new DateTime(), new DateTime())
                            .Where(a => a.AppointmentStatus.Equals(AppointmentSlotStatus.Booked.ToString("D")))
                            .ToList();

                        _log.LogMessage("VisionMitetoWorker : bookedappointments", _requestId, $"Vision returned {bookedSlots.Count()} booked appointments.");
                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(bookedSlots),
                        };
                        break;

                    case "arrivedappointments":

                        // Same fetch as the booked case, filtered on the Arrived value instead.
                        var arrivedSlots = requestHandler
                            .GetAllAppointments(new DateTime(), new DateTime())
                            .Where(a => a.AppointmentStatus.Equals(AppointmentSlotStatus.Arrived.ToString("D")))
                            .ToList();

                        _log.LogMessage("VisionMitetoWorker : bookedappointments", _requestId, $"Vision returned {arrivedSlots.Count()} arrived appointments.");
                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(arrivedSlots),
                        };
                        break;

                    case "cancelledappointments":

                        // Same fetch again, filtered on the Cancelled value.
                        var cancelledSlots = requestHandler
                            .GetAllAppointments(new DateTime(), new DateTime())
                            .Where(a => a.AppointmentStatus.Equals(AppointmentSlotStatus.Cancelled.ToString("D")))
                            .ToList();

                        _log.LogMessage("VisionMitetoWorker : bookedappointments", _requestId, $"Vision returned {cancelledSlots.Count()} cancelled appointments.");
                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(cancelledSlots),
                        };

                        break;

                    case "allappointments":

                        // Returns the unfiltered list from the same call with the same default
                        // dates.
                        var allSlots = requestHandler.GetAllAppointments(new DateTime(), new DateTime());
                        _log.LogMessage("VisionMitetoWorker : bookedappointments", _requestId, $"Vision returned {allSlots.Count()} appointments.");
                        socketReturn = new SocketReturn
                        {
                            RequestId = _requestId,
                            ReturnJson = JsonConvert.SerializeObject(allSlots),
                        };
                        break;

                    case "checkin":     // unsupported
                    case "ctquestions":     // unsupported
                    case "professions":     // unsupported
                    case "updatepatient":      // unsupported        
                    case "remindertypes":       // unsupported       
                    case "confirmappoiment":        // unsupported   
                    case "reminders":       // unsupported       
                    case "addmessagetorecord":      // unsupported 
                    case "appointmentsessions":       // unsupported    
                    case "appointmentsfreeslots":     // unsupported  
                    case "addclinicalnote":     // unsupported  
                    case "demographics":      // unsupported   
                    case "appointmentsfreeslotsforbranch":      // unsupported  
                    case "addappointment":      // unsupported
                    case "sentin":      // unsupported
                    case "appointmentsfreeslotsbydoctor":     // unsupported 
                    case "appointmentsforpatient":      // unsupported 
                    case "cancelappointment":      // unsupported        
                    case "getpatientsupdate":     // unsupported      
                    case "addpatient":      // unsupported      
                        // These query types are still recognized, but they get a deprecated-API
                        // return rather than the no-API return used for unknown types.
                        DeprecatedApiReturn();
                        break;

                    default:
                        // Any query type not listed above gets a no-API return, and so does any
                        // case variant of a listed one, since the switch is case-sensitive.
                        NoApiReturn();
                        break;
                }

                // The return is added only after the switch completes, so an exception thrown
                // partway through a case never stores a partial result.
                if (socketReturn != null)
                    _returns.AddReturn(socketReturn);
            }
            catch (Exception e)
            {
                _log.LogError("VisionMitetoWorker", _requestId, _integrationId, $"  Vision ERROR {e}");
                // Any exception from the connection, handler calls or conversions ends here; the
                // reply carries only e.Message, while the log keeps the full exception.
                IntFailedReturn(e.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the semaphore slot is returned even when a
                // handler call throws.
                _semaphore?.Release();
            }
        }
    }
}
