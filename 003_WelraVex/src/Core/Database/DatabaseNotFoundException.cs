/*
 * Builds an exception for a database name missing from an SMO server, adding the server name and
 * each database's Urn, keyed by its bracketed name, to Data. A failure in either lookup is stored
 * as an error entry instead of being thrown.
 */
using System;
using Microsoft.SqlServer.Management.Smo;

namespace WelraVex.Database
{
    public class DatabaseNotFoundException : Exception
    {
        private DatabaseNotFoundException() { }
        public DatabaseNotFoundException(string name, Server server) : base($"Database [{name}] was not found in the server")
        {
            // Each lookup has its own try, so a failure reading the server name does not skip the
            // database list.
            try
            {
                Data.Add("Server name", server.Name);
            }
            catch (Exception ex)
            {
                Data.Add("Error reading server", ex.Message);
            }
            try
            {
                foreach (Microsoft.SqlServer.Management.Smo.Database database in SMOOperations.SmoChildren<Microsoft.SqlServer.Management.Smo.Database>(server, "Databases"))
                {
                    string key = "[" + database.Name + "]";
                    // Data.Add throws on a key that is already present, so a repeated name keeps
                    // its first Urn.
                    if (!Data.Contains(key))
                    {
                        Data.Add(key, database.Urn);
                    }
                }
            }
            catch (Exception ex)
            {
                Data.Add("Error reading databases", ex.Message);
            }
        }
    }
}
