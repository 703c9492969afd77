/*
 * Wraps LibGit2Sharp to keep a bare clone of a connection's remote and to work on it through a
 * throwaway index file and working directory created beside the clone. Open builds an instance,
 * clones when no matching local clone exists, opens the clone with fresh temporary paths, then
 * fetches and mixed-resets so the index mirrors the remote branch. Callers then check out
 * .gitignore files and selected paths, stage, commit and push, or read history, blobs and
 * branches. Branch switches and empty branch settings are written back to ConnectionInfo and
 * saved. A static semaphore serializes fetches across instances, and Dispose releases the
 * repository before deleting the temporary paths in the background.
 */
using Alphaleonis.Win32.Filesystem;
using LibGit2Sharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Utils;
using Repository = LibGit2Sharp.Repository;
using RepositoryOptions = LibGit2Sharp.RepositoryOptions;
using CloneOptions = LibGit2Sharp.CloneOptions;
using Signature = LibGit2Sharp.Signature;
using Configuration = LibGit2Sharp.Configuration;

namespace WelraVex.VCS
{
    /// <summary>
    /// Instances come only from Open, because the constructor is private; most instance methods
    /// read _repo, which is null until Open has finished.
    /// </summary>
    internal class LibGit2SharpRepo : IDisposable
    {
        #region Fields

        #region Static Constants

        /// <summary>
        /// One permit shared by every instance in the process, so only one Fetch talks to a remote
        /// at a time, even for different connections.
        /// </summary>
        private static readonly SemaphoreSlim _fetchLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared by the path helpers to append a random digit when a temporary path name is
        /// already taken.
        /// </summary>
        private static readonly Random random = new Random();

        #endregion

        #region Dynamic Constants

        /// <summary>
        /// Set once by the constructor; the token is checked between steps and returned from
        /// libgit2 progress callbacks to stop transfers.
        /// </summary>
        private readonly ConnectionInfo _connInfo;
        private readonly IProgress<CommitProgressForm.ProgressLog> _progress;
        private readonly CancellationToken _cancellationToken;
        private readonly IWin32Window _parentWindow;
        /// <summary>
        /// When true, Reset swallows not-found errors for the branch so audits can go on with an
        /// empty local cache.
        /// </summary>
        private readonly bool _ignoreMissingBranches;

        #endregion

        #region Dynamic Variables

        /// <summary>
        /// Opened on the bare clone with the index and working directory below; disposed in
        /// Dispose(bool).
        /// </summary>
        private Repository _repo;
        /// <summary>
        /// Temporary index file owned by this instance; deleted on dispose.
        /// </summary>
        private string _indexPath;
        /// <summary>
        /// Temporary working directory owned by this instance, where checkouts land; deleted on
        /// dispose.
        /// </summary>
        private string _wdPath;
        /// <summary>
        /// Guards Dispose(bool) so a second call does nothing.
        /// </summary>
        private bool disposedValue;

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// CheckOutFiles scans this directory recursively to decide whether it must bring in
        /// type-level files as well.
        /// </summary>
        public string WorkingDirectoryPath => _wdPath;

        #endregion

        #region Static Methods

        /// <summary>
        /// The returned object is usable only after the clone check, open, fetch and reset have all
        /// completed; any failure in those steps propagates out of the await.
        /// </summary>
        public static async Task<LibGit2SharpRepo> Open(
            ConnectionInfo connInfo,
            IProgress<CommitProgressForm.ProgressLog> progress,
            CancellationToken cancellationToken,
            IWin32Window parentWindow = null,
            bool ignoreMissingBranches = false)
        {
            // Only stores the arguments; all I/O happens in the awaited setup call.
            LibGit2SharpRepo lg2s = new LibGit2SharpRepo(connInfo, progress, cancellationToken, parentWindow, ignoreMissingBranches);
            await lg2s.OpenRepoWithCloneIfNeeded();
            return lg2s;
        }

