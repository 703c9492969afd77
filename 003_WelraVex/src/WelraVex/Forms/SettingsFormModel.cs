/*
 * Edits a copy of one database's version-control connection settings for a settings dialog, and
 * tests and writes them on request. The constructor takes the database context and an optional
 * existing connection, and fills the backing fields from that connection or from a blank one with
 * defaults. Setters go through SetField, and some also name the derived properties that read them,
 * such as SchemaFolderPath and IsSaveEnabled. Save runs Validate, cleans the URL for its type,
 * tests the repository with the tester for that type, may switch on three scripting options, and
 * then writes on the thread pool through ConnectionInfo.Add followed by CopyTo. The remaining
 * actions load, delete, export or import the stored connection through ConnectionInfo and
 * Settings<ConnectionInfo>.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SharpSvn;
using WelraVex.Database;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.VCS;
using VCS_Type = WelraVex.VCS.VersionControlSystem.VCS_Type;

namespace WelraVex.Forms
{
    /// <summary>
    /// View model of <see cref="SettingsForm"/> ("Connect Database to Version Control"): holds the edited copy of a
    /// database's <see cref="ConnectionInfo"/>, tests the repository and writes the connection on Save.
    /// </summary>
    internal class SettingsFormModel : PropertyChangedBase
    {
        /// <summary>
        /// Root folder name used when the connection stores no root directory. It is also always
        /// offered in RootDirectories.
        /// </summary>
        private const string DefaultRootDirectory = "WelraVex";
        /// <summary>
        /// Static data folder name used when the stored one is null or whitespace. It is always
        /// offered in StaticDataFolderNames.
        /// </summary>
        private const string DefaultStaticDataFolderName = "Data";

        /// <summary>
        /// Supplies the server and database names, and is the key used to load, add or delete this
        /// database's stored connection.
        /// </summary>
        private readonly DatabaseContext _dbCtx;
        /// <summary>
        /// The connection the dialog was opened with, which may be null. ClearCredentialsAsync
        /// updates it, and ExportTo falls back to it.
        /// </summary>
        private readonly ConnectionInfo _connection;

        /// <summary>
        /// A table whose data is scripted as static data, as "schema.table".
        /// </summary>
        public class StaticDataTable
        {
            /// <summary>
            /// Held as the text "schema.table". CopyTo turns each entry into a DataObjectName when
            /// the settings are written.
            /// </summary>
            public string Table { get; set; }
        }

        /// <summary>
        /// Copies every editable setting into its backing field, so the dialog edits a copy and
        /// nothing reaches a ConnectionInfo until Save calls WriteConnection.
        /// </summary>
        public SettingsFormModel(DatabaseContext dbCtx, ConnectionInfo connection)
        {
            _dbCtx = dbCtx;
            _connection = connection;
            IsLoaded = connection != null;
#pragma warning disable CS0618 // a blank connection carries the defaults of a new one
            // With no connection, a blank ConnectionInfo supplies the default values, so the
            // copies below read one object in both cases.
            var c = connection ?? new ConnectionInfo();
#pragma warning restore CS0618

            _server = dbCtx.BaseComponentName;
            _database = dbCtx.DatabaseName;
            _serverEdition = dbCtx.ServerEdition;

            // New dialogs and stored connections of type Unknown both start as Git. For example, a
            // stored Subversion connection stays Subversion, while a null connection gives Git.
            _type = connection == null || c.Type == VCS_Type.Unknown ? VCS_Type.Git : c.Type;
            _versionControlUrl = c.VersionControlUrl;
            // Known URLs with blanks dropped. The current URL is put first when the list lacks it,
            // so the list always holds the value being edited.
            VersionControlUrls = ConnectionInfo.GetUrls().Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (!string.IsNullOrWhiteSpace(_versionControlUrl) && !VersionControlUrls.Contains(_versionControlUrl))
                VersionControlUrls.Insert(0, _versionControlUrl);

            // Ready-made after-save commands. Their text keeps the %dbpath and %message
            // placeholders exactly as written here.
            AfterSavePresets = new List<TextPreset>
            {
                new TextPreset { Name = "Git: commit", Args = "git add -A \"%dbpath\" && git commit -m \"%message\"" },
                new TextPreset { Name = "Git: commit and push", Args = "git add -A \"%dbpath\" && git commit -m \"%message\" && git push" },
                new TextPreset { Name = "Subversion: commit", Args = "svn add --force \"%dbpath\" && svn commit \"%dbpath\" -m \"%message\"" },
            };
            // A stored command selects the preset whose Args match it exactly.
            if (!string.IsNullOrWhiteSpace(c.ExecuteAfterCommit))
            {
                _executeAfterCommit = AfterSavePresets.FirstOrDefault(x => x.Args == c.ExecuteAfterCommit);
                // With no exact match, the stored command becomes its own preset, named by its
                // text and put first. For example, "git commit -am x" adds a preset with that name
                // and selects it.
                if (_executeAfterCommit == null)
                {
                    _executeAfterCommit = new TextPreset { Name = c.ExecuteAfterCommit, Args = c.ExecuteAfterCommit };
                    AfterSavePresets.Insert(0, _executeAfterCommit);
                }
            }

            _enableOAuth = c.EnableOAuth;
            // An empty stored root directory means no root folder in the path. The field still
            // shows the default name, so turning the option on gives "WelraVex" rather than an
            // empty name.
            _includeRootDirectoryInPath = !string.IsNullOrEmpty(c.RootDirectory);
            _rootDirectory = string.IsNullOrEmpty(c.RootDirectory) ? DefaultRootDirectory : c.RootDirectory;
            // The default name is always in the list. A stored name that differs is put first.
            RootDirectories = new List<string> { DefaultRootDirectory };
            if (!RootDirectories.Contains(_rootDirectory))
                RootDirectories.Insert(0, _rootDirectory);

            _includeServerNameInPath = c.IncludeServerNameInPath;
            _includeDatabaseNameInPath = c.IncludeDatabaseNameInPath;
            _putSchemaInFileName = c.PutSchemaInFileName;
            _pathPluralizeFolderName = c.PathPluralizeFolderName;
            _pathCombineFunctions = c.PathCombineFunctions;
            _pathTypesFolder = c.PathTypesFolder;
            _pathTypesBothInDataTypeFolder = c.PathTypesBothInDataTypeFolder;
            _pathVariantFolderNameForProcedures = c.PathVariantFolderNameForProcedures;
            _pathVariantFolderNameForAssemblies = c.PathVariantFolderNameForAssemblies;
            _pathVariantFolderNameForDdlTriggers = c.PathVariantFolderNameForDdlTriggers;
            _includeScriptHeader = c.IncludeScriptHeader;
            _includeBatchSeparators = c.IncludeBatchSeparators;
            _useCreateOrAlter = c.UseCreateOrAlter;
            _includeSecurityObjects = c.IncludeSecurityObjects;
            _scriptPermissionsOnPrincipals = c.ScriptPermissionsOnPrincipals;
            _scriptRoleMembershipsOnUsers = c.ScriptRoleMembershipsOnUsers;
            _scriptPermissionsOnObjects = c.ScriptPermissionsOnObjects;
            _scriptRoleMembershipsOnRoles = c.ScriptRoleMembershipsOnRoles;
            _securityPoliciesTopLevelFolder = c.SecurityPoliciesTopLevelFolder;

            // A null stored list gives an empty binding list. Edits change only this list until
            // CopyTo converts it back.
            StaticDataTables = new BindingList<StaticDataTable>(
                (c.StaticDataTables ?? new List<DataObjectName>())
                .Select(x => new StaticDataTable { Table = x.Name })
                .ToList());
            _staticDataFolderName = string.IsNullOrWhiteSpace(c.StaticDataFolderName) ? DefaultStaticDataFolderName : c.StaticDataFolderName;
            StaticDataFolderNames = new List<string> { DefaultStaticDataFolderName };
            if (!StaticDataFolderNames.Contains(_staticDataFolderName))
                StaticDataFolderNames.Insert(0, _staticDataFolderName);
            _staticDataScriptFormat = c.StaticDataScriptFormat;
            // Every value of the enum, for the format choice. FormatStaticDataScriptFormat gives
            // their display text.
            StaticDataScriptFormatValues = Enum.GetValues(typeof(ConnectionInfo.StaticDataScriptFormat_Type))
                .Cast<ConnectionInfo.StaticDataScriptFormat_Type>()
                .ToList();

            _scheduledCommitsEnabled = c.ScheduledCommitsEnabled;
            // Copied into a new set so that ticking days leaves the connection's own set
            // untouched. A null stored set gives no days.
            ScheduledCommitDays = new HashSet<DayOfWeek>(c.ScheduledCommitDays ?? Enumerable.Empty<DayOfWeek>());
            _scheduledCommitTime = c.ScheduledCommitTime;
            _runMissedScheduledCommits = c.RunMissedScheduledCommits;
            _keepScheduledCommitDialogOpen = c.KeepScheduledCommitDialogOpen;

            _branch = c.Branch;
            // Autodetect is on unless a stored author has source Manual. A null Author also gives
            // autodetect, because null differs from Manual.
            _authorAutodetect = c.Author?.Source != Author.AuthorSource_Type.Manual;
            _authorName = c.Author?.Name;
            _authorEmail = c.Author?.Email;

            _autoCloseCommandWindow = c.AutoCloseCommandWindow;
            // Custom commands are copied into a new list behind the binding list. A null stored
            // list gives an empty one.
            CustomCommands = new BindingList<ConnectionInfo.CustomCommand>(
                (c.CustomCommands ?? new List<ConnectionInfo.CustomCommand>()).ToList());
        }

        #region Database (read only)

        /// <summary>
        /// The server, database and edition come from the database context, not from the
        /// connection. BuildConnection puts Server and Database into the path preview.
        /// </summary>
        private string _server;
        public string Server
        {
            get { return _server; }
            set { SetField(ref _server, value); }
        }

        private string _database;
        public string Database
        {
            get { return _database; }
            set { SetField(ref _database, value); }
        }

        private string _serverEdition;
        public string ServerEdition
        {
            get { return _serverEdition; }
            set { SetField(ref _serverEdition, value); }
        }

        /// <summary>
        /// Whether the dialog was opened with an existing (saved or imported) connection.
        /// </summary>
        public bool IsLoaded { get; }

        #endregion

        #region Repository

        private VCS_Type _type;
        public VCS_Type Type
        {
            get { return _type; }
            // Names PathPlaceholder, SchemaFolderPath and IsSaveEnabled as dependent names for
            // SetField, because their getters read Type.
            set { SetField(ref _type, value, new[] { nameof(PathPlaceholder), nameof(SchemaFolderPath), nameof(IsSaveEnabled) }); }
        }

        private string _versionControlUrl;
        public string VersionControlUrl
        {
            get { return _versionControlUrl; }
            // SchemaFolderPath and IsSaveEnabled both read the URL, so they are passed as
            // dependent names.
            set { SetField(ref _versionControlUrl, value, new[] { nameof(SchemaFolderPath), nameof(IsSaveEnabled) }); }
        }

        public IList<string> VersionControlUrls { get; }

        public string PathPlaceholder
        {
            get
            {
                // Example text for the URL box for each type. Unknown, or any type not listed,
                // gives an empty string.
                switch (Type)
                {
                    case VCS_Type.Git:
                        return @"e.g. https://github.com/user/repo.git or C:\Repos\MyRepo";
                    case VCS_Type.Subversion:
                        return "e.g. https://svn.example.com/repos/project/trunk";
                    case VCS_Type.TFS:
                        return "e.g. https://dev.azure.com/organization/project";
                    case VCS_Type.Folder:
                        return @"e.g. C:\Source\Database";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Preview of where this database's scripts go: repository path plus the path options.
        /// </summary>
        public string SchemaFolderPath
        {
            get
            {
                // The preview uses the trimmed URL as typed, not the result of CleanRepoPath, so
                // it can differ from what Save stores. A null URL counts as empty.
                var url = (VersionControlUrl ?? string.Empty).Trim();
                // A temporary, unsaved connection carries the options that shape the path, and its
                // RelPath_DatabaseLevel gives the part below the repository.
                var preview = BuildConnection(url, Type, GetProtocol(Type));
                var relative = preview.RelPath_DatabaseLevel;
                if (Type == VCS_Type.Folder)
                    return Path.Combine(url, relative);
                return url.TrimEnd('/') + "/" + relative.Replace('\\', '/');
            }
        }

        /// <summary>
        /// WriteConnection passes this only for the Folder type, and only when its Args are not
        /// blank. For any other type, null is stored.
        /// </summary>
        private TextPreset _executeAfterCommit;
        /// <summary>
        /// [Folder only] Command run in the folder after files are saved.
        /// </summary>
        public TextPreset ExecuteAfterCommit
        {
            get { return _executeAfterCommit; }
            set { SetField(ref _executeAfterCommit, value); }
        }

        /// <summary>
        /// Presets for the after-save command. The constructor may have put a custom entry first.
        /// </summary>
        public IList<TextPreset> AfterSavePresets { get; }

        private string _branch;
        public string Branch
        {
            // CopyTo stores the branch only for Git, trimmed, and stores null when it is blank.
            get { return _branch; }
            set { SetField(ref _branch, value); }
        }

        private bool _enableOAuth;
        public bool EnableOAuth
        {
            // Passed to the Git and TFVC connection tests. ClearCredentialsAsync also reads it to
            // decide whether to erase OAuth credentials.
            get { return _enableOAuth; }
            set { SetField(ref _enableOAuth, value); }
        }

        #endregion

        #region Advanced panel

        private bool _isAdvancedShown;
        public bool IsAdvancedShown
        {
            get { return _isAdvancedShown; }
            // Names AdvancedButtonText so the button caption follows the panel state.
            set { SetField(ref _isAdvancedShown, value, new[] { nameof(AdvancedButtonText) }); }
        }

        /// <summary>
        /// The arrows point the way the panel will move when the button is pressed next.
        /// </summary>
        public string AdvancedButtonText => IsAdvancedShown ? "Advanced <<" : "Advanced >>";

        #endregion

        #region Scripting

        private bool _includeRootDirectoryInPath;
        public bool IncludeRootDirectoryInPath
        {
            get { return _includeRootDirectoryInPath; }
            // This option and the three below it feed BuildConnection, so each names
            // SchemaFolderPath as dependent. Options further down do not change the preview.
            set { SetField(ref _includeRootDirectoryInPath, value, new[] { nameof(SchemaFolderPath) }); }
        }

        private string _rootDirectory;
        public string RootDirectory
        {
            get { return _rootDirectory; }
            set { SetField(ref _rootDirectory, value, new[] { nameof(SchemaFolderPath) }); }
        }

        public IList<string> RootDirectories { get; }

        private bool _includeServerNameInPath;
        public bool IncludeServerNameInPath
        {
            get { return _includeServerNameInPath; }
            set { SetField(ref _includeServerNameInPath, value, new[] { nameof(SchemaFolderPath) }); }
        }

        private bool _includeDatabaseNameInPath;
        public bool IncludeDatabaseNameInPath
        {
            get { return _includeDatabaseNameInPath; }
            set { SetField(ref _includeDatabaseNameInPath, value, new[] { nameof(SchemaFolderPath) }); }
        }

        private bool _putSchemaInFileName;
        public bool PutSchemaInFileName
        {
            get { return _putSchemaInFileName; }
            // This one does not name SchemaFolderPath, so changing it leaves the preview as it is.
            set { SetField(ref _putSchemaInFileName, value); }
        }

        private bool _pathPluralizeFolderName;
        public bool PathPluralizeFolderName
        {
            get { return _pathPluralizeFolderName; }
            set { SetField(ref _pathPluralizeFolderName, value); }
        }

        private bool _pathCombineFunctions;
        public bool PathCombineFunctions
        {
            get { return _pathCombineFunctions; }
            set { SetField(ref _pathCombineFunctions, value); }
        }

        private bool _pathTypesFolder;
        public bool PathTypesFolder
        {
            get { return _pathTypesFolder; }
            set { SetField(ref _pathTypesFolder, value); }
        }

        private bool _pathTypesBothInDataTypeFolder;
        public bool PathTypesBothInDataTypeFolder
        {
            get { return _pathTypesBothInDataTypeFolder; }
            set { SetField(ref _pathTypesBothInDataTypeFolder, value); }
        }

        private bool _pathVariantFolderNameForProcedures;
        public bool PathVariantFolderNameForProcedures
        {
            get { return _pathVariantFolderNameForProcedures; }
            set { SetField(ref _pathVariantFolderNameForProcedures, value); }
        }

        private bool _pathVariantFolderNameForAssemblies;
        public bool PathVariantFolderNameForAssemblies
        {
            get { return _pathVariantFolderNameForAssemblies; }
            set { SetField(ref _pathVariantFolderNameForAssemblies, value); }
        }

        private bool _pathVariantFolderNameForDdlTriggers;
        public bool PathVariantFolderNameForDdlTriggers
        {
            get { return _pathVariantFolderNameForDdlTriggers; }
            set { SetField(ref _pathVariantFolderNameForDdlTriggers, value); }
        }

        private bool _includeScriptHeader;
        public bool IncludeScriptHeader
        {
            get { return _includeScriptHeader; }
            set { SetField(ref _includeScriptHeader, value); }
        }

        private bool _includeBatchSeparators;
        public bool IncludeBatchSeparators
        {
            get { return _includeBatchSeparators; }
            set { SetField(ref _includeBatchSeparators, value); }
        }

        private bool _useCreateOrAlter;
        public bool UseCreateOrAlter
        {
            get { return _useCreateOrAlter; }
            set { SetField(ref _useCreateOrAlter, value); }
        }

        private bool _includeSecurityObjects;
        public bool IncludeSecurityObjects
        {
            get { return _includeSecurityObjects; }
            set { SetField(ref _includeSecurityObjects, value); }
        }

        private bool _scriptPermissionsOnPrincipals;
        public bool ScriptPermissionsOnPrincipals
        {
            get { return _scriptPermissionsOnPrincipals; }
            set { SetField(ref _scriptPermissionsOnPrincipals, value); }
        }

        private bool _scriptRoleMembershipsOnUsers;
        public bool ScriptRoleMembershipsOnUsers
        {
            get { return _scriptRoleMembershipsOnUsers; }
            set { SetField(ref _scriptRoleMembershipsOnUsers, value); }
        }

        private bool _scriptPermissionsOnObjects;
        public bool ScriptPermissionsOnObjects
        {
            get { return _scriptPermissionsOnObjects; }
            set { SetField(ref _scriptPermissionsOnObjects, value); }
        }

        private bool _scriptRoleMembershipsOnRoles;
        public bool ScriptRoleMembershipsOnRoles
        {
            get { return _scriptRoleMembershipsOnRoles; }
            set { SetField(ref _scriptRoleMembershipsOnRoles, value); }
        }

        private bool _securityPoliciesTopLevelFolder;
        public bool SecurityPoliciesTopLevelFolder
        {
            get { return _securityPoliciesTopLevelFolder; }
            set { SetField(ref _securityPoliciesTopLevelFolder, value); }
        }

        #endregion

        #region Static data

        public BindingList<StaticDataTable> StaticDataTables { get; }

        private string _staticDataFolderName;
        public string StaticDataFolderName
        {
            get { return _staticDataFolderName; }
            set { SetField(ref _staticDataFolderName, value); }
        }

        public IList<string> StaticDataFolderNames { get; }

        private ConnectionInfo.StaticDataScriptFormat_Type _staticDataScriptFormat;
        public ConnectionInfo.StaticDataScriptFormat_Type StaticDataScriptFormat
        {
            get { return _staticDataScriptFormat; }
            set { SetField(ref _staticDataScriptFormat, value); }
        }

        public IList<ConnectionInfo.StaticDataScriptFormat_Type> StaticDataScriptFormatValues { get; }

        /// <summary>
        /// Display text for a script format. Values without their own text show their enum name.
        /// </summary>
        public string FormatStaticDataScriptFormat(ConnectionInfo.StaticDataScriptFormat_Type format)
        {
            switch (format)
            {
                case ConnectionInfo.StaticDataScriptFormat_Type.Upsert:
                    return "Upsert (MERGE)";
                case ConnectionInfo.StaticDataScriptFormat_Type.Inserts:
                    return "Inserts (INSERT)";
                default:
                    return format.ToString();
            }
        }

        /// <summary>
        /// Adds schema.table to the static data tables, unless it is listed already.
        /// </summary>
        public void AddStaticDataTable(string schema, string table)
        {
            // Both parts are trimmed and lose one pair of surrounding brackets. For example, "
            // [dbo] " and "[Orders]" give "dbo.Orders".
            schema = TrimName(schema);
            table = TrimName(table);
            // An empty part after trimming, such as "[]" or blank, warns the user and adds
            // nothing.
            if (schema.Length == 0 || table.Length == 0)
            {
                Common.ShowWarningMessageBox("Format must be schema.table");
                return;
            }

            var fullName = schema + "." + table;
            // Duplicates are checked without regard to case. With "dbo.Orders" listed, adding
            // "DBO" and "orders" changes nothing.
            if (StaticDataTables.Any(x => string.Equals(x.Table, fullName, StringComparison.OrdinalIgnoreCase)))
                return;
            StaticDataTables.Add(new StaticDataTable { Table = fullName });
        }

        public void RemoveStaticDataTable(StaticDataTable table)
        {
            // Removing a table that is not in the list leaves the list unchanged.
            StaticDataTables.Remove(table);
        }

        private static string TrimName(string name)
        {
            // Null becomes empty. Only one outer pair of brackets is removed, and whitespace
            // inside them is trimmed too. For example, "[ x ]" gives "x".
            name = (name ?? string.Empty).Trim();
            if (name.StartsWith("[") && name.EndsWith("]") && name.Length >= 2)
                name = name.Substring(1, name.Length - 2).Trim();
            return name;
        }

        #endregion

        #region Schedule

        private bool _scheduledCommitsEnabled;
        public bool ScheduledCommitsEnabled
        {
            get { return _scheduledCommitsEnabled; }
            set { SetField(ref _scheduledCommitsEnabled, value); }
        }

        /// <summary>
        /// Edited in place, so changing days raises no property change. CopyTo copies the set when
        /// saving.
        /// </summary>
        public HashSet<DayOfWeek> ScheduledCommitDays { get; }

        private TimeSpan _scheduledCommitTime;
        public TimeSpan ScheduledCommitTime
        {
            get { return _scheduledCommitTime; }
            set { SetField(ref _scheduledCommitTime, value); }
        }

        private bool _runMissedScheduledCommits;
        public bool RunMissedScheduledCommits
        {
            get { return _runMissedScheduledCommits; }
            set { SetField(ref _runMissedScheduledCommits, value); }
        }

        private bool _keepScheduledCommitDialogOpen;
        public bool KeepScheduledCommitDialogOpen
        {
            get { return _keepScheduledCommitDialogOpen; }
            set { SetField(ref _keepScheduledCommitDialogOpen, value); }
        }

        #endregion

        #region Git author

        private bool _authorAutodetect;
        public bool AuthorAutodetect
        {
            get { return _authorAutodetect; }
            set { SetField(ref _authorAutodetect, value); }
        }

        private string _authorName;
        public string AuthorName
        {
            get { return _authorName; }
            set { SetField(ref _authorName, value); }
        }

        private string _authorEmail;
        public string AuthorEmail
        {
            get { return _authorEmail; }
            set { SetField(ref _authorEmail, value); }
        }

        #endregion

        #region Folder only

        private bool _autoCloseCommandWindow;
        public bool AutoCloseCommandWindow
        {
            get { return _autoCloseCommandWindow; }
            set { SetField(ref _autoCloseCommandWindow, value); }
        }

        public BindingList<ConnectionInfo.CustomCommand> CustomCommands { get; }

        #endregion

        /// <summary>
        /// Repeats the first two checks of Validate. It does not check the Git author, so Save can
        /// still refuse through Validate.
        /// </summary>
        public bool IsSaveEnabled => !string.IsNullOrWhiteSpace(VersionControlUrl) && Type != VCS_Type.Unknown;

        #region Actions

        /// <summary>
        /// Returns the first mistake in the entered settings that Save refuses, or null if there is none.
        /// </summary>
        internal string Validate()
        {
            // Checks run in order and the first failure is returned: URL, then type, then the
            // author.
            if (string.IsNullOrWhiteSpace(VersionControlUrl))
                return "Please enter the repository URL or folder path";
            if (Type == VCS_Type.Unknown)
                return "Please choose the type of version control";
            // Only Git with autodetect off needs both an author name and an email. Other types
            // ignore the author fields for this check.
            if (Type == VCS_Type.Git && !AuthorAutodetect
                && (string.IsNullOrWhiteSpace(AuthorName) || string.IsNullOrWhiteSpace(AuthorEmail)))
                return "Please enter the commit author's name and email, or check autodetect";
            return null;
        }

        /// <summary>
        /// Checks the settings, tests the repository through its version control system, then writes the connection.
        /// Returns the saved connection, or null if the settings were refused (the user has been told why).
        /// </summary>
        public async Task<ConnectionInfo> Save(IWin32Window parentWindow)
        {
            // Nothing is tested or written while Validate reports a mistake. The warning is shown
            // here and the caller gets null.
            var mistake = Validate();
            if (mistake != null)
            {
                Common.ShowWarningMessageBox(mistake);
                return null;
            }

            // Type is read once, so the protocol, cleaning, test and write all use the same type
            // even if it changes during the awaits.
            var type = Type;
            var protocol = GetProtocol(type);
            // Git and Folder URLs go through their own cleaning. Other types are only trimmed.
            var url = CleanRepoPath(VersionControlUrl, type, protocol);

            // Logs only the type, not the URL.
            ApplicationLog.Trace("ConnSettingsTest", LogPropertyBag.Create(("Type", type)));
            // Each test returns a TestResponse. An exception it carries adds its message to the
            // error box. A cancellation from the TFVC test is not caught there and ends Save with
            // that exception.
            var test = await TestConnection(url, type, protocol, parentWindow);
            if (!test.Success)
            {
                Common.ShowErrorMessageBox("Could not connect to the repository" +
                    (test.Exception == null ? "" : ": " + test.Exception.Message));
                return null;
            }

            // Asks only when the test found the project file named in the prompt and at least one
            // of the three options is off. Answering Yes sets all three through their properties.
            if (test.IsRgSscFileFound
                && !(ScriptPermissionsOnObjects && ScriptRoleMembershipsOnRoles && SecurityPoliciesTopLevelFolder)
                && MessageBox.Show(parentWindow,
                    "This folder holds a Red Gate SQL Source Control project (RedGate.ssc).\r\n" +
                    "Use the Red Gate compatible scripting options?",
                    "WelraVex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                ScriptPermissionsOnObjects = true;
                ScriptRoleMembershipsOnRoles = true;
                SecurityPoliciesTopLevelFolder = true;
            }

            // The cleaned URL is stored back into the model before writing, so the dialog shows
            // what was saved.
            VersionControlUrl = url;
            // The file work runs on the thread pool. WriteConnection and CopyTo read the model's
            // properties from there.
            var saved = await Task.Run(() => WriteConnection(url, type, protocol));
            return saved;
        }

        /// <summary>
        /// Writes the edited settings into this database's connection file (creating it if needed).
        /// </summary>
        private ConnectionInfo WriteConnection(string url, VCS_Type type, ConnectionInfo.Protocol_Type protocol)
        {
            // The root directory is trimmed when included, and is empty otherwise. CustomCommands
            // is passed as a new list, not the binding list itself.
            var conn = ConnectionInfo.Add(_dbCtx, url, type, protocol,
                type == VCS_Type.Folder && !string.IsNullOrWhiteSpace(ExecuteAfterCommit?.Args) ? ExecuteAfterCommit.Args.Trim() : null,
                AutoCloseCommandWindow,
                IncludeRootDirectoryInPath ? (RootDirectory ?? string.Empty).Trim() : string.Empty,
                IncludeServerNameInPath,
                IncludeDatabaseNameInPath,
                PutSchemaInFileName,
                CustomCommands.ToList());
            // CopyTo must run after Add, because it sets every option on the connection that Add
            // returns.
            CopyTo(conn);

            // persists, and schedules the next run when scheduled commits are on
            conn.SetNextScheduledCommitTime();
            return conn;
        }

        /// <summary>
        /// Copies every setting that <see cref="ConnectionInfo.Add"/> does not take.
        /// </summary>
        private void CopyTo(ConnectionInfo conn)
        {
            // The branch is kept only for Git and only when it is not blank. Every other case
            // stores null.
            conn.Branch = Type == VCS_Type.Git && !string.IsNullOrWhiteSpace(Branch) ? Branch.Trim() : null;
            conn.EnableOAuth = EnableOAuth;
            conn.PathPluralizeFolderName = PathPluralizeFolderName;
            conn.PathCombineFunctions = PathCombineFunctions;
            conn.PathTypesFolder = PathTypesFolder;
            conn.PathTypesBothInDataTypeFolder = PathTypesBothInDataTypeFolder;
            conn.PathVariantFolderNameForProcedures = PathVariantFolderNameForProcedures;
            conn.PathVariantFolderNameForAssemblies = PathVariantFolderNameForAssemblies;
            conn.PathVariantFolderNameForDdlTriggers = PathVariantFolderNameForDdlTriggers;
            conn.IncludeScriptHeader = IncludeScriptHeader;
            conn.IncludeBatchSeparators = IncludeBatchSeparators;
            conn.UseCreateOrAlter = UseCreateOrAlter;
            conn.IncludeSecurityObjects = IncludeSecurityObjects;
            conn.ScriptPermissionsOnPrincipals = ScriptPermissionsOnPrincipals;
            conn.ScriptRoleMembershipsOnUsers = ScriptRoleMembershipsOnUsers;
            conn.ScriptPermissionsOnObjects = ScriptPermissionsOnObjects;
            conn.ScriptRoleMembershipsOnRoles = ScriptRoleMembershipsOnRoles;
            conn.SecurityPoliciesTopLevelFolder = SecurityPoliciesTopLevelFolder;

            // Each "schema.table" entry becomes a DataObjectName. An empty list stores an empty
            // list, not null.
            conn.StaticDataTables = StaticDataTables.Select(x => new DataObjectName(x.Table)).ToList();
            conn.StaticDataFolderName = StaticDataFolderName;
            conn.StaticDataScriptFormat = StaticDataScriptFormat;

            conn.ScheduledCommitsEnabled = ScheduledCommitsEnabled;
            // A new set, so later ticks in the dialog do not reach the saved connection.
            conn.ScheduledCommitDays = new HashSet<DayOfWeek>(ScheduledCommitDays);
            conn.ScheduledCommitTime = ScheduledCommitTime;
            conn.RunMissedScheduledCommits = RunMissedScheduledCommits;
            conn.KeepScheduledCommitDialogOpen = KeepScheduledCommitDialogOpen;

            // A manual author replaces any stored author, with the name and email trimmed.
            if (!AuthorAutodetect)
                conn.Author = new Author
                {
                    Name = AuthorName?.Trim(),
                    Email = AuthorEmail?.Trim(),
                    Source = Author.AuthorSource_Type.Manual
                };
            else if (conn.Author?.Source == Author.AuthorSource_Type.Manual)
                conn.Author = null;
        }

        /// <summary>
        /// Forgets the credentials stored for the repository URL (saved username/password, OAuth tokens and sign-in).
        /// </summary>
        public async Task ClearCredentialsAsync(IWin32Window parentWindow)
        {
            // Uses the URL as typed and trimmed, not cleaned by CleanRepoPath. A blank URL does
            // nothing and shows no message.
            var url = VersionControlUrl?.Trim();
            if (string.IsNullOrEmpty(url))
                return;

            // The stored username and password are cleared on the thread pool, then the cached Git
            // identity is cleared for the same URL.
            await Task.Run(() => CredentialStore.ClearCredentials(url));
            GitAuth.ClearCachedIdentity(url);

            // The credential manager is asked to erase only when OAuth is on and the URL is an
            // absolute http or https address. A local path skips this step.
            if (EnableOAuth && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                using (var gcm = new GcmHelper(parentWindow, uri))
                    await gcm.EraseCredentialsAsync(uri);
            }

            // With no starting connection, there is no OAuth metadata to clear.
            if (_connection != null)
            {
                _connection.ClearOAuthMetadata();
                // Saves only when Load returns this very object. Any other connection object is
                // changed in memory only and is not written.
                if (ReferenceEquals(ConnectionInfo.Load(_dbCtx), _connection))
                    _connection.Save();
            }

            ApplicationLog.Debug("ConnSettingsClearCredentials");
            Common.ShowInfoMessageBox("Stored credentials have been cleared for " + url);
        }

        /// <summary>
        /// Deletes this database's saved connection.
        /// </summary>
        public void RemoveConnection()
        {
            // Nothing happens when the database has no stored connection.
            var saved = ConnectionInfo.Load(_dbCtx);
            if (saved == null)
                return;
            saved.Delete();
            ApplicationLog.Debug("ConnSettingsRemove");
        }

        /// <summary>
        /// Asks for a file and writes the saved connection of this database to it.
        /// </summary>
        public async Task Export(IWin32Window parentWindow)
        {
            // The suggested file name is the database name with invalid file name characters
            // replaced. A null name gives "connection.xml".
            string path;
            using (var dialog = new SaveFileDialog
            {
                Title = "Export Connection",
                Filter = ConnectionFileFilter,
                FileName = SafeFileName(Database ?? "connection") + ".xml",
                OverwritePrompt = true,
            })
            {
                // Cancelling writes nothing and shows no message.
                if (dialog.ShowDialog(parentWindow) != DialogResult.OK)
                    return;
                path = dialog.FileName;
            }
            // Writing runs on the thread pool. An exception from ExportTo comes back through the
            // await to the caller, and then no info message is shown.
            await Task.Run(() => ExportTo(path));
            Common.ShowInfoMessageBox("Connection exported to " + path);
        }

        internal void ExportTo(string path)
        {
            // Prefers the stored connection and falls back to the one the dialog was opened with.
            // With neither, it throws InvalidOperationException.
            var saved = ConnectionInfo.Load(_dbCtx) ?? _connection
                ?? throw new InvalidOperationException("No saved connection to export");
            new Settings<ConnectionInfo>().Save(saved, path);
        }

        /// <summary>
        /// Asks for an exported connection file and returns its settings attached to this database, or null if cancelled.
        /// </summary>
        public ConnectionInfo Import()
        {
            // Unlike Export, the open dialog is shown without an owner window.
            using (var dialog = new OpenFileDialog
            {
                Title = "Import Connection",
                Filter = ConnectionFileFilter,
                CheckFileExists = true,
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return null;
                // Any failure while loading is logged and reported as a wrong file, and the caller
                // gets null, the same as on cancel.
                try
                {
                    return ImportFrom(dialog.FileName);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, nameof(SettingsFormModel) + "." + nameof(Import), null, false);
                    Common.ShowErrorMessageBox("Not a WelraVex connection file: " + Path.GetFileName(dialog.FileName));
                    return null;
                }
            }
        }

        internal ConnectionInfo ImportFrom(string path)
        {
            // An empty result from Load becomes an InvalidDataException, which Import turns into
            // the same error message.
            var imported = new Settings<ConnectionInfo>().Load(path)
                ?? throw new InvalidDataException("Connection file is empty");
            // Server and database are overwritten with this database's names, so a file exported
            // from another database attaches here. Nothing is saved by this method.
            imported.Server = _dbCtx.BaseComponentName;
            imported.Database = _dbCtx.DatabaseName;
            return imported;
        }

        private const string ConnectionFileFilter = "WelraVex connection (*.xml)|*.xml|All files (*.*)|*.*";

        /// <summary>
        /// Each character that is invalid in a file name becomes an underscore. For example, "a/b"
        /// gives "a_b".
        /// </summary>
        private static string SafeFileName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        #endregion

        #region Version control

        /// <summary>
        /// Folder uses Local. Every other type uses HTTPS, Subversion and Unknown included.
        /// </summary>
        private static ConnectionInfo.Protocol_Type GetProtocol(VCS_Type type)
        {
            return type == VCS_Type.Folder ? ConnectionInfo.Protocol_Type.Local : ConnectionInfo.Protocol_Type.HTTPS;
        }

        /// <summary>
        /// Git and Folder clean the trimmed URL with their own rules. Subversion, TFS and others
        /// get only the trim.
        /// </summary>
        private static string CleanRepoPath(string url, VCS_Type type, ConnectionInfo.Protocol_Type protocol)
        {
            url = url.Trim();
            switch (type)
            {
                case VCS_Type.Git:
                    return Git.CleanRepoPath(url, protocol);
                case VCS_Type.Folder:
                    return Folder.CleanRepoPath(url, protocol);
                default:
                    return url;
            }
        }

        /// <summary>
        /// Picks the tester for the type. Unknown throws NotSupportedException, which Save never
        /// reaches because Validate rejects Unknown first.
        /// </summary>
        private Task<VersionControlSystem.TestResponse> TestConnection(string url, VCS_Type type,
            ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            switch (type)
            {
                case VCS_Type.Git:
                    return Git.TestConnection(url, protocol, parentWindow, EnableOAuth);
                case VCS_Type.Folder:
                    return Folder.TestConnection(url, protocol, parentWindow);
                case VCS_Type.Subversion:
                    return TestSubversion(url);
                case VCS_Type.TFS:
                    return TestTfvc(url, parentWindow);
                default:
                    throw new NotSupportedException("Unknown version control type " + type);
            }
        }

        /// <summary>
        /// Subversion: the repository answers an info request for the URL.
        /// </summary>
        private static Task<VersionControlSystem.TestResponse> TestSubversion(string url)
        {
            // The info request runs on the thread pool. Every exception, including an unparsable
            // URI from new Uri, becomes a failed response instead of being thrown.
            return Task.Run(() =>
            {
                try
                {
                    using (var client = new SvnClient())
                        client.GetInfo(new SvnUriTarget(new Uri(url)), out _);
                    return new VersionControlSystem.TestResponse(true);
                }
                catch (Exception ex)
                {
                    return new VersionControlSystem.TestResponse(false, ex);
                }
            });
        }

        /// <summary>
        /// TFVC: the URL names an organization/collection and project, and the user can sign in to it.
        /// </summary>
        private async Task<VersionControlSystem.TestResponse> TestTfvc(string url, IWin32Window parentWindow)
        {
            // Malformed organization, collection or project parts fail before any network call,
            // and carry their error message as a UriFormatException.
            var check = TfvcUtilities.ValidateUrlComponents(url);
            if (!check.IsValid)
                return new VersionControlSystem.TestResponse(false, new UriFormatException(check.ErrorMessage));
            try
            {
                // Uses the collection URL parsed from a web URL when that works, or else the whole
                // URL as given.
                var collectionUri = TfvcUtilities.TryParseCollectionWebUrl(url, out var parsed, out _) ? parsed : new Uri(url);
                // An unsaved connection passes the OAuth choice to client creation.
                var transient = new ConnectionInfo(url, VCS_Type.TFS, ConnectionInfo.Protocol_Type.HTTPS) { EnableOAuth = EnableOAuth };
                var client = await TFVC.GetTfvcClientAsync(collectionUri, parentWindow, CancellationToken.None, transient, true);
                // A null client counts as failure, with no exception attached.
                return new VersionControlSystem.TestResponse(client != null);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return new VersionControlSystem.TestResponse(false, ex);
            }
        }

        /// <summary>
        /// A not-saved connection carrying the path options, for the path preview.
        /// </summary>
        private ConnectionInfo BuildConnection(string url, VCS_Type type, ConnectionInfo.Protocol_Type protocol)
        {
            // Only the root directory, server name and database name options are set here. A null
            // RootDirectory with the option on counts as empty.
            return new ConnectionInfo(url, type, protocol)
            {
                Server = Server,
                Database = Database,
                RootDirectory = IncludeRootDirectoryInPath ? RootDirectory ?? string.Empty : string.Empty,
                IncludeServerNameInPath = IncludeServerNameInPath,
                IncludeDatabaseNameInPath = IncludeDatabaseNameInPath,
            };
        }

        #endregion
    }
}
