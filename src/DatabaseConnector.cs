/*
 * Runs queries against an OLE DB source through ADODB recordsets and copies each result into a
 * DataTable through the recordset's own fields. Every call uses the connection string kept from
 * the constructor.
 */
using ADODB;
using IntegrateVisionMitetoService.Interfaces;
using System;
using System.Data;

namespace IntegrateVisionMitetoService
{
    internal class DatabaseConnector : IDatabaseConnector
    {
        private readonly string _connDetails;

        public DatabaseConnector(string connDetails)
        {
            _connDetails = connDetails;
        }

        public DataTable FetchFromQuery(string queryString)
        {
            Recordset recordset = new Recordset();
            // The recordset opens its own connection from the stored string. The DataTable is
            // filled before the recordset is closed, because the copy reads the open recordset.
            recordset.Open(queryString, _connDetails, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, -1);
            try
            {
                return CopyToDataTable(recordset);
            }
            finally
            {
                recordset.Close();
            }
        }

        public DataTable FetchFromQueryWithParameters(string queryString, string param1, string param2 = null)
        {
            Recordset recordset = new Recordset();
            Connection connection = new Connection();
            connection.Open(_connDetails, "", "", -1);

            Command command = new Command();
            command.ActiveConnection = connection;
            // Parameters bind by position to the ? markers, each sent as a varchar of up to 16
            // characters; param2 is bound only when it is given.
            command.Parameters.Append(command.CreateParameter("param1", DataTypeEnum.adVarChar, ParameterDirectionEnum.adParamInput, 16, param1));
            if (param2 != null)
            {
                command.Parameters.Append(command.CreateParameter("param2", DataTypeEnum.adVarChar, ParameterDirectionEnum.adParamInput, 16, param2));
            }
            command.CommandText = queryString;

            try
            {
                recordset.Open(command, Type.Missing, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, -1);

                DataTable result = CopyToDataTable(recordset);
                recordset.Close();
                return result;
            }
            finally
            {
                // Closing the connection also closes a recordset still open on it.
                connection.Close();
            }
        }

        /// <summary>
        /// Copies every row through the recordset's fields: columns named as the fields give them,
        /// values as they come, DBNull for null.
        /// </summary>
        private static DataTable CopyToDataTable(Recordset recordset)
        {
            DataTable result = new DataTable("");
            foreach (Field field in recordset.Fields)
            {
                result.Columns.Add(field.Name, typeof(object));
            }
            while (!recordset.EOF)
            {
                DataRow row = result.Rows.Add();
                foreach (Field field in recordset.Fields)
                {
                    row[field.Name] = field.Value ?? DBNull.Value;
                }
                recordset.MoveNext();
            }
            return result;
        }
    }
}