        /// <summary>
        /// Reads a global-level git setting by initialising a throwaway repository under
        /// Common.TempDir, since Config is reached through a Repository. The attribute lets the
        /// AccessViolationException catch work on .NET Framework, where such corrupted-state
        /// exceptions are otherwise not catchable.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static LibGit2Sharp.ConfigurationEntry<T> GetSetting<T>(string key)
        {
            // The folder name is "gitSettings-" plus the Base64 of the current local time text,
            // which gives each call a time-stamped folder.
            string tempRepoPath = Alphaleonis.Win32.Filesystem.Path.Combine(Common.TempDir, "gitSettings-" + Common.Base64Encode(DateTime.Now.ToString()));

            // Init creates the repository on disk; a second handle is then opened to read its
            // configuration.
            Repository GetTempRepo(string path)
            {
                Repository.Init(path);
                return new Repository(path);
            }

            // Tries the first deletion helper, then the second only if the directory is still
            // there after the first attempt.
            void DeleteTempRepo(string path)
            {
                if (Alphaleonis.Win32.Filesystem.Directory.Exists(path))
                {
                    // Initial share-violation failure (unknown reason) OR File was already deleted other another process
                    DirectoryHelper.DeleteDirectory(path);
                }
                if (Alphaleonis.Win32.Filesystem.Directory.Exists(path))
                {
                    DirectoryHelper.DeleteDirectory2(path);
                }
            }

            // The using block disposes the repository before finally runs, so its file handles are
            // released before the folder is deleted.
            try
            {
                using (Repository repo = GetTempRepo(tempRepoPath))
                {
                    // Reads at Global level only, so values set in the throwaway repository's own
                    // config are not consulted.
                    return repo.Config.Get<T>(key, LibGit2Sharp.ConfigurationLevel.Global);
                }
            }
            catch (AccessViolationException e)
            {
                // Rewrapped so callers see an ordinary exception carrying the original as inner
                // exception.
                throw new Exception("Memory access violation", e);
            }
            finally
            {
                // Runs on success and on failure alike, so the temporary repository never outlives
                // the call.
                DeleteTempRepo(tempRepoPath);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Stores the arguments without validation; parentWindow is used as owner for credential
        /// prompts.
        /// </summary>
        private LibGit2SharpRepo(
            ConnectionInfo connInfo,
            IProgress<CommitProgressForm.ProgressLog> progress,
            CancellationToken cancellationToken,
            IWin32Window parentWindow = null,
            bool ignoreMissingBranches = false)
        {
            _connInfo = connInfo;
            _progress = progress;
            _cancellationToken = cancellationToken;
            _parentWindow = parentWindow;
            _ignoreMissingBranches = ignoreMissingBranches;
        }

        #endregion

        #region Repo Setup

        /// <summary>
        /// Probes the clone by opening it with a 30-second token, then deletes the temporary index
        /// and working directory the probe created. Only RepositoryNotFoundException maps to false;
        /// this includes the case where the clone's remote URL does not match, because the opener
        /// deletes the checkout and throws that exception. Any other exception propagates.
        /// </summary>
        public static async Task<bool> ValidLocalRepoExists(ConnectionInfo connInfo)
        {
            try
            {
                (Repository repo, string indexPath, string wdPath) = await OpenLibGit2SharpRepo(connInfo, new CancellationTokenSource(30000).Token);
                // The probe's repository handle is not kept; only its temporary paths are cleaned
                // up here.
                DeleteTemporaryPaths(indexPath, wdPath);
                return true;
            }
            catch (LibGit2Sharp.RepositoryNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Per-instance cache for GetOldestCommitHashForPath, keyed by path or "path@sha" and
        /// compared case-insensitively; only non-null results are stored.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _oldestCommitForPathCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters: the clone must exist before it is opened, and _repo must be set before
        /// Reset runs. The clone is opened twice in total, once by the probe and once here, each
        /// time with its own temporary paths.
        /// </summary>
        private async Task OpenRepoWithCloneIfNeeded()
        {
            // Configure and open repo
            if (!await ValidLocalRepoExists(_connInfo))
            {
                // Copy from remote (clone)
                await Clone(_parentWindow, _connInfo, _progress, _cancellationToken, ignoreMissingBranches: _ignoreMissingBranches);
            }

            (Repository repo, string indexPath, string wdPath) = await OpenLibGit2SharpRepo(_connInfo, _cancellationToken);
            // Assigned before Reset because Reset and everything after it read these fields.
            _repo = repo;
            _indexPath = indexPath;
            _wdPath = wdPath;

            // Update the repo from remote
            await Reset();

            // Notify user if repo doesn't have commits
            if (!IsRepoInitialized(_repo))
            {
                // IsRepoInitialized is false when the fetch found no remote branches, so the first
                // commit creates the branch.
                _progress.Info("Repository appears to be empty and will be initialized upon commit");
            }
        }

        /// <summary>
        /// Fetches, then mixed-resets the current branch and index to the remote branch of the same
        /// name, without touching working files. For example, with remote "origin" and HEAD "main"
        /// the target is "origin/main". It then fills an empty configured branch from HEAD and
        /// switches when HEAD differs from the configured branch.
        /// </summary>
        public async Task Reset()
        {
            await Fetch(_repo, _progress, _connInfo, _parentWindow, _cancellationToken);

            try
            {
                // Skipped for an empty remote, since the remote-tracking target ref would not
                // exist.
                if (IsRepoInitialized(_repo))
                {
                    // Mixed mode moves the branch and rewrites the index but leaves the temporary
                    // working directory as it is.
                    _repo.Reset(LibGit2Sharp.ResetMode.Mixed, $"{GetRemoteName(_repo)}/{_repo.Head.FriendlyName}");
                }

                // Branch was previously deleted, let's use main instead
                SetBranchIfNone(_repo, _connInfo);
                // Checked again because SwitchBranch needs remote branches to match against.
                if (IsRepoInitialized(_repo))
                {
                    SwitchBranchIfNeeded();
                }
            }
            catch (LibGit2Sharp.NotFoundException) when (_ignoreMissingBranches)
            {
                // Missing remote branch should not block exclusion audits; an empty local cache is sufficient to proceed.
            }
            catch (BranchNotFoundException) when (_ignoreMissingBranches)
            {
                // Missing remote branch should not block exclusion audits; an empty local cache is sufficient to proceed.
            }
        }

        /// <summary>
        /// Opens the bare clone at the checkout path with a separate index file and working
        /// directory, named from the checkout path plus "_index" and "_wd" and made unique by the
        /// helpers below. The open runs on the thread pool and is wrapped with AbortOnCancellation.
        /// The clone is accepted only if a remote URL equals VersionControlUrl, or, for a UNC URL,
        /// equals it with backslashes turned into slashes: "\\srv\share\repo" matches
        /// "//srv/share/repo".
        /// </summary>
        private static async Task<(Repository repo, string indexPath, string wdPath)> OpenLibGit2SharpRepo(ConnectionInfo connInfo, CancellationToken cancellationToken)
        {
            RepositoryOptions repositoryOptions = new RepositoryOptions
            {
                IndexPath = GetNonexistantFile(connInfo.GetCheckoutPath() + "_index"),
                WorkingDirectoryPath = GetNonexistantFolder(connInfo.GetCheckoutPath() + "_wd")
            };
            // Created up front so the repository opens with an existing working directory path.
            Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(repositoryOptions.WorkingDirectoryPath);
            try
            {
                Repository repo = await Task.Run(() => { return new Repository(connInfo.GetCheckoutPath(), repositoryOptions); }, cancellationToken)
                    .AbortOnCancellation(cancellationToken);
                // Check to make sure the url matches what's expected
                if (!repo.Network.Remotes.Any(x => { return (x.Url == connInfo.VersionControlUrl || (connInfo.VersionControlUrl.StartsWith(@"\\") && x.Url == connInfo.VersionControlUrl.Replace("\\", "/"))); }))
                {
                    // On mismatch the handle is released before the checkout directory is deleted,
                    // then RepositoryNotFoundException leads the caller to clone again.
                    repo.Dispose();
                    connInfo.DeleteCheckoutDirectory();
                    throw new LibGit2Sharp.RepositoryNotFoundException();
                }
                return (repo, repositoryOptions.IndexPath, repositoryOptions.WorkingDirectoryPath);
            }
            catch (Exception)
            {
                // Removes the working directory created above for any failure, including the
                // mismatch case, then rethrows the original exception.
                Alphaleonis.Win32.Filesystem.Directory.Delete(repositoryOptions.WorkingDirectoryPath);
                throw;
            }
        }

        /// <summary>
        /// Appends one random digit from 0 to 8 per attempt while the folder exists, for up to five
        /// attempts: "x_wd" may become "x_wd3", then "x_wd37". After the attempts run out it logs
        /// and returns the last name even if that folder exists.
        /// </summary>
        private static string GetNonexistantFolder(string path, int retries = 5)
        {
            if (retries <= 0)
            {
                Logging.ApplicationLog.Error("Error", "GetNonexistantFolder exceeded retries");
            }
            return Alphaleonis.Win32.Filesystem.Directory.Exists(path) && retries > 0 ? GetNonexistantFolder(path + random.Next(9), retries - 1) : path;
        }

        /// <summary>
        /// Same scheme as GetNonexistantFolder, applied to a file path.
        /// </summary>
        private static string GetNonexistantFile(string path, int retries = 5)
        {
            if (retries <= 0)
            {
                Logging.ApplicationLog.Error("Error", "GetNonexistantFile exceeded retries");
            }
            return Alphaleonis.Win32.Filesystem.File.Exists(path) && retries > 0 ? GetNonexistantFile(path + random.Next(9), retries - 1) : path;
        }

        /// <summary>
        /// Makes a bare clone with no checkout, of the configured branch when one is set or the
        /// remote default otherwise. On failure it logs, deletes the checkout directory and records
        /// the error, then retries only when the message ends with the specific error-code text and
        /// retries remain. With the default of 2 that means up to three attempts. A successful
        /// retry makes the outer call return normally.
        /// </summary>
        private static async Task Clone(IWin32Window parentWindow, ConnectionInfo connInfo, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, int retriesRemaining = 2, bool ignoreMissingBranches = false)
        {
            // Kept outside the try so the catch block can pass it to the error logger; it stays
            // null when the failure comes before it starts.
            Stopwatch stopWatch = default;
            // Assigned through the out parameter of GetGitCredentialProvider and called only after
            // the clone succeeded.
            Action RegisterLoginSuccess;
            try
            {
                using (SteadyProgress sp = new SteadyProgress(progress, cancellationToken))
                {
                    stopWatch = Stopwatch.StartNew();
                    CloneOptions options = new CloneOptions
                    {
                        IsBare = true,
                        Checkout = false,
                        FetchOptions =
                        {
                            CredentialsProvider = GetGitCredentialProvider(parentWindow, connInfo, out RegisterLoginSuccess),
                            OnTransferProgress = (LibGit2Sharp.TransferProgress p) =>
                            {
                                // Transfer counters are shown through SteadyProgress; returning
                                // false from this callback makes libgit2 abort the clone.
                                sp.Progress($"{p.ReceivedBytes} bytes received ({p.ReceivedObjects}/{p.TotalObjects} objects)", "4F0D8B03-2DAD-4EBD-9C1D-1AFB8176B3AE");
                                return !cancellationToken.IsCancellationRequested;
                            },
                            OnProgress = (serverProgressOutput) =>
                            {
                                // Server output uses carriage returns to overwrite lines, so the
                                // longest segment is shown: "Counting 10%\rCounting 100%" shows
                                // "Counting 100%". On equal lengths the later segment wins.
                                string longestOutput = serverProgressOutput.Split('\r').Aggregate((string max, string cur) => max.Length > cur.Length ? max : cur);
                                if (!string.IsNullOrWhiteSpace(longestOutput))
                                {
                                    sp.Report(longestOutput, CommitProgressForm.MessageType.Progress);
                                }
                                return !cancellationToken.IsCancellationRequested;
                            },
                            RepositoryOperationCompleted = (context) =>
                            {
                                sp.Info("Clone complete");
                            },
                        },
                        BranchName = string.IsNullOrEmpty(connInfo.Branch) ? null : connInfo.Branch,
                        RecurseSubmodules = false
                    };
                    // Task.Run only observes the token before the clone starts; an already running
                    // clone is stopped through the callbacks above returning false.
                    await Task.Run(() => Repository.Clone(connInfo.VersionControlUrl, connInfo.GetCheckoutPath(), options), cancellationToken);
                    RegisterLoginSuccess();
                    // Records the clone duration together with the connection's database, URL,
                    // branch, type and username label.
                    await PerformanceLogger.Response("GIT_CLONE", stopWatch, new List<string> { connInfo.Database, connInfo.VersionControlUrl, connInfo.Branch, connInfo.Type.ToString(), connInfo.UsernameLabel });
                }
                // Runs after SteadyProgress is disposed so a cancelled clone surfaces as
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "Clone", includeInMetric: false);
                // Computed before cleanup so the retry decision uses the original failure message.
                bool isTruncated = e.Message.EndsWith("failed with error code 2147747538");
                // Clone failed, delete directory and try again
                connInfo.DeleteCheckoutDirectory();
                await PerformanceLogger.Error("GIT_CLONE", stopWatch, e, null, new List<string> { connInfo.Database, connInfo.VersionControlUrl, connInfo.Branch, connInfo.Type.ToString(), connInfo.UsernameLabel });
                // A cancellation ends the method here, so cancelled clones are never retried.
                cancellationToken.ThrowIfCancellationRequested();
                // The recursive call starts from an empty checkout directory because it was
                // deleted just above.
                if (isTruncated && retriesRemaining > 0)
                {
                    await Clone(parentWindow, connInfo, progress, cancellationToken, retriesRemaining - 1, ignoreMissingBranches: ignoreMissingBranches);
                }
                else if (e.Message == new CertificateRejectedException().Message)
                {
                    throw new CertificateRejectedException();
                }
                else
                {
                    throw;
                }
            }
        }

        #endregion

        #region Branch Methods

        /// <summary>
        /// Pairs a short branch name with its full ref name, for matching a configured branch name
        /// against remote branches.
        /// </summary>
        private record RemoteBranchReference(string Name, string CanonicalName)
        {
            public string Name { get; } = Name;
            public string CanonicalName { get; } = CanonicalName;

            /// <summary>
            /// Lists the remote's refs without a clone and keeps only branch heads; the short name
            /// is the last path segment, so "refs/heads/feature/login" gives Name "login".
            /// </summary>
            public static List<RemoteBranchReference> GetFromRemote(string repoUrl, LibGit2Sharp.Handlers.CredentialsHandler credentialsHandler)
            {
                return Repository.ListRemoteReferences(
                    repoUrl,
                    credentialsHandler
                )
                    .Where(x => x.IsLocalBranch)
                    .Select(x => new RemoteBranchReference(x.CanonicalName.Split('/').Last(), x.CanonicalName))
                    .ToList();
            }

            /// <summary>
            /// Reads remote-tracking branches of the first remote from an existing clone,
            /// shortening names the same way, so "origin/dev" gives "dev".
            /// </summary>
            public static List<RemoteBranchReference> GetFromClone(Repository repo)
            {
                return repo.Branches
                    .Where(x => x.IsRemote && x.RemoteName == GetRemoteName(repo))
                    .Select(x => new RemoteBranchReference(x.FriendlyName.Split('/').Last(), x.CanonicalName))
                    .ToList();
            }

            /// <summary>
            /// Matches by exact canonical name; returns null when the clone has no such branch.
            /// </summary>
            public LibGit2Sharp.Branch GetMatchingBranch(Repository repo)
            {
                return repo.Branches.FirstOrDefault(x => x.CanonicalName == CanonicalName);
            }

            /// <summary>
            /// Tries exact matching first, then repeats it with names and the query upper-cased and
            /// trimmed; a result from the second pass carries the upper-cased values, not the
            /// original ones.
            /// </summary>
            public static RemoteBranchReference FindBranch_Fuzzy(List<RemoteBranchReference> branches, string name)
            {
                return FindBranch(branches, name) ??
                    FindBranch(branches.Select(x => new RemoteBranchReference(x.Name?.ToUpper().Trim(), x.CanonicalName?.ToUpper().Trim())).ToList(), name?.ToUpper().Trim());
            }

            /// <summary>
            /// Tries short name, then full ref name, then the last segment of the query, so
            /// "refs/heads/dev" also matches a branch named "dev".
            /// </summary>
            private static RemoteBranchReference FindBranch(List<RemoteBranchReference> branches, string name)
            {
                return branches.FirstOrDefault(x => x.Name == name) ??
                    branches.FirstOrDefault(x => x.CanonicalName == name) ??
                    branches.FirstOrDefault(x => x.Name == name.Split('/').Last());
            }
        }

        /// <summary>
        /// Carries the branch that was requested, the connection and a comma-separated list of
        /// available branches; the list is added to the message only when it is not null.
        /// </summary>
        public class BranchNotFoundException : Exception
        {
            public string BranchName { get; }
            public ConnectionInfo Connection { get; }
            public string AvailableBranches { get; }

            public BranchNotFoundException(string branchName) : this(null, branchName, null)
            { }

            public BranchNotFoundException(ConnectionInfo connInfo, string branchName, string availableBranches) : base($"Unable to find remote branch '{branchName}'.{(availableBranches != null ? $" Available branches: {availableBranches}" : "")}")
            {
                BranchName = branchName;
                Connection = connInfo;
                AvailableBranches = availableBranches;
            }
        }
        
        /// <summary>
        /// Compares names exactly, so a case-only difference also triggers SwitchBranch, whose
        /// fuzzy matching can resolve it.
        /// </summary>
        private void SwitchBranchIfNeeded()
        {
            if (_repo.Head.FriendlyName != _connInfo.Branch)
            {
                SwitchBranch(_connInfo.Branch);
            }
        }

        /// <summary>
        /// Uses the first remote listed; fetch, reset, push and branch lookups all depend on it,
        /// and a repository without remotes makes them throw here.
        /// </summary>
        private static string GetRemoteName(Repository repo)
        {
            string remoteName = repo.Network.Remotes.FirstOrDefault()?.Name;
            if (remoteName == null)
            {
                throw new InvalidOperationException("No remotes found");
            }
            return remoteName;
        }

        /// <summary>
        /// A null repository gives a null HEAD, which the validator turns into
        /// InvalidOperationException.
        /// </summary>
        private static LibGit2Sharp.Branch GetHeadBranchOrThrow(Repository repo)
        {
            return ValidateHeadBranchOrThrow(repo?.Head);
        }

        /// <summary>
        /// Rejects a missing HEAD or one with a blank name, so callers can use FriendlyName without
        /// further checks.
        /// </summary>
        private static LibGit2Sharp.Branch ValidateHeadBranchOrThrow(LibGit2Sharp.Branch headBranch)
        {
            if (headBranch == null)
            {
                throw new InvalidOperationException("Git repository HEAD is unavailable.");
            }

            if (string.IsNullOrWhiteSpace(headBranch.FriendlyName))
            {
                throw new InvalidOperationException("Git repository HEAD does not have a valid branch name.");
            }

            return headBranch;
        }

        /// <summary>
        /// Persists HEAD's branch name only when none is configured; a configured name is left
        /// untouched even if HEAD differs.
        /// </summary>
        private static void SetBranchIfNone(Repository repo, ConnectionInfo connInfo)
        {
            if (string.IsNullOrEmpty(connInfo.Branch))
            {
                connInfo.Branch = GetHeadBranchOrThrow(repo).FriendlyName;
                connInfo.Save(includeAuthor: false);
            }
        }

        /// <summary>
        /// Remote-tracking branches exist only after a fetch found at least one branch on the
        /// remote.
        /// </summary>
        private static bool IsRepoInitialized(Repository repo)
        {
            // Check if we've done an initial commit
            return repo.Branches.Any(x => x.IsRemote);
        }

        /// <summary>
        /// Fetches from the first remote with pruning and certificate checking, showing a constant
        /// throbber while waiting. The static lock is awaited inside the throbber and released in
        /// finally, and the login success callback runs only after the fetch completed.
        /// </summary>
        private static async Task Fetch(Repository repo, IProgress<CommitProgressForm.ProgressLog> progress, ConnectionInfo connInfo, IWin32Window parentWindow, CancellationToken cancellationToken)
        {
            using (SteadyProgress sp = new SteadyProgress(progress, cancellationToken))
            {
                LibGit2Sharp.FetchOptions fetchOptions = new LibGit2Sharp.FetchOptions
                {
                    CredentialsProvider = GetGitCredentialProvider(parentWindow, connInfo, out Action RegisterLoginSuccess),
                    OnProgress = (serverProgressOutput) =>
                    {
                        // Same longest-segment choice as during clone, so
                        // carriage-return-overwritten server lines show their final form.
                        string longestOutput = serverProgressOutput.Split('\r').Aggregate((string max, string cur) => max.Length > cur.Length ? max : cur);
                        if (!string.IsNullOrWhiteSpace(longestOutput))
                        {
                            sp.Report(longestOutput, CommitProgressForm.MessageType.Progress);
                        }
                        return !cancellationToken.IsCancellationRequested;
                    },
                    OnTransferProgress = (LibGit2Sharp.TransferProgress p) =>
                    {
                        sp.Progress($"{p.ReceivedBytes} bytes received ({p.ReceivedObjects}/{p.TotalObjects} objects)", "E202FCA2-DB0B-4977-9F17-C88F18570D0D");
                        return !cancellationToken.IsCancellationRequested;
                    },
                    CertificateCheck = CertificateChecker.LibGit2SharpHandler,
                    Prune = true
                };
                try
                {
                    // Fetch repo using throbber
                    using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Fetching latest from remote... {0}")))
                    {
                        // Wait for lock (it may already be running due to parallel requests)
                        await _fetchLock.WaitAsync();

                        await Task.Run(() =>
                        {
                            // An empty refspec list makes libgit2 use the remote's configured
                            // fetch refspecs; no reflog message is given.
                            LibGit2Sharp.Commands.Fetch(repo, GetRemoteName(repo), new string[0], fetchOptions, null);
                        }, cancellationToken);
                        RegisterLoginSuccess();
                    }
                }
                catch (LibGit2Sharp.UserCancelledException e)
                {
                    // Certificate rejection surfaces as a user cancellation, so it is told apart
                    // by message and rethrown as CertificateRejectedException; other cancellations
                    // rethrow unchanged.
                    if (e.Message == new CertificateRejectedException().Message)
                    {
                        throw new CertificateRejectedException();
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Unable to connect error. Invalid username and password combination?
                    Logging.ApplicationLog.Error("Error", "Clone authentication returned null username");
                    // The original exception is not attached; only the log entry records the
                    // cause.
                    throw new Exception("Unable to connect");
                }
                finally
                {
                    _fetchLock.Release();
                }
                // Checked after the lock is released so cancellation never holds the lock.
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Returns true with the first remote's URL for a non-bare repository at the path, and
        /// false with null for a missing folder or a bare repository. A folder that is not a
        /// repository makes the Repository constructor throw, and that exception propagates.
        /// </summary>
        public static (bool, string) IsWorkingDir(string path)
        {
            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(path))
            {
                return (false, null);
            }
            using (Repository repo = new Repository(path))
            {
                if (repo.Info.IsBare)
                {
                    return (false, null);
                }
                return (true, repo.Network.Remotes.FirstOrDefault()?.Url);
            }
        }

        #endregion

        #region Auth

        /// <summary>
        /// Builds a signature from the repository's local user.name and user.email only; returns
        /// null when either is missing or empty so GetSignature can move to its next source.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        internal static Signature GetRepoFallbackSignature(Repository repo)
        {
            try
            {
                // -- Using repo.Config 'Get<string>' will cause a memory access violation & crash the app!!
                string name = repo.Config.GetValueOrDefault<string>("user.name", LibGit2Sharp.ConfigurationLevel.Local);
                string email = repo.Config.GetValueOrDefault<string>("user.email", LibGit2Sharp.ConfigurationLevel.Local);
                // The timestamp is the moment of the call, not of any earlier commit.
                return string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email)
                    ? null
                    : new Signature(name, email, DateTimeOffset.Now);
            }
            catch (AccessViolationException e)
            {
                throw new Exception("Memory access violation", e);
            }
        }

        /// <summary>
        /// Picks commit identity in a fixed order: a manual connection author, local repo config,
        /// an OAuth-derived connection author, git configuration, a past commit by the
        /// authenticated username, and finally the username (or "unknown") with email "unknown".
        /// The first non-null source wins.
        /// </summary>
        private Signature GetSignature()
        {
            Signature GetConnectionManualSignature(Author author)
            {
                // Rejects authors that are null, of another source, or that fail IsValid.
                if (!(author?.Source == Author.AuthorSource_Type.Manual &&
                        author.IsValid()))
                {
                    return null;
                }

                return new Signature(author.Name, author.Email, DateTimeOffset.Now);
            }

            // Same checks as the manual variant, but for authors of the automatic OAuth source.
            Signature GetConnectionAutoOAuthSignature(Author author)
            {
                if (!(author?.Source == Author.AuthorSource_Type.Auto_OAuth &&
                        author.IsValid()))
                {
                    return null;
                }

                return new Signature(author.Name, author.Email, DateTimeOffset.Now);
            }

            // BuildSignature returns null when name or email is not configured, so the
            // repository-path configuration is tried first and then the default configuration.
            Signature GetGitGlobalSignature(string checkoutPath)
            {
                return Configuration.BuildFrom(checkoutPath).BuildSignature(DateTimeOffset.Now) ??
                    Configuration.BuildFrom(null).BuildSignature(DateTimeOffset.Now);
            }

            // Looks for the last commit in the default walk whose author, then whose committer,
            // matches the username ignoring case and has a usable email; "unknown" and empty
            // emails are skipped so placeholder signatures are not reused.
            Signature GetSignatureFromPreviousCommit(Repository repo, string username)
            {
                if (string.IsNullOrEmpty(username))
                {
                    return null;
                }

                // search for author part
                var author = repo.Commits.LastOrDefault(x => string.Equals(x.Author.Name, username, StringComparison.OrdinalIgnoreCase) && x.Author.Email != "unknown" && !string.IsNullOrEmpty(x.Author.Email))?.Author;
                if (author != null)
                {
                    return new Signature(author.Name, author.Email, DateTimeOffset.Now);
                }
                // search for committer part
                var committer = repo.Commits.LastOrDefault(x => string.Equals(x.Committer.Name, username, StringComparison.OrdinalIgnoreCase) && x.Committer.Email != "unknown" && !string.IsNullOrEmpty(x.Committer.Email))?.Committer;
                if (committer != null)
                {
                    return new Signature(committer.Name, committer.Email, DateTimeOffset.Now);
                }
                return null;
            }

            // Try to get prefered signature to use for commit
            var sig = GetConnectionManualSignature(_connInfo.Author) ??
                    GetRepoFallbackSignature(_repo) ??
                    GetConnectionAutoOAuthSignature(_connInfo.Author) ??
                    GetGitGlobalSignature(_connInfo.GetCheckoutPath()) ??
                    GetSignatureFromPreviousCommit(_repo, GetNameFromAuth(_connInfo.VersionControlUrl)) ??
                    // Last resort signature
                    new Signature(GetNameFromAuth(_connInfo.VersionControlUrl) ?? "unknown", "unknown", DateTimeOffset.Now);

            // Log errors/warnings if all else fails
            if (sig.Email == "unknown")
            {
                if (sig.Name == "unknown")
                {
                    ExceptionHandler.Warn(new Exception("Signature name and email unknown"), "git-sig-all-unknown");
                }
                else
                {
                    ExceptionHandler.Warn(new Exception("Signature email unknown"), "git-sig-email-unknown");
                }
            }
            return sig;
        }

        /// <summary>
        /// Prefers the username from stored credentials for the URL, falls back to the last
        /// successful username for it, and turns blank results into null so callers can use ??.
        /// </summary>
        private static string GetNameFromAuth(string versionControlURL)
        {
            // First try cached credentials
            var secureCredentials = CredentialStore.Load(versionControlURL);
            string username = null;
            if (secureCredentials != null)
            {
                username = secureCredentials.Username;
            }

            // Fallback to last used username
            else
            {
                username = GitAuth.GetLastSuccessfulUsernameForURL(versionControlURL);
            }

            // Ensure it's not an empty string
            if (string.IsNullOrWhiteSpace(username))
            {
                username = null;
            }

            return username;
        }

        #endregion

        #region Auth Handler

        /// <summary>
        /// When the remote URI already carries a password, no credentials handler is returned and
        /// the success callback does nothing. Otherwise a GitAuth instance supplies credentials on
        /// demand and records a successful login when its callback is invoked after the network
        /// call.
        /// </summary>
        public static LibGit2Sharp.Handlers.CredentialsHandler GetGitCredentialProvider(IWin32Window parentWindow, ConnectionInfo connInfo, out Action RegisterLoginSuccess)
        {
            string username, password;
            Extensions.Extensions.GetUsernamePassword(connInfo.GetVersionControlUri(), out username, out password);
            if (!string.IsNullOrEmpty(password))
            {
                // Don't need to provide a credential provider; github will give Unauth if we do
                RegisterLoginSuccess = () => { };
                return null;
            }
            else
            {
                var auth = new GitAuth(connInfo, parentWindow);
                RegisterLoginSuccess = auth.RegisterLoginSuccess;
                return auth.GetCredentials;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// The repository is disposed first so its handles on the index file and working directory
        /// are released. Deletion then runs on the thread pool without being awaited, with failures
        /// handled by FireAndForget.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _repo?.Dispose();
                    Task.Run(() => { DeleteTemporaryPaths(_indexPath, _wdPath); })
                        .FireAndForget("LibGit2SharpRepo Dispose");
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Null paths are skipped, which covers instances whose open never completed. The folder is
        /// retried with the second helper and, if it still exists, an error is logged instead of
        /// thrown.
        /// </summary>
        private static void DeleteTemporaryPaths(string indexPath, string wdPath)
        {
            if (indexPath != null && Alphaleonis.Win32.Filesystem.File.Exists(indexPath))
            {
                Alphaleonis.Win32.Filesystem.File.Delete(indexPath);
            }
            if (wdPath != null && Alphaleonis.Win32.Filesystem.Directory.Exists(wdPath))
            {
                // Initial share-violation failure (unknown reason) OR File was already deleted other another process
                DirectoryHelper.DeleteDirectory(wdPath);

                if (Alphaleonis.Win32.Filesystem.Directory.Exists(wdPath))
                {
                    DirectoryHelper.DeleteDirectory2(wdPath);
                }
                if (Alphaleonis.Win32.Filesystem.Directory.Exists(wdPath))
                {
                    Logging.ApplicationLog.Error("Error", "Git working directory cleanup failed");
                }
            }
        }

        /// <summary>
        /// Calls Dispose(true) and suppresses finalisation in the usual IDisposable pattern.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Opens the repository at the given path and cherry-picks the branch tip onto HEAD's tip
        /// into a transient index, with mainline 0 and default merge options. Each requested path
        /// is then read from that merged index, backslashes turned into slashes. A null entry id
        /// yields (path, null), otherwise the blob text. The method is a lazy iterator, so the
        /// repository and index stay open until enumeration ends or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<(string Script, string newScript)> GetScriptsFromBareRepo(string bareRepoPath, string branchName, List<string> paths)
        {
            using (Repository repo = new Repository(bareRepoPath))
            {
                LibGit2Sharp.Branch branch = repo.Branches[branchName];
                using (LibGit2Sharp.TransientIndex transientIndex = repo.ObjectDatabase.CherryPickCommitIntoIndex(branch.Tip, repo.Head.Tip, 0, null))
                {
                    foreach (string path in paths)
                    {
                        string sha = transientIndex[path.Replace("\\", "/")].Id?.Sha;
                        yield return sha == null ? (path, null)
                            : (path, repo.Lookup<LibGit2Sharp.Blob>(sha)?.GetContentText());
                    }
                }
            }
        }

        /// <summary>
        /// Projects each branch to short and canonical names, optionally stripping every "remote/"
        /// occurrence. With remote "origin", "origin/dev" and "refs/remotes/origin/dev" become
        /// "dev" and "refs/remotes/dev". The HEAD filter matches "origin/HEAD" only after
        /// stripping, since otherwise its name stays "origin/HEAD".
        /// </summary>
        public List<(string Name, string CanonicalName)> GetBranches(bool remoteOnly = true, bool removeRemoteName = true, bool excludeHead = true)
        {
            string remoteName = GetRemoteName(_repo);
            var branches = _repo.Branches.Select(x => new { x.IsRemote, Value = removeRemoteName ? (Name: x.FriendlyName.Replace(remoteName + "/", ""), CanonicalName: x.CanonicalName.Replace(remoteName + "/", "")) : (Name: x.FriendlyName, CanonicalName: x.CanonicalName) });
            if (remoteOnly)
            {
                branches = branches.Where(x => x.IsRemote);
            }
            if (excludeHead)
            {
                branches = branches.Where(x => x.Value.Name != "HEAD");
            }
            return branches.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Finds the remote branch by fuzzy name, reuses or creates the matching local branch, sets
        /// tracking if missing, then repoints HEAD and saves the new branch name to the connection.
        /// No checkout happens: index and working directory are left as they were, and the next
        /// Reset realigns the index.
        /// </summary>
        public void SwitchBranch(string toBranchName)
        {
            // Branch names are logged only as "m" or "x" by anonymizeBranchName.
            Logging.ApplicationLog.Debug("BranchSwitch", Logging.LogPropertyBag.Create(new (string, object)[]
            {
                ("FromBranch", anonymizeBranchName(_repo.Head.FriendlyName)),
                ("ToBranch", anonymizeBranchName(toBranchName))
            }));

            using (SteadyProgress sp = new SteadyProgress(_progress, _cancellationToken))
            {
                using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, $"Switching branch from {_repo.Head.FriendlyName} to {toBranchName}... {{0}}")))
                {
                    // Find local's matching remote reference, BEFORE checkout
                    LibGit2Sharp.Branch remoteBranch = GetBranch_FuzzyMatching(toBranchName);

                    // Check if local version of branch exists
                    LibGit2Sharp.Branch localBranch = _repo.Branches[remoteBranch.UpstreamBranchCanonicalName ?? "placeholderBranchNameToAvoidException86415318646513616565187654321WelraVex"]
                            ?? _repo.CreateBranch(remoteBranch.FriendlyName.Split('/').Last(), remoteBranch.Tip);

                    // Check if origin is already set, if not re-add it
                    if (localBranch.RemoteName == null)
                    {
                        // Sets remote, merge ref and upstream together so later pushes and resets
                        // know the branch's counterpart.
                        _repo.Branches.Update(
                            localBranch,
                            b => b.Remote = GetRemoteName(_repo),
                            b => b.TrackedBranch = remoteBranch.CanonicalName,
                            b => b.UpstreamBranch = localBranch.CanonicalName
                        );
                    }

                    // Update local reference to the localBranch
                    _repo.Refs.UpdateTarget("HEAD", localBranch.CanonicalName);
                    _connInfo.Branch = localBranch.FriendlyName;
                    _connInfo.Save(includeAuthor: false);
                }
            }
        }

        private LibGit2Sharp.Branch GetBranch_FuzzyMatching(string name)
        {
            // Six passes, each limited to remote branches: "remote/name", friendly name, canonical
            // name, then the same three with upper-cased, trimmed text. With remote "origin", the
            // input "Dev " matches "origin/dev" in the fourth pass.
            LibGit2Sharp.Branch remoteBranch = _repo.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName == GetRemoteName(_repo) + "/" + name);
            if (remoteBranch == null)
            {
                remoteBranch = _repo.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName == name);
            }
            if (remoteBranch == null)
            {
                remoteBranch = _repo.Branches.FirstOrDefault(x => x.IsRemote && x.CanonicalName == name);
            }
            if (remoteBranch == null)
            {
                remoteBranch = _repo.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName?.ToUpper().Trim() == (GetRemoteName(_repo) + "/" + name?.Trim()).ToUpper().Trim());
            }
            if (remoteBranch == null)
            {
                remoteBranch = _repo.Branches.FirstOrDefault(x => x.IsRemote && x.FriendlyName?.ToUpper().Trim() == name?.ToUpper().Trim());
            }
            if (remoteBranch == null)
            {
                remoteBranch = _repo.Branches.FirstOrDefault(x => x.IsRemote && x.CanonicalName?.ToUpper().Trim() == name?.ToUpper().Trim());
            }
            if (remoteBranch == null)
            {
                // The message lists every remote branch's friendly name so the caller can show
                // what exists.
                throw new BranchNotFoundException(_connInfo, name, string.Join(", ", _repo.Branches.Where(x => x.IsRemote).Select(x => x.FriendlyName)));
            }
            return remoteBranch;
        }

        /// <summary>
        /// Creates a local branch at the fuzzy-matched remote branch's tip, sets its remote and
        /// upstream, pushes it and returns its name. HEAD is not moved, so callers switch
        /// separately if needed.
        /// </summary>
        public string CreateBranch(string newBranchName, string fromBranchName)
        {
            Logging.ApplicationLog.Debug("BranchCreate", Logging.LogPropertyBag.Create(new (string, object)[]
            {
                ("FromBranch", anonymizeBranchName(_repo.Head.FriendlyName)),
                ("ToBranch", anonymizeBranchName(newBranchName))
            }));

            using (SteadyProgress sp = new SteadyProgress(_progress, _cancellationToken))
            {
                using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, $"Creating new branch {newBranchName} based on {_repo.Head.FriendlyName}...{{0}}")))
                {
                    // Find local's matching remote reference, BEFORE checkout
                    LibGit2Sharp.Commit remoteBranchTip = GetBranch_FuzzyMatching(fromBranchName).Tip;
                    // Creating a branch that already exists locally makes LibGit2Sharp throw,
                    // which propagates before any push.
                    LibGit2Sharp.Branch createdBranch = _repo.CreateBranch(newBranchName, remoteBranchTip);

                    // Update returns a new Branch object carrying the changed settings, which is
                    // why the variable is reassigned before pushing.
                    createdBranch = _repo.Branches.Update(
                        createdBranch,
                        b => b.Remote = GetRemoteName(_repo),
                        b => b.UpstreamBranch = createdBranch.CanonicalName
                    );
                    Push(sp, createdBranch);

                    return createdBranch.FriendlyName;
                }
            }
        }

        /// <summary>
        /// Compares case-insensitively: "Main" and "MASTER" both give "m", and every other name
        /// gives "x".
        /// </summary>
        private static string anonymizeBranchName(string branch)
        {
            switch (branch.ToLower())
            {
                case "master":
                    return "m";
                case "main":
                    return "m";
                default:
                    return "x";
            }
        }

        /// <summary>
        /// Walks commits topologically from HEAD, or from startingAfterSha when paging, optionally
        /// only those touching a path. The cursor commit is included by the walk, so one extra
        /// commit is taken and dropped afterwards. With count 20 and cursor "abc1234", 21 are
        /// taken, "abc1234" is removed and 20 remain. If the cursor did not touch the path nothing
        /// is dropped and the list is cut back to 20.
        /// </summary>
        public IEnumerable<(string Sha, DateTimeOffset Date, string Author, string Comment, string Parents)> GetHistory(string path, int? count, string startingAfterSha = null)
        {
            LibGit2Sharp.CommitFilter filter = new LibGit2Sharp.CommitFilter
            {
                SortBy = LibGit2Sharp.CommitSortStrategies.Topological
            };

            if (startingAfterSha != null)
            {
                filter.IncludeReachableFrom = startingAfterSha;
            }

            // An empty path queries the whole log; a non-empty one filters to commits touching it,
            // with slashes normalised.
            IEnumerable<LibGit2Sharp.Commit> commits = path != ""
                ? _repo.Commits.QueryBy(path.Replace("\\", "/"), filter).Select(x => x.Commit)
                : _repo.Commits.QueryBy(filter);

            // Apply take limit
            if (count != null)
            {
                int takeCount = count.Value;

                // When continuing from a prior page, fetch one extra commit so we can drop
                // the overlapping row and still return a full page.
                if (startingAfterSha != null && takeCount < int.MaxValue)
                {
                    takeCount++;
                }
                else if (startingAfterSha != null)
                {
                    // Never allow int overflow when asking for "all commits"
                    takeCount = int.MaxValue;
                }

                commits = commits.Take(takeCount);
            }
            // Materialised so the overlap check and trimming can index the list; this runs on the
            // first MoveNext of the iterator.
            List<LibGit2Sharp.Commit> commitList = commits.ToList();

            // Drop the overlapping starting commit when we started after a cursor
            if (startingAfterSha != null &&
                commitList.Count > 0 &&
                commitList[0].Id.Sha.StartsWith(startingAfterSha, StringComparison.OrdinalIgnoreCase))
            {
                commitList.RemoveAt(0);
            }

            // Ensure we return at most the original requested count
            if (count != null && commitList.Count > count.Value)
            {
                commitList.RemoveRange(count.Value, commitList.Count - count.Value);
            }

            // Each row carries a seven-character SHA, the author's time, name or "", the full
            // message and the first-parent-first list of seven-character parent SHAs joined by
            // spaces.
            foreach (LibGit2Sharp.Commit commit in commitList)
            {
                yield return (
                    commit.Id.ToString(7),
                    commit.Author.When,
                    commit.Author.Name ?? "",
                    commit.Message,
                    string.Join(" ", commit.Parents.Select(p => p.Id.Sha.Substring(0, 7)).ToArray())
                );
            }
        }

        /// <summary>
        /// Lists files changed by one commit. A root commit reports every file as "Added"; other
        /// commits are diffed against their first parent with rename detection, so a merge is
        /// compared with its first parent only. Status is the ChangeKind name, and the old path is
        /// filled only for renames. An unknown SHA yields nothing.
        /// </summary>
        public IEnumerable<(string Script, string Status, string PreviousPath)> GetHistoryFiles(string sha)
        {
            LibGit2Sharp.Commit commit = _repo.Lookup<LibGit2Sharp.Commit>(sha);
            if (commit != null)
            {
                LibGit2Sharp.Commit parent = commit.Parents.FirstOrDefault();

                // For initial commits, get all the tree entries
                if (parent == null)
                {
                    foreach (string path in GetFilesFromTree(commit.Tree))
                    {
                        yield return (path, "Added", null);
                    }
                }
                else
                {
                    LibGit2Sharp.CompareOptions compareOptions = new LibGit2Sharp.CompareOptions
                    {
                        Similarity = LibGit2Sharp.SimilarityOptions.Renames
                    };
                    LibGit2Sharp.TreeChanges changes = _repo.Diff.Compare<LibGit2Sharp.TreeChanges>(parent.Tree, commit.Tree, compareOptions);
                    foreach (LibGit2Sharp.TreeEntryChanges change in changes)
                    {
                        yield return (change.Path, change.Status.ToString(), change.Status == LibGit2Sharp.ChangeKind.Renamed ? change.OldPath : null);
                    }
                }
            }
        }

        /// <summary>
        /// Infers the folder that was renamed into currentFolderPath by the given commit. For
        /// "Tables\New", a rename "Tables/Old/a.sql" to "Tables/New/a.sql" has suffix "a.sql",
        /// leaving prefix "Tables/Old/". Prefixes are grouped case-insensitively and the largest
        /// group wins, but only if it holds at least two renames. The result keeps its trailing
        /// slash, and null means no parent, no commit or no qualifying rename.
        /// </summary>
        internal string DetectFolderRenameSource(string sha, string currentFolderPath)
        {
            LibGit2Sharp.Commit commit = _repo.Lookup<LibGit2Sharp.Commit>(sha);
            LibGit2Sharp.Commit parent = commit?.Parents.FirstOrDefault();
            if (commit == null || parent == null)
            {
                return null;
            }

            LibGit2Sharp.CompareOptions compareOptions = new LibGit2Sharp.CompareOptions
            {
                Similarity = LibGit2Sharp.SimilarityOptions.Renames
            };
            LibGit2Sharp.TreeChanges changes = _repo.Diff.Compare<LibGit2Sharp.TreeChanges>(parent.Tree, commit.Tree, compareOptions);

            // The trailing slash keeps "Tables/New" from also matching "Tables/NewOther/x.sql".
            string normalizedFolder = currentFolderPath.Replace("\\", "/").TrimEnd('/') + "/";
            var folderGroups = changes
                .Where(c => c.Status == LibGit2Sharp.ChangeKind.Renamed &&
                            c.Path.StartsWith(normalizedFolder, StringComparison.OrdinalIgnoreCase) &&
                            !c.OldPath.StartsWith(normalizedFolder, StringComparison.OrdinalIgnoreCase))
                .Select(c =>
                {
                    string suffix = c.Path.Substring(normalizedFolder.Length);
                    // Drops renames whose file part changed too, since no common folder prefix can
                    // be derived from them.
                    if (!c.OldPath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        return (null as string);
                    }

                    int prefixLength = c.OldPath.Length - suffix.Length;
                    // A zero prefix length means the file moved up from the repository root, which
                    // is not treated as a folder rename.
                    return prefixLength > 0 ? c.OldPath.Substring(0, prefixLength) : (null as string);
                })
                .Where(folder => folder != null)
                .GroupBy(folder => folder, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .FirstOrDefault();

            // A single renamed file is not taken as evidence of a folder rename.
            if (folderGroups == null || folderGroups.Count() < 2)
            {
                return null;
            }

            return folderGroups.Key;
        }

        /// <summary>
        /// Builds paged history for a folder across folder renames. It reads the current name,
        /// recovers when a later page under the current name is empty, then repeatedly checks
        /// whether the oldest commit so far renamed the folder and continues under the old name
        /// from that commit's parent. Results are de-duplicated by short SHA. With count 50, 30
        /// hits under "Tables/New" and a rename from "Tables/Old/", up to 20 more come from
        /// "Tables/Old".
        /// </summary>
        public List<(string Sha, DateTimeOffset Date, string Author, string Comment, string Parents)> GetHistoryFollowingRenames(string path, int? count, string startingAfterSha = null)
        {
            List<(string Sha, DateTimeOffset Date, string Author, string Comment, string Parents)> history = new List<(string, DateTimeOffset, string, string, string)>();
            HashSet<string> seenShas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string workingPath = (path ?? string.Empty).Replace("\\", "/");
            if (string.IsNullOrEmpty(workingPath))
            {
                // An empty path means whole-repository history, where folder renames do not apply.
                return GetHistory(workingPath, count, startingAfterSha).ToList();
            }

            int? remainingCount = count;
            List<(string Sha, DateTimeOffset Date, string Author, string Comment, string Parents)> commits = GetHistory(workingPath, remainingCount, startingAfterSha).ToList();
            foreach ((string sha, DateTimeOffset date, string author, string comment, string parents) in commits)
            {
                if (seenShas.Add(sha))
                {
                    history.Add((sha, date, author, comment, parents));
                }
            }

            // First-page folder rename recovery: if the current folder name has no commits yet, find the
            // matching rename from the starting commit and load that source-folder history.
            if (commits.Count == 0 && startingAfterSha != null)
            {
                // Handles the case where the cursor commit itself renamed the folder: history
                // continues under the old name from its parent.
                string renameSourcePath = DetectFolderRenameSource(startingAfterSha, workingPath);
                if (renameSourcePath != null)
                {
                    workingPath = renameSourcePath.TrimEnd('/');
                    LibGit2Sharp.Commit renameCommit = _repo.Lookup<LibGit2Sharp.Commit>(startingAfterSha);
                    LibGit2Sharp.Commit renameParent = renameCommit?.Parents.FirstOrDefault();
                    if (renameParent != null)
                    {
                        // Starts from the parent so the rename commit, already shown on the
                        // previous page, is not returned again.
                        commits = GetHistoryReachableFrom(workingPath, remainingCount, renameParent.Id.Sha);
                        foreach ((string sha, DateTimeOffset date, string author, string comment, string parents) in commits)
                        {
                            if (seenShas.Add(sha))
                            {
                                history.Add((sha, date, author, comment, parents));
                            }
                        }
                    }
                }
                else
                {
                    // Walk back through historical renames, starting from the oldest commit of each folder name
                    string candidatePath = workingPath;
                    // Otherwise each earlier folder name is tried in turn: the oldest commit of
                    // the current candidate is checked for a folder rename, and the candidate
                    // becomes the rename source. The loop ends when a candidate yields commits, or
                    // when no oldest commit, rename or parent is found.
                    string oldestCommitSha = GetOldestCommitHashForPath(candidatePath);
                    while (oldestCommitSha != null)
                    {
                        string folderRenameSource = DetectFolderRenameSource(oldestCommitSha, candidatePath);
                        if (folderRenameSource == null)
                        {
                            break;
                        }
                        LibGit2Sharp.Commit oldestCommit = _repo.Lookup<LibGit2Sharp.Commit>(oldestCommitSha);
                        LibGit2Sharp.Commit oldestCommitParent = oldestCommit?.Parents.FirstOrDefault();
                        if (oldestCommitParent == null)
                        {
                            break;
                        }
                        candidatePath = folderRenameSource.TrimEnd('/');
                        // Uses the cursor so this page continues after the commit the caller
                        // already has.
                        commits = GetHistory(candidatePath, remainingCount, startingAfterSha).ToList();
                        if (commits.Count > 0)
                        {
                            workingPath = candidatePath;
                            foreach ((string sha, DateTimeOffset date, string author, string comment, string parents) in commits)
                            {
                                if (seenShas.Add(sha))
                                {
                                    history.Add((sha, date, author, comment, parents));
                                }
                            }
                            break;
                        }
                        // The next oldest commit is searched only among commits reachable from the
                        // rename's parent, and is cached under "path@sha".
                        oldestCommitSha = GetOldestCommitHashForPath(candidatePath, oldestCommitParent.Id.Sha);
                    }
                }
            }

            // Ends when the last batch was empty, the requested count is reached, or no rename or
            // parent is found.
            while (commits.Count > 0)
            {
                // Recomputed from what has been collected so far; a null count means no limit.
                remainingCount = count == null ? null : count - history.Count;
                if (remainingCount.HasValue && remainingCount.Value <= 0)
                {
                    break;
                }

                // In the topological walk the last row is the oldest commit of the batch, where a
                // rename into the folder would be recorded.
                string oldestCommitSha = commits.Last().Sha;
                // Check if there is a folder rename
                string folderRenameSource = DetectFolderRenameSource(oldestCommitSha, workingPath);
                if (folderRenameSource == null)
                {
                    // History simply ends at this folder name
                    break;
                }

                // Found rename
                workingPath = folderRenameSource.TrimEnd('/');
                LibGit2Sharp.Commit renamedFolderCommit = _repo.Lookup<LibGit2Sharp.Commit>(oldestCommitSha);
                LibGit2Sharp.Commit renamedFolderCommitParent = renamedFolderCommit?.Parents.FirstOrDefault();
                if (renamedFolderCommitParent == null)
                {
                    // A rename in a root commit has no earlier history to follow.
                    break;
                }

                // Find commits prior to rename...
                commits = GetHistoryReachableFrom(workingPath, remainingCount, renamedFolderCommitParent.Id.Sha);
                // Add any new results to the resulting history collection 
                foreach ((string sha, DateTimeOffset date, string author, string comment, string parents) in commits)
                {
                    if (seenShas.Add(sha))
                    {
                        history.Add((sha, date, author, comment, parents));
                    }
                }
            }

            return history;
        }

        /// <summary>
        /// Same as GetHistory but uses an explicit fromSha instead of HEAD.
        /// Used internally by GetHistoryFollowingRenames to load commits from before a rename.
        /// </summary>
        private List<(string Sha, DateTimeOffset Date, string Author, string Comment, string Parents)> GetHistoryReachableFrom(string path, int? count, string fromSha)
        {
            LibGit2Sharp.CommitFilter filter = new LibGit2Sharp.CommitFilter
            {
                SortBy = LibGit2Sharp.CommitSortStrategies.Topological,
                IncludeReachableFrom = fromSha
            };

            string normalizedPath = path.Replace("\\", "/");
            IEnumerable<LibGit2Sharp.Commit> commits = normalizedPath != ""
                ? _repo.Commits.QueryBy(normalizedPath, filter).Select(x => x.Commit)
                : _repo.Commits.QueryBy(filter);

            if (count != null)
            {
                commits = commits.Take(count.Value);
            }

            return commits.Select(c => (
                c.Id.ToString(7),
                c.Author.When,
                c.Author.Name ?? "",
                c.Message,
                string.Join(" ", c.Parents.Select(p => p.Id.Sha.Substring(0, 7)))
            )).ToList();
        }

        /// <summary>
        /// Returns the short SHA of the OLDEST commit that touched <paramref name="path"/>,
        /// or null if the path has no history.
        /// Used to bootstrap full-history rename detection for historical renames.
        /// </summary>
        private string GetOldestCommitHashForPath(string path, string fromSha = null)
        {
            // Cache: oldest commit per path is stable once fromSha is fixed
            string cacheKey = fromSha == null ? path : $"{path}@{fromSha}";
            if (_oldestCommitForPathCache.TryGetValue(cacheKey, out string cachedResult))
            {
                return cachedResult;
            }

            LibGit2Sharp.CommitFilter filter = new LibGit2Sharp.CommitFilter
            {
                SortBy = LibGit2Sharp.CommitSortStrategies.Topological
            };
            if (fromSha != null)
            {
                filter.IncludeReachableFrom = fromSha;
            }

            string normalizedPath = path.Replace("\\", "/");
            IEnumerable<LibGit2Sharp.Commit> commits = normalizedPath != ""
                ? _repo.Commits.QueryBy(normalizedPath, filter).Select(x => x.Commit)
                : _repo.Commits.QueryBy(filter);

            // Lazily walk the enumerator, tracking the last element.
            // This avoids .ToList() materializing the entire commit history just to grab the tail.
            string result = null;
            // Walks the whole filtered log; in topological order the last yielded commit is the
            // oldest one touching the path.
            foreach (LibGit2Sharp.Commit commit in commits)
            {
                result = commit.Id.ToString(7);
            }

            // Misses are not cached, so a path without history is walked again on each call.
            if (result != null)
            {
                _oldestCommitForPathCache[cacheKey] = result;
            }

            return result;
        }

        /// <summary>
        /// Looks the path up in the tree of HEAD's tip commit; paths that do not exist there give
        /// false.
        /// </summary>
        public bool FileExists(string path)
        {
            return _repo.Head[path] != null;
        }

        /// <summary>
        /// An empty rootPath lists the whole tree; otherwise only the subtree at rootPath is
        /// listed. A missing commit, a missing path or a path that is not a folder yields nothing.
        /// </summary>
        public IEnumerable<string> GetAllPathsAtCommit(string sha, string rootPath)
        {
            LibGit2Sharp.Commit commit = _repo.Lookup<LibGit2Sharp.Commit>(sha);
            if (commit == null)
            {
                yield break;
            }

            LibGit2Sharp.Tree tree = rootPath == ""
                ? commit.Tree
                : commit[rootPath]?.Target as LibGit2Sharp.Tree;

            if (tree == null)
            {
                yield break;
            }

            foreach (string path in GetBlobPathsFromTree(tree))
            {
                yield return path;
            }
        }

        /// <summary>
        /// Resolves a SHA, abbreviated SHA or revision spec through Lookup first, then a branch
        /// name to its tip, and returns the full SHA. Blank input and lookup errors raised as
        /// LibGit2SharpException give null instead of an exception.
        /// </summary>
        public string TryResolveCommitSha(string revision)
        {
            if (string.IsNullOrWhiteSpace(revision))
            {
                return null;
            }

            try
            {
                // Try raw SHA/refspec lookup first
                LibGit2Sharp.Commit commit = _repo.Lookup<LibGit2Sharp.Commit>(revision);
                if (commit != null)
                {
                    return commit.Sha;
                }

                // Resolve a branch name to its tip commit
                LibGit2Sharp.Branch branch = _repo.Branches[revision];
                return branch?.Tip?.Sha;
            }
            catch (LibGit2Sharp.LibGit2SharpException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns text only when the commit exists and the path names a blob; folders, submodule
        /// links and missing paths give null.
        /// </summary>
        public string GetScriptAtRevision(string sha, string path)
        {
            LibGit2Sharp.Commit commit = _repo.Lookup<LibGit2Sharp.Commit>(sha);
            if (commit != null)
            {
                LibGit2Sharp.TreeEntry entry = commit[path];
                if (entry != null && entry.TargetType == LibGit2Sharp.TreeEntryTargetType.Blob)
                {
                    LibGit2Sharp.Blob blob = (entry?.Target as LibGit2Sharp.Blob);
                    if (blob != null)
                    {
                        return blob.GetContentText();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recurses into subtrees and yields the path of every other entry. The exact type check
        /// applies recursion to plain tree entries only; submodule links have no Tree target and
        /// are yielded as paths.
        /// </summary>
        internal static IEnumerable<string> GetFilesFromTree(LibGit2Sharp.Tree tree)
        {
            foreach (LibGit2Sharp.TreeEntry entry in tree)
            {
                if (entry.GetType() == typeof(LibGit2Sharp.TreeEntry) && entry.Target is LibGit2Sharp.Tree subTree)
                {
                    foreach (string path in GetFilesFromTree(subTree))
                    {
                        yield return path;
                    }
                    continue;
                }
                yield return entry.Path;
            }
        }

        /// <summary>
        /// Same traversal as GetFilesFromTree, used by GetAllPathsAtCommit to list paths under a
        /// tree.
        /// </summary>
        internal static IEnumerable<string> GetBlobPathsFromTree(LibGit2Sharp.Tree tree)
        {
            foreach (LibGit2Sharp.TreeEntry entry in tree)
            {
                if (entry.GetType() == typeof(LibGit2Sharp.TreeEntry) && entry.Target is LibGit2Sharp.Tree subTree)
                {
                    foreach (string path in GetBlobPathsFromTree(subTree))
                    {
                        yield return path;
                    }
                    continue;
                }
                yield return entry.Path;
            }
        }

        /// <summary>
        /// Marks objects whose item-level relative path is matched by git ignore rules, changing
        /// the list in place; objects already ignored are not rechecked. Rules come from the
        /// .gitignore files in the temporary working directory, so CheckOutIgnoreFiles has to run
        /// first for them to apply.
        /// </summary>
        public void FilterIgnored(List<DBObject> data)
        {
            using (Logging.TimedLogOperation perf = new Logging.TimedLogOperation("LibGit2SharpRepo.FilterIgnored", data.Count))
            {
                int skippedCount = 0;
                foreach (DBObject obj in data)
                {
                    if (!obj.IsIgnored)
                    {
                        // get path...
                        string path = _connInfo.GetPathToDepth_Relative(obj, VersionControlSystem.CommitContext_Type.Item);
                        if (_repo.Ignore.IsPathIgnored(path.Replace("\\", "/")))
                        {
                            obj.IsIgnored = true;
                            skippedCount++;
                        }
                    }
                }
                // A message and log entry are produced only when at least one object was newly
                // excluded.
                if (skippedCount > 0)
                {
                    _progress.Info($"Excluded {skippedCount} objects due to .gitignore rules");
                    Logging.ApplicationLog.Debug("CommitExclusionsApplied", Logging.LogPropertyFactory.Exclusions(skippedCount, 0, "GitIgnore"));
                }
            }
        }

        /// <summary>
        /// After a reset the index mirrors the remote branch, so its entries show which .gitignore
        /// files exist. Those are force-checked-out from the configured branch into the temporary
        /// working directory, where ignore checks read them. Empty repositories return early.
        /// </summary>
        public async Task CheckOutIgnoreFiles()
        {
            if (!IsRepoInitialized(_repo))
            {
                //No commits, no files to checkout
                return;
            }
            using (Logging.TimedLogOperation perf = new Logging.TimedLogOperation("LibGit2SharpRepo.CheckOutIgnoreFiles"))
            {
                using (SteadyProgress sp = new SteadyProgress(_progress, _cancellationToken))
                {
                    sp.Report("Looking for gitignore files...", CommitProgressForm.MessageType.Reading, "ABD3694E-CB48-4C0E-9B1A-B60F63481C68");

                    LibGit2Sharp.CheckoutOptions checkoutOptions = new LibGit2Sharp.CheckoutOptions
                    {
                        CheckoutModifiers = LibGit2Sharp.CheckoutModifiers.Force,
                        OnCheckoutProgress = (path, completedSteps, totalSteps) =>
                        {
                            sp.Report($"Looking for gitignore files... {completedSteps}/{totalSteps}", CommitProgressForm.MessageType.Reading, "ABD3694E-CB48-4C0E-9B1A-B60F63481C68");
                        },
                        OnCheckoutNotify = (a, b) =>
                        {
                            return !_cancellationToken.IsCancellationRequested;
                        }
                    };

                    await Task.Run(() =>
                    {
                        // Enumerate up-to-date repo and checkout all .gitignore files
                        // This ensures at least one .gitignore file is present!
                        var paths = _repo.Index
                            .Select(e => e.Path)
                            // Note: not checking out .gitattributes. If file does not exist in ".\" dir and ".\_info\" does, git is confused and uses \info\ (which contains the file)
                            //      in these cases the right file simply needs to be added in .\ dir
                            .Where(p => p == ".gitignore" || p.EndsWith("/.gitignore"))
                            .ToList();
                        // CheckoutPaths is skipped when the branch has no .gitignore files.
                        if (paths.Count > 0)
                        { 
                            _repo.CheckoutPaths(_connInfo.Branch, paths, checkoutOptions);
                        }
                    }, _cancellationToken);
                    
                    // Raised after the background task because the checkout callbacks only stop
                    // libgit2, they do not throw.
                    _cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Force-checks-out the files for the given objects from the configured branch into the
        /// temporary working directory. An item-level checkout that leaves the working directory
        /// empty is repeated once at type level to bring in the folder structure. The attribute
        /// makes the access-violation catch effective on .NET Framework.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public async Task CheckOutFiles(List<DBObject> data, VersionControlSystem.CommitContext_Type commitContext)
        {
            if (!IsRepoInitialized(_repo))
            {
                //No commits, no files to checkout
                return;
            }
            using (Logging.TimedLogOperation perf = new Logging.TimedLogOperation("LibGit2SharpRepo.CheckOutFiles", data.Count))
            {
                using (SteadyProgress sp = new SteadyProgress(_progress, _cancellationToken))
                {
                    sp.Report("Checking out files...", CommitProgressForm.MessageType.Reading, "ABD3694D-CB48-4C0E-9B1A-B60F63481C68");

                    // Get vcs paths
                    List<string> filePaths = await Task.Run(() =>
                        data
                        .Select(x => _connInfo.GetPathToDepth_Relative(x, commitContext))
                        .Distinct()
                        .ToList());
                    _cancellationToken.ThrowIfCancellationRequested();

                    if (Settings.CurrentSettings.GitAlwaysNormalizeLineEndings)
                    {
                        try
                        {
                            // Writes core.autocrlf to the clone's local config before checkout so
                            // line-ending conversion applies to the files written next.
                            _repo.Config.Set("core.autocrlf", true, LibGit2Sharp.ConfigurationLevel.Local);
                        }
                        catch (AccessViolationException e)
                        {
                            throw new Exception("Memory access violation", e);
                        }
                    }

                    LibGit2Sharp.CheckoutOptions options = new LibGit2Sharp.CheckoutOptions
                    {
                        CheckoutModifiers = LibGit2Sharp.CheckoutModifiers.Force,
                        OnCheckoutProgress = (path, completedSteps, totalSteps) =>
                        {
                            sp.Report($"Checking out files... {completedSteps}/{totalSteps}", CommitProgressForm.MessageType.Reading, "ABD3694D-CB48-4C0E-9B1A-B60F63481C68");
                        },
                        OnCheckoutNotify = (a, b) =>
                        {
                            return !_cancellationToken.IsCancellationRequested;
                        }
                    };

                    await Task.Run(() =>
                    {
                        // An empty relative path stands for the whole scope, so the full tree of
                        // the branch tip is checked out instead of individual paths.
                        if (filePaths.SingleOrDefault(x => x == "") != null)
                        {
                            // Empty string path detected
                            // Checkout all files from tip of repo
                            LibGit2Sharp.Tree tree = (_repo.Lookup(_connInfo.Branch) as LibGit2Sharp.Commit)?.Tree;
                            _repo.Checkout(tree, null, options);
                        }
                        else
                        {
                            // Files already added to the index will not be checked out - thus the below hack
                            List<string> filePathsForwardSlash = filePaths.Select(x => x.Replace("\\", "/")).ToList();
                            // Adds index entries that match a requested path only when ignoring
                            // case: requesting "Tables/Foo" also adds "tables/Foo.sql", but not
                            // "Tables/Foo.sql", which is already covered by the exact path.
                            filePaths.AddRange(_repo.Index.Select(x => x.Path).Where(x => filePathsForwardSlash.Any(p => x.ToLower().StartsWith(p.ToLower()) && !x.StartsWith(p))));
                            
                            // .gitignore Always Checks out (in case exclusions are lost)
                            //      We do this in a way to minimize use of Index.Select
                            List<string> ignoreFiles = _repo.Index
                                .Select(e => e.Path)
                                .Where(p => p == ".gitignore" || p.EndsWith("/.gitignore"))
                                .ToList();
                            // Except avoids adding the same .gitignore path twice when it was
                            // already requested.
                            filePaths.AddRange(ignoreFiles.Except(filePaths));

                            _repo.CheckoutPaths(_connInfo.Branch, filePaths, options);
                        }

                    }, _cancellationToken);
                    // The recursive call uses Type context, so it cannot trigger this branch
                    // again.
                    if (commitContext == VersionControlSystem.CommitContext_Type.Item && !Alphaleonis.Win32.Filesystem.Directory.EnumerateFiles(WorkingDirectoryPath, Alphaleonis.Win32.Filesystem.DirectoryEnumerationOptions.Recursive).Any())
                    {
                        // The repo is empty, we always need to bring in the types files to maintain the folder structure
                        await CheckOutFiles(data, VersionControlSystem.CommitContext_Type.Type);
                    }
                    _cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Stages, commits and pushes in that order. Paths are first aligned with the index's
        /// letter case, files still in the database are added, and files no longer there are
        /// removed; the index is written before the commit. The same signature is used as author
        /// and committer, and the current HEAD branch is pushed.
        /// </summary>
        public void CommitFiles(List<VCSFile> files, string logMessage)
        {
            using (Logging.TimedLogOperation perf = new Logging.TimedLogOperation("LibGit2SharpRepo.CommitFiles", files.Count))
            {
                using (SteadyProgress sp = new SteadyProgress(_progress, _cancellationToken))
                {
                    // Add/Remove files to stage
                    using (SteadyProgress.ICounter counter = sp.GetCounter(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Staging changes... {0}"), files.Count))
                    {
                        EnsureCaseMatchesIndex(_repo, files);

                        List<string> skippedIgnored = new List<string>();
                        files.Where(x => x.IsInDB).ToList().ForEach(x =>
                        {
                            // An ignored path is skipped only if it is not tracked yet; a file
                            // already in the index, compared ignoring case, is staged even when
                            // ignored.
                            if (_repo.Ignore.IsPathIgnored(x.RelPath_FwdSlash) && !_repo.Index.Any(e => e.Path.Equals(x.RelPath_FwdSlash, StringComparison.OrdinalIgnoreCase)))
                            {
                                skippedIgnored.Add(x.RelPath_FwdSlash);
                                counter.Increment();
                                return;
                            }
                            _repo.Index.Add(x.RelPath_FwdSlash);
                            counter.Increment();
                            _cancellationToken.ThrowIfCancellationRequested();
                        });
                        // Reports one skipped file by name and several by count, so long lists do
                        // not flood the progress log.
                        if (skippedIgnored.Count == 1)
                        {
                            sp.Report(CommitProgressForm.ProgressLog.Warn($"Skipped {skippedIgnored[0]} (matched .gitignore)"));
                        }
                        else if (skippedIgnored.Count > 1)
                        {
                            sp.Report(CommitProgressForm.ProgressLog.Warn($"Skipped {skippedIgnored.Count} files (matched .gitignore)"));
                        }
                        // Removal uses the possibly case-corrected path so it hits the entry the
                        // index knows.
                        files.Where(x => !x.IsInDB).ToList().ForEach(x =>
                        {
                            _repo.Index.Remove(x.RelPath_FwdSlash);
                            counter.Increment();
                            _cancellationToken.ThrowIfCancellationRequested();
                        });
                        // Persists the staged changes to the temporary index file before the
                        // commit reads it.
                        _repo.Index.Write();
                    }

                    perf.LogSegment("Stage", files.Count);
                    _cancellationToken.ThrowIfCancellationRequested();

                    // Commit all to HEAD
                    using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Preparing, "Building commit... {0}")))
                    {
                        Signature sig = GetSignature();
                        _repo.Commit(
                            logMessage,
                            sig,
                            sig,
                            new LibGit2Sharp.CommitOptions { AllowEmptyCommit = false }
                            );
                        _cancellationToken.ThrowIfCancellationRequested();
                    }

                    perf.LogSegment("Commit", files.Count);
                    _cancellationToken.ThrowIfCancellationRequested();

                    // Push to remote
                    LibGit2Sharp.Branch headBranch = GetHeadBranchOrThrow(_repo);
                    Push(sp, headBranch);

                    perf.LogSegment("Push", files.Count);
                }
            }
        }
        
        /// <summary>
        /// Windows' NTFS filesystem is case-INSENSITIVE while Git is case-SENSITIVE.
        /// Ensure the componenets that will be staged from local match the case known
        /// to Git. This prevents a phantom deleted file getting staged from the index
        /// after it was already staged + force added by LibGit2Sharp.
        /// </summary>
        public void EnsureCaseMatchesIndex(LibGit2Sharp.IRepository _repo, List<VCSFile> files)
        {
            // Keyed by lower-cased path; when the index holds several case variants, the first one
            // met wins.
            Dictionary<string, string> indexPaths = _repo.Index
                .Select(entry => entry.Path)
                .GroupBy(path => path.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First());

            foreach (VCSFile x in files)
            {
                string localRel = x.RelPath_FwdSlash;
                string lowerKey = localRel.ToLowerInvariant();

                // Paths unknown to the index, such as new files, only get their folder segments
                // aligned with existing folders.
                if (!indexPaths.TryGetValue(lowerKey, out string actualIndexPath))
                {
                    // Existing directory-path normalization
                    string normalized = FindCaseCorrectedPathForDirectories(localRel, indexPaths.Values);
                    if (normalized != localRel)
                    {
                        x.Override_RelPath_FwdSlash(normalized);
                    }
                    continue;
                }

                // Equal lower-cased keys imply the same segment count, so only the casing of
                // segments can differ here.
                if (actualIndexPath != localRel)
                {
                    string[] localSegments = localRel.Split('/');
                    string[] indexSegments = actualIndexPath.Split('/');

                    // Determine what specifically differs
                    string localFileName = localSegments.Last();
                    string indexFileName = indexSegments.Last();
                    bool fileNameMatchesExact = localFileName.Equals(indexFileName, StringComparison.Ordinal);
                    bool folderPathMatchesExact = DirectoriesMatchExact(localSegments, indexSegments);

                    if (!fileNameMatchesExact && folderPathMatchesExact)
                    {
                        // Folders match, only the file name case changed.
                        // Remove the old-cased entry so the file is staged under its local name.
                        _repo.Index.Remove(actualIndexPath);
                    }
                    else if (fileNameMatchesExact && !folderPathMatchesExact)
                    {
                        // File name matches, but the folders have different letter casing.
                        // Use the path exactly as known to the index.
                        x.Override_RelPath_FwdSlash(actualIndexPath);
                    }
                    else if (!fileNameMatchesExact && !folderPathMatchesExact)
                    {
                        // Both the file name and the folders differ in case.
                        // Take the local file name, but wrap it inside the folder casing obtained from the INDEX.
                        IEnumerable<string> forwardedParentPath = indexSegments.Take(indexSegments.Length - 1);
                        string forwardedFileName = localFileName;
                        IEnumerable<string> mutatedTarget = forwardedParentPath.Append(forwardedFileName);
                        string mixedCasedTargetPath = string.Join("/", mutatedTarget);
                        x.Override_RelPath_FwdSlash(mixedCasedTargetPath);
                        _repo.Index.Remove(actualIndexPath);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the index path sharing the longest run of leading folders with the local path,
        /// ignoring case, and takes those folders' casing from the index. Example:
        /// "tables/dbo/new.sql" against "Tables/DBO/old.sql" matches two folders and gives
        /// "Tables/DBO/new.sql". Ties keep the first index path found, and with no match the path
        /// is returned unchanged.
        /// </summary>
        private string FindCaseCorrectedPathForDirectories(string originalPath, IEnumerable<string> allIndexPaths)
        {
            string[] originalSegments = originalPath.Split('/');
            // A root-level file has no folders to align.
            if (originalSegments.Length <= 1) return originalPath;

            string fileName = originalSegments[originalSegments.Length - 1];
            string[] originalDirs = originalSegments.Take(originalSegments.Length - 1).ToArray();

            IEnumerable<string> bestAlignment = originalDirs;
            int highestMatchCount = 0;

            foreach (string indexPath in allIndexPaths)
            {
                string[] indexSegments = indexPath.Split('/');
                // Root-level index entries carry no folder casing to borrow.
                if (indexSegments.Length <= 1) continue;

                string[] indexDirs = indexSegments.Take(indexSegments.Length - 1).ToArray();

                int matchCount = 0;
                int minLength = Math.Min(originalDirs.Length, indexDirs.Length);
                for (int i = 0; i < minLength; i++)
                {
                    if (originalDirs[i].Equals(indexDirs[i], StringComparison.OrdinalIgnoreCase))
                    {
                        matchCount++;
                    }
                    else
                    {
                        break; // Chain diverges
                    }
                }

                if (matchCount > highestMatchCount)
                {
                    highestMatchCount = matchCount;
                    // Re-compile folder path: matched Index case up to divergence point + unmatched local remainder
                    string[] compiledDirs = new string[originalDirs.Length];
                    for (int i = 0; i < highestMatchCount; i++)
                    {
                        compiledDirs[i] = indexDirs[i];
                    }
                    for (int i = highestMatchCount; i < originalDirs.Length; i++)
                    {
                        compiledDirs[i] = originalDirs[i];
                    }
                    bestAlignment = compiledDirs;
                }
            }

            return string.Join("/", bestAlignment) + "/" + fileName;
        }

        /// <summary>
        /// Compares every segment except the file name, ordinally; a different segment count counts
        /// as a mismatch.
        /// </summary>
        private bool DirectoriesMatchExact(string[] localSegments, string[] indexSegments)
        {
            if (localSegments.Length != indexSegments.Length)
            {
                return false;
            }

            for (int i = 0; i < localSegments.Length - 1; i++)
            {
                if (!localSegments[i].Equals(indexSegments[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Pushes the given branch with credentials and certificate checks, reporting pack and
        /// transfer progress; every callback returns false on cancellation, which stops the push.
        /// OnPushStatusError throws, so a ref the server rejects fails the push instead of passing
        /// silently. The login success callback runs only after the push returned.
        /// </summary>
        private void Push(SteadyProgress sp, LibGit2Sharp.Branch headBranch)
        {
            using (sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Sending, "Pushing to remote... {0}")))
            {
                LibGit2Sharp.PushOptions options = new LibGit2Sharp.PushOptions
                {
                    CredentialsProvider = GetGitCredentialProvider(_parentWindow, _connInfo, out Action RegisterLoginSuccess),
                    OnPushStatusError = pushStatusErrors =>
                    {
                        throw new Exception($"Error pushing: {pushStatusErrors.Message} ({pushStatusErrors.Reference})");
                    },
                    OnPackBuilderProgress = (stage, current, total) =>
                    {
                        sp.Progress($"{stage} ({current}/{total})", "AD00FDBD-F9F7-4D98-A9AE-2DC4F2B29C49");
                        return !_cancellationToken.IsCancellationRequested;
                    },
                    OnNegotiationCompletedBeforePush = x =>
                    {
                        return !_cancellationToken.IsCancellationRequested;
                    },
                    OnPushTransferProgress = (current, total, bytes) =>
                    {
                        sp.Progress($"Sent {bytes} bytes ({current}/{total} objects)", "58960094-64C7-4E5E-991D-0C412346A3DA");
                        return !_cancellationToken.IsCancellationRequested;
                    },
                    CertificateCheck = CertificateChecker.LibGit2SharpHandler
                };
                try
                {
                    _repo.Network.Push(headBranch, options);
                    RegisterLoginSuccess();
                }
                catch (InvalidOperationException e)
                {
                    // Unable to connect error. Invalid username and password combination?
                    ExceptionHandler.Log(e, "repo.Network.Push", includeInMetric: false);
                    // Logged without counting in metrics, then replaced by a generic message for
                    // the user.
                    throw new Exception("Unable to connect");
                }
                catch (LibGit2Sharp.UserCancelledException e)
                {
                    // A certificate rejection arrives as a user cancellation and is rethrown as
                    // CertificateRejectedException.
                    if (e.Message == new CertificateRejectedException().Message)
                    {
                        throw new CertificateRejectedException();
                    }
                }
            }
        }

        #region No-Throw Test Methods

        /// <summary>
        /// Tests a connection by starting a bare clone into a unique suffixed folder and aborting
        /// it as soon as transfer data or a percentage progress line arrives. Reaching that point
        /// means the remote accepted the credentials. Every outcome is returned as a TestResponse
        /// instead of thrown: cancellation as a timeout, anything else as the caught exception.
        /// </summary>
        public async static Task<VersionControlSystem.TestResponse> RunAbortedClone(IWin32Window parentWindow, ConnectionInfo connInfo)
        {
            try
            {
                using (new Logging.TimedLogOperation("LibGit2SharpRepo.RunAbortedClone"))
                {
                    // Limit Test Requests to 30 sec
                    var testCancellationToken = new CancellationTokenSource(new TimeSpan(0, 0, 30)); // 30s timeout

                    // Hide test attempts
                    string tempFolderSuffix = $"_con_test_{Guid.NewGuid().ToString()}";
                    connInfo.DeleteCheckoutDirectory(tempFolderSuffix);
                    CloneOptions options = new CloneOptions
                    {
                        IsBare = true,
                        Checkout = false,
                        FetchOptions =
                        {
                            CredentialsProvider = GetGitCredentialProvider(parentWindow, connInfo, out Action RegisterLoginSuccess),
                            OnTransferProgress = progress =>
                            {
                                // Returning false on the first transfer callback aborts the clone
                                // as soon as objects start arriving.
                                return false;
                            },
                            OnProgress = serverProgressOutput =>
                            {
                                // Aborts once the server reports progress with a percentage; a
                                // null message keeps the clone going.
                                return !(serverProgressOutput?.Contains("%") ?? false);
                            },
                            CertificateCheck = CertificateChecker.LibGit2SharpHandler
                        },
                        BranchName = string.IsNullOrEmpty(connInfo.Branch) ? null : connInfo.Branch,
                    };

                    try
                    {
                        await Task.Run(() => Repository.Clone(connInfo.VersionControlUrl, connInfo.GetCheckoutPath(tempFolderSuffix), options), testCancellationToken.Token);
                    }
                    catch (LibGit2Sharp.UserCancelledException e)
                    {
                        if (e.Message == new CertificateRejectedException().Message)
                        {
                            throw new CertificateRejectedException();
                        }
                    }

                    // Reached after a normal clone or an expected abort, so the credentials are
                    // registered as working.
                    RegisterLoginSuccess();
                    // Deletes the partial test clone so no leftover folder remains under the
                    // checkout path.
                    connInfo.DeleteCheckoutDirectory(tempFolderSuffix);

                    return new VersionControlSystem.TestResponse(true);
                }
            }
            catch (OperationCanceledException)
            {
                return new VersionControlSystem.TestResponse(false, new TimeoutException("Wait operation timed out"));
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "RunAbortedClone", includeInMetric: false);
                return new VersionControlSystem.TestResponse(false, e);
            }
        }

        #endregion
    }
}
