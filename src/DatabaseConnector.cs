/*
 * Runs queries against an OLE DB source through ADODB recordsets and copies each result into a
 * DataTable with OleDbDataAdapter. Every call uses the connection string kept from the
 * constructor.
 */
using ADODB;
using IntegrateVisionMitetoService.Interfaces;
using System;
using System.Data;
using System.Data.OleDb;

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
            // filled before the recordset is closed, because Fill reads from the open recordset.
            recordset.Open(queryString, _connDetails, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, -1);

            DataTable result = new DataTable("");
            new OleDbDataAdapter().Fill(result, recordset);
            recordset.Close();
            return result;
        }

        public DataTable FetchFromQueryWithParameters(string queryString, string param1, string param2)
        {
            Recordset recordset = new Recordset();
            Connection connection = new Connection();
            connection.Open(_connDetails, "", "", -1);

            Command command = new Command();
            command.ActiveConnection = connection;
            // Parameters bind by position to the ? markers. param1 is the inclusive lower bound on
            // slot_dt and param2 the inclusive upper bound, each sent as a varchar of up to 16
            // characters.
            command.Parameters.Append(command.CreateParameter("param1", DataTypeEnum.adVarChar, ParameterDirectionEnum.adParamInput, 16, param1));
            command.Parameters.Append(command.CreateParameter("param2", DataTypeEnum.adVarChar, ParameterDirectionEnum.adParamInput, 16, param2));
            // Joins each slot to its session and to the staff row of the session owner, keeping
            // only slots whose count is 0.
            command.CommandText = "SELECT * FROM [slotapp] AS sa JOIN [sessions] AS s ON sa.[session_id] = s.[entity_id] JOIN [staff] AS st ON s.[owner_id] = st.[mnemonic] WHERE sa.[slot_dt] >= ? AND sa.[slot_dt] <= ? AND sa.[count] = 0";

            recordset.Open(command, Type.Missing, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, -1);

            DataTable result = new DataTable("");
            new OleDbDataAdapter().Fill(result, recordset);
            recordset.Close();
            connection.Close();
            return result;
        }
    }
}
