/*
 * Models one SQL Server object chosen in SSMS Object Explorer, such as a table, procedure, role or
 * SQL Agent job, and produces its definition script. Instances come from the URN constructor for a
 * single explorer node, or from Load and LoadAsync, which enumerate a folder or a whole database.
 * GenerateScript fills Script, choosing SMO or direct metadata queries by type. The instance
 * methods then rewrite Script in place, so GenerateScript has to run first. Failures reach callers
 * as ScriptException carrying an error code.
 */
using SqlWorkbench.Interfaces;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SSMSAddin.Database.MsSql;
using SSMSAddin.Database.Objects;
using WelraVex.Framework;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using WelraVex.Extensions;
using WelraVex.Utils;
using static WelraVex.Forms.CommitProgressForm;
using WelraVex.VCS;

namespace WelraVex.Database
{
    /// <summary>
    /// One scriptable object, identified by server, database, schema, name and type, together with
    /// its generated Script and flags that mark it as ignored or unreadable. Script is the only
    /// state that changes after construction, and only through GenerateScript and the transform
    /// methods below.
    /// </summary>
    class DBObject
    {
        /// <summary>
        /// Builds a new record on every read. Records compare by value, so two DBObject instances
        /// for the same server, database, schema, name and type produce equal signatures even
        /// though the objects themselves differ.
        /// </summary>
        public DBObject.Signature Sig { get => new DBObject.Signature(Server, Database, Schema, Name, DataObjectType); }
        public ObjectContextMenuGroup DataObjectType { get; }
        public bool HasSchema { get => TypeHasSchema(DataObjectType); }
        /// <summary>
        /// Returns false for exactly six types: DdlTrigger, Job, SqlAssembly, User, Role and
        /// Schema. Every other value counts as schema-qualified, including folders and Database.
        /// HasSchema, DisplayName, AppendObjectPermissions and the URN constructor all depend on
        /// this answer.
        /// </summary>
        public static bool TypeHasSchema(ObjectContextMenuGroup type)
        {
            var objectTypesWithoutSchema = new ObjectContextMenuGroup[]
            {
                ObjectContextMenuGroup.DdlTrigger,
                ObjectContextMenuGroup.Job,
                ObjectContextMenuGroup.SqlAssembly,
                ObjectContextMenuGroup.User,
                ObjectContextMenuGroup.Role,
                ObjectContextMenuGroup.Schema
            };

            return !objectTypesWithoutSchema.Contains(type);
        }
        public DatabaseContext DatabaseContext { get; }
        /// <summary>
        /// Server and Database are read live from DatabaseContext and are not copied at
        /// construction.
        /// </summary>
        public string Server => DatabaseContext.BaseComponentName;
        public string Database => DatabaseContext.DatabaseName;
        public string Schema { get; }
        public string Name { get; }
        public string Script { get; private set; }
        public string ConnectionString { get; }
        /// <summary>
        /// For schema "dbo" and name "Orders" this gives "dbo.Orders". For a User named "app" it
        /// gives just "app".
        /// </summary>
        public string DisplayName { get => HasSchema ? $"{Schema}.{Name}" : Name; }
        /// <summary>The object's script file, relative to the repository root (null when the database has no connection).</summary>
        public string ScriptPath => ConnectionInfo.Load(DatabaseContext)?.GetPathToDepth_Relative(this, VersionControlSystem.CommitContext_Type.Item);
        public bool IsIgnored { get; set; }
        /// <summary>
        /// Nullable, so it can be left unset instead of being forced to true or false.
        /// </summary>
        public bool? IsUnreadable { get; set; }
        public DBObject.ScriptException.ScriptingErrorCode? UnreadableErrorCode { get; set; }
        public string UnreadableMessage { get; internal set; }
        /// <summary>
        /// Maps SMO URN type names to menu groups. Any URN type missing from this table is rejected
        /// by the URN constructor. "UserDefinedFunction" maps to the generic group, and the
        /// constructor then narrows it to scalar or table using the parent URN.
        /// </summary>
        private readonly Dictionary<string, ObjectContextMenuGroup> UrnTypeLookup = new Dictionary<string, ObjectContextMenuGroup>
        {
            { "Database", ObjectContextMenuGroup.Database },
            { "Table", ObjectContextMenuGroup.Table },
            { "View", ObjectContextMenuGroup.View },
            { "StoredProcedure", ObjectContextMenuGroup.Procedure },
            { "TableFolder", ObjectContextMenuGroup.TableFolder },
            { "ViewFolder", ObjectContextMenuGroup.ViewFolder },
            { "ProcedureFolder", ObjectContextMenuGroup.ProcedureFolder },
            { "UserDefinedFunction", ObjectContextMenuGroup.UserDefinedFunction },
            { "FunctionTable", ObjectContextMenuGroup.TableFunction },
            { "FunctionScalar", ObjectContextMenuGroup.ScalarFunction },
            { "FunctionFolderTable", ObjectContextMenuGroup.FunctionFolderTable },
            { "FunctionFolderScalar", ObjectContextMenuGroup.FunctionFolderScalar },
            { "Sequence", ObjectContextMenuGroup.Sequence },
            { "SequenceFolder", ObjectContextMenuGroup.SequenceFolder },
            { "Synonym", ObjectContextMenuGroup.Synonym },
            { "SynonymFolder", ObjectContextMenuGroup.SynonymFolder },
            { "UserDefinedDataType", ObjectContextMenuGroup.UserDefinedDataType },
            { "UserDefinedTableType", ObjectContextMenuGroup.UserDefinedTableType },
            { "UserDefinedDataTypeFolder", ObjectContextMenuGroup.UserDefinedDataTypeFolder },
            { "UserDefinedTableTypeFolder", ObjectContextMenuGroup.UserDefinedTableTypeFolder },
            { "DdlTrigger", ObjectContextMenuGroup.DdlTrigger },
            { "DdlTriggerFolder", ObjectContextMenuGroup.DdlTriggerFolder },
            { "SqlAssembly", ObjectContextMenuGroup.SqlAssembly },
            { "SqlAssemblyFolder", ObjectContextMenuGroup.SqlAssemblyFolder },
            { "User", ObjectContextMenuGroup.User },
            { "Role", ObjectContextMenuGroup.Role },
            { "Schema", ObjectContextMenuGroup.Schema },
            { "SecurityPolicy", ObjectContextMenuGroup.SecurityPolicy },
            { "Jobs", ObjectContextMenuGroup.JobFolder },
            { "Job", ObjectContextMenuGroup.Job }
        };

