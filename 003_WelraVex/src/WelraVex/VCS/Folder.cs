/*
 * Treats a plain directory as the repository: a commit writes script files straight into that
 * folder and then, if one is configured, runs an after-save command there. TestConnection checks
 * the folder before use. CommitAsync shows a progress form, gathers the objects and their scripts,
 * compares them with the directory, asks for a message and a selection of files, writes the chosen
 * files on a background thread, then runs the after-save command. GetFilesFromRepo reads the
 * current scripts back from disk. All of these steps share one working directory, taken from the
 * connection's VersionControlUrl at construction.
 */
using Alphaleonis.Win32.Filesystem;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Logging;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using WelraVex.Utils.Toasts;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.VCS 
{
	internal class Folder : VersionControlSystem
    {
        /// <summary>
        /// Set once in the constructor. Change detection, VCSFile paths, file writes and the
        /// after-save command's working directory all use it.
        /// </summary>
        private readonly string _workingDirectoryPath;

        /// <summary>
        /// Checks run in order: existence first, then write access. Failures come back as a
        /// TestResponse that carries an exception, not as a thrown exception. On success,
        /// IsRgSscFileFound reports whether RedGate.ssc sits at the folder root.
        /// </summary>
        public static async Task<TestResponse> TestConnection(string url, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow)
        {
            var cxn = new ConnectionInfo(url, VCS_Type.Folder, protocol);

            if (!Directory.Exists(cxn.VersionControlUrl))
            {
                return new TestResponse(false, new System.IO.DirectoryNotFoundException("Directory not found"));
            }

            if (!TestWriteAccess(cxn.VersionControlUrl))
            {
                return new TestResponse(false, new UnauthorizedAccessException("Write access denied"));
            }

            return await Task.FromResult(new TestResponse(true, null)
            {
                IsRgSscFileFound = File.Exists(Path.Combine(cxn.VersionControlUrl, "RedGate.ssc"))
            }).ConfigureAwait(false);
        }

        public Folder(ConnectionInfo connectionInfo, Database.DatabaseContext dbCtx) : base(connectionInfo, dbCtx)
        {
            _workingDirectoryPath = _connectionInfo.VersionControlUrl;
        }

        /// <summary>
        /// Adds a trailing separator and trims only trailing whitespace. For example, "C:\repo "
        /// becomes "C:\repo\" and "D:/scripts" becomes "D:/scripts/". A null url throws
        /// ArgumentNullException. The protocol argument does not affect the result.
        /// </summary>
        public static string CleanRepoPath(string url, ConnectionInfo.Protocol_Type protocol)
        {
            return PathAddTrailingSlash(url);

            string PathAddTrailingSlash(string path)
            {
                if (path == null)
                {
                    throw new ArgumentNullException(nameof(path));
                }

                path = path.TrimEnd();

                if (PathEndsWithDirectorySeparator())
                {
                    return path;
                }

                return path + GetDirectorySeparatorUsedInPath();

                bool PathEndsWithDirectorySeparator()
                {
                    // An empty string, for example one made of only spaces, falls through and gets
                    // a lone separator appended.
                    if (path.Length == 0)
                    {
                        return false;
                    }

                    var lastChar = path[path.Length - 1];
                    return lastChar == Path.DirectorySeparatorChar || lastChar == Path.AltDirectorySeparatorChar;
                }

                char GetDirectorySeparatorUsedInPath()
                {
                    // Any '/' in the path wins, even when backslashes are also present, so
                    // "C:\a/b" becomes "C:\a/b/".
                    if (path.Contains(Path.AltDirectorySeparatorChar))
                    {
                        return Path.AltDirectorySeparatorChar;
                    }

                    return Path.DirectorySeparatorChar;
                }
            }
        }

        [Obsolete("FIXME: Find a better way to pull scripts")]
        internal async Task<List<DBObject>> LoadScripts(List<DBObject> data)
        {
            // Exclusions run off the calling thread and only the filtered list has its scripts
            // loaded. The returned list is built from the original data, keeping items that are
            // not ignored and not flagged unreadable; a null IsUnreadable counts as readable.
            var filteredData = await Task.Run(() => ApplyExclusions(data));
            await LoadScriptsFromDatabase(filteredData);
            return data.Where(x => !x.IsIgnored && !x.IsUnreadable.GetValueOrDefault()).ToList();
        }

        internal override async Task CommitAsync(List<DBObject> data, CommitContext_Type context, CommitWorkflowMode workflowMode = CommitWorkflowMode.Commit)
        {
            // The progress form must exist first, because every later step reports to its progress
            // sink and checks its cancellation token.
            var (progress, cancellationToken, window) = await userProgressFormWrapper();
            var sw = Stopwatch.StartNew();
            var perf = new TimedLogOperation(nameof(CommitAsync));
            var completeWithWarning = false;
            var troubleshootingInfo = new AdditionalInformation([]);

            Func<Task<List<VCSFile>>> findChangedFiles = async () =>
            {
                // Static data tables are added before exclusions, so they are filtered like
                // everything else. Order: include, exclude, load scripts, map to files under the
                // working directory, diff against the directory.
                IncludeStaticDataTables(data, _connectionInfo, progress, cancellationToken);
                var filteredData = await Task.Run(() => ApplyExclusions(data));
                await LoadScriptsFromDatabase(filteredData);
                var files = GetVcsFileObjects(filteredData, _workingDirectoryPath);
                return await FindChangesInDirectory(_workingDirectoryPath, files, context);
            };

            var changedFiles = await findChangedFiles();

            // completeWithWarning starts false and the local function sets it only when the
            // after-save command fails.
            var (isConsistent, isComplete, withWarning, remainderChanges) = await commitChangedFiles(sw, perf, progress, window, troubleshootingInfo, changedFiles, completeWithWarning, cancellationToken, workflowMode);

            // Set even when nothing changed. In that case IsComplete is false and
            // RemainderChangesCount is 0.
            CommitSuccessContext = new CommitSuccessContext
            {
                IsConsistent = isConsistent,
                IsComplete = isComplete,
                WithWarning = withWarning,
                RemainderChangesCount = remainderChanges.Count,
            };

            (progress as CommitProgress)?.Finished(isComplete, this);
            await InvokeOnGitCommitCompleted();
            return;

            async Task<(bool isConsistent, bool isComplete, bool withWarning, List<VCSFile> remainderChanges)> commitChangedFiles(Stopwatch sw, TimedLogOperation perf, IProgress<ProgressLog> progress, IWin32Window window, AdditionalInformation troubleshootingInfo, List<VCSFile> changedFiles, bool completeWithWarning, CancellationToken cancellationToken, CommitWorkflowMode currentWorkflowMode)
            {
                // With no changes the message dialog is never shown and nothing is written.
                if (changedFiles.Count == 0)
                {
                    Extensions.Extensions.Info(progress, "Object(s) unchanged; operation aborted");
                    ApplicationLog.Debug("CommitNoChanges", LogPropertyFactory.CommitSummary(changedFiles, sw.Elapsed));
                    return (false, false, completeWithWarning, new List<VCSFile>());
                }

                cancellationToken.ThrowIfCancellationRequested();

                Extensions.Extensions.Preparing(progress, "Opening message dialog...");
                ApplicationLog.Trace("CommitMessagePrompt", LogPropertyFactory.CommitSummary(changedFiles, sw.Elapsed));

                // The message reaches the outside world only through the "%message" placeholder,
                // so the user is warned when a command exists but lacks it. A null command gives
                // no warning; an empty one does.
                var warning = _connectionInfo.ExecuteAfterCommit != null && !_connectionInfo.ExecuteAfterCommit.Contains("%message")
                    ? "Commit messages are only applicable in Folder mode if an after-save command exists containing the \"%message\" placeholder"
                    : null;
                var (message, selectedFiles, commitConsistent) = await GetLogMessage(_dbCtx, changedFiles, warning, currentWorkflowMode);

                // Restarting here keeps the time the user spends at the dialog out of the write
                // and post-commit timings.
                sw.Restart();
                perf.LogSegment("Get message", changedFiles.Count);

                cancellationToken.ThrowIfCancellationRequested();

                // Only the files the user selected are written. Write errors go through
                // ErrorDialog with the FileWrite context and the window captured at start.
                await Extensions.Extensions.RunOnBackgroundThread(
                    ErrorDialog.Try(
                        async () => await ExecuteFileChanges(selectedFiles),
                        ErrorContext.FileWrite, window, troubleshootingInfo)
                );

                perf.LogSegment("Write", selectedFiles.Count);

                cancellationToken.ThrowIfCancellationRequested();

                // The files are already written at this point, so a failed command still yields
                // isComplete = true, only with the warning flag set.
                if (!await RunPostCommitCommandAsync(progress, message, cancellationToken))
                {//if postcommit fails signal complete with warning to alert user.
                    //don't signal for files not committed as leaving changes behind is expected
                    completeWithWarning = true;
                }
                else
                {
                    progress.Report("Commit successful", MessageType.Complete);
                }

                perf.LogSegment("Post-commit command");
                ApplicationLog.Info("CommitSuccess", LogPropertyFactory.CommitSummary(selectedFiles, sw.Elapsed));
                Settings.RecordCommit();

                // The remainder is the changed files the user left unselected. For example, 5
                // changed with 3 selected gives a RemainderChangesCount of 2.
                return (commitConsistent, true, completeWithWarning, changedFiles.Except(selectedFiles).ToList());
            }

            async Task<(IProgress<ProgressLog>, CancellationToken, IWin32Window)> userProgressFormWrapper()
            {
                // SetCommitProgress hands the sink and token to the base class. The window wraps
                // whichever form is active right after the progress form opens, so error dialogs
                // have an owner.
                var (_progress, _cancellationToken) = await UserProgressForm.ShowFormAsyncWrapper(nameof(CommitAsync));
                SetCommitProgress(_progress, _cancellationToken);
                return (_progress, _cancellationToken, new ControlWrapper(ActiveForm));
            }
        }

        /// <summary>
        /// Returns true when no command is configured. Cancellation is only logged: the result is
        /// still the command's own Success flag.
        /// </summary>
        internal async Task<bool> RunPostCommitCommandAsync(IProgress<ProgressLog> progress, string message, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(_connectionInfo.ExecuteAfterCommit))
            {
                progress.Report("No post-commit command found", MessageType.Info);
                return true;
            }

            var sw = Stopwatch.StartNew();
            ApplicationLog.Trace("PostCommitCommandStart");
            progress.Report("Running after-save command", MessageType.Info);

            // Backslashes are doubled before substitution, so "C:\repo" is inserted as "C:\\repo".
            // Empty values become ".".
            var dir = _connectionInfo.RootDirectory.Replace("\\", @"\\");
            var rDir = _connectionInfo.RelPath_DatabaseLevel.Replace("\\", @"\\");
            if (string.IsNullOrEmpty(dir)) dir = ".";
            if (string.IsNullOrEmpty(rDir)) rDir = ".";

            // Each double quote in the message becomes \"\" before substitution into %message; a
            // null message is passed on as null. The output is left untrimmed.
            var docommand = await CommandExecute.RunCommandAsync
                            (
                                _workingDirectoryPath,
                                _connectionInfo.ExecuteAfterCommit,
                                new List<CommandExecute.Variable>
                                {
                                    new("%dbpath", rDir),
                                    new("%rootdir", dir),
                                    new("%message", message?.Replace("\"", "\\\"\\\""))
                                },
                                progress,
                                cancellationToken,
                                _connectionInfo.AutoCloseCommandWindow,
                                returnTrimmedOutput: false
                            );

            if (docommand.Success)
            {
                progress.Report("After-save command finished", MessageType.Info);
                ApplicationLog.Debug("PostCommitCommandSuccess", LogPropertyFactory.Timed(sw.Elapsed, null));
            }
            else
            {
                progress.Report("File changes were successful, but the after-save command finished with errors.", MessageType.Warning);
                ApplicationLog.Warn("PostCommitCommandFail", LogPropertyFactory.Timed(sw.Elapsed, GetReportableExecutable() + GetReportableError(docommand.Error)));
                HelpUserWithError(docommand.Error, progress);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                ApplicationLog.Debug("PostCommitCommandCancel", LogPropertyFactory.Timed(sw.Elapsed));
            }

            return docommand.Success;
        }

        /// <summary>
        /// Logs only the first space-separated token of the command. Anything over 10 characters is
        /// masked, so "git commit -m %message" logs "git" while "C:\tools\push.bat" logs
        /// "[&gt;10char]". A null command yields null.
        /// </summary>
        private string GetReportableExecutable()
        {
            var result = _connectionInfo.ExecuteAfterCommit?.Split(' ').FirstOrDefault();
            return result?.Length > 10 ? "[>10char]" : result;
        }

        //try categorizing failures for common issues
        private string GetReportableError(string error) => 
            error switch
            {
                null => string.Empty,
                var e when e.Contains("is not recognized") => "|[bad command]",
                var e when e.Contains("empty commit message") => "|[empty message]",
                var e when e.Contains("no username supplied") => "|[no username]",
                var e when e.Contains("no repository found") => "|[no repo]",
                _ => string.Empty,
            };

        /// <summary>
        /// Only the "is not recognized" case gets a hint, which points at a stale PATH.
        /// </summary>
        private void HelpUserWithError(string error, IProgress<ProgressLog> progress)
        {
            if (error == null) return;
            if (error.Contains("is not recognized"))
            {
                progress.Warn("If you just installed the program being called, try restarting SSMS and/or your computer to refresh environment variable paths");
            }
        }

        /// <summary>
        /// Builds one VCSFile per object in input order, with no exclusions applied, then loads
        /// each file's script from the working directory while a constant throbber shows progress.
        /// </summary>
        internal override async Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null)
        {
            using var sp = new SteadyProgress(progress, cancellationToken);

            using (var throbber = sp.GetConstantThrobber(new ProgressLog(MessageType.Reading, "Reading files... {0}", null)))
            {
                //create vcsfile objects with known info
                var files = new List<VCSFile>(data.Select(x => new VCSFile(_connectionInfo, x, _workingDirectoryPath)));
                await VCSFile.LoadAllRepoScriptsAsync(files, cancellationToken);

                return files;
            }
        }

        /// <summary>
        /// Folder holds no resources of its own that need releasing.
        /// </summary>
        public override void Dispose()
        {
            
        }

        /// <summary>
        /// Creates a randomly named file with a 1-byte buffer and DeleteOnClose, so disposing the
        /// stream removes it again. A missing directory or a denied write returns false. With
        /// throwIfFails set, the filter does not match and the original exception propagates.
        /// </summary>
        internal static bool TestWriteAccess(string dirPath, bool throwIfFails = false)
        {
            try
            {
                using var fs = File.Create(
                    Path.Combine(dirPath, Path.GetRandomFileName()),
                    1,
                    System.IO.FileOptions.DeleteOnClose);
                return true;
            }
            catch when (!throwIfFails)
            {
                return false;
            }
        }
    }
}
