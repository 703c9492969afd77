/*
 * Reads object metadata and module definitions from a SQL Server database by building T-SQL text
 * against the catalog views of a named database. Every query goes through ExecuteDataSet, which
 * first tries an optional caller-supplied executor and falls back to a direct connection built
 * from the connection string, all inside a retry helper. Names are embedded directly into the
 * query text after quote or bracket doubling rather than passed as parameters. The list methods
 * reduce results to distinct name/schema pairs, and GetObjectScript joins definition rows into one
 * script string.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using SSMSAddin.Database.Objects;
using SSMSAddin.Database.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace SSMSAddin.Database.MsSql
{
    public class MsSql
    {
        /// <summary>
        /// Schema is null for object kinds that have no schema, such as DDL triggers and
        /// assemblies.
        /// </summary>
        public struct DBObjectBasicData
        {
            public string Name;
            public string Schema;
        }
        /// <summary>
        /// Only GetObjectMetadata reads this, and only for functions; None applies no narrowing.
        /// </summary>
        public enum FunctionType
        {
            Table,
            Scalar,
            None
        }
        /// <summary>
        /// Thrown by GetObjectScript when definition rows exist but all their text is empty or
        /// null.
        /// </summary>
        public class ObjectEncryptedException : Exception
        {
            public ObjectEncryptedException() : base() { }
        }
        /// <summary>
        /// Thrown by GetObjectScript when the catalog query returns no rows.
        /// </summary>
        public class ObjectNotFoundException : Exception
        {
            public ObjectNotFoundException() : base() { }
        }

        private readonly string connectionString;
        /// <summary>
        /// Optional; when null, every query uses a direct connection from connectionString.
        /// </summary>
        private readonly Func<string, DataSet> ExecuteSqlWithSsmsConnection;

        public MsSql(
            string connectionString,
            Func<string, DataSet> ExecuteSqlWithSsmsConnection = null
        )
        {
            this.connectionString = connectionString;
            this.ExecuteSqlWithSsmsConnection = ExecuteSqlWithSsmsConnection;
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes so the value can sit inside a '...' literal, for example
            // O'Brien becomes O''Brien; null stays null and concatenates as empty.
            return value?.Replace("'", "''");
        }

        private static string EscapeIdentifier(string value)
        {
            // Doubles closing brackets so the value can sit inside [...] delimiters, for example
            // a]b becomes a]]b.
            return value?.Replace("]", "]]");
        }

        public DataSet ExecuteDataSet(string queryText)
        {
            // Captured by the retry lambda, so it persists across attempts: once the executor
            // fails with a retryable connection error, later attempts skip it.
            bool ssmsDisabled = false;

            return ConnectionRetryHelper.ExecuteWithRetry(() =>
            {
                if (ExecuteSqlWithSsmsConnection != null && !ssmsDisabled)
                {
                    try
                    {
                        return ExecuteSqlWithSsmsConnection(queryText);
                    }
                    catch (Exception ex) when (ConnectionRetryHelper.IsRetryableConnectionError(ex))
                    {
                        // Control falls through to the direct connection within this same attempt
                        // rather than waiting for the next retry; non-retryable errors are not
                        // caught here and leave the lambda.
                        ssmsDisabled = true;
                    }
                }

                var sqlConnection = new SqlConnection(connectionString);
                // Disposes the SqlConnection after the SMO call, so each attempt opens and
                // releases its own connection.
                using (sqlConnection)
                {
                    var serverConnection = new ServerConnection(sqlConnection);
                    var server = new Server(serverConnection);
                    return server.ConnectionContext.ExecuteWithResults(queryText);
                }
            }, ConnectionRetryHelper.DefaultMaxRetries, ConnectionRetryHelper.DefaultBaseDelayMs, "ExecuteDataSet");
        }

        public string GetObjectScript(string objectName, DbObjectType objectType, string objectSchema, string databaseName)
        {
            string objectTypeQueryTxt;
            switch (objectType)
            {
                case DbObjectType.View:
                    objectTypeQueryTxt = "a.type ='V'";
                    break;
                case DbObjectType.Procedure:
                    objectTypeQueryTxt = "a.type ='P'";
                    break;
                case DbObjectType.Function:
                    objectTypeQueryTxt = "(a.type IN ('FN', 'IF', 'TF'))";
                    break;
                default:
                    // The Replace only corrects the spelling of the enum name in the message; for
                    // example, Table gives "Scripting object of type Table not supported".
                    throw new Exception("Scripting object of type " + objectType.ToString().Replace("Unkown", "Unknown") + " not supported");
            }

            // sys.syscomments can split one module definition across several rows, which is why
            // every matching row is gathered below.
            string queryText = @"
select b.text   from [" + EscapeIdentifier(databaseName) + @"].sys.objects a,[" + EscapeIdentifier(databaseName) + @"].sys.syscomments b,[" + EscapeIdentifier(databaseName) + @"].sys.schemas s
where " + objectTypeQueryTxt + @" and a.object_id = b.id
	and a.schema_id = s.schema_id
	and a.name='" + EscapeLiteral(objectName) + @"'
and s.name = '" + EscapeLiteral(objectSchema) + @"'";

            DataSet ds = ExecuteDataSet(queryText);

            DataTable dataTable = ds.Tables[0];
            if (dataTable.Rows.Count == 0)
            {
                throw new ObjectNotFoundException();
            }

            var sb = new StringBuilder();
            foreach (DataRow row in dataTable.Rows)
            {
                // Each row's text is appended in the order returned; string.Concat turns null or
                // DBNull values into empty text.
                sb.Append(string.Concat(row.ItemArray));
            }

            // Having rows but no text at all is treated as an encrypted definition rather than a
            // missing object.
            if (sb.Length == 0)
            {
                throw new ObjectEncryptedException();
            }

            return sb.ToString();
        }

        public List<DBObjectBasicData> GetDdlTriggerMetadata(
            string databaseName
        )
        {
            var metadataList = new List<DBObjectBasicData>();
            // parent_class = 0 selects triggers defined on the database itself rather than on a
            // table or view, and is_ms_shipped = 0 drops system-shipped ones.
            var queryText = @"SELECT o.name AS objectName
							FROM [" + EscapeIdentifier(databaseName) + @"].sys.triggers o
							WHERE o.is_ms_shipped = 0 and o.parent_class = 0";

            DataSet ds = ExecuteDataSet(queryText);
            DataView dataView = ds.Tables[0].DefaultView;
            var fieldList = new string[] {
                "objectName"
            };
            // ToTable(true, ...) returns distinct values of the listed columns, so duplicate names
            // appear once.
            foreach (DataRow dr in dataView.ToTable(true, fieldList).Rows)
            {
                metadataList.Add(new DBObjectBasicData
                {
                    Name = dr[0].ToString(),
                    Schema = null
                });
            }

            return metadataList;
        }

        public List<DBObjectBasicData> GetAssemblyMetadata(
            string databaseName
        )
        {
            var metadataList = new List<DBObjectBasicData>();
            // is_user_defined <> 0 excludes assemblies supplied with SQL Server.
            var queryText = @"SELECT o.name AS objectName
							FROM [" + EscapeIdentifier(databaseName) + @"].sys.assemblies o
							WHERE o.is_user_defined <> 0";

            DataSet ds = ExecuteDataSet(queryText);
            DataView dataView = ds.Tables[0].DefaultView;
            var fieldList = new string[] {
                "objectName"
            };
            foreach (DataRow dr in dataView.ToTable(true, fieldList).Rows)
            {
                metadataList.Add(new DBObjectBasicData
                {
                    Name = dr[0].ToString(),
                    Schema = null
                });
            }

            return metadataList;
        }

        public List<DBObjectBasicData> GetObjectMetadata(
            string databaseName,
            DbObjectType type,
            FunctionType functionType = FunctionType.None
        )
        {
            var metadataList = new List<DBObjectBasicData>();
            string typeFilter;
            switch (type)
            {
                case DbObjectType.Table:
                    // Each filter begins with " AND" because it is appended after the
                    // is_ms_shipped condition in the query below.
                    typeFilter = " AND o.type = 'U'";
                    break;
                case DbObjectType.Procedure:
                    typeFilter = " AND o.type = 'P'";
                    break;
                case DbObjectType.View:
                    typeFilter = " AND o.type = 'V'";
                    break;
                case DbObjectType.Function:
                    // For example, Function with FunctionType.Table lists only inline and
                    // multi-statement table functions (IF, TF), while Scalar lists only FN.
                    if (functionType == FunctionType.Table)
                        typeFilter = " AND o.type IN ('IF', 'TF')";
                    else if (functionType == FunctionType.Scalar)
                        typeFilter = " AND o.type IN ('FN')";
                    else
                        typeFilter = " AND o.type IN ('FN', 'IF', 'TF')";
                    break;
                case DbObjectType.Sequence:
                    typeFilter = " AND o.type = 'SO'";
                    break;
                case DbObjectType.Synonym:
                    typeFilter = " AND o.type = 'SN'";
                    break;
                default:
                    // UserDefinedType, UserDefinedTableType, UserDefinedDataType and Unkown reach
                    // this branch; GetTypeMetadata handles the type kinds.
                    throw new Exception("Type of " + type.ToString().Replace("Unkown", "Unknown") + " not supported");
            }

            var queryText = @"SELECT o.name AS objectName, s.name AS schemaName
							FROM [" + EscapeIdentifier(databaseName) + @"].sys.objects o
							INNER JOIN [" + EscapeIdentifier(databaseName) + @"].sys.schemas AS s ON o.[schema_id] = s.[schema_id]
							WHERE o.is_ms_shipped = 0 " + typeFilter;
            DataSet ds = ExecuteDataSet(queryText);
            DataView dataView = ds.Tables[0].DefaultView;
            var fieldList = new string[] {
                "objectName",
                "schemaName"
            };

            // Distinct name/schema pairs; column 0 is the object name and column 1 the schema
            // name, in fieldList order.
            foreach (DataRow dr in dataView.ToTable(true, fieldList).Rows)
            {
                metadataList.Add(new DBObjectBasicData
                {
                    Name = dr[0].ToString(),
                    Schema = dr[1].ToString()
                });
            }
            return metadataList;
        }

        public List<DBObjectBasicData> GetTypeMetadata(
            string databaseName, DbObjectType type
        )
        {
            // Despite its name, this variable holds the full query. Only UserDefinedTableType
            // gives is_table_type = 1; every other value, including Table or Unkown, lists
            // user-defined non-table types. The filters sit in the ON clause, which filters rows
            // the same way as WHERE does for an inner join.
            var typeFilter = @"select t.name AS typeName, s.name AS schemaName from [" + EscapeIdentifier(databaseName) + @"].sys.types t
								INNER JOIN [" + EscapeIdentifier(databaseName) + @"].sys.schemas AS s ON t.[schema_id] = s.[schema_id]
								AND t.is_user_defined = 1 AND t.is_table_type = " + (type == DbObjectType.UserDefinedTableType ? "1" : "0");
            DataSet ds = ExecuteDataSet(typeFilter);
            DataView dataView = ds.Tables[0].DefaultView;
            var fieldList = new string[] {
                "typeName",
                "schemaName"
            };
            var metadataList = new List<DBObjectBasicData>();

            // Distinct type/schema pairs, read in the same column order as fieldList.
            var rows = dataView.ToTable(true, fieldList).Rows;
            foreach (DataRow dr in rows)
            {
                metadataList.Add(new DBObjectBasicData
                {
                    Name = dr[0].ToString(),
                    Schema = dr[1].ToString()
                });
            }
            return metadataList;
        }
    }
}