        /// <summary>
        /// Builds an object from parts that are already known, as Load does. The schema is stored
        /// exactly as given, and callers pass an empty string for schema-less types.
        /// </summary>
        public DBObject(ObjectContextMenuGroup dataObjectType, string connectionString, DatabaseContext dbCtx, string name, string schema)
        {
            DataObjectType = dataObjectType;
            // Job connection strings stay unchanged. Every other type gets the database appended
            // when the string does not already name one, checked without regard to case. For
            // example, "Server=s;Integrated Security=true" with database Sales becomes
            // "Server=s;Integrated Security=true;Database=Sales".
            if ((dataObjectType != ObjectContextMenuGroup.Job) && (!connectionString.ToLower().Contains(";database=")))
                connectionString += $";Database={dbCtx.DatabaseName}";
            ConnectionString = connectionString;
            DatabaseContext = dbCtx;
            Name = name;
            Schema = schema;
        }
        /// <summary>
        /// Builds an object from an Object Explorer node's URN. parentContextUrn is read only to
        /// tell scalar functions apart from table-valued ones.
        /// </summary>
        public DBObject(Urn urn, string connectionString, Urn parentContextUrn, DatabaseContext dbCtx)
        {
            // Rejects unsupported node types before any property is set.
            if (!UrnTypeLookup.ContainsKey(urn?.Type))
                throw new InvalidOperationException($"URN type not supported: {urn?.Type}");

            DatabaseContext = dbCtx;
            DataObjectType = UrnTypeLookup[urn.Type];

            // A generic function URN does not say which kind of function it is, so the parent
            // folder's "Type" attribute decides.
            if (DataObjectType == ObjectContextMenuGroup.UserDefinedFunction)
            {
                string type = parentContextUrn.GetAttribute("Type");
                // The attribute is split at '[' and its first part must equal
                // "UserDefinedFunction". If the last part contains "1" the object is scalar,
                // otherwise "2" makes it table-valued. For example, "UserDefinedFunction[1]"
                // splits into "UserDefinedFunction" and "1]", which gives ScalarFunction. A last
                // part containing both digits picks scalar, because that test runs first. Anything
                // else throws.
                DataObjectType =
                    (type != null && type.Split('[')[0] == "UserDefinedFunction" && type.Split('[').Last().Contains("1")) ? ObjectContextMenuGroup.ScalarFunction :
                    (type != null && type.Split('[')[0] == "UserDefinedFunction" && type.Split('[').Last().Contains("2")) ? ObjectContextMenuGroup.TableFunction :
                    throw new NotImplementedException($"Error disambiguating function type: Folder type not recognized: {parentContextUrn.GetAttribute("Type")}");
            }

            Name = urn.GetAttribute("Name");
            if (!Common.IsSqlJob(urn)) // Jobs don't have a database property, we already set it above
            {
                // Uses the Database property, which comes from dbCtx. That is why DatabaseContext
                // is assigned earlier in the constructor.
                if (!connectionString.ToLower().Contains(";database=")) // Don't overwrite database if already specified
                    connectionString += $";Database={Database}";

                // Schema-less types store an empty string and ignore any Schema attribute on the
                // URN.
                Schema = HasSchema ? urn.GetAttribute("Schema") : string.Empty;
            }
            else
                Schema = string.Empty;

            ConnectionString = connectionString;
        }

