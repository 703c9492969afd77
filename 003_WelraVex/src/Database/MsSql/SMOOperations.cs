/*
 * Turns SQL Server catalog objects into T-SQL creation scripts through one SMO Server connection
 * and, unless the agent-jobs name is given, one database. Most single-object methods look an item
 * up by name and schema, collect its URNs and hand them to the private Script helper, which runs a
 * Scripter with the shared ScriptingOptions inside a retry wrapper. Users and roles are scripted
 * by combining SMO output with permission and role-membership statements read from sys catalog
 * views, then assembled by BuildSecurityPrincipalScript. The bulk methods script many procedures,
 * views, functions or tables at once into dictionaries keyed "[schema].[name]", and they report
 * objects that could not be read. ScriptBulkTables also splits SMO's statement stream per table
 * and appends triggers, while the reporting helpers diff bulk output against scripts the caller
 * already holds. The constructor opens the connection and Dispose closes it, so all calls belong
 * between the two.
 */
using WelraVex.Framework;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using SSMSAddin.Database.MsSql;
using SSMSAddin.Database.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Logging;
using WelraVex.Utils;

namespace WelraVex.Database
{
    using Database = Microsoft.SqlServer.Management.Smo.Database;

    /// <summary>
    /// Holds a live server connection for its whole lifetime. Any method that touches _db needs a
    /// real database name at construction, because the agent-jobs mode leaves _db unset;
    /// GetSqlAgentJobs and ScriptSqlAgentJob go through _server alone.
    /// </summary>
    internal class SMOOperations : IDisposable
    {
        /// <summary>
        /// Returns true if the script is an ANSI SET statement (SET without parentheses).
        /// Excludes options like SET TEXTIMAGE_ON which require the ( ) syntax.
        /// </summary>
        internal static bool IsAnsiSetStatement(string script) =>
            script.StartsWith("SET ", StringComparison.OrdinalIgnoreCase) &&
            !script.Contains("(");

        /// <summary>
        /// Connected in the constructor, used to build every Scripter in this class, and
        /// disconnected in Dispose.
        /// </summary>
        private readonly Server _server;
        /// <summary>
        /// Stays null when the constructor receives the agent-jobs name, so database-scoped methods
        /// are only usable after construction with a real database name.
        /// </summary>
        private readonly Database _db;
        /// <summary>
        /// Checked between the phases of ScriptBulkTables and handed to SteadyProgress and
        /// Task.Run; the single-object scripting methods do not consult it.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Table, trigger and index groups exposed to callers; ScriptBulkNonSMO accepts a different
        /// set of groups (procedures, views and functions).
        /// </summary>
        public static readonly ObjectContextMenuGroup[] SUPPORTED_TYPES = new ObjectContextMenuGroup[] {
            ObjectContextMenuGroup.Table,
            ObjectContextMenuGroup.Trigger,
            ObjectContextMenuGroup.Index
        };

        /// <summary>
        /// Reads and writes straight through to the shared ScriptingOptions, so a value set here
        /// affects every later scripting call on this instance, and assigning a new
        /// ScriptingOptions object drops it.
        /// </summary>
        public bool IncludeSystemNames
        {
            get => ScriptingOptions.DriIncludeSystemNames;
            set => ScriptingOptions.DriIncludeSystemNames = value;
        }

        /// <summary>
        /// Plain connection wrapper built from the same connection string once the SMO connection
        /// has succeeded; it is exposed for callers and not used by the methods here.
        /// </summary>
        public MsSql MsSqlConnection { get; }

        /// <summary>
        /// A single options object is shared by every Scripter built here. Headers and COLLATE
        /// clauses are off and names are schema-qualified, including foreign-key targets. Keys,
        /// constraints, clustered and nonclustered indexes, full-text indexes and extended
        /// properties are on, so a table script carries those dependent definitions along with the
        /// table.
        /// </summary>
        public ScriptingOptions ScriptingOptions { get; set; } = new ScriptingOptions()
        {
            IncludeHeaders = false,
            SchemaQualify = true,
            SchemaQualifyForeignKeysReferences = true,
            NoCollation = true,
            DriAllConstraints = true,
            DriAll = true,
            DriAllKeys = true,
            DriIndexes = true,
            ClusteredIndexes = true,
            NonClusteredIndexes = true,
            ToFileOnly = false,
            Indexes = true,
            FullTextIndexes = true,
            ExtendedProperties = true,
            
        };

        

