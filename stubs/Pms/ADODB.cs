/*
 * Stand-in for ADO (ADODB) on the PMS's VisOLEDB provider, which can't be had here: not the real
 * thing. It runs the service's SQL unchanged on one SQLite file, named by the environment variable
 * VISOLEDB_FILE; the connection string's user and password are taken and not checked. Only the
 * members and enum values that the service names.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ADODB
{
    public enum CursorTypeEnum
    {
        adOpenKeyset = 1
    }

    public enum LockTypeEnum
    {
        adLockOptimistic = 3
    }

    public enum DataTypeEnum
    {
        adVarChar = 200
    }

    public enum ParameterDirectionEnum
    {
        adParamInput = 1
    }

    /// <summary>
    /// The SQLite file behind both stand-ins.
    /// </summary>
    internal static class StandInDatabase
    {
        public const string FileSetting = "VISOLEDB_FILE";

        public static SqliteConnection Open()
        {
            string file = Environment.GetEnvironmentVariable(FileSetting);
            if (string.IsNullOrEmpty(file))
            {
                throw new InvalidOperationException($"{FileSetting} names no database file");
            }
            var connection = new SqliteConnection($"Data Source={file};Version=3;Default Timeout=30");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The values bind in order to the ? markers.
        /// </summary>
        public static SqliteCommand Command(SqliteConnection connection, string sql, IEnumerable<object> values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (object value in values)
            {
                command.Parameters.Add(new SqliteParameter { Value = value });
            }
            return command;
        }
    }

    public class Connection
    {
        internal SqliteConnection Sqlite { get; private set; }

        public void Open(string connectionString, string userId, string password, int options)
        {
            Sqlite = StandInDatabase.Open();
        }

        public void Close()
        {
            Sqlite?.Dispose();
            Sqlite = null;
        }
    }

    public class Parameter
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class Parameters
    {
        internal List<Parameter> Items { get; } = new List<Parameter>();

        public void Append(object parameter)
        {
            Items.Add((Parameter)parameter);
        }
    }

    public class Command
    {
        public Connection ActiveConnection { get; set; }

        public string CommandText { get; set; }

        public Parameters Parameters { get; } = new Parameters();

        public Parameter CreateParameter(string name, DataTypeEnum type, ParameterDirectionEnum direction, int size, object value)
        {
            return new Parameter { Name = name, Value = value };
        }
    }

    public class Field
    {
        public string Name { get; internal set; }

        public object Value { get; internal set; }
    }

    public class Fields : IEnumerable
    {
        private readonly Field[] _fields;

        internal Fields(Field[] fields)
        {
            _fields = fields;
        }

        public int Count => _fields.Length;

        public Field this[int index] => _fields[index];

        public IEnumerator GetEnumerator()
        {
            return _fields.GetEnumerator();
        }
    }

    /// <summary>
    /// Reads the whole result when opened; the fields are those of the current row.
    /// </summary>
    public class Recordset
    {
        private readonly List<object[]> _rows = new List<object[]>();
        private string[] _names = new string[0];
        private int _position;

        /// <summary>
        /// The source is SQL text on a connection string, or a command on its own connection.
        /// </summary>
        public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
        {
            Command command = source as Command ?? new Command { CommandText = (string)source };
            Connection connection = command.ActiveConnection ?? new Connection();
            if (command.ActiveConnection == null)
            {
                connection.Open((string)activeConnection, "", "", -1);
            }
            try
            {
                using (SqliteCommand sqlite = StandInDatabase.Command(connection.Sqlite, command.CommandText, command.Parameters.Items.Select(parameter => parameter.Value)))
                using (SqliteDataReader reader = sqlite.ExecuteReader())
                {
                    _names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        _rows.Add(values);
                    }
                }
            }
            finally
            {
                if (command.ActiveConnection == null)
                {
                    connection.Close();
                }
            }
            _position = 0;
        }

        public bool EOF => _position >= _rows.Count;

        public Fields Fields => new Fields(_names.Select((name, i) => new Field { Name = name, Value = EOF ? null : _rows[_position][i] }).ToArray());

        public void MoveNext()
        {
            _position++;
        }

        public void Close()
        {
            _rows.Clear();
        }
    }
}