        /// <summary>
        /// Adds GRANT-style lines to an already generated script. The dictionary key uses bracketed
        /// schema and name, for example "[dbo].[Orders]". Nothing happens when Script is null, the
        /// type has no schema, the dictionary is null, or the entry is missing or empty.
        /// </summary>
        internal void AppendObjectPermissions(Dictionary<string, List<string>> permissionsByObject)
        {
            if (Script == null || !HasSchema || permissionsByObject == null)
                return;

            var objectKey = $"[{Schema}].[{Name}]";
            if (permissionsByObject.TryGetValue(objectKey, out var permissions) && permissions.Count > 0)
            {
                // Strips trailing line endings first, so the result always has exactly one blank
                // line between the definition and the permission lines, and ends with a single
                // newline.
                Script = Script.TrimEnd(Common.PossibleLineEndings_Char)
                    + Environment.NewLine + Environment.NewLine
                    + string.Join(Environment.NewLine, permissions)
                    + Environment.NewLine;
            }
        }

        /// <summary>
        /// This method, PrepScriptForCompare and TrimScriptHeaderSpacing use ?. so a null Script
        /// stays null. EnsureBatchSeparators and ConvertToCreateOrAlter pass Script straight to
        /// their processors, even when it is null.
        /// </summary>
        public void AddScriptHeader() => Script = Script?.PrependScriptHeader(DataObjectType, Schema, Name);
        public void PrepScriptForCompare(bool includeBatchSeparators = false) => Script = Script?.PrepScriptForCompare(Schema, Name, DataObjectType, includeBatchSeparators);

        public void EnsureBatchSeparators() => Script = BatchSeparatorProcessor.EnsureBatchSeparators(Script, DataObjectType);
        public void ConvertToCreateOrAlter() => Script = CreateOrAlterProcessor.ConvertToCreateOrAlter(Script);
        /// <summary>
        /// An empty char array makes TrimStart remove leading white space, which drops blank lines
        /// before the first statement.
        /// </summary>
        public void TrimScriptHeaderSpacing() => Script = Script?.TrimStart(Array.Empty<char>());

        /// <summary>
        /// Fills Script for one object. prescriptedScriptsOfType holds scripts produced in bulk,
        /// keyed "[schema].[name]", and is consulted only for tables, views, procedures and
        /// functions. When it is null every object is scripted on its own. Provider-specific
        /// exceptions are turned into ScriptException. A script that comes back null or blank
        /// throws, except for roles.
        /// </summary>
        public void GenerateScript(SMOOperations smo, Dictionary<string, string> prescriptedScriptsOfType = null, bool overrideExisting = false, IProgress<ProgressLog> progress = null)
        {
            // True when the schema is empty but the type requires one. That case is treated the
            // same way as a missing server, database or name.
            var emptyAndSchemaNotEmpty = string.IsNullOrEmpty(Schema) && HasSchema;

            if (smo == null)
                throw new ArgumentNullException(nameof(smo));

            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Database) || emptyAndSchemaNotEmpty || string.IsNullOrEmpty(Name))
                throw new InvalidOperationException("Not enough data loaded to script object");

            // An existing Script is kept unless overrideExisting is set. This keeps repeated
            // calls, and scripts supplied earlier, from being regenerated.
            if (Script != null && overrideExisting == false)
                return;

