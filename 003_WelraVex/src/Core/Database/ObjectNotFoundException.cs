/*
 * Builds an exception for a schema-qualified object missing from an SMO database, exposing schema
 * and name as properties and adding the database's name and collation to Data.
 */
using System;
using Microsoft.SqlServer.Management.Smo;

namespace WelraVex.Database
{
    public class ObjectNotFoundException : Exception
    {
        public string Schema { get; }
        public string Name { get; }
        private ObjectNotFoundException() { }
        public ObjectNotFoundException(string schema, string name, Microsoft.SqlServer.Management.Smo.Database db) : base($"Object [{schema}].[{name}] was not found in the database")
        {
            // If the collation read fails, the database name already added stays, and the error
            // message is stored alongside it.
            try
            {
                Data.Add("Database name", db.Name);
                Data.Add("Database collation", db.Collation);
            }
            catch (Exception ex)
            {
                Data.Add("Error reading database", ex.Message);
            }
            Schema = schema;
            Name = name;

        }
    }
}
