/*
 * Declares the two query methods through which the appointment database is read into DataTables.
 */
using System.Data;

namespace IntegrateVisionMitetoService.Interfaces
{
    internal interface IDatabaseConnector
    {
        DataTable FetchFromQuery(string queryString);

        DataTable FetchFromQueryWithParameters(string queryString, string param1, string param2 = null);
    }
}
