/*
 * Connects the app to Git repositories over HTTPS: it checks that a remote is reachable, rewrites
 * clone URLs into an HTTPS form, commits database objects and reads repository files back for
 * those objects. A commit runs in a fixed order. It opens the repository, adds static data tables
 * to the data, then applies exclusions and ignore rules. Next it checks out the matching files,
 * loads the scripts from the database and finds the changed files. It then asks for a message,
 * writes the selected files and commits them. The connection settings and database context come
 * from the base class, and `CommitSuccessContext` is set once a commit pass finishes.
 */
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
    /// <summary>
    /// Git version of `VersionControlSystem`; every repository operation here is handed to
    /// `LibGit2SharpRepo`.
    /// </summary>
    class Git : VersionControlSystem
    {
        /// <summary>
        /// Only HTTPS can be tested; any other protocol gets a failed `TestResponse` holding a
        /// `NotImplementedException` instead of throwing. The clone is retried while it fails with
        /// a LibGit2Sharp "404", the URL is a GitHub cloud repo whose organisation denies the app,
        /// and the user agrees to the access prompt. Each pass checks all of these again, so the
        /// loop ends as soon as one no longer holds, for example when the user declines.
        /// </summary>
        public async static Task<TestResponse> TestConnection(string url, ConnectionInfo.Protocol_Type protocol, IWin32Window parentWindow, bool enableOAuth = true)
        {
            var connInfo = new ConnectionInfo(url, VCS_Type.Git, protocol);
            connInfo.EnableOAuth = enableOAuth;

            if (connInfo.Protocol != ConnectionInfo.Protocol_Type.HTTPS)
                return new TestResponse(false, new NotImplementedException("Protocol not yet supported"));

            var matched = await LibGit2SharpRepo.RunAbortedClone(parentWindow, connInfo);

            while (matched.Exception is LibGit2Sharp.LibGit2SharpException && matched.Exception.Message.Contains("404") && await UrlIsGitHubCloudRepoWithUnapprovedAppOrg(url) && ShouldPromptForOrgAccess(url))
            {
                matched = await LibGit2SharpRepo.RunAbortedClone(parentWindow, connInfo);
            }

            return matched;
        }
        /// <summary>
        /// Returns false for a URL that is not absolute or not GitHub cloud. An Octokit
        /// `AuthorizationException` is logged and also treated as false, while any other exception
        /// reaches the caller.
        /// </summary>
        internal static async Task<bool> UrlIsGitHubCloudRepoWithUnapprovedAppOrg(string url)
        {
            try
            {
                return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && GitHubTroubleshooter.IsGitHubCloud(uri)
                    && (await GitHubTroubleshooter.GetRepoAccessRestriction(uri).ConfigureAwait(false)) == GitHubTroubleshooter.RepoAccessRestriction.OrgDeniedAppAccess;
            }
            catch (Octokit.AuthorizationException ex)
            {
                // ignore this
                ExceptionHandler.Log(ex, "GitHubOrgCheck");
                return false;
            }
        }
        /// <summary>
        /// A URL that does not parse as absolute gives false without showing any prompt.
        /// </summary>
        internal static bool ShouldPromptForOrgAccess(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && GitHubTroubleshooter.PromptForOrgAccess(uri);
        }
        public Git(ConnectionInfo connectionInfo, Database.DatabaseContext dbCtx) : base(connectionInfo, dbCtx)
        {
        }

        public static Task<bool> ValidLocalRepoExists(ConnectionInfo connectionInfo)
        {
            return LibGit2SharpRepo.ValidLocalRepoExists(connectionInfo);
        }

        public static string CleanRepoPath(string url, ConnectionInfo.Protocol_Type protocol)
        {
            if (protocol != ConnectionInfo.Protocol_Type.HTTPS)
                throw new NotImplementedException("Protocol not yet supported");

            url = url.Trim();

            if (url.StartsWith("git clone"))
            {
                url = url.Substring("git clone".Length).Trim();
            }

            // The test looks only at the end of the string, but `Replace` rewrites every "/trunk/"
            // in it.
            if (url.EndsWith("/trunk/"))
                url = url.Replace("/trunk/", "/");

            url = url.Replace("file:///", "");
            url = url.Replace("file://", "");

            url = url.Replace("://www.github.com", "://github.com");


            url = url.Replace("ssh+git://", "git://");
            url = url.Replace("ssh://", "https://");
            url = url.Replace("git://github.com", "https://github.com");
            if (url.Length > 7)
            {
                var badColonPos = url.IndexOf(":/", 7);
                if (badColonPos > 0)
                {
                    url = url.Substring(0, badColonPos) + url.Substring(badColonPos + 1);
                }
            }

            #region VS SSH Repo

            // https://{instance}/{collection}/{project}/_git/{repository}


            var sshVsFragment = "@vs-ssh.visualstudio.com:v3/";
            if (url.Contains(sshVsFragment))
            {
                var instStart = url.IndexOf(sshVsFragment) + sshVsFragment.Length;
                var instance = url.Substring(instStart, url.IndexOf("/", instStart) - instStart);
                var collStart = instStart + instance.Length + 1;
                var collection = url.Substring(collStart, url.IndexOf("/", collStart) - collStart);
                var projStart = collStart + collection.Length + 1;
                var project = url.Substring(projStart);

                url = $"https://{instance}.visualstudio.com/{collection}/_git/{project}";
            }

            #endregion

            #region VSO Repo

            // https://dev.azure.com/{organization}/{project}/_git/{repository}
            // git@ssh.dev.azure.com:v3/{organization}/{project}/{repository}

            var vsoFragment = "git@ssh.dev.azure.com:v3/";
            if (url.Contains(vsoFragment))
            {
                int orgStart = url.IndexOf(vsoFragment) + vsoFragment.Length;
                var organization = url.Substring(orgStart, url.IndexOf("/", orgStart) - orgStart);
                var projStart = orgStart + organization.Length + 1;
                var project = url.Substring(projStart, url.IndexOf("/", projStart) - projStart);
                int repoStart = projStart + project.Length + 1;
                var repository = url.Substring(repoStart);

                url = $"https://dev.azure.com/{organization}/{project}/_git/{repository}";
            }

            #endregion

            // ssh git format:
            // git@bitbucket.org:domain/project.git
            // git@gitlab.com/project/package.git
            // git@github.com:organization/repository.git

            url = ConvertSshColonUrlToHttps(url, "bitbucket.org");
            url = ConvertSshColonUrlToHttps(url, "gitlab.com");
            url = ConvertSshColonUrlToHttps(url, "github.com");

            string ConvertSshColonUrlToHttps(string s, string domain)
            {
                var prefix = $"git@{domain}:";
                if (s.Contains(prefix))
                {
                    int orgStart = s.IndexOf(prefix) + prefix.Length;
                    var organization = s.Substring(orgStart, s.IndexOf("/", orgStart) - orgStart);
                    var projStart = orgStart + organization.Length + 1;
                    var project = s.Substring(projStart);

                    s = $"https://{domain}/{organization}/{project}";
                }

                return s;
            }

            var protocolEnd = url.IndexOf(":");

            if (protocolEnd < 1 || protocolEnd > 7)
            {
                if (!url.StartsWith(@"\") && !url.StartsWith("/")) // if it's a UNC path, don't try to do anything to it
                    url = "https://" + url;
            }

            return url.Trim();
        }

        /// <summary>
        /// `progressOutcome` records how the run ended, and the `finally` block turns it into the
        /// progress window's final state. The troubleshooting details hold at most 20 script paths
        /// plus the full item count.
        /// </summary>
        internal override async Task CommitAsync(List<DBObject> data, CommitContext_Type context, CommitWorkflowMode workflowMode = CommitWorkflowMode.Commit)
        {
            var sw = Stopwatch.StartNew();
            var perf = new TimedLogOperation("CommitPerformance");
            var (progress, cancellationToken, window) = await this.InitializeCommit();
            MessageType? progressOutcome = null;
            var troubleshootingInfo = new AdditionalInformation
            {
                Items = data.Take(20).Select(x => x.ScriptPath).ToList(),
                ItemCount = data.Count
            };
            try
            {
                // A request cancelled before the repository opens still passes through `finally`,
                // so the window is closed as not successful and the completion event still fires.
                if (cancellationToken.IsCancellationRequested)
                {
                    progress.Aborted("Commit cancelled");
                    progressOutcome = MessageType.Cancel;
                    return;
                }

                using (var repo = await Task.Run(async () => await LibGit2SharpRepo.Open(_connectionInfo, progress, cancellationToken, window)))
                {
                    List<VCSFile> changedFiles = await ErrorDialog.Try(async () =>
                    {
                        var repoPath = repo.WorkingDirectoryPath;

                        // Static data tables are added before the exclusions run, so the
                        // exclusions also apply to them. Ignore files are checked out before
                        // `FilterIgnored` so their rules are in place.
                        IncludeStaticDataTables(data, _connectionInfo, progress, cancellationToken);

                        var allDbObjects = await Task.Run(() => ApplyExclusions(data));

                        await repo.CheckOutIgnoreFiles();
                        repo.FilterIgnored(allDbObjects);

                        // The checkout task starts here but is awaited only after the database
                        // scripts load, so the two can overlap. It must finish before
                        // `GetVcsFileObjects` builds the file list from the working directory.
                        var loadedDbObjectFilesOnRepo = repo.CheckOutFiles(allDbObjects, context);
                        await LoadScriptsFromDatabase(allDbObjects);

                        await loadedDbObjectFilesOnRepo;

                        var localVcsFiles = GetVcsFileObjects(allDbObjects, repoPath);

                        return await FindChangesInDirectory(repoPath, localVcsFiles, context);

                    }, ErrorContext.Repository, window, troubleshootingInfo);

                    perf.LogSegment("Check for changes", count: changedFiles.Count());

                    var (keepWindowOpen, committed, unselectedFiles) = await CommitChangesAsync(sw, perf, progress, window, troubleshootingInfo, repo, changedFiles, cancellationToken, workflowMode);
                    CommitSuccessContext = new CommitSuccessContext(workflowMode, unselectedFiles, keepWindowOpen);

                    // A commit gives Complete. Having nothing to commit gives Info, so the window
                    // does not report success.
                    progressOutcome = committed ? MessageType.Complete : MessageType.Info;
                }
            }
            catch (OperationCanceledException)
            {
                // Sets Cancel only if no outcome was recorded yet, then rethrows so callers still
                // see the cancellation.
                progressOutcome ??= MessageType.Cancel;

                throw;
            }
            catch (Exception)
            {
                progress.Report("Commit failed", MessageType.Error);

                progressOutcome = MessageType.Error;
                throw;
            }
            finally
            {
                // Success is reported only for Complete; cancelled, failed, empty and early-exit
                // runs all report false.
                progress.Finished(progressOutcome == MessageType.Complete, this);
                perf.Dispose();

                await InvokeOnGitCommitCompleted();
            }

            // Returns whether the window stays open (the dialog's escape flag), whether a commit
            // happened, and the changed files the user did not select.
            async Task<(bool keepWindowOpen, bool committed, List<VCSFile> unselectedFiles)> CommitChangesAsync(Stopwatch sw, TimedLogOperation perf, IProgress<CommitProgressForm.ProgressLog> progress, IWin32Window window, AdditionalInformation troubleshootingInfo, LibGit2SharpRepo repo, List<VCSFile> changedFiles, CancellationToken cancellationToken, CommitWorkflowMode currentWorkflowMode)
            {
                // With no changes, the dialog is never shown and the result is (false, false,
                // empty).
                if (changedFiles.Count == 0)
                {
                    progress.Info("Object(s) unchanged; operation aborted");
                    ApplicationLog.Debug("CommitNoChanges", LogPropertyFactory.CommitSummary(changedFiles, sw.Elapsed));
                    return (false, false, new List<VCSFile>());
                }

                cancellationToken.ThrowIfCancellationRequested();

                progress.Preparing("Opening message dialog...");
                ApplicationLog.Trace("CommitMessagePrompt", LogPropertyFactory.CommitSummary(changedFiles, sw.Elapsed));
                // The stopwatch restarts after the dialog, so the success log times only the write
                // and commit and not the time the user spent typing.
                var (logMessage, selectedFiles, escaped) = await GetLogMessage(_dbCtx, changedFiles, null, currentWorkflowMode);
                sw.Restart();

                perf.LogSegment("Get message", count: changedFiles.Count);
                cancellationToken.ThrowIfCancellationRequested();

                await ErrorDialog.Try(async () =>
                {
                    // The repository is reset before the selected files are written, so only this
                    // pass's changes are committed. An empty commit is logged with the selected
                    // count, shown in the progress window and rethrown.
                    await repo.Reset();

                    await ExecuteFileChanges(selectedFiles);

                    try
                    {
                        await Task.Run(() => repo.CommitFiles(selectedFiles, logMessage));
                    }
                    catch (LibGit2Sharp.EmptyCommitException ex)
                    {
                        ExceptionHandler.Warn(ex, "git-empty-commit", selectedFiles.Count.ToString());
                        progress.Report(ex.Message, MessageType.Error);
                        throw;
                    }


                }, ErrorContext.VCS, window, troubleshootingInfo).RunOnBackgroundThread();

                perf.LogSegment("Write", count: selectedFiles.Count);
                cancellationToken.ThrowIfCancellationRequested();
                progress.Report("Commit successful", MessageType.Complete);
                ApplicationLog.Info("CommitSuccess", LogPropertyFactory.CommitSummary(selectedFiles, sw.Elapsed));
                Settings.RecordCommit();

                // The unselected files are those in `changedFiles` but not in `selectedFiles`;
                // they are kept in `CommitSuccessContext`.
                return (escaped, true, changedFiles.Except(selectedFiles).ToList());
            }
        }

        /// <summary>
        /// Checks out the objects' files in Item context, builds one `VCSFile` per object under the
        /// working directory, and loads their contents while a constant progress indicator shows
        /// "Reading files...". Cancellation is passed to both the open and the load.
        /// </summary>
        internal override async Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<CommitProgressForm.ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null)
        {
            using (var repo = await LibGit2SharpRepo.Open(_connectionInfo, progress, cancellationToken, parentWindow))
            {
                await repo.CheckOutFiles(data, CommitContext_Type.Item);

                using (var sp = new SteadyProgress(progress, cancellationToken))
                using (var throbber = sp.GetConstantThrobber(new CommitProgressForm.ProgressLog(MessageType.Reading, "Reading files... {0}", null)))
                {
                    var files = new List<VCSFile>(data.Select(x => new VCSFile(_connectionInfo, x, repo.WorkingDirectoryPath)));

                    await VCSFile.LoadAllRepoScriptsAsync(files, cancellationToken);

                    return files;
                }
            }
        }
        public override void Dispose()
        {
        }
    }
}
