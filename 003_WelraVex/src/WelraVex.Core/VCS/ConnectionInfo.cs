using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using WelraVex;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Framework;
using WelraVex.Logging;
using WelraVex.Utils;

namespace WelraVex.VCS
{
    /// <summary>
    /// Holds connection settings to version control system for given database.
    /// Deserialized from MSSQLPSW.scmdb and lookup by instance name and 
    /// database name allow for no duplicates.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    public class ConnectionInfo
    {
        /// <summary>
        /// Row count threshold for static data warnings.
        /// </summary>
        public const int StaticDataMaxRowsWarning = 1000;

        /// <summary>
        /// Internal. Not serializable.
        /// </summary>
        [XmlIgnore]
        internal DatabaseContext DatabaseContext { get; private set; }

        /// <summary>
        /// Microsoft SQL Server Instance name
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Database name.
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Version Control System information. Typically in format similar to:
        /// [Machine]/[CollectionOrDomain]/[Project]/[Repo]
        /// </summary>
        public string VersionControlUrl { get; set; }

        /// <summary>
        /// [Git Only] Name of branch to connect to VCS on
        /// </summary>
        public string Branch { get; set; }

        /// <summary>
        /// Version Control System type.
        /// </summary>
        public VersionControlSystem.VCS_Type Type { get; set; }

        /// <summary>
        /// Command to execute after a commit.
        /// </summary>
        public string ExecuteAfterCommit { get; set; }

        /// <summary>
        /// All protocols must use 0 as HTTPS or NoProtocol
        /// </summary>
        public enum Protocol_Type
        {
            /// <summary>
            /// Version Control System will use HTTPS connection
            /// </summary>
            HTTPS = 0,
            /// <summary>
            /// Version Control System will use SSH connection
            /// </summary>
            SSH = 1,
            /// <summary>
            /// Version Control System is local and uses no network connection
            /// </summary>
            Local = 2,
            /// <summary>
            /// Unknown or unspecified protocol
            /// </summary>
            Unknown = 3
        };

        /// <summary>
        /// Controls how scripts are formatted when generating data (insert) scripts
        /// for tables specified in <see cref="StaticDataTables"/>
        /// </summary>
        public enum StaticDataScriptFormat_Type
        {
            /// <summary>
            /// Generates a single T-SQL MERGE statement (UPSERT) per table.
            /// A MERGE matches each row by primary key: updating it if present
            /// or inserting it if absent. This generally handles all cases,
            /// including when the local database may have rows inserted by
            /// other databases (data collisions) and has an added benefit
            /// of being compact in version control diffs.
            /// </summary>
            Upsert = 0,
            /// <summary>
            /// Generates a series of plain INSERT statements, one per row.
            /// </summary>
            Inserts = 1
        };

        /// <summary>
        /// Instructs how to connect to VCS using protocol version.
        /// </summary>
        public Protocol_Type Protocol { get; set; }



        /// <summary>
        /// Path within Version Control where the root of the WelraVex
        /// Server directory goes. By default, the top-level directory for
        /// Server objects is "WelraVex"
        /// </summary>
        public string RootDirectory
        {
            get { return NormalizeDirectorySeparators(_rootDirectory); }
            set { _rootDirectory = NormalizeDirectorySeparators(value); }
        }
        private string _rootDirectory = "WelraVex";

        /// <summary>
        /// Converts path strings that were stored with "/" separators
        /// (a leftover from older versions that mixed "/" and "\") into
        /// the canonical "\" form. Called on every value at the read/write
        /// boundary so callers never have to know whether a string was
        /// loaded from a legacy settings file.
        /// </summary>
        private static string NormalizeDirectorySeparators(string path)
        {
            // Also strips any leading separators so a value like "/WelraVex"
            // (possible in hand-edited or older settings files) can't later make
            // Path.Combine ignore the connection \ database segments and write
            // files to the git repository root instead of the data folder.
            return path?.Replace('/', '\\').TrimStart('\\');
        }
        /// <summary>
        /// Whether to create directories below <see cref="RootDirectory"/>
        /// organized by SQL Server instance named.
        /// </summary>
        public bool IncludeServerNameInPath { get; set; } = true;
        private bool _includeServerNameInPath_ValueOnLoad = true;
        /// <summary>
        /// Whether to create directories below <see cref="RootDirectory"/>
        /// organized by database.
        /// </summary>
        public bool IncludeDatabaseNameInPath { get; set; } = true;


        /// <summary>
        /// Whether to place Schema identifier in FileName below TypeName.
        /// </summary>
        public bool PutSchemaInFileName { get; set; }

        /// <summary>
        /// Whether to always include header information in <see cref="WelraVex.Database.DBObject"/> scripts
        /// </summary>
        /// <remarks>
        /// This field is used by the UI and retained in the object as a user preference,
        /// but <see cref="WelraVex.Database.DBObject.RenderTSQL(WelraVex.VCS.ConnectionInfo,WelraVex.VersionControlSystem.CommitContext_Type,out Microsoft.SqlServer.Management.Common.ExecutionMode, bool)"/>
        /// overrides this field with TRUE in cases where the header information is required.
        /// </remarks>
        public bool IncludeScriptHeader { get; set; } = true;

        /// <summary>
        /// Whether to include "GO" commands between scripts
        /// </summary>
        public bool IncludeBatchSeparators { get; set; }

        /// <summary>
        /// Whether to render CREATE statements as CREATE OR ALTER OR {Drop, Create, Drop}.
        /// </summary>
        /// <remarks>
        /// CREATE OR ALTER statements can only by used when an object's name
        /// does not change.
        /// </remarks>
        public bool UseCreateOrAlter { get; set; }


        /// <summary>
        /// Whether to include security objects (users, roles, policies, and permissions erc.)
        /// </summary>
        public bool IncludeSecurityObjects { get; set; }

        /// <summary>
        /// Whether to script custom permissions that are applied to an object.
        /// </summary>
        public bool ScriptPermissionsOnObjects { get; set; }

        /// <summary>
        /// Whether to script custom permissions that are applied to a principal like a user, schema or role.
        /// </summary>
        /// <remarks>
        /// When using a user defined role on a user, should those permissions fall into the "Role" or "User" folder?
        /// This setting allows role permissions to be under roles, and user permissions to be under users.
        /// Default @true to preserve the same behavior prior to this setting.
        /// </remarks>
        public bool ScriptPermissionsOnPrincipals { get; set; } = true;

        /// <summary>
        /// Whether to script user defined role memberships under each role folder.
        /// </summary>
        public bool ScriptRoleMembershipsOnRoles { get; set; }

        /// <summary>
        /// Whether to script user defined role memberships under each user folder.
        /// Available when 'Include role memberships' is false
        /// </summary>
        public bool ScriptRoleMembershipsOnUsers { get; set; } = true;

        /// <summary>
        /// Whether to create a top-level folder for Security Policies instead of underneath 
        /// each table, view or function.
        /// </summary>
        public bool SecurityPoliciesTopLevelFolder { get; set; }

        /// <summary>
        /// Tables whose data is scripted as static data.
        /// </summary>
        public List<DataObjectName> StaticDataTables { get; set; } = new List<DataObjectName>();

        /// <summary>
        /// Which format to use when scripting static data.
        /// </summary>
        public StaticDataScriptFormat_Type StaticDataScriptFormat { get; set; }

        /// <summary>
        /// Name of the folder where static data is scripted. Relative to the Database directory.
        /// </summary>
        public string StaticDataFolderName
        {
            get { return NormalizeDirectorySeparators(_staticDataFolderName); }
            set { _staticDataFolderName = NormalizeDirectorySeparators(value) ?? string.Empty; }
        }
        private string _staticDataFolderName = "Data";

        /// <summary>
        /// UI will close command window when <see cref="Jobs.JobResult"/> returned zero
        /// </summary>
        public bool AutoCloseCommandWindow { get; set; } = true;

        /// <summary>
        /// Whether WelraVex can try to gain permission to a commit repo using browser authentication
        /// </summary>
        public bool EnableOAuth { get; set; } = true;

        internal void ClearOAuthMetadata()
        {
            OAuthAccount = null;
            if (this.Author?.Source == Author.AuthorSource_Type.Auto_OAuth)
                this.Author = null;
        }

        /// <summary>
        /// User defined commands presented in Git Actions context menu
        /// </summary>
        public List<CustomCommand> CustomCommands { get; set; } = new List<CustomCommand>();

        /// <summary>
        /// A predefined list of custom git commands that can be added to <see cref="CustomCommands"/>
        /// </summary>
        /// <remarks>
        /// These comands assume that <see cref="PutSchemaInFileName"/> is false AND that repo is checked out to the database.
        /// </remarks>
        internal static readonly List<CustomCommand> CustomCommandPresets = new List<CustomCommand>()
        {
            new CustomCommand("SVN &Lock", "svn lock \"%filepath\"", false),
            new CustomCommand("SVN &Unlock", "svn unlock \"%filepath\"", false),
            new CustomCommand("SVN L&ist All Locks", "svn status \"%dbpath\" --show-updates | findstr /C:\" O \" /C:\" K \" /C:\" T \" /C:\" B \"", false),
            new CustomCommand("SVN List &My Locks", "svn status \"%dbpath\" --show-updates | findstr /C:\" K \"", false),
            new CustomCommand("SVN &Release My Locks", "powershell -command \"(svn status \\\"%dbpath\\\" -u --quiet) | foreach{if($_ -match ' K '){ svn unlock $_.Split()[-1]}}\"", true, false),
            new CustomCommand("SVN &Commit My Locks", "powershell -command \"(svn status \\\"%dbpath\\\" -u --quiet) | foreach{if($_ -match ' K '){ $_.Split()[-1]}}\"", true, true),
        };

        /// <summary>
        /// A user defined command presented in Git Actions context menu
        /// </summary>
        public class CustomCommand : PropertyChangedBase
        {
            private string _name;
            /// <summary>
            /// Name given by user to be displayed below Git Actions context menu.
            /// Ampersands are allowed and used in other parts of the application.
            /// Textual values are validated by <see cref="Forms.CustomCommandInput.Button2_Click(object, EventArgs)"/>
            /// </summary>
            public string Name
            {
                get { return _name; }
                set { SetField(ref _name, value, propertyName: nameof(Name)); }
            }
            private string _command;
            /// <summary>
            /// Replacement string to find and replace in this order
            /// </summary>
            /// <list type="number">
            /// <item>
            /// <term>%folder%</term>
            /// <description>replaced by name of Server Object Type like "Table" or "Stored Procedure"</description>
            /// </item>
            /// <item>
            /// <term>%filepath%</term>
            /// <description>replaced by name of file of selected item in Git Actions context menu</description>
            /// </item>
            /// </list>
            public string Command
            {
                get { return _command; }
                set { SetField(ref _command, value, propertyName: nameof(Command)); }
            }
            private bool _autoClose;
            /// <summary>
            /// UI will close command window when <see cref="Jobs.JobResult"/> returned zero
            /// </summary>
            public bool AutoClose
            {
                get { return _autoClose; }
                set { SetField(ref _autoClose, value, propertyName: nameof(AutoClose)); }
            }

            private bool _commitOutput;
            /// <summary>
            /// If true, changes made from the command are committed to the repository after command completes.
            /// </summary>
            /// <remarks>
            /// Defaults to false because some commands are read-only or do not expect that their results will be committed to repo.
            /// For example, "SVN status" scans for lock changes, but does not make them necessarily. Alternatively, "SVN Lock"
            /// is intended to take a lock, which should be committed to the repo that you are currently connected to.
            /// </remarks>
            public bool CommitOutput
            {
                get { return _commitOutput; }
                set { SetField(ref _commitOutput, value, propertyName: nameof(CommitOutput)); }
            }

            /// <summary>
            /// Prevents instantiating wothout setting values.
            /// Serialization requires parameterless constructor.
            /// </summary>
            private CustomCommand() { }
            /// <param name="name">Short name for command. Can have & before characters with intent to underline them (Visual DevStudio style)</param>
            /// <param name="command">Replacement string to find and replace</param>
            public CustomCommand(string name, string command, bool autoClose, bool commitOutput = false)
            {
                Name = name;
                Command = command;
                AutoClose = autoClose;
                CommitOutput = commitOutput;
            }
            /// <summary>
            /// Identical to <see cref="Name"/>, but ampersands removed.
            /// For UI use.
            /// </summary>
            public string DisplayName { get { return Name.Replace("&", ""); } }

            /// <summary>
            /// For UI use.
            /// </summary>
            public override string ToString()
            {
                return Name.Replace("&", "") + ": " + Command;
            }
        }

        /// <summary>
        /// Internal. Primary key used by program that should almost always match "Database+Server".Hash(). 
        /// This field is the key for every lookup instead of a constructed natural key in order to allow incremental migrations 
        /// while the human readable natural key may vary on any given computer.
        /// </summary>
        /// <remarks>
        /// Allows for incremental migration of computers to new versions of the app
        /// whereby the lookup in MSSQLPSW.scmdb "Database+Server" did yield a more human readable key, but was not guaranteed to be valid across all computers.
        /// E.g. a machine with diacritic characters or UTF.
        /// </remarks>
        private string _uniqueId;

        /// <summary>
        /// All loaded connections.
        /// </summary>
        private static List<ConnectionInfo> _connections = new List<ConnectionInfo>();

        /// <summary>
        /// Microsoft Sql Server instance and database name Base64 encoded.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// Previously was the only lookup criteria along with <see cref="VersionControlUrl"/>, but caused problems.
        /// Replaced by <see cref="GetConnectionFileName"/> to bypasses that may contain accented characters</remarks>
        private string GetConnectionFileName()
        {
            return Path.Combine(Common.ConnectionsDir, Common.Base64Encode(Server + Database));
        }

        /// <summary>
        /// For backwards compatibility when saved.json files would store a unique id of an empty string.
        /// </summary>
        /// <remarks>
        /// See also <see cref="AppContext.Fix_BackCompatConnBugs(ConnectionInfo)"/>
        /// </remarks>
        [Obsolete("Remove when no longer necessary")]
        private string FileSafeName_ForUniqueIdBackwardsCompatibility()
        {
            ApplicationLog.Debug("BackCompatFileSafeName");
            return Common.Base64Encode(Server + Database);
        }

        /// <summary>
        /// Unique identifier assigned to every <see cref="ConnectionInfo"/> before saving for the first time in <see cref="VCS.ConnectionInfo.Add(DatabaseContext, string, VersionControlSystem.VCS_Type, Protocol_Type, string, bool, string, bool?, bool?, bool?, List{CustomCommand}?)"/> which
        /// guarantees it is unique compared to all other entities in <see cref="_connections"/>
        /// </summary>
        /// <remarks>
        /// Improvement for migration scenarios. Previously <see cref="Base64Encode(string)"/> of <see cref="FileSafeName"/> was used in the path,
        /// which caused indecipherable paths of random characters. This unique ID is needed because only The <see cref="Database"/> and <see cref="Server"/>
        /// names are requried to be unique, but those may theoretically contain strings that cause illegal characters in directory paths after <see cref="Base64Encode(string)"/>
        /// is applied. That condition cannot be fixed while loading from file because the code doing proper Dir.Move.IfNeccessary hasn't run by that point.
        /// </remarks>
        public string UniqueId
        {
            get { return _uniqueId ?? FileSafeName_ForUniqueIdBackwardsCompatibility(); }
            set { _uniqueId = value; }
        }

        /// <summary>
        /// Last time this was saved to file
        /// </summary>
        public DateTime SaveDate { get; set; }


        /// <summary>
        /// Sometimes in Windows, there are caches of directories related to a given connecition which may not be deleted
        /// due to a lock of a child file by other applications like Team service or many other things.
        /// Instead of failing to delete, we simply change their location. Given the nature of git/svn, there is no
        /// issue with generating different default paths for the same database. Users should not rely on the
        /// default directory.
        /// </summary>
        public int CheckoutPathSuffix { get; set; }

        /// <summary>
        /// A value controlling the scheduled commit feature.
        /// </summary>
        public bool ScheduledCommitsEnabled { get; set; }

        /// <summary>
        /// The days of the week on which a scheduled commit should run at <see cref="ScheduledCommitTime"/>
        /// </summary>
        public HashSet<DayOfWeek> ScheduledCommitDays { get; set; }

        /// <summary>
        /// A value controlling the scheduled commit feature.
        /// </summary>
        [XmlIgnore]
        public TimeSpan ScheduledCommitTime { get; set; }

        /// <summary>
        /// Backing string property for xml serialization
        /// </summary>
        [XmlElement("ScheduledCommitTime")]
        public string ScheduledCommitTimeString
        {
            get { return XmlConvert.ToString(ScheduledCommitTime); }
            set { ScheduledCommitTime = string.IsNullOrWhiteSpace(value) ? TimeSpan.Zero : XmlConvert.ToTimeSpan(value); }
        }

        /// <summary>
        /// A value controlling the scheduled commit feature. If enabled, a scheduled commit that was scheduled but
        /// missed will be run the next time WelraVex starts.
        /// </summary>
        public bool RunMissedScheduledCommits { get; set; }

        /// <summary>
        /// Whether WelraVex should keep the git commit window open or closed after a scheduled commit finishes.
        /// True keeps the window open, false will close it if successful.
        /// </summary>
        public bool KeepScheduledCommitDialogOpen { get; set; }

        /// <summary>
        /// The next time the scheduled commit job will run.
        /// </summary>
        /// <remarks>
        /// This property is only set after a scheduled commit succeeds.
        /// </remarks>
        public DateTime? NextScheduledCommitTime { get; set; }

        /// <summary>
        /// Gets the Server and Database of every registered connection whose scheduled commit
        /// is due. Reloads the connections from disk first.
        /// </summary>
        public static List<(string Server, string Database)> GetScheduledCommitDatabases()
        {
            LoadConnectionsFromFile();
            return _connections
                .Where(c => c.ScheduledCommitsEnabled && c.IsTimeForScheduledCommit())
                .Select(c => (c.Server, c.Database))
                .ToList();
        }

        /// <summary>
        /// Returns the number of registered connections that currently have scheduled commits
        /// enabled, along with the due Server/Database pairs, captured in a single pass.
        /// </summary>
        /// <remarks>
        /// A single load means one snapshot for both results.
        /// </remarks>
        public static (int Count, List<(string Server, string Database)> DueDatabases) GetScheduleSnapshot()
        {
            LoadConnectionsFromFile();
            var count = 0;
            var databases = new List<(string Server, string Database)>();
            foreach (var c in _connections)
            {
                if (!c.ScheduledCommitsEnabled)
                    continue;
                count++;
                if (c.IsTimeForScheduledCommit())
                    databases.Add((c.Server, c.Database));
            }
            return (count, databases);
        }

        /// <summary>
        /// Path in the repository to the database directory if new converntion is followed that places
        /// everything underneath the Database level and omits escaping of invalid SQL characters.
        /// </summary>
        public string RelPath_DatabaseLevel => Path.Combine(
            RootDirectory ?? "WelraVex",
            IncludeServerNameInPath ? (Server == null ? null : Common.EscapeServerName(Server)) ?? string.Empty : string.Empty,
            IncludeDatabaseNameInPath ? (this.Database == null ? null : Common.EscapeNonServerName(this.Database, true)) ?? string.Empty : string.Empty
            );

        /// <summary>
        /// OAuth account login associated with this connection.
        /// </summary>
        public string OAuthAccount { get; set; }

        /// <summary>
        /// The last successfully authenticated VCS account for this connection.
        /// </summary>
        public Author Author { get; set; }

        /// <summary>
        /// Who this connection signs in as, for logs: the OAuth account, else the author's name, else "(none)".
        /// </summary>
        [XmlIgnore]
        internal string UsernameLabel => !string.IsNullOrEmpty(OAuthAccount) ? OAuthAccount : !string.IsNullOrEmpty(Author?.Name) ? Author.Name : "(none)";

        /// <summary>
        /// Use alternative folder names (inconsistent from what version control uses for pathnames). Helpful when calling out to custom extensions before the commit.
        /// </summary>
        public bool PathPluralizeFolderName { get; set; }

        /// <summary>
        /// Whether to group all types under a "Type" folder instead of many separate folders.
        /// </summary>
        public bool PathTypesFolder { get; set; }

        /// <summary>
        /// Whether to group all types under "Data Types", which will include both Data and Table types
        /// </summary>
        public bool PathTypesBothInDataTypeFolder { get; set; }

        /// <summary>
        /// Whether to group Functions together under "Function" instead of separated by "Table-Valued Function"
        /// and "Scalar Function"
        /// </summary>
        public bool PathCombineFunctions { get; set; }

        /// <summary>
        /// For pathnames, whether to use "Stored Procedure" instead of just "Procedure" as the folder name.
        /// </summary>
        public bool PathVariantFolderNameForProcedures { get; set; }

        /// <summary>
        /// Whether to use "Assembly" instead of "CLR Assembly" as the folder name.
        /// </summary>
        public bool PathVariantFolderNameForAssemblies { get; set; }

        /// <summary>
        /// Whether to use "Database Trigger" instead of "Database DDL Trigger" as the folder name.
        /// </summary>
        public bool PathVariantFolderNameForDdlTriggers { get; set; }

        /// <summary>
        /// Whether this object holds information that has not been saved to the database.
        /// </summary>
        [XmlIgnore]
        internal bool IsTransient { get; private set; }

        /// <summary>
        /// Initialize an all new connection.
        /// </summary>
        /// <remarks>
        /// Connections are persisted to disk only when <see cref="Save"/> is called.
        /// </remarks>
        [Obsolete("Parameterless constructor for serialization only")]
        public ConnectionInfo()
        {
        }

        internal ConnectionInfo(string url, VersionControlSystem.VCS_Type type, Protocol_Type protocol)
        {
            VersionControlUrl = url;
            Type = type;
            Protocol = protocol;
            IsTransient = true;
            UniqueId = VersionControlUrl.GetHashCode().ToString("x") + new Random().Next(16).ToString("x");
        }

        /// <summary>
        /// Returns a copy of this object that will be treated as an add/update and will not effect or interplay with this object.
        /// </summary>
        /// <returns></returns>
        internal ConnectionInfo CreateTransientConnection(string branchOverride = null)
        {
            return new ConnectionInfo(VersionControlUrl, Type, Protocol)
            {
                Server = Server,
                Database = Database,
                Branch = branchOverride ?? Branch,
                RootDirectory = RootDirectory,
                IncludeServerNameInPath = IncludeServerNameInPath,
                IncludeDatabaseNameInPath = IncludeDatabaseNameInPath,

                PutSchemaInFileName = PutSchemaInFileName,
                PathCombineFunctions = PathCombineFunctions,
                PathTypesFolder = PathTypesFolder,
                PathTypesBothInDataTypeFolder = PathTypesBothInDataTypeFolder,
                PathPluralizeFolderName = PathPluralizeFolderName,
                PathVariantFolderNameForProcedures = PathVariantFolderNameForProcedures,
                PathVariantFolderNameForAssemblies = PathVariantFolderNameForAssemblies,
                PathVariantFolderNameForDdlTriggers = PathVariantFolderNameForDdlTriggers,
                IncludeScriptHeader = IncludeScriptHeader,
                IncludeBatchSeparators = IncludeBatchSeparators,
                UseCreateOrAlter = UseCreateOrAlter,
                StaticDataFolderName = StaticDataFolderName,
                StaticDataScriptFormat = StaticDataScriptFormat,
                IncludeSecurityObjects = IncludeSecurityObjects,
                ScriptPermissionsOnObjects = ScriptPermissionsOnObjects,
                ScriptPermissionsOnPrincipals = ScriptPermissionsOnPrincipals,
                ScriptRoleMembershipsOnRoles = ScriptRoleMembershipsOnRoles,
                ScriptRoleMembershipsOnUsers = ScriptRoleMembershipsOnUsers,
                SecurityPoliciesTopLevelFolder = SecurityPoliciesTopLevelFolder,
                EnableOAuth = EnableOAuth,
                OAuthAccount = OAuthAccount,
            };
        }

        /// <summary>
        /// Returns true if this is the entry for the database context
        /// </summary>
        internal bool MatchesDatabase(DatabaseContext dbCtx)
        {
            return dbCtx != null && MatchesDatabase(dbCtx.BaseComponentName, dbCtx.DatabaseName);
        }

        internal bool MatchesDatabase(string server, string database)
        {
            return string.Equals(Server, server, StringComparison.InvariantCultureIgnoreCase) &&
            string.Equals(Database, database, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Constructor to initialize a new connection. Use <see cref="Load"/> to rehydrate from file.
        /// </summary>
        /// <param name="idIsNotUnique">Given a <see cref="ConnectionInfo.UniqueId"/> returns true if it is NOT unique</param>
        internal ConnectionInfo(DatabaseContext dbCtx, string url, VersionControlSystem.VCS_Type type, Protocol_Type protocol, Func<string, bool> idIsNotUnique)
        {
            Database = dbCtx.DatabaseName;
            Server = dbCtx.BaseComponentName;
            VersionControlUrl = url;
            Type = type;
            Protocol = protocol;

            for (int i = 0; i < 100; i++)
            {
                UniqueId = (Database + Server).GetHashCode().ToString("x") + i.ToString();
                if (!idIsNotUnique(UniqueId))
                    break;
                ApplicationLog.Warn("ConnUniqueIdCollision", LogPropertyBag.Create(("UniqueId", UniqueId)));
            }
        }

        /// <summary>
        /// Call before <see cref="Load(DatabaseContext)"/>
        /// </summary>
        public static void Init()
        {
            LoadConnectionsFromFile();
        }

        /// <summary>
        /// Scans the <see cref="Common.ConnectionsDir"/> and loads each file into
        /// <see cref="_connections"/>, replacing the whole list.
        /// </summary>
        /// <remarks>
        /// Creates a fresh list rather than clearing the existing one so that anyone holding a
        /// reference to the prior list (for example one returned by <see cref="GetUrls"/>) is never
        /// left looking at an emptied snapshot; see <see cref="GetUrls"/>.
        /// </remarks>
        private static void LoadConnectionsFromFile()
        {
            _connections = new List<ConnectionInfo>();

            if (!Directory.Exists(Common.ConnectionsDir))
                return;
            var settings = new Settings<ConnectionInfo>();
            foreach (var file in Directory.EnumerateFiles(Common.ConnectionsDir))
            {
                try
                {
                    // skip .bak files and anything else that isn't a bare, extensionless connection file
                    if (Path.HasExtension(file))
                        continue;

                    var loaded = settings.Load(file);
                    if (loaded != null)
                    {
                        loaded._includeServerNameInPath_ValueOnLoad = loaded.IncludeServerNameInPath;
                        _connections.Add(loaded);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        Common.ShowWarningMessageBox("Error loading settings for " + Common.Base64Decode(file) + Environment.NewLine + ex.Message);
                    }
                    catch (FormatException ex2)
                    {
                        ExceptionHandler.Log(ex2, "ConnectionInfo.LoadConnectionsFromFileEx");
                    }
                    ExceptionHandler.Log(ex, "ConnectionInfo.LoadConnectionsFromFile");
                }
            }
        }

        /// <summary>
        /// Creates a new connection and connects it to a <see cref="DatabaseContext"/>
        /// or returns a reference to an existing connection in the in-memory collection.
        /// </summary>
        /// <param name="dbCtx"></param>
        /// <param name="url">Version control repository url</param>
        /// <param name="type">Version control repository type</param>
        /// <param name="protocol">Version control communication protocol type</param>
        /// <param name="executeAfterSave"></param>
        /// <param name="autoCloseCommandWindow"></param>
        /// <param name="rootDirectory"></param>
        /// <param name="includeServerNameInPath"></param>
        /// <param name="includeDatabaseNameInPath"></param>
        /// <param name="putSchemaInFileName"></param>
        /// <param name="customCommands"></param>
        /// <returns></returns>
        /// <remarks>
        /// The connection is persisted to disk by <see cref="Save"/>.
        /// </remarks>
        internal static ConnectionInfo Add(DatabaseContext dbCtx, string url, VersionControlSystem.VCS_Type type, Protocol_Type protocol, 
            string executeAfterSave = null, bool autoCloseCommandWindow = true, string rootDirectory = null, bool? includeServerNameInPath = null, 
            bool? includeDatabaseNameInPath = null, bool? putSchemaInFileName = null, List<CustomCommand> customCommands = null)
        {
            if (type == VersionControlSystem.VCS_Type.Unknown)
                throw new ArgumentException("Unknown VCS type");

            if (protocol == Protocol_Type.Unknown)
                throw new ArgumentException("Unknown protocol");

            ConnectionInfo current = Load(dbCtx.ThrowIfNull(nameof(dbCtx)));
            if (current == null)
            {
                current = new ConnectionInfo(dbCtx, url.ThrowIfNull(nameof(url)), type, protocol,
                    (id) => _connections.Any(x => x.UniqueId == id));
                _connections.Add(current);
            }
            else
            {
                if (!current.VersionControlUrl.Equals(url))
                {
                    current.Branch = null;
                    // Connections are keyed by database, not repo URL. Clear stale OAuth metadata when a connection is retargeted.
                    current.ClearOAuthMetadata();
                }
                current.VersionControlUrl = url;
                current.Type = type;
                current.Protocol = protocol;
            }

            current.ExecuteAfterCommit = executeAfterSave;
            current.AutoCloseCommandWindow = autoCloseCommandWindow;
            if (rootDirectory != null) current.RootDirectory = rootDirectory;
            if (includeServerNameInPath.HasValue)
                 current.IncludeServerNameInPath = includeServerNameInPath.Value;
            if (includeDatabaseNameInPath.HasValue)
                current.IncludeDatabaseNameInPath = includeDatabaseNameInPath.Value;
            if (putSchemaInFileName.HasValue)
                current.PutSchemaInFileName = putSchemaInFileName.Value;
            if (customCommands != null) current.CustomCommands = customCommands;

            current.Save();

            return current;
        }

        /// <summary>
        /// Finds the saved connection for the database, reloading from disk once if it is not found.
        /// Returns null if no entry exists.
        /// </summary>
        /// <param name="dbCtx"></param>
        /// <returns></returns>
        internal static ConnectionInfo Load(DatabaseContext dbCtx)
        {
            ConnectionInfo FindConnection(DatabaseContext c)
            {
                return _connections?.OrderByDescending(x => x.SaveDate).FirstOrDefault(x => x.MatchesDatabase(c));
            }

            // We compare most recent first, just in case it has been duplicated
            ConnectionInfo target = FindConnection(dbCtx);
            if (target == null)
            {
                var prev = _connections?.Count;
                // Reload once before giving up: the in-memory cache may be stale if the
                // connection was added after the last load.
                LoadConnectionsFromFile();
                target = FindConnection(dbCtx);
                if(target != null)
                    ExceptionHandler.Warn(new Exception("Null connection found after reload"), "conninfo-load-double-take", $"{prev??-1}=>{_connections?.Count??-1}", false);
            }
            // Link the loaded SQL database context so connection and VCS operations can use it.
            if (target != null)
                target.DatabaseContext = dbCtx;
            return target;
        }

        /// <summary>
        /// Writes this connection to its save file, unless it is transient.
        /// </summary>
        /// <param name="path">Optional file path; defaults to the connection's file in <see cref="Common.ConnectionsDir"/></param>
        /// <param name="includeAuthor">Whether to record the last successful author before saving</param>
        internal void Save(string path = null, bool includeAuthor = true)
        {
            if (IsTransient)
                return;

            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Database))
                throw new InvalidOperationException("Cannot save a connection not attached to a server or database");

            if (includeAuthor)
                GitAuth.SetLastSuccessfulAuthor(VersionControlUrl, this, false);

            SaveDate = DateTime.Now;
            if (path == null)
                path = Path.Combine(Common.ConnectionsDir, GetConnectionFileName());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new Settings<ConnectionInfo>().Save(this, path);

            if (_includeServerNameInPath_ValueOnLoad != IncludeServerNameInPath)
                ExceptionHandler.Warn(new Exception($"When saving, detected that Server Name In Path value changed from {_includeServerNameInPath_ValueOnLoad} to {IncludeServerNameInPath}"), "Save", null, true);
        }

        /// <summary>
        /// Deletes the save file, if current connection exists.
        /// </summary>
        internal void Delete()
        {
            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Database))
                throw new InvalidOperationException("Cannot delete connection not attached to a server or database");

