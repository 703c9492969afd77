/*
 * Implements the Subversion operations through one SvnClient held for the object's lifetime.
 * History, changed files and script reads go straight to repository URLs. Commits go through a
 * local working copy: CheckOut creates or updates it, changes are found and written there, and
 * CommitWorkingCopy schedules additions and deletions before committing. The repository root is
 * looked up once and cached for the paths that the log returns. Dispose releases the client.
 */
using SharpSvn;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Troubleshooting;
using WelraVex.Utils;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.VCS
{
	/// <summary>
	/// The Subversion backend, through SharpSvn: commit from a working copy, history, files and scripts at a revision, locks.
	/// </summary>
	internal class Subversion : VersionControlSystem
	{
		/// <summary>
		/// Every method of this instance uses this one client, and it is disposed only in Dispose.
		/// </summary>
		private readonly SvnClient _client = new SvnClient();
		/// <summary>
		/// Null until RepositoryRoot is first read, and never reset afterwards.
		/// </summary>
		private Uri _repositoryRoot;

		public Subversion(ConnectionInfo connectionInfo, DatabaseContext dbCtx) : base(connectionInfo, dbCtx)
		{
		}

		public sealed record HistoryEntry(long Revision, DateTime Time, string Author, string Subject);

		/// <summary>The connection's URL followed by a connection-relative path.</summary>
		private Uri ToUri(string relativePath)
		{
			// Backslashes become slashes and outer slashes are trimmed, so "\Db\Tables\" is
			// appended as "Db/Tables" below the connection URL. A null path is treated as empty.
			return _connectionInfo.GetVersionControlUri()
				.EnsureTrailingSlash()
				.AppendSubfolderSafely((relativePath ?? string.Empty).Replace('\\', '/').Trim('/'));
		}

		/// <summary>The repository root; paths in the log ("/trunk/...") are relative to it.</summary>
		private Uri RepositoryRoot
		{
			get
			{
				if (_repositoryRoot == null)
				{
					// One server round trip on first use; later reads return the cached value.
					_client.GetInfo(new SvnUriTarget(_connectionInfo.GetVersionControlUri()), out var info);
					_repositoryRoot = info.RepositoryRoot;
				}
				return _repositoryRoot;
			}
		}

		/// <summary>Newest first: up to <paramref name="count"/> revisions that changed <paramref name="path"/>, older than <paramref name="startingAfter"/> if given.</summary>
		public IEnumerable<HistoryEntry> GetHistory(string path, CancellationToken cancellationToken, int count, long? startingAfter)
		{
			// startingAfter is the oldest revision already shown, and the next page begins one
			// below it. At 1 or below nothing older remains, so paging stops. For example,
			// startingAfter 120 with count 50 lists at most 50 revisions from 119 downward.
			if (startingAfter.HasValue && startingAfter.Value <= 1)
				yield break;

			var args = new SvnLogArgs
			{
				Limit = count,
				Start = startingAfter.HasValue ? new SvnRevision(startingAfter.Value - 1) : SvnRevision.Head,
				End = new SvnRevision(0),
			};
			// The method is an iterator, so this log request runs only when enumeration begins.
			_client.GetLog(ToUri(path), args, out var items);

			foreach (var item in items)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Times are shown in local time, a missing author becomes empty, and only the
				// first non-blank line of the message is kept.
				yield return new HistoryEntry(item.Revision, item.Time.ToLocalTime(), item.Author ?? string.Empty, FirstLine(item.LogMessage));
			}
		}

		/// <summary>The files changed in a revision: (repository path, "Add" | "Modify" | "Delete").</summary>
		public IEnumerable<(string, string)> GetHistoryFiles(long revision, CancellationToken cancellationToken)
		{
			// Start and End are both the given revision, which limits the log to that single
			// revision. Changed paths are requested because they are what this method yields.
			var args = new SvnLogArgs
			{
				Limit = 1,
				Start = new SvnRevision(revision),
				End = new SvnRevision(revision),
				RetrieveChangedPaths = true,
			};
			_client.GetLog(_connectionInfo.GetVersionControlUri(), args, out var items);

			// Directory entries are skipped, so only file changes are reported.
			foreach (var change in items.SelectMany(x => x.ChangedPaths).Where(x => x.NodeKind != SvnNodeKind.Directory))
			{
				cancellationToken.ThrowIfCancellationRequested();
				string action;
				switch (change.Action)
				{
					case SvnChangeAction.Add:
					// A replace, where a path is deleted and added again in one revision, is
					// reported as an Add. The default branch turns Modify and any other action
					// into "Modify".
					case SvnChangeAction.Replace: action = "Add"; break;
					case SvnChangeAction.Delete: action = "Delete"; break;
					default: action = "Modify"; break;
				}
				yield return (change.Path, action);
			}
		}

		/// <summary>A file's text at a revision; <paramref name="path"/> is relative to the repository root, as GetHistoryFiles gives it.</summary>
		public string GetScriptAtRevision(long revision, string path, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Paths from the log begin with "/", and TrimStart keeps them below the root instead
			// of replacing it. The revision is used both as the peg and as the operative revision,
			// so a file later deleted or moved is still found.
			return Read(new SvnUriTarget(RepositoryRoot.EnsureTrailingSlash().AppendSubfolderSafely(path.Replace('\\', '/').TrimStart('/')), revision), new SvnRevision(revision));
		}

		/// <summary>Every .sql file under the database's folder at a revision (latest if null): (script, path under that folder).</summary>
		public IEnumerable<(string, string)> GetAllScriptsAtRevision(long? revision, IProgress<ProgressLog> progress, CancellationToken cancellationToken)
		{
			// A null revision means HEAD. The same value is used for the listing and for every
			// read below.
			var rev = revision.HasValue ? new SvnRevision(revision.Value) : SvnRevision.Head;
			var dbUri = ToUri(_connectionInfo.RelPath_DatabaseLevel);

			_client.GetList(new SvnUriTarget(dbUri, rev), new SvnListArgs { Depth = SvnDepth.Infinity, Revision = rev }, out var list);
			// Keeps only files whose names end in ".sql", in any case. Their Path is relative to
			// the database folder.
			var files = list.Where(x => x.Entry?.NodeKind == SvnNodeKind.File && x.Path.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).ToList();

			// The counter is sized to the number of files and advanced once per file read.
			using (var sp = new SteadyProgress(progress, cancellationToken))
			using (var counter = sp.GetCounter(MessageType.Reading, "Reading scripts... {0}", files.Count))
			{
				var result = new List<(string, string)>();
				foreach (var file in files)
				{
					cancellationToken.ThrowIfCancellationRequested();
					// Each tuple is ordered as (script text, path under the database folder).
					result.Add((Read(new SvnUriTarget(file.Uri, rev), rev), file.Path));
					counter.Increment();
				}
				return result;
			}
		}

		/// <summary>Locks the object's file in the repository, or unlocks it if it is locked. True when done.</summary>
		public bool ToggleLock(DBObject datum, VCSFile vcsFile, CancellationToken cancellationToken, IProgress<ProgressLog> progress, IWin32Window parentWindow)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var uri = _connectionInfo.GetPathToDepth_VCSPath(datum, CommitContext_Type.Item);

			_client.GetInfo(new SvnUriTarget(uri), out var info);
			// Any existing lock makes this call an unlock attempt; otherwise it takes a lock with
			// a comment naming the tool. Progress is reported only when the client call returns
			// true.
			if (info?.Lock != null)
			{
				var done = _client.RemoteUnlock(uri);
				if (done) progress.Report($"Unlocked {datum.DisplayName}", MessageType.Complete);
				return done;
			}
			else
			{
				var done = _client.RemoteLock(uri, $"Locked by {nameof(WelraVex)}");
				if (done) progress.Report($"Locked {datum.DisplayName}", MessageType.Complete);
				return done;
			}
		}

		internal override async Task CommitAsync(List<DBObject> data, CommitContext_Type context, CommitWorkflowMode workflowMode = CommitWorkflowMode.Commit)
		{
			var (progress, cancellationToken, window) = await this.InitializeCommit();
			var sw = Stopwatch.StartNew();
			// Stays null until the outcome is known. The finally block reports success only for
			// Complete.
			MessageType? outcome = null;
			// At most 20 script paths are attached, alongside the full count; 50 objects give 20
			// paths and ItemCount 50.
			var troubleshootingInfo = new AdditionalInformation
			{
				Items = data.Take(20).Select(x => x.ScriptPath).ToList(),
				ItemCount = data.Count
			};
			try
			{
				// The working copy is checked out or updated off the calling thread before any
				// comparison, since the comparison reads files from it.
				var workingDirectory = await Task.Run(() => CheckOut(cancellationToken));

				var changedFiles = await ErrorDialog.Try(async () =>
				{
					// Order matters: static-data tables are added before exclusions are applied,
					// scripts are loaded only for the objects that remain, and those scripts are
					// then compared with the working copy.
					IncludeStaticDataTables(data, _connectionInfo, progress, cancellationToken);
					var filteredData = await Task.Run(() => ApplyExclusions(data));
					await LoadScriptsFromDatabase(filteredData);
					var files = GetVcsFileObjects(filteredData, workingDirectory);
					return await FindChangesInDirectory(workingDirectory, files, context);
				}, ErrorContext.Repository, window, troubleshootingInfo);

				// With nothing changed, the operation ends as Info without opening the message
				// dialog. The finally block still runs and reports it as not successful.
				if (changedFiles.Count == 0)
				{
					progress.Info("Object(s) unchanged; operation aborted");
					outcome = MessageType.Info;
					return;
				}

				cancellationToken.ThrowIfCancellationRequested();
				progress.Preparing("Opening message dialog...");
				// The user may deselect files, so only the selected ones are written and
				// committed.
				var (message, selectedFiles, _) = await GetLogMessage(_dbCtx, changedFiles, null, workflowMode);
				cancellationToken.ThrowIfCancellationRequested();

				await ErrorDialog.Try(async () =>
				{
					// Files are written into the working copy first. CommitWorkingCopy then finds
					// new files as unversioned and removed ones as missing.
					await ExecuteFileChanges(selectedFiles);
					await Task.Run(() => CommitWorkingCopy(workingDirectory, message));
				}, ErrorContext.VCS, window, troubleshootingInfo);

				progress.Report("Commit successful", MessageType.Complete);
				ApplicationLog.Info("CommitSuccess", LogPropertyFactory.CommitSummary(selectedFiles, sw.Elapsed));
				Settings.RecordCommit();
				outcome = MessageType.Complete;
			}
			catch (OperationCanceledException)
			{
				// Records Cancel unless an outcome was already set, then rethrows so the caller
				// sees the cancellation.
				outcome ??= MessageType.Cancel;
				throw;
			}
			catch (Exception)
			{
				// Any other failure is reported as Error and rethrown.
				progress.Report("Commit failed", MessageType.Error);
				outcome = MessageType.Error;
				throw;
			}
			finally
			{
				// Runs on every path: return, cancellation or error.
				progress.Finished(outcome == MessageType.Complete, this);
			}
		}

		internal override async Task<List<VCSFile>> GetFilesFromRepo(List<DBObject> data, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow = null)
		{
			// Reuses the same working copy as commits. Each object gets a VCSFile, and their files
			// are read in batches by LoadAllRepoScriptsAsync.
			var workingDirectory = await Task.Run(() => CheckOut(cancellationToken));
			var files = data.Select(x => new VCSFile(_connectionInfo, x, workingDirectory)).ToList();
			await VCSFile.LoadAllRepoScriptsAsync(files, cancellationToken);
			return files;
		}

		/// <summary>Checks out (or updates) the connection's working copy; returns its directory.</summary>
		private string CheckOut(CancellationToken cancellationToken)
		{
			var path = _connectionInfo.GetCheckoutPath();
			cancellationToken.ThrowIfCancellationRequested();
			// An existing .svn folder means a working copy is already there and only needs
			// updating; otherwise a fresh checkout of the connection URL is made.
			if (Directory.Exists(Path.Combine(path, ".svn")))
				_client.Update(path);
			else
				_client.CheckOut(new SvnUriTarget(_connectionInfo.GetVersionControlUri()), path);
			return path;
		}

		/// <summary>Schedules new files for addition and missing ones for deletion, then commits the working copy.</summary>
		private void CommitWorkingCopy(string workingDirectory, string message)
		{
			// Unversioned files are added with their parent folders, for example a new type
			// folder, and missing files are scheduled for deletion. This is how new and removed
			// scripts become part of the commit.
			_client.GetStatus(workingDirectory, out var statuses);
			foreach (var status in statuses)
			{
				if (status.LocalContentStatus == SvnStatus.NotVersioned)
					_client.Add(status.FullPath, new SvnAddArgs { Force = true, AddParents = true });
				else if (status.LocalContentStatus == SvnStatus.Missing)
					_client.Delete(status.FullPath, new SvnDeleteArgs { Force = true });
			}

			// Commits the whole working directory with the user's message.
			_client.Commit(workingDirectory, new SvnCommitArgs { LogMessage = message }, out _);
		}

		private string Read(SvnTarget target, SvnRevision revision)
		{
			using (var ms = new MemoryStream())
			{
				// The client streams the file into memory. Position is reset afterwards because
				// reading would otherwise start at the end.
				_client.Write(target, ms, new SvnWriteArgs { Revision = revision });
				ms.Position = 0;
				// A byte order mark, if present, decides the encoding; otherwise the text is read
				// as UTF-8.
				using (var reader = new StreamReader(ms, Encoding.UTF8, true))
					return reader.ReadToEnd();
			}
		}

		private static string FirstLine(string message)
		{
			// Empty lines are dropped before taking the first, so "\r\nFix table\r\nDetails" gives
			// "Fix table". A null message gives "".
			return (message ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
		}

		public override void Dispose()
		{
			// Releases the client shared by all the methods above.
			_client.Dispose();
		}
	}
}
