/*
 * The data jobs, asked over TCP, on a stand-in database with two practices (one without a
 * practice number), four owners (one without a staff row), three staff (one inactive, one without
 * a title), three patients (one without title, sex or birth date), and slots today, tomorrow
 * (two of them under way and finished) and next week.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace VisionMitetoTests
{
    /// <summary>
    /// Checks each data job's JSON reply against the rows in Data, with a fresh RunningService per
    /// test so every test starts from the same database. Requests go through RunningService.Ask,
    /// and Ids flattens a reply array into one field's string values, so a whole result set and its
    /// order are compared at once. Slot times are relative to the local clock, so whether a slot
    /// counts as today, tomorrow or later holds whenever the tests run.
    /// </summary>
    public class DataJobTests
    {
        /// <summary>
        /// Runs after the schema script, so column order follows its tables. The first slotapp
        /// insert names its columns and leaves the rest at their defaults; slot 4 sets all three
        /// extra timestamps and slot 5 sets two.
        /// </summary>
        private const string Data = @"
INSERT INTO practice VALUES (1, 'Main Surgery', 'P123', 1), (2, 'Annex', NULL, 1);
INSERT INTO owners VALUES ('DRA', 1, 1, 1), ('GONE', 1, 1, 1), ('DRB', 1, 1, 1), ('DRC', 1, 1, 1);
INSERT INTO staff VALUES (10, 'DRA', 'DR', 'Ann', 'Able', 1, 0, 1), (11, 'DRB', NULL, 'Bob', 'Baker', 2, 0, 1), (12, 'DRC', 'DR', 'Cat', 'Cole', 1, 1, 1);
INSERT INTO patient VALUES (1, 'MRS', 'Jane', 'Q', 'Doe', 'Janey', 'AB1 2CD', 'SEX002', '123', '1980-05-01'),
    (2, 'MR', 'John', NULL, 'Roe', 'Jo', 'EF3 4GH', 'SEX001', '999', '1975-01-02'), (3, NULL, 'Kim', NULL, 'Poe', 'Kim', 'IJ5 6KL', NULL, '555', NULL);
INSERT INTO sessions VALUES (100, 500, 'DRA', 'Morning-North Wing', 1), (101, 501, 'DRB', 'Afternoon', 1);
INSERT INTO slotapp (global_seq, session_id, slot_dt, duration, patient_id) VALUES (1, 500, datetime('now', 'localtime', '+1 hour'), 10, 1),
    (2, 501, datetime('now', 'localtime', '+1 day'), 15, 2), (3, 500, datetime('now', 'localtime', '+7 days'), 10, 1);
INSERT INTO slotapp VALUES (4, 501, datetime('now', 'localtime', '+1 day', '-1 minute'), 1, 2, 0, '2000-01-01 09:00:00', '2000-01-01 09:01:00', '2000-01-01 09:02:00'),
    (5, 501, datetime('now', 'localtime', '+1 day', '-2 minutes'), 1, 2, 0, '2000-01-01 09:00:00', '2000-01-01 09:01:00', NULL);";

        /// <summary>
        /// A field missing from an item casts to null, so it shows as a null entry instead of
        /// throwing.
        /// </summary>
        private static string[] Ids(JToken list, string field) => list.Select(item => (string)item[field]).ToArray();

        /// <summary>
        /// The fields text starts with a comma because Ask places it straight after the
        /// integration_id array.
        /// </summary>
        private static JToken Arrive(RunningService service, string appointmentId, string patientId) =>
            service.Ask("arrival", $", \"integration_appointment_id\": \"{appointmentId}\", \"integration_patient_id\": \"{patientId}\"");

        [Fact]
        public void DoctorsAreTheActiveStaffWithTitlesMapped()
        {
            using (var service = new RunningService(data: Data))
            {
                JToken doctors = service.Ask("doctors");

                // Staff 12 has 1 in the seventh column where the others have 0, and it is the one
                // row left out.
                Assert.Equal(new[] { "10", "11" }, Ids(doctors, "integration_doctor_id"));
                // Staff 10 has title DR and maps to 6; staff 11 has no title and maps to 0.
                Assert.Equal(new[] { "6", "0" }, Ids(doctors, "title"));
            }
        }

        [Fact]
        public void LocationsArePracticesWithANumberThenDashedSessions()
        {
            using (var service = new RunningService(data: Data))
            {
                JToken locations = service.Ask("locations");

                // Practice 2 has no number and session 101's name has no dash, so both are
                // dropped; session 100 keeps only the text after its dash.
                Assert.Equal(new[] { "1", "100" }, Ids(locations, "integration_location_id"));
                Assert.Equal(new[] { "Main Surgery", "North Wing" }, Ids(locations, "location_name"));
            }
        }

        [Fact]
        public void PatientsComeOnceInEightHours()
        {
            using (var service = new RunningService(data: Data))
            {
                // With VISOLEDB_FILE unset the service has no database file, so the first ask must
                // fail; the variable is restored before the second.
                string file = Environment.GetEnvironmentVariable("VISOLEDB_FILE");
                Environment.SetEnvironmentVariable("VISOLEDB_FILE", null);
                JToken failed = service.Ask("getpatients");
                Environment.SetEnvironmentVariable("VISOLEDB_FILE", file);
                JToken patients = service.Ask("getpatients");
                // Asked again at once, the job returns nothing, because the same patients were
                // returned moments before.
                JToken again = service.Ask("getpatients");

                Assert.StartsWith("integration failed", (string)failed["error"]);
                Assert.Equal(new[] { "1", "2", "3" }, Ids(patients, "integration_patient_id"));
                // MRS, MR and no title give 2, 1 and 0; SEX002, SEX001 and no sex give 2, 1 and 3.
                Assert.Equal(new[] { "2", "1", "0" }, Ids(patients, "title"));
                Assert.Equal(new[] { "2", "1", "3" }, Ids(patients, "sex"));
                // 1980-05-01 comes back day first.
                Assert.Equal("01/05/1980", (string)patients[0]["dob"]);
                Assert.Empty(again);
            }
        }

        [Fact]
        public void OnePatientIsFoundByIdAndAnUnknownIdIsEmpty()
        {
            using (var service = new RunningService(data: Data))
            {
                JToken patient = service.Ask("getonepatient", ", \"patient_id\": \"2\"");
                JToken unknown = service.Ask("getonepatient", ", \"patient_id\": \"99\"");

                Assert.Equal("John", (string)patient["first_name"]);
                Assert.Equal("Kim", (string)service.Ask("getonepatient", ", \"patient_id\": \"3\"")["first_name"]);
                // Patient 2's stored number 999 gains the suffix :NHS.
                Assert.Equal("999:NHS", (string)patient["insurance_no"]);
                // An unknown id still gets an object, but its id field is null.
                Assert.Null((string)unknown["integration_patient_id"]);
            }
        }

        [Fact]
        public void AppointmentTypesAreTheOneDefault()
        {
            using (var service = new RunningService(data: Data))
            {
                Assert.Equal(new[] { "Default appointment type" }, Ids(service.Ask("appointmenttypes"), "integration_appointment_type_description"));
            }
        }

        [Fact]
        public void AllAppointmentsAreTodaysAndTomorrows()
        {
            using (var service = new RunningService(data: Data))
            {
                JToken appointments = service.Ask("allappointments");

                // Slot 3, a week away, is dropped; the rest run in time order, so slots 5 and 4,
                // two and one minutes before slot 2, come ahead of it.
                Assert.Equal(new[] { "1", "5", "4", "2" }, Ids(appointments, "integration_appointment_id"));
                Assert.Equal(new[] { "10", "11", "11", "11" }, Ids(appointments, "integration_doctor_id"));
                // Session 500's slot reports session 100 as its location, as under locations;
                // session 501's slots report 2.
                Assert.Equal(new[] { "100", "2", "2", "2" }, Ids(appointments, "integration_location_id"));
                // Status follows the timestamps: three set gives 4, two gives 3, none gives 1.
                Assert.Equal(new[] { "1", "3", "4", "1" }, Ids(appointments, "appointment_status"));
                Assert.Equal("Jane", (string)appointments[0]["demographics"]["first_name"]);
            }
        }

        [Fact]
        public void ArrivalMarksTheAppointmentArrived()
        {
            using (var service = new RunningService(data: Data))
            {
                JToken arrived = Arrive(service, "1", "1");
                JToken nothingToday = Arrive(service, "3", "3");

                Assert.True((bool)arrived["status"]);
                Assert.Equal(0, (int)arrived["reason"]);
                // Slot 1 is first in the list; after arrival its status changes from 1 to 2.
                Assert.Equal("2", (string)service.Ask("allappointments")[0]["appointment_status"]);
                Assert.False((bool)nothingToday["status"]);
                // Slot 3 lies next week, so its arrival fails with reason 5.
                Assert.Equal(5, (int)nothingToday["reason"]);
            }
        }

        [Fact]
        public void AnArrivalMovesTheAppointmentFromBookedToArrived()
        {
            using (var service = new RunningService(data: Data))
            {
                // Slots 4 and 5 already carry timestamps and slot 3 is next week, so only 1 and 2
                // start out booked.
                Assert.Equal(new[] { "1", "2" }, Ids(service.Ask("bookedappointments"), "integration_appointment_id"));
                Arrive(service, "1", "1");

                Assert.Equal(new[] { "2" }, Ids(service.Ask("bookedappointments"), "integration_appointment_id"));
                Assert.Equal(new[] { "1" }, Ids(service.Ask("arrivedappointments"), "integration_appointment_id"));
            }
        }

        [Fact]
        public void CancelledAppointmentsAreNoneOfTheDerivedStatuses()
        {
            using (var service = new RunningService(data: Data))
            {
                // No slot's timestamps give a cancelled status, so the reply is an empty array.
                Assert.Empty(service.Ask("cancelledappointments"));
            }
        }
    }
}