        /// <summary>
        /// Connects right away, then sets up lazy-load fields and resolves the database. If the
        /// connection still fails after its retries, or the database name is unknown, the
        /// constructor throws and the caller never gets an instance.
        /// </summary>
        public SMOOperations(string connectionString, string serverName, string dbName, CancellationToken cancellationToken)
        {
            _server = new Server(serverName);
            // The caller's full connection string replaces whatever the server-name constructor
            // set up, so credentials and connection options come from the caller and not from
            // serverName.
            _server.ConnectionContext.ConnectionString = connectionString;
            // Up to three retries with a one-second base delay, under a name that identifies this
            // step in the retry helper's output.
            ConnectionRetryHelper.ExecuteWithRetry(
                () => _server.ConnectionContext.Connect(),
                maxRetries: 3,
                baseDelayMs: 1000,
                operationName: "SMO Server Connection");

            // SMO loads IsSystemObject together with each object in these collections, so code
            // that enumerates them can read that flag without a separate fetch per object.
            _server.SetDefaultInitFields(typeof(StoredProcedure), "IsSystemObject");
            _server.SetDefaultInitFields(typeof(Table), "IsSystemObject");
            _server.SetDefaultInitFields(typeof(View), "IsSystemObject");
            _server.SetDefaultInitFields(typeof(UserDefinedFunction), "IsSystemObject");
            _server.SetDefaultInitFields(typeof(Trigger), "IsSystemObject");
            _server.SetDefaultInitFields(typeof(SqlAssembly), "IsSystemObject");
            // These collections are not loaded with their default init fields.
            _server.SetDefaultInitFields(typeof(Default), allFields: false);
            _server.SetDefaultInitFields(typeof(Microsoft.SqlServer.Management.Smo.Rule), allFields: false);
            _server.SetDefaultInitFields(typeof(UserDefinedAggregate), allFields: false);
            _server.SetDefaultInitFields(typeof(Synonym), allFields: false);
            _server.SetDefaultInitFields(typeof(Sequence), allFields: false);
            _server.SetDefaultInitFields(typeof(SecurityPolicy), allFields: false);
            _server.SetDefaultInitFields(typeof(UserDefinedDataType), allFields: false);
            _server.SetDefaultInitFields(typeof(XmlSchemaCollection), allFields: false);
            _server.SetDefaultInitFields(typeof(UserDefinedType), allFields: false);
            _server.SetDefaultInitFields(typeof(UserDefinedTableType), allFields: false);
            _server.SetDefaultInitFields(typeof(PartitionScheme), allFields: false);
            _server.SetDefaultInitFields(typeof(PartitionFunction), allFields: false);
            _server.SetDefaultInitFields(typeof(PlanGuide), allFields: false);
            _server.SetDefaultInitFields(typeof(FullTextCatalog), allFields: false);

            // The special name skips the database lookup entirely; only the job methods, which use
            // _server.JobServer, work in that mode.
            if (dbName != "SQLServerAgent") // Special name for getting SQL Server Agent jobs
            {
                // SmoItem indexes the Databases collection by name, and a null result is turned
                // into DatabaseNotFoundException with the server for context.
                _db = SmoItem<Database>(_server.Databases, dbName);
                if (_db == null) throw new DatabaseNotFoundException(dbName, _server);
            }

            // Built only after the database lookup succeeds, so a failed lookup throws before this
            // connection object exists.
            MsSqlConnection = new MsSql(connectionString);
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Runs Script twice and concatenates the results. The first run covers the table plus its
        /// indexes and foreign keys as one URN batch; the second covers its triggers. For a table
        /// without triggers the second run gets an empty URN array and returns an empty string, so
        /// the result is just the table script.
        /// </summary>
        public string ScriptTable(string tableName, string tableSchema)
        {
            var urns = new List<Urn>();

            var table = SmoItem<Table>(_db.Tables, tableName, tableSchema);
            // A missing table throws here, before any URN is collected or scripted.
            if (table == null) throw new ObjectNotFoundException(tableSchema, tableName, _db);
            // Always add the table itself, even if it's a system shipped object
            // This is necessary for meta data upgrades in DACPAC builds that don't enumerate system objects
            urns.Add(table.Urn);

            foreach (Index index in SmoChildren<Index>(table, nameof(Table.Indexes)))
            {
                // Always add the indexes themselves, even if they're system shipped objects/primary keys
                // This is necessary for meta data upgrades in DACPAC builds that don't enumerate system objects
                urns.Add(index.Urn);
            }

            foreach (ForeignKey foreignKey in SmoChildren<ForeignKey>(table, "ForeignKeys"))
            {
                // Always add the foreign keys themselves, even if they're system shipped objects/primary keys
                // This is necessary for meta data upgrades in DACPAC builds that don't enumerate system objects
                urns.Add(foreignKey.Urn);
            }

            // One Scripter run over the table, index and foreign-key URNs, so SMO emits them
            // together in its own order.
            string tableScript = this.Script(
                name: tableName,
                schema: tableSchema,
                urns: urns.ToArray(),
                type: nameof(Table)
            );

            var triggerUrns = new List<Urn>();
            // Triggers are scripted in a separate call. The type argument only labels the retry
            // operation, while name and schema feed the not-found error if SMO returns nothing.
            foreach (Trigger trigger in SmoChildren<Trigger>(table, nameof(Table.Triggers)))
            {
                triggerUrns.Add(trigger.Urn);
            }

            string triggerScript = this.Script(
                name: tableName,
                schema: tableSchema,
                urns: triggerUrns.ToArray(),
                type: "Trigger"
            );

            // Script ends every statement with a line break, so plain concatenation keeps the
            // trigger statements on their own lines after the table statements.
            return tableScript + triggerScript;
        }

        /// <summary>
        /// Scripts only the indexes of a view, not the view itself, and returns an empty string
        /// when the view has none. Unlike Script, it drops ANSI SET statements, so the output holds
        /// only index DDL.
        /// </summary>
        public string ScriptViewIndexes(string viewName, string viewSchema)
        {
            var view = SmoItem<View>(_db.Views, viewName, viewSchema);
            if (view == null) throw new ObjectNotFoundException(viewSchema, viewName, _db);
            // Reflection-based SmoChildren reads the view's Indexes property and keeps only their
            // URNs for a single Scripter call.
            var indexUrns = SmoChildren<Index>(view, nameof(View.Indexes)).Select(x => x.Urn).ToArray();
            if (indexUrns.Length == 0) return string.Empty;

            // A new Scripter per call that shares the instance's options; PrefetchObjects lets SMO
            // load the indexes' metadata in bulk.
            var scripter = new Scripter(this._server)
            {
                Options = this.ScriptingOptions,
                PrefetchObjects = true
            };

            var scriptCollection = ConnectionRetryHelper.ExecuteWithRetry(
                () => scripter.Script(indexUrns),
                maxRetries: 3,
                baseDelayMs: 1000,
                operationName: $"Script ViewIndex");

            // A view that has indexes but produces no script is reported as not found rather than
            // returned empty.
            if (scriptCollection.Count == 0) throw new ObjectNotFoundException(viewSchema, viewName, _db);

            var builder = new StringBuilder();
            foreach (string script in scriptCollection)
            {
                // Drops lines such as "SET ANSI_NULLS ON", which start with "SET " and contain no
                // parenthesis, and keeps every other statement with a trailing line break.
                if (!IsAnsiSetStatement(script))
                {
                    builder.AppendLine(script);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Assemblies have no schema, so schema stays null and the name alone indexes the
        /// collection; the null is passed along only for the not-found error and Script's failure
        /// message.
        /// </summary>
        public string ScriptAssembly(string name)
        {
            string schema = null;
            // The null-conditional leaves a one-element array holding null when the lookup fails,
            // and the next line turns that into ObjectNotFoundException.
            var urns = new[] { SmoItem<SqlAssembly>(_db.Assemblies, name)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: nameof(SqlAssembly)
            );
        }

        /// <summary>
        /// Database-level DDL triggers live in _db.Triggers, apart from table triggers, and are
        /// looked up by name only.
        /// </summary>
        public string ScriptDdlTrigger(string name)
        {
            string schema = null;
            var urns = new[] { SmoItem<DatabaseDdlTrigger>(_db.Triggers, name)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: "DdlTrigger"
            );
        }

        /// <summary>
        /// Name and schema are passed to the collection indexer in that order; a failed lookup
        /// throws before scripting.
        /// </summary>
        public string ScriptSynonym(string name, string schema)
        {
            var urns = new[] { SmoItem<Synonym>(_db.Synonyms, name, schema)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: nameof(Synonym)
            );
        }

        /// <summary>
        /// Same lookup-then-Script pattern as ScriptSynonym, applied to the database's Sequences
        /// collection.
        /// </summary>
        public string ScriptSequence(string name, string schema)
        {
            var urns = new[] { SmoItem<Sequence>(_db.Sequences, name, schema)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: nameof(Sequence)
            );
        }

        /// <summary>
        /// Same lookup-then-Script pattern, keyed by name and schema in the UserDefinedTableTypes
        /// collection.
        /// </summary>
        public string ScriptUserDefinedTableType(string name, string schema)
        {
            var urns = new[] { SmoItem<UserDefinedTableType>(_db.UserDefinedTableTypes, name, schema)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: nameof(UserDefinedTableType)
            );
        }

        /// <summary>
        /// Same lookup-then-Script pattern, keyed by name and schema in the UserDefinedDataTypes
        /// collection.
        /// </summary>
        public string ScriptUserDefinedDataType(string name, string schema)
        {
            var urns = new[] { SmoItem<UserDefinedDataType>(_db.UserDefinedDataTypes, name, schema)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: nameof(UserDefinedDataType)
            );
        }

        /// <summary>
        /// Builds up to three sections: the SMO CREATE USER script, possibly preceded by a
        /// conditional CREATE LOGIN, then the user's role memberships, then its permissions.
        /// Passing false for a flag leaves that section out. Memberships and permissions come from
        /// whole-database queries that are then filtered to this name, so each call queries the
        /// catalog again.
        /// </summary>
        public string ScriptDatabaseUser(string name, bool includeMemberships = true, bool includePermissions = true)
        {
            // The throw-expression makes a missing user fail before any scripting or catalog query
            // runs.
            var user = SmoItem<User>(_db.Users, name) ?? throw new ObjectNotFoundException(schema: null, name, _db);
            string createScript = this.Script(
                name: name,
                schema: null,
                urns: new[] { user.Urn },
                type: "DatabaseUser"
            );

            // Windows-authenticated users get their server login prepended, created only when missing.
            if (!string.IsNullOrEmpty(user.Login))
            {
                // A mapped login alone does not say whether it is a Windows principal, so the type
                // is read from sys.database_principals. The name is embedded with single quotes
                // doubled, so a'b is sent as N'a''b'.
                var typeResult = _db.ExecuteWithResults("SELECT type FROM sys.database_principals WHERE name = N'" + name.Replace("'", "''") + "'");
                if (typeResult.Tables[0].Rows.Count > 0)
                {
                    // The type column is fixed-width, so a one-letter code can come back padded;
                    // Trim makes "U " compare equal to "U".
                    string principalType = typeResult.Tables[0].Rows[0]["type"].ToString()?.Trim();
                    if (principalType == "U" || principalType == "G")
                    {
                        // The prefix checks master's login list when the script runs, so replaying
                        // it skips CREATE LOGIN for an existing login. QuoteName turns DOMAIN\svc
                        // into [DOMAIN\svc], and GO ends that batch before the CREATE USER script.
                        createScript = "IF NOT EXISTS (SELECT * FROM master.dbo.syslogins WHERE loginname = N'" + user.Login.Replace("'", "''") + "')\r\n   CREATE LOGIN " + QuoteName(user.Login) + " FROM WINDOWS\r\nGO\r\n" + createScript;
                    }
                }
            }

            // GetGroupedScriptsForKey gives an empty list for a user with no rows, which
            // BuildSecurityPrincipalScript handles the same way as null.
            var roleMemberships = includeMemberships ? GetGroupedScriptsForKey(GetRoleMembershipsByUser(), name) : null;
            var permissions = includePermissions ? GetGroupedScriptsForKey(GetPermissionsByPrincipal(), name) : null;
            return BuildSecurityPrincipalScript(createScript, roleMemberships, permissions);
        }

        /// <summary>
        /// Its defaults differ from ScriptDatabaseUser: permissions are included but memberships
        /// are not. The public role never gets a CREATE statement, and for fixed roles a missing
        /// SMO object is tolerated, leaving only grants and memberships in the result.
        /// </summary>
        public string ScriptDatabaseRole(string name, bool includeMemberships = false, bool includePermissions = true)
        {
            // Permissions and memberships are gathered before the public check, so the public
            // role's early return can still carry them.
            var permissions = includePermissions ? GetGroupedScriptsForKey(GetPermissionsByPrincipal(), name) : null;
            var roleMemberships = includeMemberships
                ? GetGroupedScriptsForKey(GetRoleMembershipsByRole(), name)
                : null;

            // The public role gets no CREATE statement, only its permissions and memberships; with
            // neither, the result is null.
            if (string.Equals(name, "public", StringComparison.OrdinalIgnoreCase))
            {
                return BuildSecurityPrincipalScript(null, roleMemberships, permissions);
            }

            string createScript;

            try
            {
                string schema = null;
                // Roles have no schema, so the name alone indexes _db.Roles.
                var urns = new[] { SmoItem<DatabaseRole>(_db.Roles, name)?.Urn };
                if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

                createScript = this.Script(
                    name: name,
                    schema: schema,
                    urns: urns,
                    type: nameof(DatabaseRole)
                );
            }
            catch (ObjectNotFoundException) when (IsFixedRole(name))
            {
                // Reached only for the nine fixed role names; for any other name the not-found
                // exception still propagates to the caller.
                createScript = null;
            }

            return BuildSecurityPrincipalScript(createScript, roleMemberships, permissions);
        }

        /// <summary>
        /// Case-insensitive match against the nine fixed database role names. public is not in this
        /// list and is handled separately by its callers.
        /// </summary>
        private static bool IsFixedRole(string name) => new[]
        {
            "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin",
            "db_backupoperator", "db_datareader", "db_datawriter",
            "db_denydatareader", "db_denydatawriter"
        }.Contains(name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Schemas are database-level and looked up by name only; a missing one throws before
        /// scripting.
        /// </summary>
        public string ScriptDatabaseSchema(string name)
        {
            string schema = null;
            var urns = new[] { SmoItem<Schema>(_db.Schemas, name)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: "DatabaseSchema"
            );
        }

        /// <summary>
        /// Lists principals of the listed types, leaving out dbo, guest, INFORMATION_SCHEMA and
        /// sys. The role-membership queries use the same type list and exclusions, so memberships
        /// exist only for names that this list can return.
        /// </summary>
        public IEnumerable<string> GetDatabaseUsers()
        {
            return QueryNames(@"
                select dp.name
                from sys.database_principals dp
                where dp.type in ('S', 'U', 'G', 'E', 'X', 'C', 'K')
                  and dp.name not in ('dbo', 'guest', 'INFORMATION_SCHEMA', 'sys')
                order by dp.name");
        }

        /// <summary>
        /// Custom roles are always listed. As an example, take custom role app and fixed role
        /// db_datareader with one member. With includeFixedRolesWithMembers true, membershipsByRole
        /// contains db_datareader, so the result is app then db_datareader. With that flag false,
        /// db_datareader appears only if it holds permissions and includePermissions is true.
        /// public follows the same test but is never listed by default.
        /// </summary>
        public IEnumerable<string> GetDatabaseRoles(bool includeFixedRolesWithMembers = false, bool includePermissions = true)
        {
            var permissionsByPrincipal = includePermissions ? GetPermissionsByPrincipal() : null;
            var membershipsByRole = includeFixedRolesWithMembers ? GetRoleMembershipsByRole() : null;

            // Non-fixed roles are always listed. The public role and fixed roles are only listed
            // when they carry permissions or memberships.
            var nonFixedRoles = QueryNames(@"
                select dp.name
                from sys.database_principals dp
                where dp.type = 'R'
                  and (dp.is_fixed_role = 0 or dp.name = 'public')
                order by dp.name");
            // Fixed roles are queried separately so they can be listed after the custom roles and
            // then filtered by their permissions or memberships.
            var fixedRoles = QueryNames(@"
                select dp.name
                from sys.database_principals dp
                where dp.type = 'R'
                  and dp.is_fixed_role = 1
                  and dp.name <> 'public'
                order by dp.name");

            // Custom roles and public come first, then fixed roles, each group ordered by name;
            // Distinct uses the same case-insensitive comparison as the lookup dictionaries.
            return nonFixedRoles
                .Concat(fixedRoles)
                .Where(name =>
                {
                    // public is kept only when it appears as a key in a permissions or memberships
                    // map that was actually loaded; a map that was not requested counts as false.
                    if (string.Equals(name, "public", StringComparison.OrdinalIgnoreCase))
                        return (permissionsByPrincipal?.ContainsKey(name) ?? false)
                            || (membershipsByRole?.ContainsKey(name) ?? false);

                    // Any name outside the fixed-role list passes unconditionally, while a fixed
                    // role needs a permission or membership entry.
                    return (!IsFixedRole(name))
                        || (permissionsByPrincipal?.ContainsKey(name) ?? false)
                        || (membershipsByRole?.ContainsKey(name) ?? false);
                })
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Leaves out built-in schemas and the schemas named after the fixed roles, so only schemas
        /// outside those names are returned.
        /// </summary>
        public IEnumerable<string> GetDatabaseSchemas()
        {
            return QueryNames(@"
                select s.name
                from sys.schemas s
                where s.name not in ('dbo', 'guest', 'INFORMATION_SCHEMA', 'sys', 'db_owner', 'db_accessadmin', 'db_securityadmin', 'db_ddladmin', 'db_backupoperator', 'db_datareader', 'db_datawriter', 'db_denydatareader', 'db_denydatawriter')
                order by s.name");
        }

        /// <summary>
        /// Builds each statement entirely in SQL and groups statements by a bracketed object key
        /// such as [dbo].[Orders]. Only object-level permissions (class 1) outside sys and
        /// INFORMATION_SCHEMA are returned, and column grants carry the column in parentheses.
        /// Unlike GetPermissionsByPrincipal, no C# statement builder is involved.
        /// </summary>
        public Dictionary<string, List<string>> GetPermissionsByObject()
        {
            var data = _db.ExecuteWithResults(@"
                select
                    object_key = quotename(object_schema_name(dp.major_id)) + '.' + quotename(object_name(dp.major_id)),
                    permission_script = dp.state_desc COLLATE DATABASE_DEFAULT
                        + case when dp.state_desc = 'GRANT_WITH_GRANT_OPTION' then '' else '' end
                        + ' ' + dp.permission_name COLLATE DATABASE_DEFAULT
                        + ' ON ' + quotename(object_schema_name(dp.major_id)) + '.' + quotename(object_name(dp.major_id))
                        + case when c.name is not null then '(' + quotename(c.name COLLATE DATABASE_DEFAULT) + ')' else '' end
                        + ' TO ' + quotename(user_name(dp.grantee_principal_id))
                        + case when dp.state_desc COLLATE DATABASE_DEFAULT = 'GRANT_WITH_GRANT_OPTION' then ' WITH GRANT OPTION' else '' end
                        + ';'
                from sys.database_permissions dp
                left join sys.columns c
                    on dp.class = 1
                   and dp.major_id = c.object_id
                   and dp.minor_id = c.column_id
                where dp.class = 1
                  and object_schema_name(dp.major_id) not in ('sys', 'INFORMATION_SCHEMA')
                order by object_schema_name(dp.major_id), object_name(dp.major_id), c.column_id, dp.permission_name, dp.state_desc");

            // Case-insensitive keys, so a lookup of [DBO].[orders] finds [dbo].[Orders].
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // An empty result set gives an empty dictionary, not null.
            if (data == null || data.Tables.Count == 0) return result;

            foreach (DataRow row in data.Tables[0].Rows)
            {
                var objectKey = row["object_key"]?.ToString();
                var permissionScript = row["permission_script"]?.ToString();
                // Rows with an empty key or script are skipped, so no entry is stored under an
                // empty key.
                if (string.IsNullOrWhiteSpace(objectKey) || string.IsNullOrWhiteSpace(permissionScript)) continue;

                // The state text was used as the verb, so "GRANT_WITH_GRANT_OPTION SELECT ON
                // [dbo].[T] TO [r] WITH GRANT OPTION;" becomes "GRANT SELECT ON [dbo].[T] TO [r]
                // WITH GRANT OPTION;".
                permissionScript = permissionScript.Replace("GRANT_WITH_GRANT_OPTION ", "GRANT ");

                // Rows arrive ordered by schema and object, so each object's statements stay in
                // query order within its list.
                if (!result.TryGetValue(objectKey, out var scripts))
                {
                    scripts = new List<string>();
                    result.Add(objectKey, scripts);
                }

                scripts.Add(permissionScript);
            }

            return result;
        }

        /// <summary>
        /// First checks that sys.security_policies exists, yielding nothing on servers without that
        /// view, then yields (name, schema) pairs ordered by schema and name. Because this is an
        /// iterator, neither query runs until enumeration starts, and each new enumeration runs
        /// both again.
        /// </summary>
        public IEnumerable<(string Name, string Schema)> GetSecurityPolicies()
        {
            const string existsSql = "select object_id('sys.security_policies')";
            DataSet existenceResult = _db.ExecuteWithResults(existsSql);
            if (existenceResult == null || existenceResult.Tables.Count == 0 || existenceResult.Tables[0].Rows.Count == 0) yield break;
            // object_id returns NULL for a view that does not exist, and that arrives here as
            // DBNull.
            if (existenceResult.Tables[0].Rows[0][0] is DBNull) yield break;

            const string sql = @"
                select s.name as schema_name, sp.name
                from sys.security_policies sp
                inner join sys.schemas s on s.schema_id = sp.schema_id
                order by s.name, sp.name";
            DataSet data = _db.ExecuteWithResults(sql);
            if (data == null || data.Tables.Count == 0) yield break;

            foreach (DataRow row in data.Tables[0].Rows)
            {
                string name = row["name"]?.ToString();
                string schema = row["schema_name"]?.ToString();
                // Rows missing either part are skipped, so every yielded pair has a non-blank name
                // and schema.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(schema)) continue;

                yield return (name, schema);
            }
        }

        /// <summary>
        /// Name and schema go to the SecurityPolicies indexer; a failed lookup throws before
        /// scripting.
        /// </summary>
        public string ScriptSecurityPolicy(string name, string schema)
        {
            var urns = new[] { SmoItem<SecurityPolicy>(_db.SecurityPolicies, name, schema)?.Urn };
            if (urns[0] == null) throw new ObjectNotFoundException(schema, name, _db);

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: nameof(SecurityPolicy)
            );
        }

        /// <summary>
        /// Reads database-level, object or column, and schema permissions (classes 0, 1 and 3) and
        /// builds each statement in C#. It skips grants to dbo and guest, plain database CONNECT
        /// grants, and public's default grants on system objects and key metadata. Results are
        /// grouped by grantee, case-insensitively.
        /// </summary>
        public Dictionary<string, List<string>> GetPermissionsByPrincipal()
        {
            var data = _db.ExecuteWithResults(@"
                select
                    principal_name = user_name(dp.grantee_principal_id),
                    dp.state_desc,
                    dp.permission_name,
                    dp.class,
                    object_schema_name = object_schema_name(dp.major_id),
                    object_name = object_name(dp.major_id),
                    schema_name = case when dp.class = 3 then schema_name(dp.major_id) end,
                    column_name = c.name
                from sys.database_permissions dp
                left join sys.columns c
                    on dp.class = 1
                   and dp.major_id = c.object_id
                   and dp.minor_id = c.column_id
                where dp.class in (0, 1, 3)
                  and user_name(dp.grantee_principal_id) not in ('dbo', 'guest')
                  and not (dp.class = 0 and dp.permission_name COLLATE DATABASE_DEFAULT = 'CONNECT' and dp.state_desc COLLATE DATABASE_DEFAULT = 'GRANT')
                  -- Exclude engine-default permissions granted to public (sys/INFORMATION_SCHEMA objects and CEK metadata)
                  and not (
                      user_name(dp.grantee_principal_id) = 'public'
                      and (
                          (dp.class = 1 and object_schema_name(dp.major_id) in ('sys', 'INFORMATION_SCHEMA'))
                          or (dp.class = 0 and dp.permission_name COLLATE DATABASE_DEFAULT in ('VIEW ANY COLUMN ENCRYPTION KEY DEFINITION', 'VIEW ANY COLUMN MASTER KEY DEFINITION'))
                      )
                  )
                order by user_name(dp.grantee_principal_id), dp.class, object_schema_name(dp.major_id), object_name(dp.major_id), c.column_id, dp.permission_name, dp.state_desc");

            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (data == null || data.Tables.Count == 0) return result;

            foreach (DataRow row in data.Tables[0].Rows)
            {
                var principalName = row["principal_name"]?.ToString();
                if (string.IsNullOrWhiteSpace(principalName)) continue;

                // Convert.ToInt32 handles the tinyint class column. The builder throws
                // NotSupportedException for any class other than 0, 1 or 3, and the WHERE clause
                // limits rows to those three.
                var permissionScript = BuildSecurityPermissionStatement(
                    stateDesc: row["state_desc"]?.ToString(),
                    permissionName: row["permission_name"]?.ToString(),
                    permissionClass: Convert.ToInt32(row["class"]),
                    principalName: principalName,
                    objectSchemaName: row["object_schema_name"]?.ToString(),
                    objectName: row["object_name"]?.ToString(),
                    schemaName: row["schema_name"]?.ToString(),
                    columnName: row["column_name"]?.ToString());

                // A blank statement is dropped rather than grouped under the principal.
                if (string.IsNullOrWhiteSpace(permissionScript)) continue;

                // Rows are ordered by grantee, so each principal's statements keep the query's
                // order of class, object, column and permission.
                if (!result.TryGetValue(principalName, out var scripts))
                {
                    scripts = new List<string>();
                    result.Add(principalName, scripts);
                }

                scripts.Add(permissionScript);
            }

            return result;
        }

        /// <summary>
        /// Each row becomes "ALTER ROLE [role] ADD MEMBER [member];" grouped by member.
        /// GetRoleMembershipsByRole runs the same join grouped by role, so one membership appears
        /// in both maps.
        /// </summary>
        public Dictionary<string, List<string>> GetRoleMembershipsByUser()
        {
            return QueryGroupedScripts(@"
                select
                    member_name = members.name,
                    membership_script = 'ALTER ROLE ' + quotename(roles.name COLLATE DATABASE_DEFAULT) + ' ADD MEMBER ' + quotename(members.name COLLATE DATABASE_DEFAULT) + ';'
                from sys.database_role_members drm
                inner join sys.database_principals roles on roles.principal_id = drm.role_principal_id
                inner join sys.database_principals members on members.principal_id = drm.member_principal_id
                where roles.type = 'R'
                  and members.type in ('S', 'U', 'G', 'E', 'X', 'C', 'K')
                  and members.name not in ('dbo', 'guest', 'INFORMATION_SCHEMA', 'sys')
                order by members.name, roles.name", "member_name", "membership_script");
        }

        /// <summary>
        /// Same membership statements as GetRoleMembershipsByUser, keyed by role and ordered by
        /// role and then member.
        /// </summary>
        public Dictionary<string, List<string>> GetRoleMembershipsByRole()
        {
            return QueryGroupedScripts(@"
                select
                    role_name = roles.name,
                    membership_script = 'ALTER ROLE ' + quotename(roles.name COLLATE DATABASE_DEFAULT) + ' ADD MEMBER ' + quotename(members.name COLLATE DATABASE_DEFAULT) + ';'
                from sys.database_role_members drm
                inner join sys.database_principals roles on roles.principal_id = drm.role_principal_id
                inner join sys.database_principals members on members.principal_id = drm.member_principal_id
                where roles.type = 'R'
                  and members.type in ('S', 'U', 'G', 'E', 'X', 'C', 'K')
                  and members.name not in ('dbo', 'guest', 'INFORMATION_SCHEMA', 'sys')
                order by roles.name, members.name", "role_name", "membership_script");
        }

        /// <summary>
        /// Trims trailing characters listed in Common.PossibleLineEndings_Char from the create
        /// script and drops blank statements. It joins the non-empty sections with a blank line
        /// between them and adds one trailing newline. For example, "CREATE USER [u]" plus one
        /// membership and no permissions gives "CREATE USER [u]", NL, NL, "ALTER ROLE [r] ADD
        /// MEMBER [u];", NL. With all three parts empty it returns null.
        /// </summary>
        internal static string BuildSecurityPrincipalScript(string createScript, IEnumerable<string> roleMemberships = null, IEnumerable<string> permissions = null)
        {
            var normalizedMemberships = NormalizeSecurityStatements(roleMemberships);
            var normalizedPermissions = NormalizeSecurityStatements(permissions);

            var sections = new List<string>();
            if (!string.IsNullOrWhiteSpace(createScript))
            {
                sections.Add(createScript.TrimEnd(Common.PossibleLineEndings_Char));
            }

            // Statements within a section are separated by single newlines, while sections are
            // separated by a blank line below.
            if (normalizedMemberships.Count > 0)
            {
                sections.Add(string.Join(Environment.NewLine, normalizedMemberships));
            }

            if (normalizedPermissions.Count > 0)
            {
                sections.Add(string.Join(Environment.NewLine, normalizedPermissions));
            }

            if (sections.Count == 0) return null;
            return string.Join(Environment.NewLine + Environment.NewLine, sections) + Environment.NewLine;
        }

        /// <summary>
        /// Validates the three required arguments first. The target arguments are needed only for
        /// the matching class and are checked by the quoting helpers when used. For example,
        /// ("GRANT_WITH_GRANT_OPTION", "SELECT", 1, "r", "dbo", "T", null, "C") gives "GRANT SELECT
        /// ON [dbo].[T]([C]) TO [r] WITH GRANT OPTION;".
        /// </summary>
        internal static string BuildSecurityPermissionStatement(string stateDesc, string permissionName, int permissionClass, string principalName, string objectSchemaName = null, string objectName = null, string schemaName = null, string columnName = null)
        {
            if (string.IsNullOrWhiteSpace(stateDesc)) throw new ArgumentException("Permission state is required.", nameof(stateDesc));
            if (string.IsNullOrWhiteSpace(permissionName)) throw new ArgumentException("Permission name is required.", nameof(permissionName));
            if (string.IsNullOrWhiteSpace(principalName)) throw new ArgumentException("Principal name is required.", nameof(principalName));

            // Any other state text, such as DENY, is used unchanged as the verb.
            string grantKind = stateDesc == "GRANT_WITH_GRANT_OPTION" ? "GRANT" : stateDesc;
            string targetSuffix;
            switch (permissionClass)
            {
                case 0:
                    // Class 0 permissions apply to the database itself, so no ON clause follows.
                    targetSuffix = string.Empty;
                    break;

                case 1:
                    targetSuffix = " ON " + QuoteMultipartName(objectSchemaName, objectName) + (string.IsNullOrWhiteSpace(columnName) ? string.Empty : "(" + QuoteName(columnName) + ")");
                    break;

                case 3:
                    // A schema grant on s produces " ON SCHEMA::[s]"; a blank schema name throws
                    // in QuoteName.
                    targetSuffix = " ON SCHEMA::" + QuoteName(schemaName);
                    break;

                default:
                    throw new NotSupportedException($"Unsupported permission class: {permissionClass}");
            }

            string grantOption = stateDesc == "GRANT_WITH_GRANT_OPTION" ? " WITH GRANT OPTION" : string.Empty;
            return grantKind + " " + permissionName + targetSuffix + " TO " + QuoteName(principalName) + grantOption + ";";
        }

        /// <summary>
        /// Returns empty for an empty URN array without contacting the server. Otherwise one
        /// Scripter scripts all URNs in a single retried call and each resulting statement goes on
        /// its own line, SET statements included. A zero-statement result throws
        /// ObjectNotFoundException built from name and schema, while type only labels the retry
        /// operation.
        /// </summary>
        private string Script(string name, string schema, Urn[] urns, string type)
        {
            if (urns.Length == 0) return string.Empty;

            // A fresh Scripter per call, sharing the instance's options.
            var scripter = new Scripter(this._server)
            {
                Options = this.ScriptingOptions,
                PrefetchObjects = true
            };

            var scriptCollection = ConnectionRetryHelper.ExecuteWithRetry(
                () => scripter.Script(urns),
                maxRetries: 3,
                baseDelayMs: 1000,
                operationName: $"Script {type}");

            if (scriptCollection.Count == 0) throw new ObjectNotFoundException(schema, name, _db);

            var builder = new StringBuilder();
            foreach (string script in scriptCollection)
            {
                builder.AppendLine(script);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Takes the first column of the first result table and drops null or blank values. The
        /// query runs when this is called, but the row projection is deferred until the result is
        /// enumerated.
        /// </summary>
        private IEnumerable<string> QueryNames(string sql)
        {
            var data = _db.ExecuteWithResults(sql);
            if (data == null || data.Tables.Count == 0) return Enumerable.Empty<string>();

            // The final Select passes each name through unchanged.
            return data.Tables[0].Rows
                .Cast<DataRow>()
                .Select(row => row[0]?.ToString())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name);
        }

        /// <summary>
        /// Returns the dictionary's own list when the key exists, so the caller gets that list
        /// itself; a missing key gives a new empty list.
        /// </summary>
        private static List<string> GetGroupedScriptsForKey(Dictionary<string, List<string>> groupedScripts, string key)
        {
            return groupedScripts.TryGetValue(key, out var scripts)
                ? scripts
                : new List<string>();
        }

        /// <summary>
        /// Groups one script column by one key column, case-insensitively, and keeps query order
        /// within each key. Rows with a blank key or script are skipped, and an empty result gives
        /// an empty dictionary.
        /// </summary>
        private Dictionary<string, List<string>> QueryGroupedScripts(string sql, string keyColumnName, string valueColumnName)
        {
            var data = _db.ExecuteWithResults(sql);
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (data == null || data.Tables.Count == 0) return result;

            foreach (DataRow row in data.Tables[0].Rows)
            {
                var key = row[keyColumnName]?.ToString();
                var script = row[valueColumnName]?.ToString();
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(script)) continue;

                if (!result.TryGetValue(key, out var scripts))
                {
                    scripts = new List<string>();
                    result.Add(key, scripts);
                }

                scripts.Add(script);
            }

            return result;
        }

        /// <summary>
        /// A null sequence becomes an empty list, so callers can test Count without a null check;
        /// blank statements are dropped and the rest are trimmed.
        /// </summary>
        private static List<string> NormalizeSecurityStatements(IEnumerable<string> statements)
        {
            return statements?
                .Where(statement => !string.IsNullOrWhiteSpace(statement))
                .Select(statement => statement.Trim())
                .ToList()
                ?? new List<string>();
        }

        /// <summary>
        /// Both parts are required. For example, ("dbo", "T") gives [dbo].[T].
        /// </summary>
        private static string QuoteMultipartName(string schemaName, string objectName)
        {
            if (string.IsNullOrWhiteSpace(schemaName)) throw new ArgumentException("Schema name is required.", nameof(schemaName));
            if (string.IsNullOrWhiteSpace(objectName)) throw new ArgumentException("Object name is required.", nameof(objectName));

            return QuoteName(schemaName) + "." + QuoteName(objectName);
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, so a]b becomes [a]]b]; a blank
        /// name throws instead of producing [].
        /// </summary>
        private static string QuoteName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required.", nameof(name));
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Reads JobServer.Jobs through reflection and yields only job names. It needs only
        /// _server, so it works when the instance was built with the agent-jobs name.
        /// </summary>
        public IEnumerable<string> GetSqlAgentJobs()
        {
            foreach (Microsoft.SqlServer.Management.Smo.Agent.Job job in SmoChildren<Microsoft.SqlServer.Management.Smo.Agent.Job>(_server.JobServer, "Jobs"))
            {
                yield return job.Name;
            }
        }

        /// <summary>
        /// Jobs are addressed by name only and go through the same Script path, so an empty script
        /// result surfaces as ObjectNotFoundException with a null schema.
        /// </summary>
        public string ScriptSqlAgentJob(string name)
        {
            string schema = null;
            var urns = new[] { SmoItem<Microsoft.SqlServer.Management.Smo.Agent.Job>(_server.JobServer.Jobs, name).Urn };

            return this.Script(
                name: name,
                schema: schema,
                urns: urns,
                type: "Job"
            );
        }

        // Use for objects that don't require ordering logic
        public Dictionary<string, string> ScriptBulkNonSMO(IEnumerable<DBObject.Signature> data, ObjectContextMenuGroup objectType, IProgress<CommitProgressForm.ProgressLog> progress, out IEnumerable<UnreadableReport> unreadable)
        {
            // Only procedures, views and the three function groups are handled. Any other group is
            // logged and gives empty results instead of an exception.
            if (!new[] { ObjectContextMenuGroup.Procedure, ObjectContextMenuGroup.View, ObjectContextMenuGroup.ScalarFunction, ObjectContextMenuGroup.TableFunction, ObjectContextMenuGroup.UserDefinedFunction }.Contains(objectType))
            {
                var notSupported = new Exception($"Bulk scripting not supported for type: {objectType}");
                ExceptionHandler.Log(notSupported, nameof(ScriptBulkNonSMO));
                unreadable = new List<UnreadableReport>();
                return new Dictionary<string, string>();
            }

            // Both progress helpers are disposed when the block exits, whichever return is taken.
            using (var sp = new SteadyProgress(progress, _cancellationToken))
            using (var _ = sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, $"Scripting {objectType.FriendlyName().ToLower()}s... {{0}}")))
            {
                // Filters to the requested type first; if no signature matches, the catalog is
                // never queried.
                List<DBObject.Signature> oToScript = data.Where(x => x.DataObjectType == objectType).ToList();
                if (!oToScript.Any())
                {
                    unreadable = new List<UnreadableReport>();
                    return new Dictionary<string, string>();
                }

                // ObjectQuery receives the full data list, so its one-name filter applies only
                // when data holds a single signature. For example, a lone dbo.P narrows the SQL to
                // name P, and the rows are then kept only where both schema and name match a
                // requested signature exactly.
                var ret = ObjectQuery(_db, data, objectType).Where(
                    x => oToScript.Any(
                        o => o.Schema == x.schema_name && o.Name == x.object_name
                    )
                );

                // A deferred query over ret. Definitions that come back blank, as encrypted
                // modules do through the ToString of a NULL definition, become EncryptedObject
                // reports.
                unreadable = ret.Where(
                                    x => string.IsNullOrWhiteSpace(x.object_script)
                                ).Select(
                                    x => new UnreadableReport(x.schema_name, x.object_name, DBObject.ScriptException.EncryptedObject(x.object_name))
                                );

                // Keys are written as [schema].[name] without escaping, the same form that
                // ReportAnyDiscrepancies and ScriptTriggers look up. Duplicate keys are collected
                // as collisions instead of throwing.
                var keys = ret.Where(x => !string.IsNullOrWhiteSpace(x.object_script))
                                .ToDictionarySafely(
                                    (x) => $"[{x.schema_name}].[{x.object_name}]",
                                    (x) => x.object_script,
                                    out var collisions
                                );
                LogConflicts(objectType, keys, collisions);

                // string.Join over a one-element array gives that value unchanged, so each entry
                // keeps its definition plus any appended index and extended-property scripts.
                return keys.Where(x => !String.IsNullOrWhiteSpace(x.Value)).ToDictionary(
                    (k) => k.Key,
                    (v) => string.Join(Environment.NewLine, new[] { v.Value })
                );
            }
        }

        /// <summary>
        /// Runs in phases: optional prewarm, SMO lookup, one EnumScript over all tables, splitting
        /// the statement stream per table, trigger scripting, then joining. It returns
        /// [schema].[name] mapped to a newline-joined script. unreadable gathers tables not found
        /// and per-object scripting errors. A FailedOperationException gives an empty dictionary
        /// plus progress warnings.
        /// </summary>
        public Dictionary<string, string> ScriptBulkTables(IEnumerable<DBObject.Signature> data, IProgress<CommitProgressForm.ProgressLog> progress, out IEnumerable<UnreadableReport> unreadable, bool includeBatchSeparators = true)
        {
            // One SteadyProgress feeds every throbber in the phases below.
            var steadyProgress = new SteadyProgress(progress, _cancellationToken);
            var unreadableByName = new List<UnreadableReport>();

            // SMO bulk-scripting telemetry
            // Writes one "ScriptBulkPhase" trace per phase with elapsed ms:
            //   Prewarm        — _db.PrefetchObjects
            //   SmoLookup      — table lookup in the SMO collection
            //   GetScripter    — Scripter construction
            //   EnumScript     — scripter.EnumScript for all selected tables
            //   SeparateScripts— dictionary grouping after EnumScript returns
            //   AddTriggers    — second EnumScript pass for triggers
            var phaseSw = Stopwatch.StartNew();
            // Logs the time since the previous trace and restarts the stopwatch, so each entry
            // covers only its own phase. For example, 1500 ms with count 300 gives MsPerItem 5,
            // while a null or zero count leaves Count and MsPerItem blank.
            void PhaseTrace(string phase, int? count = null) {
                var elapsed = phaseSw.Elapsed;
                ApplicationLog.Trace("ScriptBulkPhase", new LogPropertyBag()
                    .Add("Phase", phase)
                    .Add("ElapsedMs", (long)elapsed.TotalMilliseconds)
                    .Add("Count", count?.ToString() ?? "")
                    .Add("MsPerItem", count.HasValue && count.Value > 0
                        ? ((long)(elapsed.TotalMilliseconds / count.Value)).ToString()
                        : "")
                    .ToDictionary());
                phaseSw.Restart();
            }
            int toScriptCount = 0;
            // Counted before any lookup so the prewarm gate can compare it with the database's
            // table count.
            int requestedCount = data.Count(x => x.DataObjectType == ObjectContextMenuGroup.Table);

            // Builds a Scripter that keeps going past per-object errors. Each error is recorded as
            // an UnreadableReport in the captured list instead of stopping the whole batch.
            Scripter GetScripter(List<UnreadableReport> unreadableByName, Server server, ScriptingOptions scriptingOptions)
            {
                var scripter = new Scripter(server)
                {
                    Options = scriptingOptions,
                    PrefetchObjects = true,
                };
                scripter.Options.ContinueScriptingOnError = true;
                scripter.ScriptingError += (sender, w) =>
                {
                    try
                    {
                        // Walks up from the failing URN, such as an index or constraint, to its
                        // table so the report names the table; without a Table ancestor it stops
                        // at the root.
                        Urn current = w.Current;
                        while (current.Type != "Table" && current.Parent != null) current = current.Parent; // Get the top-most URN
                        string schema = current.GetAttribute("Schema");
                        string name = current.GetAttribute("Name");
                        // When the failure is in a child object, its own name goes in front in
                        // parentheses, for example "(IX_a) " before the inner message.
                        string additionalInfo = w.Current.GetAttribute("Name") != name
                            ? "(" + w.Current.GetAttribute("Name") + ") "
                            : "";
                        unreadableByName.Add(new UnreadableReport(schema, name, w.InnerException, additionalInfo + w.InnerException.Message));
                    }
                    catch (Exception e)
                    {
                        // Any failure while building the report is logged and swallowed, so the
                        // error handler never interrupts scripting.
                        ExceptionHandler.Log(e, nameof(GetScripter));
                    }
                };

                return scripter;
            }

            // Scripts all tables in one EnumScript call. ToList runs inside the retry lambda, so
            // the lazy enumeration finishes within the retried operation and a retry restarts the
            // whole batch.
            List<string> EnumScriptTables(SteadyProgress steadyProgress, Scripter scripter, IEnumerable<Table> tables)
            {
                using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, $"Scripting tables... {{0}}")))
                {
                    return ConnectionRetryHelper.ExecuteWithRetry(
                        () => scripter.EnumScript(tables.Cast<SqlSmoObject>().ToArray()).ToList(),
                        maxRetries: 3,
                        baseDelayMs: 1000,
                        operationName: $"Bulk Table Scripts (EnumScript)");
                }
            }

            // Splits the flat statement list per table by text prefix. The dictionary is seeded
            // with empty lists for every signature in ci, including non-table ones.
            // currentSeparation buffers SET statements until a statement names a table: they go in
            // front of it if that table is present, and they are discarded otherwise.
            Dictionary<string, List<string>> SeparateTableScripts(SteadyProgress steadyProgress, IEnumerable<DBObject.Signature> ci, IEnumerable<string> tableScripts)
            {
                using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, $"Building table scripts... {{0}}")))
                {
                    var tableScriptedDictionary = ci.ToDictionarySafely(
                        (k) => $"[{k.Schema}].[{k.Name}]",
                        (_) => new List<string>(),
                        out var collisions
                    );
                    // Duplicate signatures are logged; the first one keeps the key.
                    LogConflicts(ObjectContextMenuGroup.Table, collisions);

                    var currentSeparation = new List<string>();
                    foreach (string someSQL in tableScripts)
                    {
                        string trimmedSQL = someSQL.TrimStart();
                        if (trimmedSQL.StartsWith("SET"))
                        {
                            // SET lines are held back instead of being assigned, because the table
                            // they belong to is only known from the statement that follows them.
                            currentSeparation.Add(someSQL);
                        }
                        else if (trimmedSQL.StartsWith("CREATE TABLE") || trimmedSQL.StartsWith("ALTER TABLE") || trimmedSQL.StartsWith("CREATE EXTERNAL TABLE") || trimmedSQL.StartsWith("ALTER EXTERNAL TABLE"))
                        {
                            // The text from the first '[' up to the bracket found by IndexOfNth is
                            // used as a [schema].[name] key; a statement whose key is not present
                            // is dropped together with the buffered SET lines.
                            string val = trimmedSQL.Substring(trimmedSQL.IndexOf('['), trimmedSQL.IndexOfNth(']', 1) - trimmedSQL.IndexOf('[') + 1);
                            if (tableScriptedDictionary.ContainsKey(val))
                            {
                                tableScriptedDictionary[val].AddRange(currentSeparation);
                                currentSeparation.Clear();
                                tableScriptedDictionary[val].Add(someSQL);
                            }
                            else
                            {
                                currentSeparation.Clear();
                            }
                        }
                        else if ((trimmedSQL.StartsWith("CREATE") || trimmedSQL.StartsWith("ALTER")) && trimmedSQL.Contains("ON [") && trimmedSQL.Substring(0, trimmedSQL.IndexOf('[')).Contains("INDEX"))
                        {
                            string line = trimmedSQL.Substring(trimmedSQL.IndexOf("ON [") + "ON ".Length);
                            // Starting from the text after "ON ", the key is cut at the bracket
                            // that IndexOfNth finds.
                            string val = line.Substring(0, line.IndexOfNth(']', 1) + 1);

                            if (tableScriptedDictionary.ContainsKey(val))
                            {
                                tableScriptedDictionary[val].AddRange(currentSeparation);
                                currentSeparation.Clear();
                                tableScriptedDictionary[val].Add(someSQL);
                            }
                            else
                            {
                                currentSeparation.Clear();
                            }
                        }
                        else if (ExtendedProperty.TryParse(someSQL, out var extendedProperty))
                        {
                            string val = $"[{extendedProperty?.Schema}].[{extendedProperty?.Table}]";
                            if (extendedProperty?.Schema != null && extendedProperty?.Table != null)
                            {
                                if (tableScriptedDictionary.ContainsKey(val))
                                {
                                    tableScriptedDictionary[val].Add(someSQL);
                                }
                            }
                        }
                        else if (trimmedSQL.StartsWith("ADD SENSITIVITY CLASSIFICATION TO "))
                        {
                            // Sensitivity classifications are keyed the same way as CREATE TABLE,
                            // from the first bracketed name onward.
                            string val = trimmedSQL.Substring(trimmedSQL.IndexOf('['), trimmedSQL.IndexOfNth(']', 1) - trimmedSQL.IndexOf('[') + 1);
                            if (tableScriptedDictionary.ContainsKey(val))
                            {
                                tableScriptedDictionary[val].AddRange(currentSeparation);
                                currentSeparation.Clear();
                                tableScriptedDictionary[val].Add(someSQL);
                            }
                            else
                            {
                                currentSeparation.Clear();
                            }
                        }
                        else
                        {
                            // Unrecognised statements are logged only in anonymised form, and the
                            // SET buffer is cleared so it cannot attach to an unrelated table.
                            var e = new Exception("SMO bulk script parsing error: Unrecognized line signature", new Exception(WelraVex.Logging.LoggingRedactor.AnonymizeSqlScript(trimmedSQL)));
                            ExceptionHandler.Log(e, nameof(ScriptBulkTables));
                            ApplicationLog.Error("ScriptBulkError", LoggingRedactor.AnonymizeSqlScript(trimmedSQL));
                            currentSeparation.Clear();
                        }
                    }

                    return tableScriptedDictionary;
                }
            }

            // runPrewarm records the gate decision; usedPrewarm becomes true only if the prefetch
            // then succeeds, and it later switches off the scripter's own prefetch.
            bool usedPrewarm = false;
            bool runPrewarm = false;

            // prewarm gate. requires Settings toggle, 2+ tables (1-table pays full load regardless),
            // and ratio >= 0.75 (below it, full prefetch wastes more catalog lookups than it saves).
            if (Settings.CurrentSettings.PrewarmTableMetadata && requestedCount > 1)
            {
                // Stays -1 when the count query fails, and the check below treats that the same as
                // an empty database, skipping prewarm.
                int totalTables = -1;
                try
                {
                    var countObj = _server.ConnectionContext.ExecuteScalar("SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0");
                    // ExecuteScalar returns object, so an int is unboxed directly and any other
                    // numeric type goes through Convert.
                    totalTables = (countObj is int ti) ? ti : Convert.ToInt32(countObj);
                }
                catch (Exception countEx)
                {
                    // If we can't count, skip prewarm.
                    ApplicationLog.Trace("PrewarmGateSkip", new LogPropertyBag()
                        .Add("Reason", "CountQueryFailed")
                        .Add("Exception", countEx.Message)
                        .ToDictionary());
                }

                if (totalTables <= 0)
                {
                    runPrewarm = false;
                }
                else
                {
                    // For example, 80 requested out of 100 user tables gives 0.80 and prewarm
                    // runs, while 50 out of 100 gives 0.50 and is skipped with a LowCoverage
                    // trace.
                    double ratio = (double)requestedCount / totalTables;
                    if (ratio < 0.75)
                    {
                        ApplicationLog.Trace("PrewarmGateSkip", new LogPropertyBag()
                            .Add("Reason", "LowCoverage")
                            .Add("Requested", requestedCount)
                            .Add("Total", totalTables)
                            .Add("Ratio", ratio.ToString("F2"))
                            .ToDictionary());
                        runPrewarm = false;
                    }
                    else
                    {
                        runPrewarm = true;
                    }
                }
            }

            if (runPrewarm)
            {
                using (var _ = steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, $"Pre-warming table metadata... {{0}}")))
                {
                    try
                    {
                        // Explicit metadata prewarm: PrefetchObjects populates SMO's property cache in
                        // one go, so the following EnumScript(tables) can use cached data.
                        _db.PrefetchObjects(typeof(Table), ScriptingOptions);
                        // Set only after PrefetchObjects returns; a failed prefetch leaves it
                        // false, so the scripter below keeps its own prefetch.
                        usedPrewarm = true;
                    }
                    catch (Exception prefetchEx)
                    {
                        // Prefetch failure is non-fatal — scripting still works via lazy-load fallback,
                        // just slower. Log for diagnosability.
                        ExceptionHandler.Warn(prefetchEx, "prewarm-prefetch-failed", "PrefetchObjects threw; falling back to lazy load (slower but functional).");
                    }
                }
            }

            // The trace name records whether the prefetch actually ran, not whether the gate
            // allowed it.
            PhaseTrace(usedPrewarm ? "Prewarm" : "PrewarmSkipped");

            IEnumerable<Table> toScript;
            using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, $"Enumerating tables... {{0}}")))
            {
                var oToScript = data.Where(x => x.DataObjectType == ObjectContextMenuGroup.Table).ToList();
                toScriptCount = oToScript.Count;
                // Each signature is resolved separately; a missing table yields null instead of
                // throwing.
                toScript = oToScript.Select(x => SmoItem<Table>(_db.Tables, x.Name, x.Schema)).ToList();
                if (toScript.Any(x => x == null))
                {
                    // toScript becomes a deferred filter here. Each missing signature is found by
                    // exact name and schema comparison and reported with an
                    // ObjectNotFoundException.
                    toScript = toScript.Where(x => x != null);
                    var notScripted = oToScript.Where(x => !toScript.Any(s => s.Name == x.Name && s.Schema == x.Schema));
                    unreadableByName.AddRange(notScripted.Select(x => new UnreadableReport(x.Schema, x.Name, new ObjectNotFoundException(x.Schema, x.Name, _db))));
                }

                // If nothing resolves, it returns early with only the not-found reports, skipping
                // every SMO scripting phase.
                if (!toScript.Any())
                {
                    PhaseTrace("SmoLookup", toScriptCount);
                    unreadable = unreadableByName;
                    return new Dictionary<string, string>();
                }
            }

