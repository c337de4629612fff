/*
 * Stand-in for the PMS's COM appointment server (Appcom), which can't be had here: not the real
 * thing. It reads and writes the slots of the same SQLite file as the ADODB stand-in, with only
 * the members that the request handler calls. A slot is booked when it has a patient; its owner
 * is the owner of its session. Lists are 1-based, and times come as dd/MM/yyyy HH:mm:ss text on
 * any culture, an unset one as the OLE zero date 30/12/1899 00:00:00.
 */
using ADODB;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Appcom
{
    [Guid("975BFEFE-9966-11D6-9EBE-00C04F2ACB4E")]
    public class AppointInit
    {
        /// <summary>
        /// The database path and user are taken and not checked: VISOLEDB_FILE names the database.
        /// </summary>
        public AppointServer OpenAppointmentsServer(ref string databasePath, ref string userName, ref object error)
        {
            error = null;
            return new AppointServer();
        }
    }

    public class AppointServer
    {
        public SlotSearch SlotSearch => new SlotSearch();

        public PatientHistory PatientHistory => new PatientHistory();
    }

    public class Slot
    {
        public int Index { get; internal set; }

        public int SlotID { get; internal set; }

        public string DateTime { get; internal set; }

        public short ExpectedDuration { get; set; }

        public int SlotType { get; internal set; }

        public string Owner { get; internal set; }

        public int SessionID_EX { get; internal set; }

        public string ArrivedTime { get; internal set; }

        public string InTime { get; internal set; }

        public string OutTime_EX { get; internal set; }

        public string PatientID { get; set; }

        public string PatientName { get; set; }
    }

    public class AppointmentList
    {
        private readonly List<Slot> _slots;

        internal AppointmentList(List<Slot> slots)
        {
            _slots = slots;
        }

        public int Count => _slots.Count;

        public Slot this[int index] => _slots[index - 1];
    }

    public class PastAppointments : AppointmentList
    {
        internal PastAppointments(List<Slot> slots) : base(slots)
        {
        }
    }

    public class FutureAppointments : AppointmentList
    {
        internal FutureAppointments(List<Slot> slots) : base(slots)
        {
        }
    }

    public class Slots : AppointmentList
    {
        internal Slots(List<Slot> slots) : base(slots)
        {
        }

        public void MarkPatientArrived_EX(int index, DateTime arrivedTime, ref object error)
        {
            SlotTable.Execute("UPDATE [slotapp] SET [arrived_dt] = ? WHERE [global_seq] = ?", SlotTable.Sql(arrivedTime), this[index].SlotID);
            error = null;
        }

        /// <summary>
        /// Books the slot for its patient and duration; false when it is already booked.
        /// </summary>
        public bool MakeBooking(int index, ref object error)
        {
            Slot slot = this[index];
            error = null;
            return SlotTable.Execute("UPDATE [slotapp] SET [patient_id] = ?, [duration] = ? WHERE [global_seq] = ? AND [patient_id] IS NULL", slot.PatientID, slot.ExpectedDuration, slot.SlotID) == 1;
        }
    }

    public class SlotSearch
    {
        private object _startTime;
        private object _endTime;
        private int _next;

        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public List<string> OwnersToSearch { get; } = new List<string>();

        public Slots Slots { get; private set; } = new Slots(new List<Slot>());

        public void set_StartTime(ref object startTime)
        {
            _startTime = startTime;
        }

        public void set_EndTime(ref object endTime)
        {
            _endTime = endTime;
        }

        /// <summary>
        /// Finds the owners' slots from the start date and time to the end date and time, both
        /// included; null when there is none.
        /// </summary>
        public Slot GetFirstSlot(ref object error)
        {
            DateTime from = StartDate.Date + Convert.ToDateTime(_startTime).TimeOfDay;
            DateTime to = EndDate.Date + Convert.ToDateTime(_endTime).TimeOfDay;
            string owners = string.Join(", ", OwnersToSearch.Select(owner => "?"));
            var values = new List<object> { SlotTable.Sql(from), SlotTable.Sql(to) };
            values.AddRange(OwnersToSearch);
            Slots = new Slots(SlotTable.Find($"datetime(sa.[slot_dt]) >= datetime(?) AND datetime(sa.[slot_dt]) <= datetime(?) AND s.[owner_id] IN ({owners})", values));
            _next = 1;
            return GetNextSlot(ref error);
        }

        public Slot GetNextSlot(ref object error)
        {
            error = null;
            return _next <= Slots.Count ? Slots[_next++] : null;
        }
    }

    public class PatientHistory
    {
        public string PatientID { get; set; }

        /// <summary>
        /// The patient's booked slots from that date up to now. The flag is taken as given.
        /// </summary>
        public PastAppointments GetPastAppointmentsFromDate(ref DateTime fromDate, ref bool flag)
        {
            return new PastAppointments(SlotTable.Find("sa.[patient_id] = ? AND datetime(sa.[slot_dt]) >= datetime(?) AND datetime(sa.[slot_dt]) < datetime(?)",
                new object[] { PatientID, SlotTable.Sql(fromDate), SlotTable.Sql(DateTime.Now) }));
        }

        public FutureAppointments GetFutureAppointments()
        {
            return new FutureAppointments(SlotTable.Find("sa.[patient_id] = ? AND datetime(sa.[slot_dt]) >= datetime(?)",
                new object[] { PatientID, SlotTable.Sql(DateTime.Now) }));
        }
    }

    internal static class SlotTable
    {
        private const string SlotQuery = "SELECT sa.[global_seq], sa.[slot_dt], sa.[duration], sa.[slot_type], sa.[patient_id], sa.[arrived_dt], sa.[in_dt], sa.[out_dt], s.[id], s.[owner_id] " +
            "FROM [slotapp] AS sa JOIN [sessions] AS s ON sa.[session_id] = s.[entity_id] WHERE ";

        public static string Sql(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The slots that meet the condition, in time order.
        /// </summary>
        public static List<Slot> Find(string condition, IEnumerable<object> values)
        {
            var slots = new List<Slot>();
            using (SqliteConnection connection = StandInDatabase.Open())
            using (SqliteCommand command = StandInDatabase.Command(connection, SlotQuery + condition + " ORDER BY datetime(sa.[slot_dt])", values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    slots.Add(new Slot
                    {
                        Index = slots.Count + 1,
                        SlotID = Convert.ToInt32(reader["global_seq"]),
                        DateTime = Time(reader["slot_dt"]),
                        ExpectedDuration = Convert.ToInt16(reader["duration"]),
                        SlotType = Convert.ToInt32(reader["slot_type"] as long? ?? 0),
                        PatientID = reader["patient_id"].ToString(),
                        Owner = reader["owner_id"].ToString(),
                        SessionID_EX = Convert.ToInt32(reader["id"]),
                        ArrivedTime = Time(reader["arrived_dt"]),
                        InTime = Time(reader["in_dt"]),
                        OutTime_EX = Time(reader["out_dt"])
                    });
                }
            }
            return slots;
        }

        public static int Execute(string sql, params object[] values)
        {
            using (SqliteConnection connection = StandInDatabase.Open())
            using (SqliteCommand command = StandInDatabase.Command(connection, sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        private static string Time(object value)
        {
            return (value is DateTime time ? time : DateTime.FromOADate(0)).ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