            try
            {
                switch (DataObjectType)
                {
                    case ObjectContextMenuGroup.Unknown:
                        throw new InvalidOperationException("Cannot script unknown object type");
                    // Folder groups are containers that Load enumerates, so they have no script of
                    // their own.
                    case ObjectContextMenuGroup.TableFolder:
                    case ObjectContextMenuGroup.ViewFolder:
                    case ObjectContextMenuGroup.ProcedureFolder:
                    case ObjectContextMenuGroup.FunctionFolderTable:
                    case ObjectContextMenuGroup.FunctionFolderScalar:
                    case ObjectContextMenuGroup.UserDefinedTableTypeFolder:
                    case ObjectContextMenuGroup.UserDefinedDataTypeFolder:
                    case ObjectContextMenuGroup.SequenceFolder:
                    case ObjectContextMenuGroup.SynonymFolder:
                    case ObjectContextMenuGroup.SecurityFolder:
                    case ObjectContextMenuGroup.UserFolder:
                    case ObjectContextMenuGroup.RoleFolder:
                    case ObjectContextMenuGroup.SchemaFolder:
                    case ObjectContextMenuGroup.SecurityPolicyFolder:
                        throw new InvalidOperationException("Cannot script folder object type");
                    case ObjectContextMenuGroup.Database:
                        throw new InvalidOperationException("Cannot script database object type");
                    case ObjectContextMenuGroup.UserDefinedDataType:
                        this.Script = smo.ScriptUserDefinedDataType(Name, Schema);
                        break;
                    case ObjectContextMenuGroup.UserDefinedTableType:
                        this.Script = smo.ScriptUserDefinedTableType(Name, Schema);
                        break;
                    case ObjectContextMenuGroup.ScalarFunction:
                    case ObjectContextMenuGroup.TableFunction:
                    case ObjectContextMenuGroup.UserDefinedFunction:
                        // Scalar, table-valued and generic functions are all fetched with the same
                        // Function object type.
                        UsePrescriptedScriptIfPresent(prescriptedScriptsOfType, () => GenerateNonTableScript(DbObjectType.Function, smo.MsSqlConnection));
                        break;
                    case ObjectContextMenuGroup.Procedure:
                        UsePrescriptedScriptIfPresent(prescriptedScriptsOfType, () => GenerateNonTableScript(DbObjectType.Procedure, smo.MsSqlConnection));
                        break;
                    case ObjectContextMenuGroup.Table:
                        // Tables come from SMO. Views use GenerateViewScript, and procedures and
                        // functions use direct metadata queries.
                        UsePrescriptedScriptIfPresent(prescriptedScriptsOfType, () => smo.ScriptTable(Name, Schema));
                        break;
                    case ObjectContextMenuGroup.View:
                        UsePrescriptedScriptIfPresent(prescriptedScriptsOfType, () => GenerateViewScript(smo));
                        break;
                    case ObjectContextMenuGroup.Sequence:
                        this.Script = smo.ScriptSequence(Name, Schema);
                        break;
                    case ObjectContextMenuGroup.Synonym:
                        this.Script = smo.ScriptSynonym(Name, Schema);
                        break;
                    case ObjectContextMenuGroup.DdlTrigger:
                        this.Script = smo.ScriptDdlTrigger(Name);
                        break;
                    case ObjectContextMenuGroup.SqlAssembly:
                        this.Script = smo.ScriptAssembly(Name);
                        break;
                    case ObjectContextMenuGroup.User:
                        var conInfo = ConnectionInfo.Load(DatabaseContext);
                        // When no connection info loads, users are scripted with both role
                        // memberships and permissions.
                        this.Script = smo.ScriptDatabaseUser(Name, conInfo?.ScriptRoleMembershipsOnUsers ?? true, conInfo?.ScriptPermissionsOnPrincipals ?? true);
                        break;
                    case ObjectContextMenuGroup.Role:
                        var connInfo1 = ConnectionInfo.Load(DatabaseContext);
                        // Without connection info, roles default to leaving memberships out but
                        // keeping permissions, the same defaults Load uses when listing roles.
                        this.Script = smo.ScriptDatabaseRole(Name, connInfo1?.ScriptRoleMembershipsOnRoles ?? false, connInfo1?.ScriptPermissionsOnPrincipals ?? true);
                        // A null role script marks the object ignored and returns straight away.
                        // This skips the blank-script check at the end, so a role without a script
                        // does not throw.
                        if (this.Script == null)
                        {
                            this.IsIgnored = true;
                            return;
                        }
                        break;
                    case ObjectContextMenuGroup.Schema:
                        this.Script = smo.ScriptDatabaseSchema(Name);
                        break;
                    case ObjectContextMenuGroup.SecurityPolicy:
                        this.Script = smo.ScriptSecurityPolicy(Name, Schema);
                        break;
                    case ObjectContextMenuGroup.Job:
                        this.Script = smo.ScriptSqlAgentJob(Name);
                        break;
                    case ObjectContextMenuGroup.TableData:
                        // Forwards exporter warnings to the progress sink as Warning entries. A
                        // null progress drops them.
                        void cb(string warning) => progress?.Report(new ProgressLog(MessageType.Warning, warning, null));

                        var conInfo1 = ConnectionInfo.Load(DatabaseContext);
                        // Without connection info the format is Upsert. Only an explicit Inserts
                        // setting switches to the insert exporter, which is given a batch size of
                        // 1000. The upsert exporter is given a stream threshold of 1000.
                        var sde2 = conInfo1?.StaticDataScriptFormat ?? ConnectionInfo.StaticDataScriptFormat_Type.Upsert;
                        if (sde2 == ConnectionInfo.StaticDataScriptFormat_Type.Inserts)
                        {
                            var sde = new DataInsertExporter(DatabaseContext, batchSize: 1000, cb);
                            Script = sde.ExportToString(Schema, Name);
                        }
                        else
                        {
                            var sde = new StaticDataUpsertExporter(DatabaseContext, streamThreshold: 1000, cb);
                            Script = sde.ExportToString(Schema, Name);
                        }
                        break;
                    default:
                        // The value is cast to int so the message shows a number even for enum
                        // values that have no name.
                        throw new InvalidOperationException($"Unrecognized DataObjectType when scripting: {(int)DataObjectType}");
                }

                    // Uses a bulk script when one exists under "[schema].[name]", otherwise calls
                    // the fallback. Reads progress and this from the enclosing method.
                    void UsePrescriptedScriptIfPresent(Dictionary<string, string> prescriptedScriptsOfType, Func<string> scriptMethodIfPrescriptedIsNotAvailable)
                    {
                        if (prescriptedScriptsOfType?.ContainsKey($"[{this.Schema}].[{this.Name}]") == true)
                            this.Script = prescriptedScriptsOfType[$"[{this.Schema}].[{this.Name}]"];
                        else
                        {
                            // A dictionary that is present but lacks the key is a cache miss. It
                            // is reported as a Reading progress message. When the individual
                            // script succeeds, an entry is also logged through ExceptionHandler. A
                            // null fallback result is not logged here and fails the blank check
                            // later.
                            if (prescriptedScriptsOfType != null)
                            {
                                progress
                                ?.Report
                                (
                                    $"Scripting {this.DataObjectType} {this.Name} individually...",
                                    MessageType.Reading
                                );

                                this.Script = scriptMethodIfPrescriptedIsNotAvailable();
                                if (this.Script != null)
                                {
                                    ExceptionHandler.Log(new Exception($"SMO bulk {this.DataObjectType} prescript cache miss; individual script was successful"), "UsePrescriptedScriptIfPresent");
                                }
                            }
                            else
                                this.Script = scriptMethodIfPrescriptedIsNotAvailable();
                        }
                    }
            }
            catch (MsSql.ObjectNotFoundException ex)
            {
                // A missing object from the MsSql query path is reported as AccessDenied and names
                // the catalog views that need to be readable.
                throw DBObject.ScriptException.InsufficientPermissions(Name, "sys.objects", "syscomments", "sys.schemas");
            }
            catch (MsSql.ObjectEncryptedException ex)
            {
                // Encryption gets its own code, Encrypted, so callers can tell it apart from
                // permission problems.
                throw DBObject.ScriptException.EncryptedObject(Name);
            }
            catch (Microsoft.SqlServer.Management.Smo.FailedOperationException ex)
            {
                // SMO failures go through FromSmoException, which picks the message shown to the
                // user.
                throw DBObject.ScriptException.FromSmoException(Name, ex);
            }
            catch (ObjectNotFoundException ex)
            {
                // This other not-found exception names the missing object by its own Schema and
                // Name, in the form "schema.name".
                throw DBObject.ScriptException.InsufficientPermissions(Name, ex.Schema + "." + ex.Name);
            }