            PhaseTrace("SmoLookup", toScriptCount);
            
            // Cancellation is checked before each costly phase, so a cancelled run stops at the
            // next boundary with OperationCanceledException.
            _cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var scripter = GetScripter(unreadableByName, _server, ScriptingOptions);
                if (usedPrewarm)
                {
                    // After a successful prewarm the metadata is already loaded, so the scripter's
                    // own prefetch is switched off.
                    scripter.PrefetchObjects = false;
                }
                PhaseTrace("GetScripter");                _cancellationToken.ThrowIfCancellationRequested();
                scripter.Options.WithDependencies = false; // Lack of this option is the problem
                var tableScripts = EnumScriptTables(steadyProgress, scripter, toScript);
                PhaseTrace("EnumScript", toScriptCount);

                _cancellationToken.ThrowIfCancellationRequested();
                // The full data list is passed in, so signatures of other types get empty lists
                // that are filtered out at the end.
                var tableScriptedDictionary = SeparateTableScripts(steadyProgress, data, tableScripts);
                PhaseTrace("SeparateScripts", toScriptCount);

                _cancellationToken.ThrowIfCancellationRequested();
                // Triggers are scripted on a pool thread, but Wait blocks until that work
                // finishes, so tableScriptedDictionary is complete before it is read. If the token
                // is already cancelled, Wait throws an AggregateException.
                Task.Run(() =>
                {
                    SMOOperations.ScriptTriggers(steadyProgress, scripter, toScript, tableScriptedDictionary, includeBatchSeparators);
                }
                , _cancellationToken).Wait();
                PhaseTrace("AddTriggers", toScriptCount);