            File.Delete(this.GetConnectionFileName());

            this.DeleteCheckoutDirectory();

            LoadConnectionsFromFile();
        }

        /// <summary>
        /// Deletes the checkout directory. Theoretically safe to call on repeat as intended for users to clear caches if need be.
        /// </summary>
        /// <remarks>
        /// Also used internally to clean up Symlink junction that is used to switch between working directory iterations.
        /// </remarks>
        internal void DeleteCheckoutDirectory(string overrideSuffix = null)
        {
            var dir = GetCheckoutPath(overrideSuffix);
            if (Directory.Exists(dir))
            {
                DirectoryHelper.DeleteDirectory(dir);
                if (Directory.Exists(dir))
                    DirectoryHelper.DeleteDirectory2(dir);
                if (Directory.Exists(dir))
                {
                    ApplicationLog.Error("Error", "Git checkout directory cleanup failed");
                    CheckoutPathSuffix++;
                    this.Save();
                }
            }
        }

        /// <summary>
        /// Returns the folder name used in the repository for the given object type.
        /// </summary>
        internal string GetObjectTypeOutputFolderName(Framework.ObjectContextMenuGroup type)
        {
            if (type == Framework.ObjectContextMenuGroup.Database || type.ToString().EndsWith("Folder"))
                throw new InvalidOperationException("Cannot get folder name for a folder type, use leaf type");

            if (type == Framework.ObjectContextMenuGroup.Job)
                return "Jobs";
            if (type == Framework.ObjectContextMenuGroup.User)
                return Path.Combine("Security", "Users");
            if (type == Framework.ObjectContextMenuGroup.Role)
                return Path.Combine("Security", "Roles");
            if (type == Framework.ObjectContextMenuGroup.Schema)
                return Path.Combine("Security", "Schemas");
            if (type == Framework.ObjectContextMenuGroup.SecurityPolicy)
                return SecurityPoliciesTopLevelFolder ? "Security Policies" : Path.Combine("Security", "Policies");
            if (type == Framework.ObjectContextMenuGroup.TableData)
                return string.IsNullOrWhiteSpace(StaticDataFolderName) ? "Data" : StaticDataFolderName;

            if (PathTypesFolder
                && (type == Framework.ObjectContextMenuGroup.UserDefinedDataType || type == Framework.ObjectContextMenuGroup.UserDefinedTableType))
            {
                var plural = PathPluralizeFolderName ? "s" : "";
                return Path.Combine("Type" + plural,
                    "User-defined " + (PathTypesBothInDataTypeFolder || type == Framework.ObjectContextMenuGroup.UserDefinedDataType ? "Data" : "Table") + " Type" + plural);
            }

            var folder = type.ToString();
            if (type == Framework.ObjectContextMenuGroup.UserDefinedTableType && PathTypesBothInDataTypeFolder)
                folder = Framework.ObjectContextMenuGroup.UserDefinedDataType.ToString();

            if (PathCombineFunctions
                && (type == Framework.ObjectContextMenuGroup.TableFunction
                    || type == Framework.ObjectContextMenuGroup.ScalarFunction
                    || type == Framework.ObjectContextMenuGroup.InlineTableFunction))
                folder = "Function";

            if (type == Framework.ObjectContextMenuGroup.Procedure && PathVariantFolderNameForProcedures)
                folder = "Stored Procedure";
            if (type == Framework.ObjectContextMenuGroup.SqlAssembly && PathVariantFolderNameForAssemblies)
                folder = "Assembly";
            if (type == Framework.ObjectContextMenuGroup.DdlTrigger && PathVariantFolderNameForDdlTriggers)
                folder = "Database Trigger";

            if (PathPluralizeFolderName)
                folder = folder.EndsWith("y") ? folder.Substring(0, folder.Length - 1) + "ies" : folder + "s";

            return folder;
        }

        /// <summary>
        /// Returns <see cref="VersionControlUrl"/> as a URI.
        /// </summary>
        internal Uri GetVersionControlUri()
        {
            return new Uri(VersionControlUrl);
        }

        /// <summary>
        /// Returns the local directory where the repository of this connection is checked out.
        /// </summary>
        internal string GetCheckoutPath(string overrideSuffix = null)
        {
            return Path.Combine(Common.TempDir, Type.ToShortNameString() + UniqueId + (overrideSuffix ?? CheckoutPathSuffix.ToString()));
        }

        /// <summary>
        /// Returns a list of all unique URL names for the existing entries on disk. Empty list if no entries exist.
        /// </summary>
        internal static List<string> GetUrls()
        {
            LoadConnectionsFromFile();
            return _connections.OrderByDescending(x => x.SaveDate).Select(x => x.VersionControlUrl).Distinct().ToList();
        }




        /// <summary>
        /// Returns local path on disk where external VersionControl repository has been checked out,
        /// and where a <see cref="WelraVex.Database.DBObject"/> is to be placed below.
        /// </summary>
        /// <returns></returns>
        /// <param name="context">Defines how deep into the checked out directory the path is constructed</param>
        internal string GetPathToDepth_WorkingDirectory(DBObject datum, VersionControlSystem.CommitContext_Type context, string workingDirectoryPath)
        {
            return datum == null ? null : Path.Combine(workingDirectoryPath, this.GetPathToDepth_Relative(datum, context));
        }

        /// <summary>
        /// Returns the "path" of the server in the form of an URI leading to the "home" directory of
        /// the given external VersionControl repository.
        /// </summary>
        /// <returns></returns>
        /// <param name="context">Defines how deep into the checked out directory the path goes</param>
        internal Uri GetPathToDepth_VCSPath(DBObject datum, VersionControlSystem.CommitContext_Type context)
        {
            return GetVersionControlUri()
                .EnsureTrailingSlash()
                .AppendSubfolderSafely(this.GetPathToDepth_Relative(datum, context));
        }

        /// <summary>
        /// For external VCS. Returns a relative path, given a server object and how far down to go in +
        /// version control heirarchy.
        /// </summary>
        /// <param name="datum">Server object to generate path to</param>
        /// <param name="context">How far down to go</param>
        internal string GetPathToDepth_Relative(DBObject datum, VersionControlSystem.CommitContext_Type context)
        {
            return Path.Combine(GetDataPathComponents(datum, context).ToArray());
        }

        internal Uri GetPathToDepth_RelativeUri(DBObject datum, VersionControlSystem.CommitContext_Type context)
        {
            return GetVersionControlUri()
                .EnsureTrailingSlash()
                .MakeRelativeUri(GetPathToDepth_VCSPath(datum, context));
        }

        private IEnumerable<string> GetDataPathComponents(DBObject datum, VersionControlSystem.CommitContext_Type context)
        {
            // If the depth of the commit encompasses the database name
            if ((int)context >= (int)VersionControlSystem.CommitContext_Type.Database)
            {
                yield return RelPath_DatabaseLevel;

                // if the depth of this database object includes the "folder" for it
                if ((int)context >= (int)VersionControlSystem.CommitContext_Type.Type)
                {
                    // data files (i.e. data inserts) are placed in the static data folder
                    if (datum.DataObjectType == Framework.ObjectContextMenuGroup.TableData)
                    {
                        string staticDataFolder = GetObjectTypeOutputFolderName(datum.DataObjectType);
                        if (!string.IsNullOrEmpty(staticDataFolder))
                            yield return staticDataFolder;
                            
                        // the only time schema is applied at the ObjectType level, is when specified to do so
                        if (!this.PutSchemaInFileName && datum.HasSchema)
                        {
                            string s = datum.Schema == null ? null : Common.EscapeNonServerName(datum.Schema, true);
                            if (!string.IsNullOrEmpty(s))
                                yield return s;
                        }
                    }
                    else
                    {
                        // the rest of server types
                        if (!this.PutSchemaInFileName && datum.HasSchema)
                            yield return datum.Schema == null ? null : Common.EscapeNonServerName(datum.Schema, true);

                        yield return GetObjectTypeOutputFolderName(datum.DataObjectType);
                    }

                }
            }

            // Add the actual file name
            if ((int)context >= (int)VersionControlSystem.CommitContext_Type.Item)
            {
                var objName = datum.DataObjectType == Framework.ObjectContextMenuGroup.User 
                    ? datum.Name?.Replace('\\', '_') 
                    : datum.Name;


                if (PutSchemaInFileName && datum.HasSchema
                    && !string.IsNullOrEmpty(datum.Schema == null ? null : Common.EscapeNonServerName(datum.Schema, true)))
                {
                    yield return Common.EscapeNonServerName(datum.Schema, true) + '.' + Common.EscapeNonServerName(objName, true) + ".sql";
                } 
                else
                    yield return Common.EscapeNonServerName(objName, true) + ".sql";
            }
        }


        /// <summary>
        /// If a scheduled commit is currently active it will schedule the next time this will run
        /// i.e. the next occurrence of the time in <see cref="ScheduledCommitDays"/> set in <see cref="ScheduledCommitTime"/>.
        /// Persists to disk.
        /// </summary>
        public void SetNextScheduledCommitTime()
        {
            try
            {
                if (!this.ScheduledCommitsEnabled)
                {
                    this.NextScheduledCommitTime = null;
                    return;
                }

                if ((this.ScheduledCommitDays?.Count ?? 0) == 0)
                {
                    this.NextScheduledCommitTime = null;
                    return;
                }

                var now = DateTime.Now;
                var candidate = now.Date.Add(this.ScheduledCommitTime);


                if (candidate <= now)
                    candidate = candidate.AddDays(1);

                // Loop searches for first matching day that IS Available
                // Limitation: will not find a scheduled time that has already passed.

                while (!this.ScheduledCommitDays.Contains(candidate.DayOfWeek))
                    candidate = candidate.AddDays(1);

                this.NextScheduledCommitTime = candidate;
            }
            finally
            {
                this.Save();
            }
        }

        /// <summary>
        /// Returns whether the current time falls within the window during which a scheduled commit should run.
        /// Returns true only for connections that have scheduled commits enabled and whose
        /// <see cref="NextScheduledCommitTime"/> is in the past. The window is controlled
        /// by <see cref="RunMissedScheduledCommits"/>: when false, only commits that were due in the last 10 minutes will run.
        /// </summary>
        /// <param name="getNow">
        /// Optional function used to obtain the current time. Defaults to <see cref="DateTime.Now"/>.
        /// Pass a custom function in unit tests to supply a deterministic value without altering the system clock.
        /// </param>
        /// <remarks>
        /// When scheduled commits are disabled, <see cref="NextScheduledCommitTime"/> is cleared and the connection is saved.
        /// </remarks>
        public bool IsTimeForScheduledCommit(Func<DateTime> getNow = null)
        {
            if (!ScheduledCommitsEnabled)
            {
                NextScheduledCommitTime = null;
                Save();
                return false;
            }

            var now = (getNow ?? (() => DateTime.Now))();

            // First check after scheduling was set up: give it its first run time
            if (NextScheduledCommitTime == null)
            {
                SetNextScheduledCommitTime();
                return false;
            }

            if (now >= NextScheduledCommitTime.Value)
            {
                if (RunMissedScheduledCommits)
                    return true;
                else if ((now - NextScheduledCommitTime.Value).TotalMinutes <= 10)
                    return true;

                // If a commit was missed by 10 minutes or more, just wait til it's time to run next
                SetNextScheduledCommitTime();
            }
            return false;
        }
    }
}