            // Catches types whose scripting call returned nothing without throwing.
            if (string.IsNullOrWhiteSpace(Script))
                throw new InvalidOperationException("Unable to load object definition.  Please check that the object is not encrypted and that your account has sufficient access rights.");
        }
        /// <summary>
        /// Returns the definition of a view, procedure or function by querying through the MsSql
        /// connection, scoped to this object's name, schema and database. ThrowIfNull is applied to
        /// the connection first.
        /// </summary>
        string GenerateNonTableScript(DbObjectType type, MsSql sqlConnection)
        {
            sqlConnection.ThrowIfNull(nameof(sqlConnection));

            return sqlConnection.GetObjectScript(Name, type, Schema, Database);
        }
        /// <summary>
        /// Returns the view definition followed by its index scripts on a new line. When the index
        /// script is blank, only the definition is returned.
        /// </summary>
        string GenerateViewScript(SMOOperations smo)
        {
            var scriptOfView = GenerateNonTableScript(DbObjectType.View, smo.MsSqlConnection);
            var scriptOfIndexes = smo.ScriptViewIndexes(Name, Schema);
            return string.IsNullOrWhiteSpace(scriptOfIndexes) ? scriptOfView : scriptOfView + Environment.NewLine + scriptOfIndexes;
        }

        /// <summary>
        /// Decides whether a context-menu node lies under a system branch. It looks two levels up
        /// from the menu handler's target and checks that ancestor's invariant name, ignoring case.
        /// A root named "System Tables" returns true. A missing node is logged and treated as not
        /// system.
        /// </summary>
        public static bool IsSystemObject(ToolsMenuItemBase context)
        {
            var parentNode = ((ToolsMenuItemBase)context.MenuHandler.Target)?.Parent;
            if (parentNode == null)
            {
                ExceptionHandler.Log(new Exception("IsSystemObject: Parent name not found"), "IsSystemObject");
                return false;
            }

            var rootName = parentNode?.Parent?.InvariantName;
            if (rootName == null)
            {
                ExceptionHandler.Log(new Exception("IsSystemObject: Root name not found"), "IsSystemObject");
                return false;
            }

            return
                rootName.ToUpper().Contains("SYSTEM") ||
                rootName.ToUpper().Contains("FILETABLE");
        }
        public static bool IsExcludedSecurityObject(ToolsMenuItemBase context)
        {
            try
            {
                // Returns false when there is no parent node or when any exception is thrown, so a
                // node that cannot be inspected is never excluded.
                var parentNode = ((ToolsMenuItemBase)context.MenuHandler.Target)?.Parent;
                if (parentNode == null)
                    return false;

                // The parent's NavigationContext is parsed as a URN, and its type and Name
                // attribute go to ObjectContextMenuGroupHelper for the decision.
                Urn currentNode = new Urn(parentNode.NavigationContext);
                return ObjectContextMenuGroupHelper.IsUnsupportedSecurityObject(currentNode.Type, currentNode.GetAttribute("Name"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists all objects of a folder type, or of a whole database, as unscripted DBObject
        /// instances. Composite types call Load recursively and concatenate the results. Leaf
        /// folders set databaseObjectsOfType and copiedDataObjectType, then fall through to the
        /// shared loop at the end. Other groups, including single-object types, throw.
        /// </summary>
        internal static List<DBObject> Load(ObjectContextMenuGroup dataObjectType, string connectionString, DatabaseContext dbCtx)
        {
            // Agent jobs live at server level, so they skip the database suffix and the metadata
            // queries and are listed through SMO.
            if (new[] { ObjectContextMenuGroup.JobFolder, ObjectContextMenuGroup.Job }.Contains(dataObjectType))
            {
                var smo = new SMOOperations(connectionString, dbCtx.BaseComponentName, dbCtx.DatabaseName, System.Threading.CancellationToken.None);
                List<DBObject> result;

                switch (dataObjectType)
                {
                    case ObjectContextMenuGroup.JobFolder:
                        // Each job name becomes a Job object with an empty schema.
                        result = smo
                            .GetSqlAgentJobs()
                            .Select(x => new DBObject(ObjectContextMenuGroup.Job,
                                                            connectionString,
                                                            dbCtx,
                                                            x,
                                                            ""))
                            .ToList();
                        break;
                    default:
                        // A single Job is not a folder, so this path refuses it.
                        throw new InvalidOperationException("Incorrectly load path for SQL Server Agent jobs");
                }

                return result;
            }

            // Recursive calls receive the string already amended here, and this check keeps the
            // database from being appended twice.
            if (!connectionString.ToLower().Contains(";database=")) // Don't overwrite database if already specified
                connectionString += $";Database={dbCtx.DatabaseName}";

            // The MsSql helper runs its SQL through the database context instead of opening its
            // own connection.
            var ssms = new MsSql(connectionString, sql => dbCtx.ExecuteSqlAgainstServer(sql, true));

            List<DBObject> dbObjects = new List<DBObject>();
            List<MsSql.DBObjectBasicData> databaseObjectsOfType;
            ObjectContextMenuGroup copiedDataObjectType;

            switch (dataObjectType)
            {
                case ObjectContextMenuGroup.TableFolder:
                    databaseObjectsOfType = ssms.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Table, MsSql.FunctionType.None);
                    copiedDataObjectType = ObjectContextMenuGroup.Table;
                    break;
                case ObjectContextMenuGroup.ProcedureFolder:
                    databaseObjectsOfType = ssms.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Procedure, MsSql.FunctionType.None);
                    copiedDataObjectType = ObjectContextMenuGroup.Procedure;
                    break;
                case ObjectContextMenuGroup.FunctionFolderScalar:
                    databaseObjectsOfType = ssms.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Function, MsSql.FunctionType.Scalar);
                    copiedDataObjectType = ObjectContextMenuGroup.ScalarFunction;
                    break;
                case ObjectContextMenuGroup.FunctionFolderTable:
                    databaseObjectsOfType = ssms.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Function, MsSql.FunctionType.Table);
                    copiedDataObjectType = ObjectContextMenuGroup.TableFunction;
                    break;
                case ObjectContextMenuGroup.ViewFolder:
                    databaseObjectsOfType = ssms.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.View, MsSql.FunctionType.None);
                    copiedDataObjectType = ObjectContextMenuGroup.View;
                    break;
                case ObjectContextMenuGroup.SequenceFolder:
                    databaseObjectsOfType = ssms.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Sequence, MsSql.FunctionType.None);
                    copiedDataObjectType = ObjectContextMenuGroup.Sequence;
                    break;
                case ObjectContextMenuGroup.SynonymFolder:
                    databaseObjectsOfType = ssms.GetObjectMetadata(dbCtx.DatabaseName, DbObjectType.Synonym, MsSql.FunctionType.None);
                    copiedDataObjectType = ObjectContextMenuGroup.Synonym;
                    break;
                case ObjectContextMenuGroup.UserDefinedDataTypeFolder:
                    databaseObjectsOfType = ssms.GetTypeMetadata(dbCtx.DatabaseName, DbObjectType.UserDefinedDataType);
                    copiedDataObjectType = ObjectContextMenuGroup.UserDefinedDataType;
                    break;
                case ObjectContextMenuGroup.UserDefinedTableTypeFolder:
                    databaseObjectsOfType = ssms.GetTypeMetadata(dbCtx.DatabaseName, DbObjectType.UserDefinedTableType);
                    copiedDataObjectType = ObjectContextMenuGroup.UserDefinedTableType;
                    break;
                case ObjectContextMenuGroup.DdlTriggerFolder:
                    databaseObjectsOfType = ssms.GetDdlTriggerMetadata(dbCtx.DatabaseName);
                    copiedDataObjectType = ObjectContextMenuGroup.DdlTrigger;
                    break;
                case ObjectContextMenuGroup.SqlAssemblyFolder:
                    databaseObjectsOfType = ssms.GetAssemblyMetadata(dbCtx.DatabaseName);
                    copiedDataObjectType = ObjectContextMenuGroup.SqlAssembly;
                    break;
                // Security objects come in a fixed order: schemas, roles, users, then security
                // policies.
                case ObjectContextMenuGroup.SecurityFolder:
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.SchemaFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.RoleFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.UserFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.SecurityPolicyFolder, connectionString, dbCtx));
                    return dbObjects;
                case ObjectContextMenuGroup.SecurityPolicyFolder:
                    // ToList runs inside the using block, so the list is complete before the SMO
                    // instance is disposed.
                    using (var smo = new SMOOperations(connectionString, dbCtx.BaseComponentName, dbCtx.DatabaseName, System.Threading.CancellationToken.None))
                    {
                        return smo
                            .GetSecurityPolicies()
                            .Select(x => new DBObject(ObjectContextMenuGroup.SecurityPolicy,
                                                        connectionString,
                                                        dbCtx,
                                                        x.Name,
                                                        x.Schema))
                            .ToList();
                    }
                case ObjectContextMenuGroup.UserFolder:
                    using (var smo = new SMOOperations(connectionString, dbCtx.BaseComponentName, dbCtx.DatabaseName, System.Threading.CancellationToken.None))
                    {
                        return smo
                             .GetDatabaseUsers()
                             .Select(x => new DBObject(ObjectContextMenuGroup.User,
                                                         connectionString,
                                                         dbCtx,
                                                         x,
                                                         string.Empty))
                             .ToList();
                    }
                case ObjectContextMenuGroup.RoleFolder:
                    using (var smo = new SMOOperations(connectionString, dbCtx.BaseComponentName, dbCtx.DatabaseName, System.Threading.CancellationToken.None))
                    {
                        // Lists roles with the same defaults as scripting them, with memberships
                        // off and permissions on when no connection info loads.
                        var connInfo = ConnectionInfo.Load(dbCtx);
                        return smo
                             .GetDatabaseRoles(connInfo?.ScriptRoleMembershipsOnRoles ?? false, connInfo?.ScriptPermissionsOnPrincipals ?? true)
                             .Select(x => new DBObject(ObjectContextMenuGroup.Role,
                                                         connectionString,
                                                         dbCtx,
                                                         x,
                                                         string.Empty))
                             .ToList();
                    }
                case ObjectContextMenuGroup.SchemaFolder:
                    using (var smo = new SMOOperations(connectionString, dbCtx.BaseComponentName, dbCtx.DatabaseName, System.Threading.CancellationToken.None))
                    {
                        return smo
                             .GetDatabaseSchemas()
                             .Select(x => new DBObject(ObjectContextMenuGroup.Schema,
                                                         connectionString,
                                                         dbCtx,
                                                         x,
                                                         string.Empty))
                             .ToList();
                    }
                // The whole database is the eleven object folders in a fixed order, followed by
                // the security folder.
                case ObjectContextMenuGroup.Database:
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.TableFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.ProcedureFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.ViewFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.FunctionFolderTable, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.FunctionFolderScalar, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.SequenceFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.SynonymFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.UserDefinedDataTypeFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.UserDefinedTableTypeFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.DdlTriggerFolder, connectionString, dbCtx));
                    dbObjects.AddRange(Load(ObjectContextMenuGroup.SqlAssemblyFolder, connectionString, dbCtx));

                    // Security objects are always loaded. Unless IncludeSecurityObjects is true,
                    // each one is marked IsIgnored, so callers still see them but can skip them.
                    var databaseConnInfo = ConnectionInfo.Load(dbCtx);
                    if (databaseConnInfo?.IncludeSecurityObjects ?? false)
                        dbObjects.AddRange(Load(ObjectContextMenuGroup.SecurityFolder, connectionString, dbCtx));
                    else
                    {
                        var securityObjects = Load(ObjectContextMenuGroup.SecurityFolder, connectionString, dbCtx);
                        foreach (var o in securityObjects)
                            o.IsIgnored = true;
                        dbObjects.AddRange(securityObjects);
                    }
                        
                    return dbObjects;
                default:
                    throw new InvalidOperationException($"DBObject type of {dataObjectType} does not support bulk load");
            }

            // The shared tail for leaf folders turns each metadata row into an object of the
            // mapped type, keeping its name and schema.
            foreach (var fn in databaseObjectsOfType)
                dbObjects.Add(new DBObject(copiedDataObjectType, connectionString, dbCtx, fn.Name, fn.Schema));

            return dbObjects;
        }
        /// <summary>
        /// Runs Load on the thread pool. Exceptions surface when the task is awaited.
        /// </summary>
        internal static Task<List<DBObject>> LoadAsync(ObjectContextMenuGroup dataObjectType, string connectionString, DatabaseContext dbCtx)
        {
            return Task.Run(() => Load(dataObjectType, connectionString, dbCtx));
        }

        /// <summary>
        /// The explicitly declared get-only properties replace the record's synthesized ones.
        /// Equality and hashing still cover all five values.
        /// </summary>
        public record Signature(string Server, string Database, string Schema, string Name, ObjectContextMenuGroup DataObjectType)
        {
            public string Server { get; } = Server;
            public string Database { get; } = Database;
            public string Schema { get; } = Schema;
            public string Name { get; } = Name;
            public ObjectContextMenuGroup DataObjectType { get; } = DataObjectType;
        }

        /// <summary>
        /// Scripting failure for one object, tagged with the object's name and an error code that
        /// the unreadable fields on DBObject can hold.
        /// </summary>
        public class ScriptException : Exception
        {
            public enum ScriptingErrorCode
            {
                UnknownError,
                Encrypted,
                AccessDenied,
            }

            /// <summary>
            /// Every message is prefixed with "Unable to load object definition. ". Creation
            /// happens only through the static factories, and the code defaults to UnknownError.
            /// </summary>
            private ScriptException(string name, string message, ScriptingErrorCode code = ScriptingErrorCode.UnknownError) : base("Unable to load object definition. " + message)
            {
                this.Name = name;
                ErrorCode = code;
            }
            public string Name { get; }
            public ScriptingErrorCode ErrorCode { get; }

            /// <summary>
            /// Lists the given catalog names separated by commas, for example "sys.objects,
            /// syscomments, sys.schemas".
            /// </summary>
            public static ScriptException InsufficientPermissions(string name, params string[] tables) => new DBObject.ScriptException(name, $"Object may not exist or account may not have sufficient access rights to {string.Join(", ", tables)}", ScriptingErrorCode.AccessDenied);
            public static ScriptException EncryptedObject(string name) => new DBObject.ScriptException(name, $"Object may be encrypted.", ScriptingErrorCode.Encrypted);
            public static ScriptException FromSmoException(string name, Microsoft.SqlServer.Management.Smo.FailedOperationException ex)
            {
                // An inner NullReferenceException gets a fixed message about permissions to view
                // definitions. Otherwise the inner message is preferred over the outer one. Both
                // results use UnknownError.
                if (ex?.InnerException is System.NullReferenceException)
                    return new DBObject.ScriptException(name, "The SSMS scripting engine failed to script this object.  Please verify your user account has sufficient permissions to view object definitions.");
                return new DBObject.ScriptException(name, ex.InnerException?.Message ?? ex.Message);
            }

            /// <summary>
            /// Stores the table name in Name and keeps the caller's message after the standard
            /// prefix, with code UnknownError.
            /// </summary>
            public static ScriptException StaticDataExportFailed(string table, string message) => new DBObject.ScriptException(table, message);
        }
    }
}