                _cancellationToken.ThrowIfCancellationRequested();
                unreadable = unreadableByName;
                // Signatures with no statements, such as non-table types or unmatched tables, are
                // dropped, and each remaining list is joined with newlines.
                return tableScriptedDictionary.Where(x => x.Value?.Count > 0).ToDictionary(
                    (k) => k.Key,
                    (v) => string.Join(Environment.NewLine, v.Value)
                );
            }
            catch (FailedOperationException f)
            {
                // SMO sucks
                progress.Warn(f.Message);
                // The outer failure and up to three nested inner exceptions are sent both to the
                // progress display and to the warning log.
                ExceptionHandler.Warn(f, "smo-failed-bulk-tables", $"Op:{f.Operation}, SET:{f.SmoExceptionType}, ObjType:{f.FailedObject.GetType().Name}");
                if (f.InnerException != null)
                {
                    progress.Warn(f.InnerException.Message);
                    ExceptionHandler.Warn(f.InnerException, "smo-failed-bulk-tables-inner");
                    if (f.InnerException.InnerException != null)
                    {
                        progress.Warn(f.InnerException.InnerException.Message);
                        ExceptionHandler.Warn(f.InnerException.InnerException, "smo-failed-bulk-tables-inner-inner");
                        if (f.InnerException.InnerException.InnerException != null)
                        {
                            progress.Warn(f.InnerException.InnerException.InnerException.Message);
                            ExceptionHandler.Warn(f.InnerException.InnerException.InnerException, "smo-failed-bulk-tables-inner-inner-inner");
                        }
                    }
                }
                // The progress message announces that individual scripting follows; this method
                // itself returns an empty dictionary, with unreadable holding the reports gathered
                // so far.
                progress.Warn("Retrying with individual table scripting");
                unreadable = unreadableByName;
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Passes statements through lazily and skips nulls. After each trigger definition it adds
        /// "GO" and an empty string, so ["SET ANSI_NULLS ON", "CREATE TRIGGER …"] becomes SET,
        /// CREATE TRIGGER, "GO", "".
        /// </summary>
        private static IEnumerable<string> EnsureTriggerBatchSeparators(IEnumerable<string> statements)
        {
            foreach (var statement in statements)
            {
                if (statement == null) continue;

                yield return statement;

                // SMO emits trigger definitions without a trailing GO, so consecutive
                // triggers on the same table get fused into one batch when the stored
                // script is concatenated and re-run through SSMS.
                if (TriggerPattern.IsMatch(statement))
                {
                    yield return "GO";
                    yield return string.Empty;
                }
            }
        }

        /// <summary>
        /// Case-insensitive with word boundaries. It matches both CREATE TRIGGER and CREATE OR
        /// ALTER TRIGGER anywhere in a statement, with any whitespace between the words.
        /// </summary>
        private static readonly Regex TriggerPattern = new Regex(@"\bCREATE\s+(OR\s+ALTER\s+)?TRIGGER\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Used for tables and other custom objects
        public static void ReportAnyDiscrepancies(List<DBObject> data, ObjectContextMenuGroup objectType, Dictionary<string, string> gatheredScripts)
        {
            // Keyed by the anonymised first differing line with x, X, _ and # removed, so objects
            // that differ in the same way are reported once; the first object's context diff is
            // kept for each key.
            Dictionary<string, List<string>> reference = new Dictionary<string, List<string>>();
            // Table scripts go through the table-specific redactor; every other type uses the
            // general one.
            Func<string, string> AnonymizeSqlScript = (string sql) => objectType == ObjectContextMenuGroup.Table
                ? WelraVex.Logging.LoggingRedactor.AnonymizeSqlTableScript(sql)
                : WelraVex.Logging.LoggingRedactor.AnonymizeSqlScript(sql);
            foreach (DBObject obj in data.Where(x => x.DataObjectType == objectType))
            {
                // Objects with no gathered script are skipped without a report.
                if (gatheredScripts.ContainsKey($"[{obj.Schema}].[{obj.Name}]"))
                {
                    string experiment = gatheredScripts[$"[{obj.Schema}].[{obj.Name}]"];
                    // FindDiffs returns null when the stored script is null or both texts match,
                    // and no entry is recorded then.
                    var diffs = FindDiffs(obj.Script, experiment);
                    if (diffs != null)
                    {
                        string difAt = AnonymizeSqlScript(diffs.Value.reference).Replace("x", "").Replace("X", "").Replace("_", "").Replace("#", "");
                        if (!reference.ContainsKey(difAt))
                        {
                            reference.Add(difAt, diffs.Value.diffs);
                        }
                    }
                }
            }
            foreach (string key in reference.Keys)
            {
                // Each context line becomes an entry keyed by its index ("0", "1", …), anonymised,
                // and then a Key entry with the grouping text is added; being non-numeric, it
                // cannot clash with those indexes.
                Dictionary<string, string> summary = reference[key].Select((x, i) => new KeyValuePair<int, string>(i, AnonymizeSqlScript(x))).ToDictionarySafely(
                    (k) => k.Key.ToString(),
                    (v) => v.Value
                );
                summary.Add("Key", key);
                ApplicationLog.Warn("ScriptBulkMismatch", new LogPropertyBag()
                    .AddRange(summary)
                    .Add("Info", objectType.ToString())
                    .ToDictionary());
            }
        }

        /// <summary>
        /// Logs a single warning when any collision exists, comparing the number of distinct names
        /// with the number of distinct concatenated hash codes for the colliding signatures.
        /// </summary>
        private void LogConflicts(ObjectContextMenuGroup objectType, IEnumerable<DBObject.Signature> conflicts)
        {
            if (conflicts.Any())
            {
                var countDistinctByName = conflicts.Select(x => $"[{x.Schema}].[{x.Name}]").Distinct().Count();
                var countDistinctByHash = conflicts.Select(x => $"{x.Schema.GetHashCode()}{x.Name.GetHashCode()}").Distinct().Count();
                ExceptionHandler.Warn(new Exception("Bulk dictionary collision"), "bulk-dict-collision-table", $"{objectType}: {conflicts.Count()} collisions, {countDistinctByName} distinct keys, {countDistinctByHash} key HCs");
            }
        }

        /// <summary>
        /// Lazily yields user databases that are currently accessible, skipping system databases
        /// and any that report IsAccessible false.
        /// </summary>
        public static IEnumerable<Database> GetDatabases(Server server)
        {
            foreach (Database database in SmoChildren<Database>(server, nameof(Server.Databases)))
            {
                if (database.IsSystemObject || !database.IsAccessible) continue;
                yield return database;
            }
        }

        #region OBJECT QUERY
        /// <summary>
        /// Yields one tuple per row of the first table, and a null DataSet or one without tables
        /// yields nothing. NULL columns become empty strings through ToString, which
        /// ScriptBulkNonSMO treats as unreadable.
        /// </summary>
        internal static IEnumerable<(string schema_name, string object_name, string object_script)> ObjectQuery(DataSet dataSet)
        {
            if (dataSet?.Tables.Count > 0)
            {
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    yield return (row["schema_name"].ToString(), row["object_name"].ToString(), row["object_script"].ToString());
                }
            }
        }

        /// <summary>
        /// Filters sys.objects by type and reads definitions from sys.sql_modules for modules not
        /// marked as shipped. For views it then adds index scripts, and for every type it adds
        /// extended properties. The three function groups share one filter, so asking for any of
        /// them returns scalar, inline and table-valued functions alike.
        /// </summary>
        internal static IEnumerable<(string schema_name, string object_name, string object_script)> ObjectQuery(Database db, IEnumerable<DBObject.Signature> data, ObjectContextMenuGroup objectType)
        {
            string oType;
            switch (objectType)
            {
                case ObjectContextMenuGroup.Procedure:
                    oType = $@"= 'P'";
                    break;
                case ObjectContextMenuGroup.View:
                    oType = $@"= 'V'";
                    break;
                case ObjectContextMenuGroup.ScalarFunction:
                case ObjectContextMenuGroup.TableFunction:
                case ObjectContextMenuGroup.UserDefinedFunction:
                    oType = $@"IN ('FN', 'IF', 'TF')";
                    break;
                default:
                    throw new NotSupportedException($"Unsupported object type: {objectType}");
            }
            string sql = $@"select
						s.name as schema_name,
						o.name as object_name,
						m.definition as object_script
					from sys.objects o
						inner join sys.sql_modules m on m.object_id = o.object_id
						inner join sys.schemas s on s.schema_id = o.schema_id
					where o.is_ms_shipped = 0 and o.[type] {oType}";
            if (data.Count() == 1) // Allowed because count is only ever requested for specific user selections
            {
                // The single-object filter matches by name only, so same-named objects in other
                // schemas come back too and are filtered out by the caller.
                sql += $@" and o.name = N'{data.First().Name?.Replace("'", "''")}'";
            }
            var dataSet = db.ExecuteWithResults(sql);
            // Materialised so the view-index and extended-property steps work on a fixed list.
            var queryResults = ObjectQuery(dataSet).ToList();
            if (objectType == ObjectContextMenuGroup.View) queryResults = IncludeViewIndexes(queryResults, db).ToList();
            queryResults = GetExtendedProperties(queryResults, db, objectType).ToList();
            return queryResults.ToList();
        }

        /// <summary>
        /// Loads the properties for the whole object category once and appends each matching
        /// property's script after the definition, in ExtendedProperty's sort order. The match
        /// compares the Procedure, View or Function field depending on objectType, and the result
        /// is a deferred projection.
        /// </summary>
        internal static IEnumerable<(string schema_name, string object_name, string object_script)> GetExtendedProperties(IEnumerable<(string schema_name, string object_name, string object_script)> scripts, Database db, ObjectContextMenuGroup objectType)
        {
            IEnumerable<ExtendedProperty> extendedProperties;
            switch (objectType)
            {
                case ObjectContextMenuGroup.Procedure:
                    extendedProperties = ExtendedProperty.GetForStoredProcedures(db);
                    break;
                case ObjectContextMenuGroup.View:
                    extendedProperties = ExtendedProperty.GetForViews(db);
                    break;
                case ObjectContextMenuGroup.ScalarFunction:
                case ObjectContextMenuGroup.UserDefinedFunction:
                case ObjectContextMenuGroup.TableFunction:
                    extendedProperties = ExtendedProperty.GetForFunctions(db);
                    break;
                default:
                    throw new NotSupportedException($"Unsupported object type: {objectType}");
            }
            return scripts.Select(x =>
            {
                string objScript = x.object_script;
                foreach (var ep in extendedProperties.Where(p => p.Schema == x.schema_name && x.object_name == (objectType == ObjectContextMenuGroup.Procedure ? p.Procedure : objectType == ObjectContextMenuGroup.View ? p.View : p.Function)).OrderBy(p=>p))
                {
                    objScript += Environment.NewLine + ep.GetScript();
                }
                return (x.schema_name, x.object_name, objScript);
            });
        }

        /// <summary>
        /// Finds indexes on user views, excluding primary-key and unique-constraint indexes, and
        /// resolves each to an SMO Index. It scripts them all in one Scripter call and appends each
        /// script to its view; if the query finds none, the input comes back unchanged.
        /// </summary>
        internal static IEnumerable<(string schema_name, string object_name, string object_script)> IncludeViewIndexes(List<(string schema_name, string object_name, string object_script)> scripts, Database db)
        {
            string sql = @"select 
                    OBJECT_SCHEMA_NAME(si.object_id) as [SchemaName],
                    OBJECT_NAME(si.object_id) as [ViewName],
                    si.Name as IndexName
                    from sys.indexes AS si
                    inner join sys.views AS sv
                    ON si.object_id = sv.object_id
                    where sv.is_ms_shipped = 0 and si.is_primary_key = 0 and si.is_unique_constraint = 0";
            if (scripts.Count() == 1)
            {
                // With a single view the query narrows to that view's name, matching any schema.
                sql += $@" and OBJECT_NAME(si.object_id) = N'{scripts.First().object_name?.Replace("'", "''")}'";
            }
            var data = db.ExecuteWithResults(sql);
            if (data == null || data.Tables.Count == 0 || data.Tables[0].Rows.Count == 0) return scripts;

            IEnumerable<(string schema_name, string object_name, string index_name)> viewIndexes = data.Tables[0].Rows.Cast<DataRow>().Select(x => (x["SchemaName"].ToString(), x["ViewName"].ToString(), x["IndexName"].ToString()));

            // SMO throws exceptions if we try to enumerate the view's indexes because the collection is empty
            // So we instead grab the raw urns and do a lookup for the index's script
            var indexUrns = new List<Index>();
            foreach ((string schemaName, string viewName, string indexName) in viewIndexes)
            {
                // Each view is looked up again by name and schema, and a view or index that cannot
                // be resolved is logged and skipped.
                var view = SmoItem<View>(db.Views, viewName, schemaName);
                if (view == null)
                {
                    ExceptionHandler.Warn(new ObjectNotFoundException(schemaName, viewName, db), $"View {schemaName}.{viewName} not found when scripting view indexes.  Skipping.");
                    continue;
                }

                // The Index is looked up by name through the view's Indexes collection reached by
                // reflection.
                var index = SmoItem<Index>(SmoChildCollection(view, nameof(View.Indexes)), indexName);
                if (index == null)
                {
                    ExceptionHandler.Warn(new ObjectNotFoundException(schemaName, indexName, db), $"Index {schemaName}.{indexName} not found when scripting view indexes.  Skipping.");
                    continue;
                }

                indexUrns.Add(index);
            }

            // This Scripter uses default options, not the shared ScriptingOptions, and ANSI SET
            // lines are removed from its output.
            var scripter = new Scripter(db.Parent);
            var scriptedIndexes = scripter.Script(indexUrns.ToArray());
            var allScripts = scriptedIndexes.Cast<string>()
                .Where(s => !IsAnsiSetStatement(s))
                .ToList();

            return scripts.Select(x =>
            {
                string objScript = x.object_script;
                var indexNames = viewIndexes.Where(i => i.Item1 == x.schema_name && i.Item2 == x.object_name).Select(n => n.index_name).ToList();
                if (indexNames.Count > 0)
                {
                    foreach (string indexName in indexNames)
                    {
                        // Scripts are matched by text: a script must contain both [index] and
                        // [schema].[view], and the first match is used.
                        var indexScript = allScripts.Where(a => a.Contains($"[{indexName}]") && a.Contains($"[{x.schema_name}].[{x.object_name}]")).FirstOrDefault();
                        if (indexScript == null)
                        {
                            ExceptionHandler.Warn(new ObjectNotFoundException(x.schema_name, indexName, db), $"Script for index {x.schema_name}.{indexName} not found when scripting view indexes.  Skipping.");
                            continue;
                        }
                        objScript += Environment.NewLine + indexScript;
                    }
                }
                return (x.schema_name, x.object_name, objScript);
            });
        }

        /// <summary>
        /// countDiffs counts colliding rows whose script hash differs from the value stored under
        /// the same key. gatheredScripts must hold every conflicting key, because the indexer
        /// throws KeyNotFoundException for an absent one.
        /// </summary>
        internal static void LogConflicts(ObjectContextMenuGroup objectType, Dictionary<string, string> gatheredScripts, IEnumerable<(string schema_name, string object_name, string object_script)> conflicts)
        {
            if (!conflicts.Any()) return;
            var countDistinctByName = conflicts.Select(x => $"[{x.schema_name}].[{x.object_name}]").Distinct().Count();
            var countDistinctByHash = conflicts.Select(x => $"{x.schema_name.GetHashCode()}{x.object_name.GetHashCode()}").Distinct().Count();
            var countDiffs = conflicts.Count(x => gatheredScripts[$"[{x.schema_name}].[{x.object_name}]"].GetHashCode() != x.object_script.GetHashCode());
            ExceptionHandler.Warn(new Exception("Bulk dictionary collision"), "bulk-dict-collision", $"{objectType}: {conflicts.Count()} collisions, {countDistinctByName} distinct keys, {countDistinctByHash} key HCs, {countDiffs} scripts differ from first");
        }
        #endregion

        #region TRIGGERS
        /// <summary>
        /// Scripts only tables that have at least one trigger and an entry in tableScripts, using
        /// the shared scripter. It appends each table's trigger statements to that table's existing
        /// list in place, with optional GO separators.
        /// </summary>
        internal static void ScriptTriggers(SteadyProgress steadyProgress, Scripter scripter, IEnumerable<Table> tables, Dictionary<string, List<string>> tableScripts, bool includeBatchSeparators)
        {
            List<Table> toScript = tables.Where(t => SmoChildCount(t, nameof(Table.Triggers)) > 0).Where(t => tableScripts.ContainsKey($"[{t.Schema}].[{t.Name}]")).ToList();
            // With no qualifying table it returns before creating any progress throbber.
            if (toScript.Count == 0) return;
            using (steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, $"Scripting triggers... {{0}}")))
            {
                foreach (Table tbl in toScript)
                {
                    string schemaBrackets = $"[{tbl.Schema}].[{tbl.Name}]";
                    var triggers = SmoChildren<Trigger>(tbl, nameof(Table.Triggers)).Cast<SqlSmoObject>().ToArray();
                    if (triggers.Length == 0) continue;
                    // One EnumScript call per table, so each table's trigger statements end up in
                    // its own list.
                    var tblLines = scripter.EnumScript(triggers).ToList();
                    tableScripts[schemaBrackets].AddRange(
                        includeBatchSeparators ? EnsureTriggerBatchSeparators(tblLines) : tblLines
                    );
                }
            }
        }
        #endregion

        #region REPORTING FUNCTIONS
        /// <summary>
        /// Returns null when the reference is null or DiffPlex finds no difference. Otherwise it
        /// returns the first changed, non-blank line that is not one of the three excluded padding
        /// or filegroup lines, or an empty string if every change is excluded. Alongside it come
        /// all changed lines with their context, formatted by DiffToString.
        /// </summary>
        internal static (string reference, List<string> diffs)? FindDiffs(string reference, string experiment)
        {
            if (reference == null) return null; // An empty string denotes a warning, reported elsewhere
            DiffPlex.DiffBuilder.Model.DiffPaneModel diff = DiffPlex.DiffBuilder.InlineDiffBuilder.Diff(reference, experiment);
            if (!diff.HasDifferences) return null;

            string dif = diff.Lines.FirstOrDefault(x => x.Type != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged && !string.IsNullOrWhiteSpace(x.Text) && !x.Text.Contains("SET ANSI_PADDING ON") && !x.Text.Contains("TEXTIMAGE_ON [PRIMARY]") && !x.Text.Equals(") ON [PRIMARY]"))?.Text;

            List<string> contextDiffs = diff.Lines.Where((x, i) => x.Type != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged || IncludeContext(i, diff.Lines)).Select(x => DiffToString(x)).ToList();

            return (dif ?? "", contextDiffs);
        }

        /// <summary>
        /// An unchanged line is kept when a direct neighbour changed, or when a change sits two
        /// lines away with a blank line between them. For example, with lines [unchanged, blank,
        /// modified], index 0 is kept because index 2 changed and index 1 is blank.
        /// </summary>
        internal static bool IncludeContext(int i, List<DiffPlex.DiffBuilder.Model.DiffPiece> diffLines)
        {
            if (i > 0 && (diffLines[i - 1].Type != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged))
                return true;
            if (i < diffLines.Count - 1 && diffLines[i + 1].Type != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged)
                return true;
            if (i > 1 && diffLines[i - 2].Type != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged && string.IsNullOrWhiteSpace(diffLines[i - 1].Text))
                return true;
            if (i < diffLines.Count - 2 && diffLines[i + 2].Type != DiffPlex.DiffBuilder.Model.ChangeType.Unchanged && string.IsNullOrWhiteSpace(diffLines[i + 1].Text))
                return true;
            return false;
        }

        /// <summary>
        /// Marks inserted lines with +, deleted with -, modified with *, imaginary with ? and
        /// unchanged with a space.
        /// </summary>
        internal static string ChangeTypeText(DiffPlex.DiffBuilder.Model.ChangeType type)
        {
            switch (type)
            {
                case DiffPlex.DiffBuilder.Model.ChangeType.Inserted:
                    return "+";
                case DiffPlex.DiffBuilder.Model.ChangeType.Deleted:
                    return "-";
                case DiffPlex.DiffBuilder.Model.ChangeType.Modified:
                    return "*";
                case DiffPlex.DiffBuilder.Model.ChangeType.Imaginary:
                    return "?";
                default:
                    return " ";
            }
        }

        /// <summary>
        /// A piece at position 12, inserted with text GO, becomes "12+|GO".
        /// </summary>
        internal static string DiffToString(DiffPlex.DiffBuilder.Model.DiffPiece x)
        {
            return $"{x.Position}{ChangeTypeText(x.Type)}|{x.Text}";
        }
        #endregion
        #region IDisposable Support
        public void Dispose()
        {
            // Closes the connection opened in the constructor, ending the useful life of the
            // instance.
            _server.ConnectionContext.Disconnect();
        }
        #endregion

        /// <summary>
        /// Message defaults to null. The scripting-error handler fills it with the inner
        /// exception's message, with the child object's name in parentheses in front when the
        /// failure is in a child object.
        /// </summary>
        public record UnreadableReport(string Schema, string Name, Exception Exception, string Message = null);

        #region SMO COLLECTION HELPERS

        /// <summary>
        /// Looks up a named item in an SMO collection.
        /// The object parameter type makes this compatible with all SMO collection types.
        /// </summary>
        private static T SmoItem<T>(object collection, string name) where T : class
        {
            dynamic coll = collection;
            // dynamic picks the collection's string indexer at run time, and a collection without
            // one throws RuntimeBinderException; as T gives null when the indexer returns null or
            // an item of another type.
            return coll[name] as T;
        }

        /// <summary>
        /// Gets a named SMO object from a schema-qualified collection.
        /// </summary>
        private static T SmoItem<T>(object collection, string name, string schema) where T : class
        {
            dynamic coll = collection;
            // The two-argument indexer takes name first and schema second.
            return coll[name, schema] as T;
        }

        private static object SmoChildCollection(object parent, string property)
        {
            // Finds the child collection by property name through reflection; an absent property
            // throws MissingMemberException and a null value throws InvalidOperationException.
            var prop = parent.GetType().GetProperty(property)
                ?? throw new MissingMemberException(parent.GetType().FullName, property);
            return prop.GetValue(parent)
                ?? throw new InvalidOperationException($"SMO child collection {parent.GetType().FullName}.{property} returned null.");
        }

        /// <summary>
        /// Enumerates an SMO child collection read through reflection.
        /// </summary>
        internal static IEnumerable<T> SmoChildren<T>(object parent, string property) where T : class
        {
            // Cast is deferred and throws InvalidCastException when enumeration reaches an element
            // that is not T.
            return ((System.Collections.IEnumerable)SmoChildCollection(parent, property)).Cast<T>();
        }

        internal static int SmoChildCount(object parent, string property)
        {
            // Reads Count through ICollection, which ScriptTriggers uses to skip tables without
            // triggers before enumerating them.
            return ((System.Collections.ICollection)SmoChildCollection(parent, property)).Count;
        }
        #endregion
    }
}
