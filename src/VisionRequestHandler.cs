/*
 * Connects a practice-management system to shared integration schemas in two ways. SQL queries
 * through IDatabaseConnector read practice, session, patient and staff rows. An Appcom appointment
 * server, opened in the constructor, handles slot searches, bookings, arrivals and patient
 * appointment history. Each result object is stamped with the request id and the settings' TsId.
 * Most methods catch and log their own exceptions and return whatever they had built, which may be
 * an empty list or a blank object. GetAllAppointments and SetAppointmentArrived fan out to
 * per-patient history lookups, and each history entry triggers further staff and patient queries.
 */
using Appcom;
using Integrate.SharedFunctions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Integrate.SharedSchemas.LocalServiceApi.Appointment;
using Integrate.SharedSchemas.LocalServiceApi.Demographic;
using IntegrateVisionMitetoService.Extensions;
using IntegrateVisionMitetoService.Interfaces;
using IntegrateVisionMitetoService.Schemas;
using Convert = System.Convert;

namespace IntegrateVisionMitetoService
{
    /// <summary>
    /// One instance serves one request: every method reads through the same settings, connector,
    /// log and already-opened appointment server, so no setup call is needed between construction
    /// and use.
    /// </summary>
    class VisionRequestHandler
    {
        // Private Fields
        AppointServer _appcomAppointmentServer;
        /// <summary>
        /// Supplies UserName when the server is opened and TsId, which is copied onto every object
        /// returned below.
        /// </summary>
        IntegrationSettings _integrationSettings;
        /// <summary>
        /// Stays "&lt;NOT SET&gt;" only until the constructor assigns it; it is then copied onto
        /// every output object and passed to most log calls.
        /// </summary>
        string _requestId = "<NOT SET>";
        /// <summary>
        /// Two query styles are used: FetchFromQuery receives finished SQL text, with only int
        /// arguments interpolated into it, while FetchFromQueryWithParameters receives '?'
        /// placeholders plus trailing values.
        /// </summary>
        IDatabaseConnector _databaseConnector;
        readonly Log _runningLog;

        /// <summary>
        /// Opening the appointment server happens outside any try block, so an exception from
        /// OpenAppointmentsServer propagates to whoever constructs the handler.
        /// </summary>
        public VisionRequestHandler(
            string requestId,
            IntegrationSettings integrationSettings,
            IDatabaseConnector databaseConnector,
            Log log
           )
        {
            // Configure loggging
            _runningLog = log;

            // Must be assigned before the UserName read below, which dereferences the settings.
            _integrationSettings = integrationSettings;

            // Required for pms
            AppointInit appointInit = new AppointInit();
            // The server's open call takes every argument by reference, so locals hold the path,
            // user name and error slot rather than the fields or literals.
            object err = new object();
            string dbpath = @"P:\";
            string userName = this._integrationSettings.UserName;
            this._appcomAppointmentServer = appointInit.OpenAppointmentsServer(ref dbpath, ref userName, ref err);

            // Assigned after the server is opened; if opening throws, no instance exists to carry
            // a half-set request id.
            this._requestId = requestId;
            this._databaseConnector = databaseConnector;
        }
        
        /// <summary>
        /// Returns exactly one fixed type with id "0"; the try only guards building that object, so
        /// the list normally has one entry.
        /// </summary>
        public List<AppointmentType> GetAppointmentTypesCodes()
        {
            List<AppointmentType> types = new List<AppointmentType>();
            try
            {
                AppointmentType type = new AppointmentType
                {
                    RequestId = this._requestId,
                    IntegrationId = this._integrationSettings.TsId,
                    IntegrationAppointmentTypeId = "0",
                    IntegrationAppointmentTypeDescription = "Default appointment type"
                };
                types.Add(type);
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : getAppointmentTypesCodes", this._requestId, this._integrationSettings.TsId, "   Error in getting (fake/default) and parsing the appoiemnttypes:\n" + e);
            }
            return types;
        }

