/*
 * Backs a deploy form that picks a schema source and turns it into a Dacpac: a live database, a
 * version control connection at a branch and revision, or a folder of .sql files. Bindable
 * properties go through SetField, and each input that IsValid depends on also re-raises IsValid.
 * The model listens to its own PropertyChanged, so choosing a database selects a matching
 * connection, choosing a connection reloads Git branches and resets the revision, and choosing a
 * branch resets the revision. GetDacpac reads the current selection, gathers scripts, records
 * static-data post-deploy context and builds the package. Static helpers dedupe database and
 * connection lists by case-insensitive "server|database" keys.
 */
using Microsoft.SqlServer.Dac.Model;
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
    internal class DeployFormModel : PropertyChangedBase
    {
        /// <summary>
        /// Sentinel revision. GetScriptsAtRevision maps it to "HEAD" for Git and to a null revision
        /// number for Subversion and TFS.
        /// </summary>
        private const string REVISION_DEFAULT = "Latest";

        private DatabaseItem _database;
        private Target_Type _target;
        private ConnectionItem _versionControlConnection;
        private string _revision = REVISION_DEFAULT;
        /// <summary>
        /// Captured at construction because branch loading and the history dialog run from
        /// property-change handling and SelectRevision, not from a caller that could pass them in.
        /// </summary>
        private readonly Progress<CommitProgressForm.ProgressLog> _progress;
        private readonly CancellationToken _cancellationToken;
        private readonly IWin32Window _parentWindow;
        private Entry _branch;
        private string _folder;
        private bool _dacpacValidationBypass;
        /// <summary>
        /// Defaults to true. Nothing in this model reads it; it is only exposed for binding.
        /// </summary>
        private bool _dropObjectsNotInSource = true;
        /// <summary>
        /// Shared by the dedupe keys, sorting and matching, so "SRV|Db" and "srv|DB" count as the
        /// same database.
        /// </summary>
        private static readonly StringComparer DatabaseIdentityComparer = StringComparer.InvariantCultureIgnoreCase;

        public enum Target_Type
        {
            Database,
            VersionControl,
            Folder,
        }

        public BindingList<DatabaseItem> Databases { get; }
        public BindingList<ConnectionItem> VersionControlConnections { get; }
        public BindingList<Entry> Branches { get; } = new BindingList<Entry>();
        /// <summary>
        /// Reset to Empty at the start of every GetDacpac call. It is filled only for the
        /// VersionControl and Folder targets.
        /// </summary>
        public StaticDataPostDeployContext StaticDataPostDeployContext { get; private set; } = StaticDataPostDeployContext.Empty;

        public DatabaseItem Database
        {
            get => _database;
            // Passing IsValid makes bound controls re-query validity whenever the selection
            // changes.
            set => SetField(ref _database, value, new[] { nameof(IsValid) });
        }

        public ConnectionItem VersionControlConnection
        {
            get => _versionControlConnection;
            set => SetField(ref _versionControlConnection, value, new[] { nameof(IsValid) });
        }

        public Entry Branch
        {
            get => _branch;
            set => SetField(ref _branch, value, new[] { nameof(IsValid) });
        }

        public string Revision
        {
            get => _revision;
            set => SetField(ref _revision, value, new[] { nameof(IsValid) });
        }

        public string Folder
        {
            get => _folder;
            set => SetField(ref _folder, value, new[] { nameof(IsValid) });
        }

        public bool DacpacValidationBypass
        {
            get => _dacpacValidationBypass;
            // Omits IsValid because this flag does not affect validity.
            set => SetField(ref _dacpacValidationBypass, value);
        }

        public bool DropObjectsNotInSource
        {
            get => _dropObjectsNotInSource;
            set => SetField(ref _dropObjectsNotInSource, value);
        }

        /// <summary>
        /// Branch is required only for Git connections. A revision must be non-null, and "Latest"
        /// counts. Folder needs a non-empty path.
        /// </summary>
        public bool IsValid =>
            Target switch
            {
                Target_Type.Database => Database != null,
                Target_Type.VersionControl => VersionControlConnection != null && (VersionControlConnection.Value.Type != VCS.VersionControlSystem.VCS_Type.Git || Branch != null) && Revision != null,
                Target_Type.Folder => !string.IsNullOrEmpty(Folder) ? true : false,
                _ => false
            };

        public Target_Type Target
        {
            get => _target;
            // Raises the three TargetIs flags so bound panels can toggle their visibility, plus
            // IsValid because the rules depend on the target.
            set => SetField(ref _target, value, new[] { nameof(TargetIsDatabase), nameof(TargetIsVersion), nameof(TargetIsFolder), nameof(IsValid) });
        }

        public bool TargetIsDatabase => Target == Target_Type.Database;
        public bool TargetIsVersion => Target == Target_Type.VersionControl;
        public bool TargetIsFolder => Target == Target_Type.Folder;

        public DeployFormModel(List<DatabaseItem> databases, List<ConnectionItem> connections, DatabaseContext selectedDatabase,
            Progress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow)
        {
            // The handler is attached before Database is assigned, so the assignment on the last
            // line already runs connection matching and, for Git, branch loading.
            Databases = new BindingList<DatabaseItem>(BuildDatabaseItems(databases, selectedDatabase));
            VersionControlConnections = new BindingList<ConnectionItem>(BuildConnectionItems(connections.Select(x => x.Value)));
            _progress = progress;
            _cancellationToken = cancellationToken;
            _parentWindow = parentWindow;
            PropertyChanged += DeployFormModel_PropertyChanged;
            // BuildDatabaseItems always includes an item wrapping selectedDatabase, so the match
            // normally succeeds; the fallback is to take the first item.
            Database = TryFindMatchingDatabaseItem(Databases, selectedDatabase) ?? Databases.FirstOrDefault();
        }

        /// <summary>
        /// async void, so exceptions cannot reach the setter that raised the event; they are caught
        /// and logged instead. Assignments inside re-enter this handler: setting
        /// VersionControlConnection runs its own case, and Branch = null runs the Branch case.
        /// </summary>
        private async void DeployFormModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                switch (e.PropertyName)
                {
                    case nameof(Database):
                        VersionControlConnection = TryFindMatchingConnection(VersionControlConnections, Database);
                        break;
                    case nameof(VersionControlConnection):
                        {
                            // Cleared before the await so branches from the previous connection
                            // are not shown while the new ones load.
                            Branches.Clear();
                            Branch = null;
                            var selectedConnection = VersionControlConnection?.Value;
                            if (selectedConnection?.Type == VCS.VersionControlSystem.VCS_Type.Git)
                            {
                                var branches = await GetBranches(selectedConnection, _progress, _cancellationToken, _parentWindow);
                                // Drops the placeholder entries that the branch loader lists but
                                // that cannot be deployed from.
                                branches.RemoveAll(x => x.Value == "[new]" || x.Value == "[invalid]");
                                Branches.AddRange(branches);
                                // Preselects the connection's configured branch. If that branch is
                                // not in the list, Branch stays null and IsValid is false for Git.
                                Branch = Branches.FirstOrDefault(x => x.Value == selectedConnection.Branch);
                            }
                            // A revision id picked for one connection does not apply to another,
                            // so it returns to the sentinel.
                            Revision = REVISION_DEFAULT;
                            break;
                        }
                    case nameof(Branch):
                        Revision = REVISION_DEFAULT;
                        break;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex);
            }
        }

        /// <summary>
        /// Lazily yields every database of each open server connection; closed connections are
        /// skipped.
        /// </summary>
        public static IEnumerable<DatabaseItem> GetDatabases()
        {
            foreach (var server in DatabaseContext.ServerConnections.Select(x => x.Value))
            {
                if (server.IsOpen)
                {
                    foreach (var db in SMOOperations.GetDatabases(new Microsoft.SqlServer.Management.Smo.Server(server)))
                    {
                        yield return new DatabaseItem(DatabaseContext.Load(db.Urn, server.ConnectionString, server));
                    }
                }
            }
        }

        /// <summary>
        /// Dedupes by case-insensitive key and swaps in the caller's context. Example: inputs A|x,
        /// a|X, B|y with selected B|Y give the keys A|x, a|X (skipped as a duplicate) and B|y
        /// (replaced), so the result is [A|x, item(selected)]. If no key matches, the selected
        /// database is appended at the end.
        /// </summary>
        internal static List<DatabaseItem> BuildDatabaseItems(IEnumerable<DatabaseItem> databases, DatabaseContext selectedDatabase)
        {
            var items = new List<DatabaseItem>();
            var seen = new HashSet<string>(DatabaseIdentityComparer);
            var selectedKey = GetDatabaseKey(selectedDatabase);
            var replacedDatabase = false;

            foreach (var desktopDb in databases ?? Enumerable.Empty<DatabaseItem>())
            {
                var key = GetDatabaseKey(desktopDb.Value);
                if (!seen.Add(key))
                    continue;

                if (DatabaseIdentityComparer.Equals(key, selectedKey))
                {
                    // Uses the caller's own DatabaseContext instead of the desktop copy, so later
                    // lookups compare against the selected object.
                    items.Add(new DatabaseItem(selectedDatabase));
                    replacedDatabase = true;
                    continue;
                }

                items.Add(desktopDb);
            }

            if (!replacedDatabase)
            {
                items.Add(new DatabaseItem(selectedDatabase));
            }
            return items;
        }

        public static List<ConnectionItem> GetConnections(List<DatabaseItem> databases, DatabaseContext selectedDatabase)
        {
            // OfType drops the nulls that ConnectionInfo.Load returns for databases without a
            // connection.
            return BuildConnectionItems(BuildDatabaseItems(databases, selectedDatabase).Select(x => ConnectionInfo.Load(x.Value)).OfType<ConnectionInfo>());
        }

        internal static List<ConnectionItem> BuildConnectionItems(IEnumerable<ConnectionInfo> connections)
        {
            // Folder and Unknown connections are excluded, because only real version control
            // systems can supply revisions.
            var groupedConnections = connections
                .Where(x => x.Type != VCS.VersionControlSystem.VCS_Type.Folder && x.Type != VCS.VersionControlSystem.VCS_Type.Unknown)
                .GroupBy(GetConnectionKey, DatabaseIdentityComparer)
                .ToList();

            foreach (var duplicate in groupedConnections.Where(x => x.Count() > 1))
            {
                ExceptionHandler.DebugLog($"[Deploy] Duplicate version control connection entries detected for {duplicate.Key}.");
            }

            // For duplicate keys, the entry with the newest SaveDate wins. The list is then sorted
            // by server and then database, both case-insensitively.
            return groupedConnections
                .Select(x => x.OrderByDescending(c => c.SaveDate).First())
                .OrderBy(x => x.Server, DatabaseIdentityComparer)
                .ThenBy(x => x.Database, DatabaseIdentityComparer)
                .Select(x => new ConnectionItem(x))
                .ToList();
        }

        internal static DatabaseItem TryFindMatchingDatabaseItem(IEnumerable<DatabaseItem> databases, DatabaseContext selectedDatabase)
        {
            return databases.FirstOrDefault(x => IsSameDatabase(x.Value, selectedDatabase));
        }

        internal static ConnectionItem TryFindMatchingConnection(IEnumerable<ConnectionItem> connections, DatabaseItem database)
        {
            if (database?.Value == null)
                return null;

            // Takes the first connection that MatchesDatabase accepts. A miss is logged only when
            // there were candidates to compare.
            var match = connections.FirstOrDefault(x => x.Value.MatchesDatabase(database.Value));
            if (match == null && connections.Any())
            {
                ExceptionHandler.DebugLog($"[Deploy] No version control connection matched {GetDatabaseKey(database.Value)}.");
            }
            return match;
        }

        private static bool IsSameDatabase(DatabaseContext left, DatabaseContext right)
        {
            return DatabaseIdentityComparer.Equals(left.BaseComponentName, right.BaseComponentName)
                && DatabaseIdentityComparer.Equals(left.DatabaseName, right.DatabaseName);
        }

        private static string GetDatabaseKey(DatabaseContext database)
        {
            // The "|" separator keeps, for example, server "ab" with database "c" distinct from
            // server "a" with database "bc".
            return database.BaseComponentName + "|" + database.DatabaseName;
        }

        private static string GetConnectionKey(ConnectionInfo connection)
        {
            return connection.Server + "|" + connection.Database;
        }

        public static async Task<List<Entry>> GetBranches(ConnectionInfo connection, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow)
        {
            // Reuses the branch loading of SwitchBranchFormModel and projects its entries into
            // this model's Entry record.
            var subModel = new SwitchBranchFormModel(connection);
            await subModel.LoadBranches(parentWindow, progress, cancellationToken);
            return subModel.Branches.Select(x => new Entry(x.Display, x.Value)).ToList();
        }

        public async Task<Dacpac> GetDacpac(IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken)
        {
            // The validity check runs inside the using block, so the progress wrapper is disposed
            // even when the state is invalid.
            using (var sp = new SteadyProgress(progress, cancellationToken))
            {
                if (!IsValid)
                    throw new InvalidOperationException("Model state is not valid");

                // Cleared first so that a failed run does not leave the context from an earlier
                // deploy.
                StaticDataPostDeployContext = StaticDataPostDeployContext.Empty;
                // Picks the context whose server version the script-based targets compile against:
                // the connection's database first, then the selected database, then any listed
                // database.
                var schemaDb = VersionControlConnection?.Value?.DatabaseContext
                    ?? Database?.Value
                    ?? Databases.FirstOrDefault()?.Value;
                var serverVersion = Dacpac.GetServerVersion(schemaDb);
                switch (Target)
                {
                    case Target_Type.Database:
                        {
                            var db = Database?.Value ?? throw new InvalidOperationException("Database target is not selected");
                            // Loads the schema straight from the live database. No static-data
                            // scripts are collected for this target.
                            return await Dacpac.LoadFromDatabase(db, sp, cancellationToken, DacpacValidationBypass);
                        }
                    case Target_Type.VersionControl:
                        {
                            var vcDatabaseContext = VersionControlConnection?.Value ?? throw new InvalidOperationException("Version control target is not selected");
                            var selectedConnection = vcDatabaseContext;
                            // Branch?.Value is null for non-Git connections, which
                            // GetScriptsAtRevision passes to CreateTransientConnection.
                            var revisionResult = await GetScriptsAtRevision(selectedConnection, Branch?.Value, Revision, sp, cancellationToken, _parentWindow);
                            var staticDataScripts = StaticDataScriptLoader.LoadDiscoveredScripts(revisionResult.Scripts, selectedConnection, msg => sp.Info(msg));
                            // The connection's display text labels where the static data came
                            // from.
                            StaticDataPostDeployContext = new StaticDataPostDeployContext(staticDataScripts, revisionResult.CommitHash, VersionControlConnection?.Display ?? string.Empty);
                            return Dacpac.LoadFromScripts(revisionResult.Scripts, serverVersion, sp, cancellationToken, DacpacValidationBypass);
                        }
                    case Target_Type.Folder:
                        {
                            // IsValid already required a non-empty folder; this throws if the
                            // value is null anyway.
                            var folderPath = Folder.ThrowIfNull(nameof(Folder));
                            var scripts = await LoadScriptsFromFolderAsync(folderPath);
                            var staticDataScripts = StaticDataScriptLoader.LoadDiscoveredScripts(scripts, null, msg => sp.Info(msg));
                            StaticDataPostDeployContext = new StaticDataPostDeployContext(staticDataScripts, null, folderPath);
                            return Dacpac.LoadFromScripts(scripts, serverVersion, sp, cancellationToken, DacpacValidationBypass);
                        }
                    default:
                        throw new ArgumentOutOfRangeException(nameof(Target));
                }
            }
        }

        /// <summary>
        /// Pairs the scripts with the resolved commit identifier, or null when there is none, for
        /// the post-deploy context.
        /// </summary>
        private sealed record RevisionScripts(List<(string Script, string Filename)> Scripts, string? CommitHash);

        private static async Task<RevisionScripts> GetScriptsAtRevision(ConnectionInfo connection, string branch, string revision, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow)
        {
            // Works on a transient copy bound to the chosen branch, so the stored connection is
            // not altered.
            var transient = connection.CreateTransientConnection(branch);
            VCS.VersionControlSystem.Load(transient, connection.DatabaseContext);
            switch (transient.Type)
            {
                case VCS.VersionControlSystem.VCS_Type.Git:
                    {
                        using (var repoGit = await LibGit2SharpRepo.Open(transient, progress, cancellationToken, parentWindow))
                        {
                            // Git understands "HEAD" where the form shows the sentinel.
                            if (revision == REVISION_DEFAULT)
                                revision = "HEAD";

                            // Git tree paths use forward slashes, so the database-level path is
                            // converted. Files whose content cannot be read at that revision come
                            // back null and are dropped.
                            var scripts = repoGit.GetAllPathsAtCommit(revision, transient.RelPath_DatabaseLevel.Replace("\\", "/"))
                                .Select(x => new { Filename = x, Script = repoGit.GetScriptAtRevision(revision, x) })
                                .Where(x => x.Script != null)
                                .Select(x => (Script: x.Script ?? string.Empty, x.Filename))
                                .ToList();
                            // Records the resolved commit SHA rather than the symbolic name "HEAD"
                            // or the branch.
                            var commitHash = repoGit.TryResolveCommitSha(revision);
                            return new RevisionScripts(scripts, commitHash);
                        }
                    }
                case VCS.VersionControlSystem.VCS_Type.Subversion:
                    {
                        long? revNum = null;
                        // Any other revision must parse as a long, for example "1234" becomes
                        // 1234; "abc" throws InvalidCastException. A null revision number means
                        // the latest.
                        if (revision != REVISION_DEFAULT)
                        {
                            if (!long.TryParse(revision, out var rev))
                                throw new InvalidCastException("Selected revision id is not numeric");
                            revNum = rev;
                        }
                        var svn = new Subversion(transient, connection.DatabaseContext);
                        var scripts = svn.GetAllScriptsAtRevision(revNum, progress, cancellationToken)
                            .Select(t => (t.Item1, t.Item2)).ToList();
                        // The revision number doubles as the commit identifier, or "HEAD" when the
                        // latest was used.
                        var commitHash = revNum?.ToString() ?? "HEAD";
                        return new RevisionScripts(scripts, commitHash);
                    }
                case VCS.VersionControlSystem.VCS_Type.TFS:
                    {
                        int? changesetId = null;
                        if (revision != REVISION_DEFAULT)
                        {
                            if (!int.TryParse(revision, out var rev))
                                throw new InvalidCastException("Selected revision id is not numeric");
                            changesetId = rev;
                        }
                        var tfs = new TfvcHistory(transient, parentWindow);
                        // ConfigureAwait(false) means the rest of this method may run off the UI
                        // context. GetDacpac's own await still returns to its captured context.
                        var scripts = await tfs.GetAllScriptsAtRevisionAsync(changesetId, cancellationToken).ConfigureAwait(false);
                        var commitHash = changesetId?.ToString() ?? "HEAD";
                        return new RevisionScripts(scripts.Select(t => (t.Item1, t.Item2)).ToList(), commitHash);
                    }
                default:
                    // Other connection types yield no scripts and no commit identifier.
                    return new RevisionScripts(new List<(string, string)>(), null);
            }
        }

        private static async Task<List<(string Script, string Filename)>> LoadScriptsFromFolderAsync(string folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            // The trailing backslash makes stored names relative; for example, folder C:\s turns
            // C:\s\dbo\T.sql into dbo\T.sql. Task.Run keeps the recursive file reading off the UI
            // thread.
            var normalizedFolder = folder.EndsWith("\\", StringComparison.Ordinal) ? folder : folder + "\\";
            return await Task.Run(() => Directory.EnumerateFiles(folder, "*.sql", SearchOption.AllDirectories)
            .Select(path => (Script: path.ReadAllText(), Filename: path.Replace(normalizedFolder, string.Empty)))
            .ToList());
        }

        internal async Task SelectRevision()
        {
            try
            {
                var connection = VersionControlConnection?.Value;
                if (connection == null)
                    return;

                // Cancelling inside the dialog surfaces as a cancellation exception, which is
                // swallowed below. The revision changes only on a successful, non-null result.
                var result = await HistoryForm.GetRevision(connection, HistoryFormModel.ContextType.Database, _parentWindow, _progress, _cancellationToken);
                if (result.IsSuccessful && result.Result != null)
                    Revision = result.Result.Id;
            }
            catch (Exception ex) when (ex.IsCancellation())
            { }
        }

        internal void SelectFolder()
        {
            // Leaves Folder unchanged when the dialog is dismissed.
            var fbd = new VistaFolderBrowserDialog();
            if (fbd.ShowDialog(_parentWindow) == DialogResult.OK)
                Folder = fbd.SelectedPath;
        }

        public record DatabaseItem(DatabaseContext Value)
        {
            /// <summary>
            /// Display text in the form "component\database" for the list.
            /// </summary>
            public string Display => Value.BaseComponentName + "\\" + Value.DatabaseName;
        }

        public record ConnectionItem(ConnectionInfo Value)
        {
            public string Display => Value.Server + "\\" + Value.Database;
        }

        /// <summary>
        /// Pairs the text shown in the list with the underlying branch value.
        /// </summary>
        public record Entry(string Display, string Value);
    }
}
