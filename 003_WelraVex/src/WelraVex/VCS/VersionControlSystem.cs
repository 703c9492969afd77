using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Framework;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.Utils.Toasts;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.VCS
{
    /// <summary>
    /// A database's connection to version control (Git, Subversion, TFVC or a plain folder) and the commit
    /// pipeline the backends share: script the objects, compare them with the files in the working directory,
    /// ask for a message, write the changes.
    /// </summary>
    public abstract class VersionControlSystem : IDisposable
    {
        /// <summary>Kind of version control; saved by name in each connection's file.</summary>
        public enum VCS_Type
        {
            Unknown,
            Git,
            Subversion,
            TFS,
            Folder,
            Mercurial,
            AzureGit,
        }

        /// <summary>How far a commit reaches: the whole database, one object type folder, or single objects.</summary>
        /// <remarks>The order matters: a path is built down to the level given (see <see cref="ConnectionInfo.GetPathToDepth_Relative"/>).</remarks>
        public enum CommitContext_Type
        {
            Database,
            Type,
            Item,
            /// <summary>The objects a custom command named: handled like single objects.</summary>
            Custom,
        }

        /// <summary>Commit, or only scan for uncommitted changes (the message dialog then starts in scan mode).</summary>
        public enum CommitWorkflowMode
        {
            Commit,
            Scan,
        }

        /// <summary>Result of testing a connection.</summary>
        public class TestResponse
        {
            public TestResponse(bool success, Exception exception = null)
            {
                Success = success;
                Exception = exception;
            }

            public bool Success { get; }

            public Exception Exception { get; }

            /// <summary>[Folder] whether the folder holds a Redgate SQL Source Control marker file.</summary>
            public bool IsRgSscFileFound { get; set; }
        }

        private protected readonly ConnectionInfo _connectionInfo;
        private protected readonly DatabaseContext _dbCtx;

        /// <summary>Progress and cancellation of the commit running now (set when its progress window opens).</summary>
        private protected IProgress<ProgressLog> _progress;
        private protected CancellationToken _cancellationToken;

        /// <summary>Set by a scheduled commit: the progress window then follows <see cref="ConnectionInfo.KeepScheduledCommitDialogOpen"/>.</summary>
        private bool _isScheduledCommit;

        /// <summary>When the previous commit was made, read before this one records its own.</summary>
        private readonly DateTimeOffset? _previousLastCommit;

        /// <summary>What the last commit found, for the commit-success toast; set by the backend.</summary>
        internal CommitSuccessContext CommitSuccessContext { get; set; }

        /// <summary>The final message type of the last commit's progress window; null while none finished.</summary>
        internal MessageType? FinalLogType { get; private set; }

        private protected VersionControlSystem(ConnectionInfo connectionInfo, DatabaseContext dbCtx)
        {
            _connectionInfo = connectionInfo.ThrowIfNull(nameof(connectionInfo));
            _dbCtx = dbCtx;
            _previousLastCommit = Settings.CurrentSettings?.LastCommit;
        }

        #region Load and settings

        /// <summary>
        /// Loads the version control of the database from its saved connection. If there is none and
        /// <paramref name="autoConfig"/> is set, opens the connection settings first. Null when not connected.
        /// </summary>
        internal static VersionControlSystem Load(DatabaseContext dbCtx, bool autoConfig)
        {
            var connectionInfo = ConnectionInfo.Load(dbCtx);
            if (connectionInfo == null && autoConfig)
            {
                if (!ShowSettingsDialog(dbCtx))
                    return null;
                connectionInfo = ConnectionInfo.Load(dbCtx);
            }

            return connectionInfo == null ? null : Load(connectionInfo, dbCtx);
        }

        /// <summary>Creates the backend for the connection's type.</summary>
        internal static VersionControlSystem Load(ConnectionInfo connectionInfo, DatabaseContext dbCtx)
        {
            switch (connectionInfo.ThrowIfNull(nameof(connectionInfo)).Type)
            {
                case VCS_Type.Git:
                case VCS_Type.AzureGit:
                    return new Git(connectionInfo, dbCtx);
                case VCS_Type.Folder:
                    return new Folder(connectionInfo, dbCtx);
                case VCS_Type.Subversion:
                    return new Subversion(connectionInfo, dbCtx);
                default:
                    throw new NotSupportedException($"Version control type {connectionInfo.Type} is not supported for this operation");
            }
        }

        /// <summary>Opens the connection settings of the database; true if they were saved.</summary>
        internal static bool ShowSettingsDialog(DatabaseContext dbCtx)
        {
            using (var form = new SettingsForm(dbCtx, ConnectionInfo.Load(dbCtx)))
            {
                return form.ShowDialogWithinSsms() == DialogResult.OK;
            }
        }

        internal static async Task<bool> ShowSettingsDialogOnUIThreadAsync(DatabaseContext dbCtx)
        {
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return ShowSettingsDialog(dbCtx);
        }

        #endregion

        #region Commit pipeline

        internal abstract Task CommitAsync(List<DBObject> data, CommitContext_Type context, CommitWorkflowMode workflowMode = CommitWorkflowMode.Commit);

        internal abstract Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null);

        /// <summary>Runs a scheduled commit of the whole database on the UI thread.</summary>
        internal async Task StartScheduledCommitAsync(List<DBObject> data)
        {
            await Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            _isScheduledCommit = true;
            try
            {
                await CommitAsync(data, CommitContext_Type.Database, CommitWorkflowMode.Commit);
            }
            finally
            {
                _isScheduledCommit = false;
            }
        }

        /// <summary>Opens the commit's progress window.</summary>
        internal Task<(CommitProgress progress, CancellationToken cancellationToken, IWin32Window window)> InitializeCommit()
        {
            var title = (_isScheduledCommit ? "Scheduled Commit - " : "Commit - ") + _connectionInfo.Database;
            var form = new CommitProgressForm(title, out var cancellationToken);
            form.PreventAutoClose = _isScheduledCommit && _connectionInfo.KeepScheduledCommitDialogOpen;
            var progress = new CommitProgress(form);
            form.Show(Common.SsmsWindowHandle);
            SetCommitProgress(progress, cancellationToken);
            progress.Report(new ProgressLog(MessageType.Preparing, "Initializing..."));
            return Task.FromResult<(CommitProgress, CancellationToken, IWin32Window)>((progress, cancellationToken, new ControlWrapper(form)));
        }

        /// <summary>Makes the steps that take no progress argument report to and stop with this commit.</summary>
        internal void SetCommitProgress(IProgress<ProgressLog> progress, CancellationToken cancellationToken)
        {
            _progress = progress;
            _cancellationToken = cancellationToken;
        }

        /// <summary>The window commit dialogs are shown over.</summary>
        private protected static Form ActiveForm => Form.ActiveForm;

        /// <summary>
        /// Adds the static data (data script) of every table in the list that the connection links as static data.
        /// </summary>
        internal static void IncludeStaticDataTables(List<DBObject> data, ConnectionInfo connectionInfo)
        {
            if (data == null || connectionInfo?.StaticDataTables == null || connectionInfo.StaticDataTables.Count == 0)
                return;

            var linked = new HashSet<string>(connectionInfo.StaticDataTables.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
            var present = new HashSet<string>(data.Where(x => x.DataObjectType == ObjectContextMenuGroup.TableData).Select(x => x.Schema + "." + x.Name), StringComparer.OrdinalIgnoreCase);

            foreach (var table in data.Where(x => x.DataObjectType == ObjectContextMenuGroup.Table).ToList())
            {
                var fullName = table.Schema + "." + table.Name;
                if (linked.Contains(fullName) && present.Add(fullName))
                    data.Add(new DBObject(ObjectContextMenuGroup.TableData, table.ConnectionString, table.DatabaseContext, table.Name, table.Schema));
            }
        }

        internal void IncludeStaticDataTables(List<DBObject> data, ConnectionInfo connectionInfo, IProgress<ProgressLog> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var before = data.Count;
            IncludeStaticDataTables(data, connectionInfo);
            if (data.Count > before)
                progress?.Info($"Including static data of {data.Count - before} table(s)");
        }

        /// <summary>
        /// Marks as ignored the objects whose path (below the database folder, with "/") matches one of the
        /// global ignore patterns. One pattern a line: * any characters, ? one; a line starting with ! takes
        /// matching objects back in. Returns the whole list.
        /// </summary>
        internal List<DBObject> ApplyExclusions(List<DBObject> data)
        {
            var patterns = Settings.CurrentSettings?.GlobalIgnore ?? new string[0];
            var excluded = 0;
            foreach (var datum in data.Where(x => !x.IsIgnored))
            {
                if (IsExcluded(GetPathBelowDatabase(datum), patterns))
                {
                    datum.IsIgnored = true;
                    excluded++;
                }
            }

            if (excluded > 0)
                ApplicationLog.Debug("Exclusions", LogPropertyFactory.Exclusions(excluded, 0));
            return data;
        }

        private string GetPathBelowDatabase(DBObject datum)
        {
            var full = _connectionInfo.GetPathToDepth_Relative(datum, CommitContext_Type.Item);
            var databaseLevel = _connectionInfo.GetPathToDepth_Relative(datum, CommitContext_Type.Database);
            var below = full.StartsWith(databaseLevel) ? full.Substring(databaseLevel.Length) : full;
            return below.Replace('\\', '/').TrimStart('/');
        }

        internal static bool IsExcluded(string relativePath, IEnumerable<string> patterns)
        {
            var excluded = false;
            foreach (var line in patterns.Select(x => x?.Trim()).Where(x => !string.IsNullOrEmpty(x)))
            {
                var include = line.StartsWith("!");
                var pattern = include ? line.Substring(1) : line;
                var regex = "^" + Regex.Escape(pattern.Replace('\\', '/')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                if (Regex.IsMatch(relativePath, regex, RegexOptions.IgnoreCase))
                    excluded = !include;
            }
            return excluded;
        }

        /// <summary>Scripts the objects not ignored and brings each script into the form it is saved in.</summary>
        internal async Task LoadScriptsFromDatabase(List<DBObject> data)
        {
            var toScript = data.Where(x => !x.IsIgnored && x.IsUnreadable != true).ToList();
            await toScript.GenerateScriptsAsync(_cancellationToken, _progress);
            _cancellationToken.ThrowIfCancellationRequested();

            foreach (var datum in toScript.Where(x => x.Script != null && x.IsUnreadable != true && !x.IsIgnored))
                PrepareScript(datum, _connectionInfo);
        }

        /// <summary>Applies the connection's script options: header, batch separators, CREATE OR ALTER.</summary>
        internal static void PrepareScript(DBObject datum, ConnectionInfo connectionInfo)
        {
            datum.PrepScriptForCompare(connectionInfo.IncludeBatchSeparators);
            if (connectionInfo.UseCreateOrAlter)
                datum.ConvertToCreateOrAlter();
            if (connectionInfo.IncludeBatchSeparators)
                datum.EnsureBatchSeparators();
            if (connectionInfo.IncludeScriptHeader)
                datum.AddScriptHeader();
        }

        /// <summary>One file per object, at the object's path below the working directory.</summary>
        internal List<VCSFile> GetVcsFileObjects(List<DBObject> data, string dirPath)
        {
            return data.Select(x => new VCSFile(_connectionInfo, x, dirPath)).ToList();
        }

        /// <summary>
        /// Compares the scripts with the files in the working directory. Returns the files added (no file yet),
        /// changed (other text) and deleted (a .sql file in the commit's scope whose object is gone). Ignored and
        /// unreadable objects are left as they are.
        /// </summary>
        internal async Task<List<VCSFile>> FindChangesInDirectory(string dirPath, List<VCSFile> files, CommitContext_Type context)
        {
            await VCSFile.LoadAllRepoScriptsAsync(files, _cancellationToken);

            var changes = files
                .Where(x => !x.Data.IsIgnored && x.Data.IsUnreadable != true && (x.IsInDB || x.IsInRepo))
                .Where(x => !x.IsInRepo || !VCSFile.ScriptsMatch(x.Data.Script, x.GetRepoScript()))
                .ToList();

            if (context == CommitContext_Type.Database || context == CommitContext_Type.Type)
            {
                var known = new HashSet<string>(files.Select(x => Path.GetFullPath(x.FullPath)), StringComparer.OrdinalIgnoreCase);
                var scopes = files.Select(x => Path.GetFullPath(Path.Combine(dirPath, VCSFile.ToLocalPath(_connectionInfo.GetPathToDepth_Relative(x.Data, context)))))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(Directory.Exists)
                    .ToList();
                var template = files.FirstOrDefault()?.Data;
                var patterns = Settings.CurrentSettings?.GlobalIgnore ?? new string[0];

                foreach (var path in scopes.SelectMany(s => Directory.EnumerateFiles(s, "*.sql", SearchOption.AllDirectories)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (known.Contains(path) || path.Substring(Path.GetFullPath(dirPath).Length).Split(Path.DirectorySeparatorChar).Any(p => p.StartsWith(".")))
                        continue;
                    var deleted = VCSFile.ForDeletedFile(_connectionInfo, template, dirPath, path);
                    if (deleted != null && !IsExcluded(GetPathBelowDatabase(deleted.Data), patterns))
                    {
                        await deleted.GetRepoScriptAsync();
                        changes.Add(deleted);
                    }
                }
            }

            return changes;
        }

        /// <summary>
        /// Opens the commit message dialog over the changed files. Returns the message, the files the user
        /// checked and whether "start another commit" was chosen. Throws <see cref="OperationCanceledException"/> on cancel.
        /// </summary>
        internal Task<(string message, List<VCSFile> selectedFiles, bool startAnotherCommit)> GetLogMessage(DatabaseContext dbCtx, List<VCSFile> changedFiles, string warning, CommitWorkflowMode workflowMode)
        {
            var mode = workflowMode == CommitWorkflowMode.Scan ? CommitMessageForm.CommitMessageFormMode.Scan : CommitMessageForm.CommitMessageFormMode.Commit;
            var titleSuffix = dbCtx == null ? _connectionInfo.Database : dbCtx.BaseComponentName + "\\" + dbCtx.DatabaseName;
            using (var form = new CommitMessageForm(changedFiles, dbCtx, titleSuffix, mode))
            {
                if (warning != null)
                    form.DisableMessageBox(warning);

                if (form.ShowDialogWithinSsms() != DialogResult.OK || form.SelectedFiles == null)
                {
                    ApplicationLog.Trace("CommitCancel");
                    throw new OperationCanceledException("Commit cancelled");
                }

                return Task.FromResult((form.Message, form.SelectedFiles, form.IsStartAnotherCommitIndicated));
            }
        }

        /// <summary>Writes the script of each file whose object is in the database and deletes the others.</summary>
        internal async Task ExecuteFileChanges(List<VCSFile> files)
        {
            foreach (var file in files)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                if (file.IsInDB)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file.FullPath));
                    await file.Data.Script.WriteAllTextAsync(file.FullPath);
                    _progress?.Report(new ProgressLog(file.IsInRepo ? MessageType.Writing : MessageType.Adding, file.RelPath_FwdSlash));
                }
                else if (File.Exists(file.FullPath))
                {
                    File.Delete(file.FullPath);
                    _progress?.Report(new ProgressLog(MessageType.Deleting, file.RelPath_FwdSlash));
                }
            }
        }

        /// <summary>Shows the commit-success toast when the commit went through.</summary>
        internal Task InvokeOnGitCommitCompleted()
        {
            var context = CommitSuccessContext;
            if (context == null || !(context.IsComplete || FinalLogType == MessageType.Complete))
                return Task.CompletedTask;

            context.PreviousLastCommit = _previousLastCommit;
            try
            {
                Notify.ShowIfAvailable(Logic.TriggerEventType.CommitSuccess, context);
            }
            catch (Exception ex)
            {
                ex.LogSilently("InvokeOnGitCommitCompleted");
            }
            return Task.CompletedTask;
        }

        #endregion

        public virtual void Dispose()
        {
        }

        /// <summary>Progress of a commit, shown in its <see cref="CommitProgressForm"/>.</summary>
        internal class CommitProgress : IProgress<ProgressLog>
        {
            private readonly CommitProgressForm _form;

            public CommitProgress(CommitProgressForm form)
            {
                _form = form;
            }

            private MessageType? _lastType;

            public void Report(ProgressLog value)
            {
                _lastType = value.Type;
                _form.LogMessage(value);
            }

            /// <summary>Reports that the commit stopped before it began.</summary>
            public void Aborted(string message) => Report(new ProgressLog(MessageType.Cancel, message));

            /// <summary>Ends the progress window with the outcome and records it as the commit's final type.</summary>
            public void Finished(bool success, VersionControlSystem vcs)
            {
                var type = success ? MessageType.Complete
                    : _lastType is MessageType.Error or MessageType.Warning or MessageType.Info ? _lastType.Value
                    : MessageType.Cancel;
                if (vcs != null)
                    vcs.FinalLogType = type;
                void done() => _form.Done(type).FireAndForget("CommitProgress.Finished");
                if (_form.InvokeRequired)
                    _form.BeginInvoke((Action)done);
                else
                    done();
            }
        }
    }
}