        /// <summary>
        /// Gets a list of locations
        /// </summary>
        /// <returns>List containing all locations</returns>
        public List<Location> GetLocations()
        {
            // This contains two parts
            // 1) A list of all "locations" in the General Practice table of the pms
            // 2) A list of all "locations" inside sessions in the pms
            var locations = new List<Location>();
            try
            {
                // Only practice rows whose auditflag is 1 are read; all of them go through the
                // practnum check below.
                DataTable practiceListQuery = this._databaseConnector.FetchFromQuery("SELECT * FROM [practice] WHERE [auditflag] = 1");

                foreach (DataRow locationRow in practiceListQuery.Rows)
                {
                    var newLocation = new Location
                    {
                        IntegrationId = this._integrationSettings.TsId,
                        RequestId = this._requestId,
                        IntegrationLocationId = locationRow["prac_id"].ToString(),
                        LocationName = locationRow["name"].ToString()
                    };

                    // DBNull.ToString() yields an empty string, so rows with a null practnum are
                    // dropped just like rows with an empty one.
                    if (!locationRow["practnum"].ToString().Equals(String.Empty))
                    {
                        locations.Add(newLocation);
                    }
                }

                // Session locations are appended after the practice ones. GetSessionLocations
                // catches its own errors, so a failed session query still leaves the practice
                // locations in the result.
                List<Location> sessionLocations = this.GetSessionLocations();

                if (sessionLocations.Count > 0)
                {
                    foreach (Location sessionLocation in sessionLocations)
                    {
                        locations.Add(sessionLocation);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception here returns the list as built so far, so callers cannot tell a
                // partial list from a complete one.
                this._runningLog.LogError("VisionRequestHandler : GetLocations",this._requestId,  "  Error: " + e);
            }
            return locations;
        }

        /// <summary>
        /// Gets a list of locations found in sessions
        /// </summary>
        /// <returns>List containing all session locations</returns>
        public List<Location> GetSessionLocations()
        {
            var sessionLocations = new List<Location>();
            try
            {
                // The LIKE '%-%' filter guarantees every description contains a hyphen, which
                // keeps LastIndexOf('-') from returning -1 in the Substring below.
                DataTable sessionListQuery = this._databaseConnector.FetchFromQuery("SELECT * FROM [sessions] WHERE [auditflag] = 1 AND [description] like \'%-%\'");

                foreach (DataRow sessionRow in sessionListQuery.Rows)
                {
                    var newLocation = new Location
                    {
                        IntegrationId = this._integrationSettings.TsId,
                        RequestId = this._requestId,
                        IntegrationLocationId = sessionRow["id"].ToString()
                    };

                    string description = sessionRow["description"].ToString();
                    // Takes the text after the last hyphen without trimming: "AM-Surgery-Room 2"
                    // gives "Room 2", while "Clinic - North" gives " North" with a leading space.
                    newLocation.LocationName = description.Substring(description.LastIndexOf('-') + 1);

                    sessionLocations.Add(newLocation);
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetSessionLocations", this._requestId,  "  Error: " + e);
            }
            return sessionLocations;
        }

        /// <summary>
        /// Gets ids of all patients in pms
        /// </summary>
        /// <returns>A list containing all ids of patients</returns>
        public List<string> GetAllPatientIds()
        {
            var patientIds = new List<string>();
            try
            {
                // No filter, so every patient row is returned, including any that other queries
                // exclude by auditflag.
                DataTable patientsListQuery = this._databaseConnector.FetchFromQuery("SELECT entity_id FROM [patient]");

                foreach (DataRow patientRow in patientsListQuery.Rows)
                {
                    patientIds.Add(patientRow["entity_id"].ToString());
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetAllPatientIds", this._requestId,  "  Error: " + e);
            }
            // On a query error this is an empty list, and GetAllAppointments then yields no
            // appointments at all.
            return patientIds;
        }

        /// <summary>
        /// Gets the list of all patients in pms
        /// </summary>
        /// <returns>A list containing all patient objects</returns>
        public List<PatientDemographics> GetAllPatients()
        {
            var patients = new List<PatientDemographics>();
            try
            {
                // Reads every column of every patient in a single query; the whole table is mapped
                // in memory.
                DataTable patientsListQuery = this._databaseConnector.FetchFromQuery("SELECT * FROM [patient]");
                foreach (DataRow patientRow in patientsListQuery.Rows)
                {
                    var newPatient = new PatientDemographics
                    {
                        RequestId = this._requestId,
                        IntegrationId = this._integrationSettings.TsId,
                        IntegrationPatientId = patientRow["entity_id"].ToString(),
                        Title = VisionToCoronation.MapTitle(patientRow["Title"].ToString()).ToString(),
                        FirstName = patientRow["forename1"].ToString(),
                        LastName =  patientRow["surname"].ToString(),
                        PreferredName = patientRow["soundname"].ToString(), 
                        PostCode = patientRow["postcode"].ToString(),
                        Sex = VisionToCoronation.MapSex(patientRow["sex"].ToString()).ToString(),
                        InsuranceNo = patientRow["nhs_no"]?.ToString() + ":NHS",
                        Dob = (patientRow["dob"] as DateTime?)?.ToString(Constants.DateFormat),
                        MiddleName = patientRow["forename2"]?.ToString()
                };
                    patients.Add(newPatient);
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetAllPatients", this._requestId,  "  Error: " + e);
                // Unlike the other readers, this method rethrows after logging, so callers see the
                // failure instead of a partial list.
                throw;
            }
            return patients;
        }

        /// <summary>
        /// Gets a patient from the pms using patient id
        /// </summary>
        /// <param name="id">The id of the patient to be fetched</param>
        /// <returns>A patient object containing the id passed as parameter</returns>
        public PatientDemographics GetPatientById(int id)
        {
            // Returned unchanged, with all fields unset, when no row matches or the query fails.
            var patient = new PatientDemographics();
            try
            {
                // id is an int, so only digits can enter the interpolated SQL.
                DataTable patientsListQuery = this._databaseConnector.FetchFromQuery($"SELECT * FROM [patient] WHERE entity_id = {id}");
                // If several rows share the id, each overwrites the same object and the last one
                // wins.
                foreach (DataRow patientRow in patientsListQuery.Rows)
                {
                    patient.RequestId = _requestId;
                    patient.IntegrationId = this._integrationSettings.TsId;
                    patient.IntegrationPatientId = patientRow["entity_id"].ToString();
                    patient.Title = VisionToCoronation.MapTitle(patientRow["Title"].ToString()).ToString();
                    patient.FirstName = patientRow["forename1"].ToString();
                    // Explicit DBNull check, so a missing middle name is null here rather than "".
                    patient.MiddleName = patientRow["forename2"] != DBNull.Value ? patientRow["forename2"].ToString() : null;
                    patient.LastName = patientRow["surname"].ToString();
                    patient.PreferredName = patientRow["soundname"].ToString();
                    patient.PostCode = patientRow["postcode"].ToString();
                    patient.Sex = VisionToCoronation.MapSex(patientRow["sex"].ToString()).ToString();
                    patient.InsuranceNo = patientRow["nhs_no"]?.ToString() + ":NHS";
                    patient.Dob = (patientRow["dob"] as DateTime?)?.ToString(Constants.DateFormat);
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetPatientById", this._requestId,  "  patient id: " + id + " error: " + e);
            }
            return patient;
        }

        /// <summary>
        /// Gets a list of all users
        /// </summary>
        /// <returns>A list containing all users in pms</returns>
        public List<DoctorDemographics> GetAllUsers()
        {
            var staff = new List<DoctorDemographics>();
            try
            {
                // The LEFT JOIN keeps active person owners that have no matching audited staff
                // row; those rows carry nulls in every s column and are filtered out below.
                DataTable staffListQuery = this._databaseConnector.FetchFromQuery("SELECT s.identity, s.title, s.forename1, s.surname, s.prac_id, s.inactive FROM owners o LEFT JOIN staff s ON s.auditflag = 1 AND s.mnemonic = o.id WHERE o.auditflag = 1 AND o.active = 1 AND o.person = 1");
                foreach (DataRow staffRow in staffListQuery.Rows)
                {
                    // The && order matters: for an owner without a staff row, Convert.ToBoolean
                    // would fail on the DBNull inactive value, but the identity check
                    // short-circuits first.
                    if (staffRow["identity"] != DBNull.Value && !Convert.ToBoolean(staffRow["inactive"]))
                    {
                        var newUser = new DoctorDemographics
                        {
                            RequestId = this._requestId,
                            IntegrationId = this._integrationSettings.TsId,
                            IntegrationDoctorId = staffRow["identity"].ToString(),
                            Title = VisionToCoronation.MapTitle(staffRow["title"].ToString()).ToString(),
                            FirstName = String.IsNullOrWhiteSpace(staffRow["forename1"].ToString()) ? "<NOT SET>" : (string)staffRow["forename1"],
                            LastName = String.IsNullOrWhiteSpace(staffRow["surname"].ToString()) ? "<NOT SET>" : (string)staffRow["surname"],
                            IntegrationLocationId = staffRow["prac_id"].ToString(),
                            WaitingTime = "0"
                        };

                        staff.Add(newUser);
                    }
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetAllUsers", this._requestId, "  Error: " + e);
            }
            return staff;
        }

        /// <summary>
        /// Gets user using user id
        /// </summary>
        /// <param name="userId">The id of the user to be fetched</param>
        /// <returns>An object of type user containing the expected id, otherwise an empty object</returns>
        public DoctorDemographics GetUserById(int userId)
        {
            var user = new DoctorDemographics();
            try
            {
                // userId is an int, so the interpolated SQL only ever receives digits.
                DataTable staffListQuery = this._databaseConnector.FetchFromQuery($"SELECT * FROM [staff] WHERE [identity] = {userId}");
                foreach (DataRow staffRow in staffListQuery.Rows)
                {
                    user.RequestId = this._requestId;
                    user.IntegrationId = this._integrationSettings.TsId;
                    user.IntegrationDoctorId = staffRow["identity"].ToString();
                    user.Title = VisionToCoronation.MapTitle(staffRow["Title"].ToString()).ToString();
                    user.FirstName = staffRow["forename1"].ToString();
                    user.LastName = staffRow["surname"].ToString();
                    user.IntegrationLocationId = staffRow["prac_id"].ToString();
                    user.WaitingTime = "0";
                    // An inactive staff member is replaced by a blank object, so callers see the
                    // same result as "not found"; with several rows, a later active row would
                    // refill the new object.
                    if (Convert.ToBoolean(staffRow["inactive"])) user = new DoctorDemographics();
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetUserById", this._requestId,  "  patient id: " + userId + " error: " + e);
            }
            return user;
        }

        /// <summary>
        /// Gets a single user
        /// </summary>
        /// <param name="userMnemonic">Mnemonic of the user to be fetched</param>
        /// <returns>A user object containing the expected mnemonic, otherwise an empty object</returns>
        DoctorDemographics GetUserByMnemonic(string userMnemonic)
        {
            var user = new DoctorDemographics();
            try
            {
                // A null mnemonic is sent as an empty string, so the parameter value itself is
                // never null.
                DataTable staffListQuery = this._databaseConnector.FetchFromQueryWithParameters("SELECT * FROM [staff] WHERE [mnemonic] = ?", userMnemonic ?? string.Empty);
                foreach (DataRow staffRow in staffListQuery.Rows)
                {
                    user.RequestId = this._requestId;
                    user.IntegrationId = this._integrationSettings.TsId;
                    user.IntegrationDoctorId = staffRow["identity"].ToString();
                    user.Title = VisionToCoronation.MapTitle(staffRow["Title"].ToString()).ToString();
                    user.FirstName = staffRow["forename1"].ToString();
                    user.LastName = staffRow["surname"].ToString();
                    user.IntegrationLocationId = staffRow["prac_id"].ToString();
                    user.WaitingTime = "0";
                    // Inactive staff yield a blank object. The history methods check
                    // IntegrationDoctorId for blankness and then leave the doctor and location
                    // unset.
                    if (Convert.ToBoolean(staffRow["inactive"])) user = new DoctorDemographics();
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetUserByMnemonic", this._requestId,  "  mnemonic: " + userMnemonic + " error: " + e);
            }
            return user;
        }

        /// <summary>
        /// Gets the mnemonic of a staff using staff id
        /// </summary>
        /// <param name="userId"></param>
        /// <returns>User mnemonic</returns>
        string GetMnemonicForUser(int userId)
        {
            // Empty string when no staff row matches or the query fails; that empty value is still
            // added to OwnersToSearch by the callers.
            var temp = string.Empty;
            try
            {
                DataTable staffListQuery = this._databaseConnector.FetchFromQuery($"SELECT * FROM [staff] WHERE [identity] = {userId}");
                foreach (DataRow row in staffListQuery.Rows)
                {
                    // With several matching rows the last mnemonic wins.
                    temp = row["mnemonic"].ToString();
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetMnemonicForUser", this._requestId,  "  patient id: " + userId + " error: " + e);
            }
            return temp;
        }

        /// <summary>
        /// Gets a list of appointments
        /// </summary>
        /// <param name="timeMin"></param>
        /// <param name="timeMax"></param>
        /// <returns>A list containing all appointments in PMS</returns>
        public List<AppointmentSlot> GetAllAppointments(DateTime timeMin, DateTime timeMax)
        {
            var appointments = new List<AppointmentSlot>();
            try
            {
                // One query for IDs, then a full history lookup per patient; each lookup re-runs
                // the session query plus per-appointment staff and patient queries, so cost grows
                // with patient count times appointments.
                List<string> patients = this.GetAllPatientIds();
                foreach (string pat in patients)
                {
                    // A non-numeric entity_id makes Convert.ToInt32 throw. The catch below then
                    // ends the loop and returns only the patients processed before it.
                    List<AppointmentSlot> newApointments = this.GetCurrentAppoimentsforPatientByInternalId(Convert.ToInt32(pat));
                    appointments.AddRange(newApointments);
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetAllAppointments", this._requestId,  "  Error: " + e);
            }
            return appointments;
        }

        /// <summary>
        /// Gets appointments scheduled to a patient
        /// </summary>
        /// <param name="integrationPatientId">Id of patient</param>
        /// <returns>A list containing all appointments scheduled for patient</returns>
        List<AppointmentSlot> GetCurrentAppoimentsforPatientByInternalId(int integrationPatientId)
        {
            List<AppointmentSlot> appointmentSlots = new List<AppointmentSlot>();

            try
            {
                // Session locations are re-queried on every call, once per patient when driven
                // from GetAllAppointments.
                var sessionsLoc = this.GetSessionLocations();
                // Past appointments go first and are checked against the still-empty list, so none
                // are removed by the duplicate check at this step.
                appointmentSlots.AddRange(this.GetPatientPastAppointments(integrationPatientId, sessionsLoc, appointmentSlots));
                // The argument is evaluated after the first AddRange, so future entries are
                // checked against the past ones already added. A slot seen by both lookups
                // therefore appears once; duplicates inside one lookup are not compared with each
                // other.
                appointmentSlots.AddRange(this.GetPatientFutureAppointments(integrationPatientId, sessionsLoc, appointmentSlots));
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetCurrentAppoimentsforPatientByInternalId", this._requestId,  "  Error: " + e);
            }
            return appointmentSlots;
        }

        /// <summary>
        /// Gets all appointments that doesn't have any patient scheduled
        /// </summary>
        /// <param name="day">Not used, the free slots of the next 30 days are searched</param>
        /// <param name="integration_doctor_id">Not used, the free slots of all staff are searched</param>
        /// <returns>A list containing all appointments of the next 30 days that doesn't have any patient scheduled, for each location.</returns>
        public List<AppointmentSlot> GetFreeAppointmentsByDoctorId(DateTime day, string integration_doctor_id)
        {
            var appointments = new List<AppointmentSlot>();
            try
            {
                // The slot query below has no location filter, so every location re-fetches the
                // same free slots and tags them with its own id; with three locations each free
                // slot appears three times.
                var locations = this.GetLocations();
                foreach (var loc in locations)
                {
                    // The window runs from now to now plus 30 days and is recomputed from
                    // DateTime.Now for each location: at 09:00 on day D it ends at 09:00 on day
                    // D+30.
                    var sqlMinDate = DateTime.Now.ToString(Constants.ShortDateTimeFormat);

                    var datePlus30Days = DateTime.Now;
                    datePlus30Days = datePlus30Days.AddDays(30);

                    var sqlMaxDate = datePlus30Days.ToString(Constants.ShortDateTimeFormat);
                    DataTable getFreeAppointmentsQuery =
                        this._databaseConnector.FetchFromQueryWithParameters(
                            $"SELECT * FROM [slotapp] AS sa " +
                            $"JOIN [sessions] AS s ON sa.[session_id] = s.[entity_id] " +
                            $"JOIN [staff] AS st ON s.[owner_id] = st.[mnemonic] " +
                            $"WHERE sa.[slot_dt] >= ? AND sa.[slot_dt] <= ? AND sa.[count] = 0", sqlMinDate, sqlMaxDate);

                    foreach (DataRow appointmentRow in getFreeAppointmentsQuery.Rows)
                    {
                        // Int32.Parse throws on an empty or non-numeric duration, and the outer
                        // catch then stops processing of every remaining location.
                        var duration = Int32.Parse(appointmentRow["duration"].ToString());

                        // slot_dt's string form must match StandardDateTimeFormat exactly, or
                        // ParseExact throws into the outer catch.
                        var startDate = DateTime.ParseExact(appointmentRow["slot_dt"].ToString(), Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture);
                        var endDate = startDate.AddMinutes(duration);

                        var appointment = new AppointmentSlot
                        {

                            RequestId = this._requestId,
                            IntegrationId = this._integrationSettings.TsId,
                            StartDate = startDate.ToString(Constants.ISO8601DateTimeFormat),
                            EndDate = endDate.ToString(Constants.ISO8601DateTimeFormat),
                            SlotLength = (duration * 60).ToString(),
                            IntegrationLocationId = loc.IntegrationLocationId,
                            IntegrationDoctorId = appointmentRow["identity2"].ToString(),
                            IntegrationAppointmentId = appointmentRow["global_seq"].ToString()
                        };
                        appointments.Add(appointment);
                    }

                }

            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : GetFreeAppointmentsByDoctorId", this._requestId,  "  Error: " + e);
            }
            return appointments;
        }

        /// <summary>
        /// Gets and sets appointment status to arrived
        /// </summary>
        /// <param name="aptId">Id of appointment to be updated</param>
        /// <param name="patientId">Id of patient waiting for appointment</param>
        /// <param name="status">true if successful, otherwise false</param>
        /// <param name="outcomeCode">Reason for failing, 0 code means succeded</param>
        public void SetAppointmentArrived(int aptId, int patientId, out bool status, out int outcomeCode)
        {
            // Defaults mean that any failure without its own code, including unexpected
            // exceptions, reports status false with outcome 6.
            status = false;
            outcomeCode = 6;
            try
            {
                // Only appointments dated today or tomorrow come back from the history methods, so
                // only those can be arrived.
                var appns = this.GetCurrentAppoimentsforPatientByInternalId(patientId);
                if (!appns.Any())
                {
                    // Outcome 5 is for "appointment not found"; the throw goes straight to the
                    // catch below, which logs it and leaves the outputs as set.
                    outcomeCode = 5;
                    throw new Exception("Could not arrive. Could not find the appointment.");
                }
                foreach (var apt in appns)
                {
                    // The int id is compared against the string id stored when the slot was read
                    // from history.
                    if (apt.IntegrationAppointmentId.Equals(aptId.ToString()))
                    {
                        var slotSearch = this._appcomAppointmentServer.SlotSearch;
                        // The search window is exactly the appointment's start to end. Both the
                        // date and the time parts are set, the time through a by-ref object as the
                        // server requires.
                        var searchDateStart = DateTime.ParseExact(apt.StartDate, Constants.ISO8601DateTimeFormat, CultureInfo.InvariantCulture);
                        slotSearch.StartDate = searchDateStart;
                        object searchDateStartOut = searchDateStart;
                        slotSearch.set_StartTime(ref searchDateStartOut);
                        var searchDateEnd = DateTime.ParseExact(apt.EndDate, Constants.ISO8601DateTimeFormat, CultureInfo.InvariantCulture);
                        slotSearch.EndDate = searchDateEnd;
                        object searchDateEndOut = searchDateEnd;
                        slotSearch.set_EndTime(ref searchDateEndOut);
                        // The owner filter needs the staff mnemonic, so the doctor id is turned
                        // back into a mnemonic with another staff query.
                        slotSearch.OwnersToSearch.Add(this.GetMnemonicForUser(Convert.ToInt32(apt.IntegrationDoctorId)));

                        var err = new object();
                        var slotRecord = slotSearch.GetFirstSlot(ref err);
                        // The first slot plus at most five more are examined, six in all, before
                        // giving up on finding the matching SlotID.
                        var count = 5;
                        for (var i = 0; slotRecord.SlotID != aptId && i < count; i++)
                        {
                            slotRecord = slotSearch.GetNextSlot(ref err);
                        }

                        // Still no match after the bounded walk means outcome 5, reported through
                        // the same throw-and-catch path.
                        if (slotRecord.SlotID != aptId)
                        {
                            outcomeCode = 5;
                            throw new Exception("Could not arrive. Could not find the appointment.");
                        }
                        var errr = new object();
                        // The arrival is stamped with the local current time.
                        slotSearch.Slots.MarkPatientArrived_EX(slotRecord.Index, DateTime.Now, ref errr);
                        // An error text ending in "Invalid use of Null" is not logged. Any other
                        // error is logged, but the confirmation below still decides the outcome.
                        if (errr != null && !errr.ToString().EndsWith("Invalid use of Null"))
                        {
                            this._runningLog.LogError($"PMS returned an internal error: {errr}");
                        }
                        // Success is not taken from the marking call: appointments are re-read,
                        // and only a matching slot whose status parses to 2 sets status true and
                        // outcome 0.
                        var res2 = this.GetCurrentAppoimentsforPatientByInternalId(patientId);
                        foreach (var appointment in res2)
                        {
                            if (appointment.IntegrationAppointmentId.Equals(aptId.ToString()) && int.Parse(appointment.AppointmentStatus) == 2)
                            {
                                status = true;
                                outcomeCode = 0;
                                this._runningLog.LogMessage("VisionRequestHandler : SetAppointmentArrived", this._requestId,  "Appointment successfully arrived.");
                                break;
                            }
                        }
                        // Stops at the first confirmed arrival. Otherwise the loop goes on to
                        // other entries with the same id, and the outputs stay false and 6.
                        if (status)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler : SetAppointmentArrived", this._requestId,  "  Error: " + e + "\n");
            }
        }

        /// <summary>
        /// requestJson must expose integration_patient_id, start_date, end_date,
        /// integration_doctor_id and slot_length; a missing or ill-formed value throws into the
        /// catch, leaving result false.
        /// </summary>
        public void AddAppointment(dynamic requestJson, out AddAppointment slot, out bool result)
        {
            slot = new AddAppointment();
            result = false;
            try
            {
                string patientId = requestJson.integration_patient_id;
                // Both dates must match StandardDateTimeFormat exactly; any other shape throws
                // FormatException, which is caught below.
                DateTime startDate =
                    DateTime.ParseExact((string)requestJson.start_date, Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture);

                DateTime endDate =
                    DateTime.ParseExact((string)requestJson.end_date, Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture);


                // Builds a search for the exact requested window and the single requested doctor,
                // set up the same way as in SetAppointmentArrived.
                var slotSearch = this._appcomAppointmentServer.SlotSearch;
                slotSearch.StartDate = startDate;
                object searchTime = startDate;
                slotSearch.set_StartTime(ref searchTime);
                slotSearch.EndDate = endDate;
                searchTime = endDate;
                slotSearch.set_EndTime(ref searchTime);
                slotSearch.OwnersToSearch.Add(this.GetMnemonicForUser(Convert.ToInt32(requestJson.integration_doctor_id)));
                this._runningLog.LogMessage("VisionRequestHandler : GetFirstSlot", this._requestId, " Search Criteria: " + slotSearch.StartDate + " " + slotSearch.EndDate + "\n");
                var err = new object();
                var slotRecord = slotSearch.GetFirstSlot(ref err);
                // A string in err is taken as the server's error report: it is logged and result
                // stays false.
                if (err is string)
                {
                    this._runningLog.LogError("VisionRequestHandler  : GetFirstSlot", this._requestId,  " Vision Slot Search Error: " + err + "\n");
                }
                else if (slotRecord != null)
                {
                    this._runningLog.LogMessage("VisionRequestHandler  : GetFirstSlot", this._requestId, " Vision First Slot: " + slotRecord.Index + "\n");

                    var err2 = new object();

                    var slotRecords = slotSearch.Slots;
                    // Only the first slot the search returns is booked; the patient id, an empty
                    // name and the requested length are written onto that slot before booking.
                    slotRecords[slotRecord.Index].PatientID = requestJson.integration_patient_id;
                    slotRecords[slotRecord.Index].PatientName = "";
                    // Convert.ToInt16 throws OverflowException above 32767, which ends the booking
                    // attempt through the catch.
                    slotRecords[slotRecord.Index].ExpectedDuration = Convert.ToInt16(requestJson.slot_length);

                    // The booking outcome comes from MakeBooking's return value, cast to bool; a
                    // string in err2 overrides it and leaves result false.
                    var res1 = (bool)slotRecords.MakeBooking(slotRecord.Index, ref err2);
                    if (err2 is string)
                    {
                        this._runningLog.LogError("VisionRequestHandler  : MakeBooking", this._requestId,
                            " Vision Booking Error: " + err2 + "\n");
                    }
                    else
                    {
                        this._runningLog.LogMessage("VisionRequestHandler : MakeBooking", this._requestId, " Vision Booking Call was SUCCESSFUL! With outcome: " + res1 + "\n");
                        // result mirrors MakeBooking even when it is false; the success message is
                        // logged regardless of that value.
                        result = res1;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                this._runningLog.LogError("VisionRequestHandler  : MakeBooking", this._requestId,  "  Error: " + e + "\n");
            }
        }

        /// <summary>
        /// Gets all booked appositions of patients
        /// </summary>
        /// <param name="integrationPatientId">The id of the patient searched for appointments</param>
        /// <param name="sessionsLoc">Container with all session with locations fetched from PM</param>
        /// <param name="appointmentSlots"></param>
        /// <returns>A List containing all the appoinemnts booked to a patient</returns>
        List<AppointmentSlot> GetPatientPastAppointments(int integrationPatientId, List<Location> sessionsLoc, List<AppointmentSlot> appointmentSlots)
        {
            List<AppointmentSlot> appointmentsList = new List<AppointmentSlot>();
            // The history object is read from the shared server and pointed at this patient before
            // querying.
            var pastAppointments = this._appcomAppointmentServer.PatientHistory;
            pastAppointments.PatientID = integrationPatientId.ToString();
            PastAppointments res;

            // Starts from yesterday, but the date filter below then keeps only today and tomorrow.
            var sessionEndDate = DateTime.Today.AddDays(-1);
            var b = false;
            res = pastAppointments.GetPastAppointmentsFromDate(ref sessionEndDate, ref b);

            if (res.Count > 0)
            {
                // The history collection is indexed from 1 through Count inclusive.
                for (var i = 1; i <= res.Count; i++) {
                    // Make sure we respect the look back window
                    DateTime date = DateTime.ParseExact(res[i].DateTime.ToString(), Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture);
                    var endDate = date.AddMinutes(res[i].ExpectedDuration);

                    // Only today's and tomorrow's appointments pass: run on a Monday, an entry
                    // dated Sunday or Wednesday is skipped.
                    if (date.Date != DateTime.Now.Date && date.Date != DateTime.Now.Date.AddDays(1))
                    {
                        continue;
                    }

                    // A blank SlotID never counts as existing, so such entries are always added.
                    if (!this.AppointmentAlreadyExists(res[i]?.SlotID.ToString(), appointmentSlots))
                    {
                        var appointment = new AppointmentSlot
                        {
                            RequestId = this._requestId,
                            IntegrationId = this._integrationSettings.TsId,
                            StartDate = date.ToString(Constants.ISO8601DateTimeFormat),
                            EndDate = endDate.ToString(Constants.ISO8601DateTimeFormat),
                            SlotLength = res[i].ExpectedDuration.ToString()

                        };

                        // An unknown or inactive owner returns a blank user, and the doctor and
                        // location then stay unset.
                        var user = this.GetUserByMnemonic(res[i].Owner);
                        if (!String.IsNullOrWhiteSpace(user.IntegrationDoctorId))
                        {
                            appointment.IntegrationDoctorId = user.IntegrationDoctorId;
                            appointment.IntegrationLocationId = user.IntegrationLocationId;
                        }

                        // If the slot's session is one of the session locations, the session id
                        // replaces the staff member's practice location id.
                        foreach (var sessionLocation in sessionsLoc)
                        {
                            if (sessionLocation.IntegrationLocationId == res[i].SessionID_EX.ToString())
                            {
                                appointment.IntegrationLocationId = res[i].SessionID_EX.ToString();
                            }
                        }

                        appointment.IntegrationAppointmentId = res[i]?.SlotID.ToString();
                        appointment.IntegrationAppointmentTypeId = res[i]?.SlotType.ToString();

                        appointment.IntegrationPatientId = integrationPatientId.ToString();

                        var arrivedTime = res[i].ArrivedTime.ToString();
                        var inTime = res[i].InTime.ToString();
                        var outTime = res[i].OutTime_EX.ToString();

                        // Status is derived from the three recorded times; see
                        // GetAppointmentStatus for the precedence.
                        appointment.AppointmentStatus = ((int)GetAppointmentStatus(arrivedTime, inTime, outTime)).ToString();
                        // Patient demographics are re-queried once per kept appointment.
                        appointment.Demographics = this.GetPatientById(integrationPatientId);

                        appointmentsList.Add(appointment);
                    }
                }
            }

            return appointmentsList;
        }

        /// <summary>
        /// Gets all booked appositions of patients
        /// </summary>
        /// <param name="integrationPatientId"></param>
        /// <param name="sessionsLoc"></param>
        /// <param name="appointmentSlots"></param>
        /// <returns>A list containing all future appointments for patient</returns>
        List<AppointmentSlot> GetPatientFutureAppointments(int integrationPatientId, List<Location> sessionsLoc, List<AppointmentSlot> appointmentSlots)
        {
            List<AppointmentSlot> appointmentsList = new List<AppointmentSlot>();
            var futureAppointments = this._appcomAppointmentServer.PatientHistory;
            futureAppointments.PatientID = integrationPatientId.ToString();

            // Unlike the past lookup, no start date is given; the date filter below does the
            // narrowing.
            var res = futureAppointments.GetFutureAppointments();

            if (res.Count > 0)
            {
                for (var i = 1; i <= res.Count; i++) {
                    // Make sure we respect the look back window
                    DateTime date = DateTime.ParseExact(res[i].DateTime.ToString(), Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture);
                    var endDate = date.AddMinutes(res[i].ExpectedDuration);

                    // Same today-or-tomorrow filter as the past lookup, so both lookups can return
                    // the same slot. The caller's duplicate check is what keeps only one copy.
                    if (date.Date != DateTime.Now.Date && date.Date != DateTime.Now.Date.AddDays(1))
                    {
                        continue;
                    }

                    if (!this.AppointmentAlreadyExists(res[i]?.SlotID.ToString(), appointmentSlots))
                    {

                        var appointment = new AppointmentSlot
                        {
                            RequestId = this._requestId,
                            IntegrationId = this._integrationSettings.TsId,
                            StartDate = date.ToString(Constants.ISO8601DateTimeFormat),
                            EndDate = endDate.ToString(Constants.ISO8601DateTimeFormat),
                            SlotLength = res[i].ExpectedDuration.ToString()

                        };

                        // Doctor and location come from the owning staff member and stay unset
                        // when the lookup gives a blank user.
                        var user = this.GetUserByMnemonic(res[i].Owner);
                        if (!String.IsNullOrWhiteSpace(user.IntegrationDoctorId))
                        {
                            appointment.IntegrationDoctorId = user.IntegrationDoctorId;
                            appointment.IntegrationLocationId = user.IntegrationLocationId;
                        }

                        appointment.IntegrationAppointmentId = res[i].SlotID.ToString();
                        appointment.IntegrationAppointmentTypeId = res[i].SlotType.ToString();

                        appointment.IntegrationPatientId = integrationPatientId.ToString();

                        // A matching session location overrides the practice location set above.
                        foreach (var sessionLocation in sessionsLoc)
                        {
                            if (sessionLocation.IntegrationLocationId == res[i].SessionID_EX.ToString())
                            {
                                appointment.IntegrationLocationId = res[i].SessionID_EX.ToString();
                            }
                        }

                        var arrivedTime = res[i].ArrivedTime.ToString();
                        var inTime = res[i].InTime.ToString();
                        var outTime = res[i].OutTime_EX.ToString();

                        appointment.AppointmentStatus = ((int)GetAppointmentStatus(arrivedTime, inTime, outTime)).ToString();
                        // Demographics are fetched per appointment, so several appointments for
                        // one patient repeat the same query.
                        appointment.Demographics = this.GetPatientById(integrationPatientId);

                        appointmentsList.Add(appointment);
                    }
                }
            }
            return appointmentsList;
        }

        /// <summary>
        /// Gets the status of an appointment from the times the patient was marked as arrived, entered and finished
        /// </summary>
        /// <param name="arrivedTime">Arrived time of patient</param>
        /// <param name="inTime">Time the patient was marked as eneterd</param>
        /// <param name="outTime">Time the patient was marked as finished</param>
        /// <returns>AppointmentSlotStatus</returns>
        static Enums.AppointmentSlotStatus GetAppointmentStatus(string arrivedTime, string inTime, string outTime)
        {
            // The latest stage wins: an arrived time and an in time with no valid out time give
            // UnderWay. A value must both parse with StandardDateTimeFormat and pass
            // DateTimeExtensions.IsValidDate to count.
            if (DateTime.TryParseExact(outTime, Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime finished) && DateTimeExtensions.IsValidDate(finished))
            {
                return Enums.AppointmentSlotStatus.Finished;
            }
            else if (DateTime.TryParseExact(inTime, Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime entered) && DateTimeExtensions.IsValidDate(entered))
            {
                return Enums.AppointmentSlotStatus.UnderWay;
            }
            else if (DateTime.TryParseExact(arrivedTime, Constants.StandardDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime arrived) && DateTimeExtensions.IsValidDate(arrived))
            {
                return Enums.AppointmentSlotStatus.Waiting;
            }
            else
            {
                // Reached when none of the three times parses and passes the check, including when
                // all three are empty strings.
                return Enums.AppointmentSlotStatus.NotArrived;
            }
        }

        /// <summary>
        /// Scans the whole list without stopping early. A blank id always returns false, so
        /// blank-id slots are never treated as duplicates.
        /// </summary>
        bool AppointmentAlreadyExists(string integration_appointment_id, List<AppointmentSlot> patientappointmentSlots)
        {
            var found = false;
            foreach (var slot in patientappointmentSlots)
            {
                if (!string.IsNullOrWhiteSpace(integration_appointment_id) && slot.IntegrationAppointmentId.Equals(integration_appointment_id))
                {
                    found = true;
                }
            }

            return found;
        }
    }
}
