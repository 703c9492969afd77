/*
 * Backs a history window for a database's version-controlled scripts: it loads commits from Git,
 * Subversion or TFVC in pages, filters them, and shows the changed files and script text of a
 * chosen revision. LoadHistory appends pages to History and then rebuilds FilteredHistory through
 * ApplyHistoryFilterAsync. The selected row is an index into FilteredHistory, while its
 * predecessor is looked up in the full History. A PropertyChanged handler subscribed to the model
 * itself chains the steps: a new selected revision reloads Files, and a new selected file fetches
 * its script at the selected and previous revisions. Repository handles are opened on first use
 * and then shared, and file lists, query answers and script text are cached per revision for the
 * model's lifetime.
 */
#nullable enable

using LibGit2Sharp;
using Microsoft.TeamFoundation.VersionControl.Common;
using SharpSvn;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Forms
{
	internal partial class HistoryFormModel : PropertyChangedBase, IDisposable
	{
		/// <summary>
		/// Database scopes history to the whole database folder. Item scopes it to the paths of the
		/// scope objects and moves their files to the top of Files.
		/// </summary>
		public enum ContextType { Database, Item }

		// Sentinel for "we don't know revision of database, only files"; useful for importing database working copy cleanly
		public const String PLACEHOLDER_VALUE = "[invalid]";
		public const String NEW_BRANCH_VALUE = "[new]";

		private readonly ConnectionInfo _connection;

		public BindingList<LogEntry> History { get; }
		/// <summary>
		/// Holds the entries of History that match _currentFilterQuery, in the same order;
		/// SelectedRevisionIndex indexes this list, not History.
		/// </summary>
		public BindingList<LogEntry> FilteredHistory { get; }
		public BindingList<FileEntry> Files { get; }

		public readonly ContextType Context;

		private readonly IWin32Window _parentWindow;
		private readonly IProgress<CommitProgressForm.ProgressLog> _progress;
		private readonly SteadyProgress _steadyProgress;
		/// <summary>
		/// Each handle is created by whichever method needs it first and reused afterwards by
		/// history, file and script queries.
		/// </summary>
		private LibGit2SharpRepo? _repoGit;
		private Subversion? _repoSvn;
		private TfvcHistory? _repoTfvc;
		private bool _isFullTextSearchEnabled;
		/// <summary>
		/// When set, this supplies the changed paths of a revision instead of the repository; every
		/// path it returns becomes a Modify entry.
		/// </summary>
		private readonly Func<string, CancellationToken, Task<IReadOnlyList<string>>>? _commitFileFetcher;
		/// <summary>
		/// Maps a revision id to its file list and is never cleared, so filtering and LoadFiles ask
		/// the repository about each revision once.
		/// </summary>
		private readonly Dictionary<string, IReadOnlyList<FileEntry>> _commitFileEntriesCache = new();
		/// <summary>
		/// Maps a commit id to a table of query → whether any file's text contains it; the inner
		/// tables ignore case, so "Foo" and "foo" share one answer.
		/// </summary>
		private readonly Dictionary<string, Dictionary<string, bool>> _commitContentQueryCache = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
		/// <summary>
		/// Kept so that each newly loaded page of history is filtered with the last query applied.
		/// </summary>
		private string _currentFilterQuery = string.Empty;

		public bool IsFullTextSearchEnabled
		{
			get { return _isFullTextSearchEnabled; }
			set { SetField(ref _isFullTextSearchEnabled, value); }
		}

		private bool _loadingHistory;
		public bool IsLoadingHistory
		{
			get { return _loadingHistory; }
			private set { SetField(ref _loadingHistory, value); }
		}

		private bool _loadingFiles;
		public bool IsLoadingFiles
		{
			get { return _loadingFiles; }
			private set { SetField(ref _loadingFiles, value); }
		}

		private bool _empty;
		public bool IsEmpty
		{
			get { return _empty; }
			private set { SetField(ref _empty, value); }
		}

		private bool _everything;
		public bool IsEverythingLoaded
		{
			get { return _everything; }
			private set { SetField(ref _everything, value); }
		}

		public readonly bool IsSelectRevisionMode;
		public readonly bool IsFocusOnSingleItemMode;

		private int? _selectedRevisionIndex;
		public int? SelectedRevisionIndex
		{
			get { return _selectedRevisionIndex; }
			set
			{
				SetField(ref _selectedRevisionIndex, value,
					[nameof(SelectedRevision), nameof(PreviousRevisionIndex), nameof(PreviousRevision), nameof(DiffPreviousHeader), nameof(DiffSelectedHeader)]);
			}
		}

		/// <summary>
		/// This is an index into the full History, so it names the revision just older than the
		/// selection even when the filter hides that revision; each page is sorted newest first and
		/// later pages continue after the last loaded id. Example: History [C,B,A] with the filter
		/// showing [C,A]; selecting C gives index 1, which is B. When nothing is selected,
		/// IndexOf(null) gives -1 and the result is null.
		/// </summary>
		public int? PreviousRevisionIndex
		{ get
		  {
				int? index = History.IndexOf(SelectedRevision);
				return (index >= 0) ? (index + 1) : null;
		  }
		}

		public LogEntry SelectedRevision
		{ get
		  {
				// Returns null when nothing is selected, or when the index is past the end, which
				// can happen after the filter shrinks the list.
				if (SelectedRevisionIndex.HasValue == false || FilteredHistory.Count <= SelectedRevisionIndex.Value) return null;
				return FilteredHistory[SelectedRevisionIndex.Value];
		  }
		}

		public LogEntry PreviousRevision
		{ get
		  {
				// Returns null for the oldest loaded row, whose predecessor has not been paged
				// into History yet.
				if (PreviousRevisionIndex.HasValue == false || History.Count <= PreviousRevisionIndex.Value) return null;
				return History[PreviousRevisionIndex.Value];
		  }
		}

		public int? SelectedFileIndex
		{
			get { return _selectedFileIndex; }
			set { SetField(ref _selectedFileIndex, value, [nameof(SelectedFile)]); }
		}

		public FileEntry SelectedFile
		{ get
		  {
				// Comparing Count with a null int? yields false, so a null index returns null
				// without reaching the ! dereference.
				return Files.Count > SelectedFileIndex ? Files[SelectedFileIndex!.Value] : null;
		  }
		}

		private int? _selectedFileIndex;
		private string _selectedRevisionSelectedFileScript;
		public string SelectedRevisionSelectedFileScript
		{
			get => _selectedRevisionSelectedFileScript;
			private set { SetField(ref _selectedRevisionSelectedFileScript, value, [nameof(SelectedRevisionSelectedFileScript_Formatted)]); }
		}
		/// <summary>
		/// Turns every LF into CRLF, then collapses the doubled CR this creates where the text
		/// already had CRLF: "a\r\nb" becomes "a\r\r\nb" and then "a\r\nb", and "a\nb" becomes
		/// "a\r\nb".
		/// </summary>
		public string SelectedRevisionSelectedFileScript_Formatted => SelectedRevisionSelectedFileScript?.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n") ?? "";
		private string _previousRevisionSelectedFileScript;
		public string PreviousRevisionSelectedFileScript
		{
			get => _previousRevisionSelectedFileScript;
			private set { SetField(ref _previousRevisionSelectedFileScript, value); }
		}

		public string DiffPreviousHeader => PreviousRevision == null ? "" : $"{PreviousRevision.Id} ({PreviousRevision.Date})";
		public string DiffSelectedHeader => SelectedRevision == null ? "" : $"{SelectedRevision.Id} ({SelectedRevision.Date})";
		public string DiffDatabaseHeader => "Database";
		/// <summary>
		/// Uses the script of the first scope object, which in focus-on-single-item mode is the
		/// only one; empty when no scope was given.
		/// </summary>
		public string DiffDatabaseScript => _scopeObjects?.FirstOrDefault()?.Script ?? "";

		public bool IsFilterApplied => !string.IsNullOrWhiteSpace(_currentFilterQuery);

		public readonly CancellationToken CancellationToken;
		private readonly IReadOnlyList<Database.DBObject> _scopeObjects;

		/// <summary>
		/// Each lock admits one holder at a time. LoadHistory turns away overlapping calls, while
		/// LoadFiles queues them.
		/// </summary>
		private readonly SemaphoreSlim _loadHistoryLock = new SemaphoreSlim(1, 1);
		private readonly SemaphoreSlim _loadFilesLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Holds script text keyed by (revision id, FileEntry.Path), the display path; filled by
		/// GetScriptAtRevision and never cleared.
		/// </summary>
		private readonly ConcurrentDictionary<(string revision, string path), string> _scriptCache = new();

		public HistoryFormModel(
			ConnectionInfo connection,
			ContextType context,
			IWin32Window parentWindow,
			IProgress<CommitProgressForm.ProgressLog> progress,
			bool selectRevisionMode,
			bool focusOnSingleItemMode,
			CancellationToken cancellationToken,
			IEnumerable<Database.DBObject>? scopeObjects = null,
			Func<string, CancellationToken, Task<IReadOnlyList<string>>>? commitFileFetcher = null)
		{
			// Focus mode is accepted only in Item context with exactly one scope object; both
			// checks run before any field is set.
			if (focusOnSingleItemMode && context != ContextType.Item)
				throw new NotImplementedException($"{nameof(IsFocusOnSingleItemMode)} is not available for use in {context} contexts");

			// The scope is copied once, so a lazy sequence is enumerated a single time and later
			// counts stay stable.
			var scope = scopeObjects?.ToList() ?? [];
			if (focusOnSingleItemMode && scope.Count != 1)
				throw new ArgumentException($"focusOnSingleItemMode requires exactly one object in scope, but {scope.Count} objects were provided");

			_connection = connection;
			Context = context;
			History = new BindingList<LogEntry>();
			FilteredHistory = new BindingList<LogEntry>();
			Files = new BindingList<FileEntry>();
			_parentWindow = parentWindow;
			_progress = progress;
			_steadyProgress = new SteadyProgress(progress, cancellationToken);
			IsSelectRevisionMode = selectRevisionMode;
			CancellationToken = cancellationToken;
			_scopeObjects = scope;
			// Subscribing to its own PropertyChanged is what turns selection changes into file and
			// script loads.
			PropertyChanged += HistoryFormModel_PropertyChanged;
			IsFocusOnSingleItemMode = focusOnSingleItemMode;
			_commitFileFetcher = commitFileFetcher;
		}

		/// <summary>
		/// Declared async void so it can await loads from an event; anything thrown after an await
		/// is caught and logged below.
		/// </summary>
		private async void HistoryFormModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			try {
				if (!(sender is HistoryFormModel model)) return;
				switch (e.PropertyName)
				{
					case nameof(SelectedFile):
						// Both script panes are cleared first, so text from the previously
						// selected file is not shown while the new text loads.
						SelectedRevisionSelectedFileScript = null;
						PreviousRevisionSelectedFileScript = null;

						var selectedFile = SelectedFile;
						if (selectedFile != null)
						{
							if (SelectedRevision != null)
							{
								var target = await GetScriptAtRevision(selectedFile, SelectedRevision.Id);
								// The selection may change during the await. The text is stored
								// only if the same file is still selected, so a slow earlier fetch
								// cannot overwrite a newer one.
								if (SelectedFile == selectedFile) SelectedRevisionSelectedFileScript = target;
							}
							if (PreviousRevision != null)
							{
								FileEntry oldFile = selectedFile;
								// For a rename, the older revision holds the file under its old
								// path. A copy with repoRelativePath set to oldRepoRelativePath is
								// fetched, keeping the same display Path.
								if (selectedFile.Operation == CommitOperation_Type.Rename && selectedFile.oldRepoRelativePath != null)
								{
									oldFile = new FileEntry(selectedFile.Operation, selectedFile.oldRepoRelativePath, selectedFile.Path);
								}
								var previous = await GetScriptAtRevision(oldFile, PreviousRevision.Id);
								if (SelectedFile == selectedFile) PreviousRevisionSelectedFileScript = previous;
							}
						}

						break;
					case nameof(SelectedRevision):
						// Reached when the SelectedRevisionIndex setter lists SelectedRevision as
						// dependent, or when ApplyHistoryFilterAsync raises it because the same
						// index now holds another row.
						await LoadFiles();
						break;
					default:
						break;
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, nameof(HistoryFormModel_PropertyChanged)); // Exceptions in event handlers should be logged and not thrown
			}
		}

		public async Task ApplyHistoryFilterAsync(string query, CancellationToken token = default)
		{
			_currentFilterQuery = query ?? string.Empty;
			// Captured so that, after the rebuild, the code can tell whether the unchanged index
			// now points at a different entry.
			var previousSelection = SelectedRevision;

			// List notifications are suspended during the rebuild and replaced by a single reset
			// at the end.
			FilteredHistory.RaiseListChangedEvents = false;
			FilteredHistory.Clear();

			var q = _currentFilterQuery;
			if (string.IsNullOrWhiteSpace(q))
			{
				foreach (var entry in History)
				{
					token.ThrowIfCancellationRequested();
					FilteredHistory.Add(entry);
				}
			}
			else
			{
				foreach (var entry in History)
				{
					token.ThrowIfCancellationRequested();

					// Tests run cheapest first: header fields in memory, then the revision's
					// changed paths (fetched once and cached), and the full-text scan only when
					// enabled. Example: the query "orders" matches a commit whose message never
					// says it but which touched Tables/Orders.sql.
					bool directMatch =
						(entry.Id?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
						|| (entry.Author?.Contains(q, StringComparison.OrdinalIgnoreCase) == true)
						|| (entry.Message?.Contains(q, StringComparison.OrdinalIgnoreCase) == true);
					if (directMatch == false)
					{
						directMatch = await CommitContainsFileAsync(entry.Id, q, token).ConfigureAwait(false);
					}

					if (directMatch == false)
					{
						// The && short-circuits, so no script is fetched while full-text search is
						// off.
						directMatch = IsFullTextSearchEnabled && await CommitContainsContentAsync(entry.Id, q, token).ConfigureAwait(false);
					}

					if (directMatch)
					{
						FilteredHistory.Add(entry);
					}
				}
			}

			FilteredHistory.RaiseListChangedEvents = true;
			// After the ConfigureAwait(false) awaits above this may run off the UI thread, so the
			// reset is marshalled to the window.
			FilteredHistory.ResetBindingsOnUiThread(_parentWindow);

			// The index itself did not change, so its setter never fired; the dependent properties
			// are raised here by hand, which also reaches LoadFiles through the handler.
			if (!ReferenceEquals(previousSelection, SelectedRevision))
			{
				_parentWindow.InvokeIfRequired(_ =>
				{
					OnPropertyChanged(nameof(SelectedRevision));
					OnPropertyChanged(nameof(PreviousRevisionIndex));
					OnPropertyChanged(nameof(PreviousRevision));
					OnPropertyChanged(nameof(DiffPreviousHeader));
					OnPropertyChanged(nameof(DiffSelectedHeader));
				}, () => { });
			}
		}

		private async Task<bool> CommitContainsFileAsync(string commitId, string query, CancellationToken token)
		{
			IReadOnlyList<FileEntry> files = await GetFilesForRevisionAsync(commitId, token).ConfigureAwait(false);
			// A file matches when its repository path or its display path contains the query,
			// ignoring case.
			return files.Any(e =>
				(e.repoRelativePath?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
				|| (e.Path?.Contains(query, StringComparison.OrdinalIgnoreCase) == true));
		}

		private async Task<bool> CommitContainsContentAsync(string commitId, string query, CancellationToken token)
		{
			// Answers are cached per commit and per query, and the cache holds negative answers
			// too, so repeating a search over the same history fetches no script twice.
			if (string.IsNullOrWhiteSpace(commitId) || string.IsNullOrEmpty(query)) return false;

			if (_commitContentQueryCache.TryGetValue(commitId, out Dictionary<string, bool>? commitCache) == false)
			{
				commitCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
				_commitContentQueryCache[commitId] = commitCache;
			}

			if (commitCache.TryGetValue(query, out bool cached)) return cached;

			var files = await GetFilesForRevisionAsync(commitId, token).ConfigureAwait(false);
			foreach (var file in files)
			{
				token.ThrowIfCancellationRequested();
				// Deleted files have no content at this revision, so they are skipped rather than
				// fetched.
				if (file.Operation == CommitOperation_Type.Delete) continue;

				// The script cache is bypassed so a scan over many commits does not fill it; only
				// the commit's yes/no answer is kept.
				var script = await GetScriptAtRevision(file, commitId, useCache: false).ConfigureAwait(false);
				if (string.IsNullOrEmpty(script) == false && script.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					commitCache[query] = true;
					return true;
				}
			}

			commitCache[query] = false;
			return false;
		}

		private async Task<IReadOnlyList<FileEntry>> GetFilesForRevisionAsync(string revisionId, CancellationToken token)
		{
			// A blank id returns an empty list without touching the cache or the repository.
			if (string.IsNullOrWhiteSpace(revisionId)) return Array.Empty<FileEntry>();
			if (_commitFileEntriesCache.TryGetValue(revisionId, out var cached)) return cached;

			IReadOnlyList<FileEntry> entries;
			if (_commitFileFetcher != null)
			{
				var files = await _commitFileFetcher(revisionId, token).ConfigureAwait(false);
				// The display path drops the database-level prefix. Example: with
				// RelPath_DatabaseLevel "Db\Srv", the path "Db/Srv/Tables/t.sql" is shown as
				// "/Tables/t.sql".
				var dbPrefix = _connection.RelPath_DatabaseLevel.Replace("\\", "/");
				entries = files
					.Select(p =>
					{
						string path = (p ?? string.Empty).Replace("\\", "/");
						string display = path.StartsWith(dbPrefix) ? path.Substring(dbPrefix.Length) : path;
						return new FileEntry(CommitOperation_Type.Modify, path, display);
					})
					.ToList();
			}
			else if (_connection.Type == VersionControlSystem.VCS_Type.Git)
			{
				if (_repoGit == null) _repoGit = await LibGit2SharpRepo.Open(_connection, _progress, token, _parentWindow);
				var dbPrefix = _connection.RelPath_DatabaseLevel.Replace("\\", "/");
				entries = await Task.Run(() =>
				{
					return _repoGit
						.GetHistoryFiles(revisionId)
						.Select(file =>
						{
							string path = (file.Item1 ?? string.Empty).Replace("\\", "/");
							string display = path.StartsWith(dbPrefix) ? path.Substring(dbPrefix.Length) : path;
							string? old = null;
							// For a renamed file, Item3 holds the old path; it is stripped the
							// same way for the " (was …)" suffix and kept unstripped as
							// oldRepoRelativePath for fetching the older text.
							if (file.Item3 != null)
							{
								old = file.Item3.StartsWith(dbPrefix) ? file.Item3.Substring(dbPrefix.Length) : file.Item3;
								display += $" (was {old})";
							}
							// A change kind outside this list becomes the undefined enum value 999
							// instead of throwing.
							CommitOperation_Type operation = file.Item2 switch
							{
								"Added" => CommitOperation_Type.Add,
								"Modified" => CommitOperation_Type.Modify,
								"Deleted" => CommitOperation_Type.Delete,
								"Renamed" => CommitOperation_Type.Rename,
								_ => (CommitOperation_Type)999,
							};
							var entry = new FileEntry(operation, path, display);
							if (file.Item3 != null) entry.oldRepoRelativePath = file.Item3.Replace("\\", "/");
							return entry;
						})
						.ToList();
				}, token).ConfigureAwait(false);
			}
			else if (_connection.Type == VersionControlSystem.VCS_Type.Subversion)
			{
				if (_repoSvn == null) _repoSvn = new Subversion(_connection, _connection.DatabaseContext);
				// A non-numeric id yields an empty list, and that empty list is cached like any
				// other result.
				if (!long.TryParse(revisionId, out var rev))
				{
					entries = Array.Empty<FileEntry>();
				}
				else
				{
					// Subversion reports paths from the repository root, so the display prefix is
					// "/" plus the last segment of the repository URI plus the database-level
					// path.
					var svnPathPrefix = "/" + _connection.GetVersionControlUri().Segments.Last() + _connection.RelPath_DatabaseLevel.Replace("\\", "/");
					entries = await Task.Run(() =>
					{
						return _repoSvn
							.GetHistoryFiles(rev, token)
							.Select(file =>
							{
								string path = (file.Item1 ?? string.Empty).Replace("\\", "/");
								string display = path.StartsWith(svnPathPrefix) ? path.Substring(svnPathPrefix.Length) : path;
								CommitOperation_Type operation = file.Item2 switch
								{
									"Add" => CommitOperation_Type.Add,
									"Modify" => CommitOperation_Type.Modify,
									"Delete" => CommitOperation_Type.Delete,
									_ => (CommitOperation_Type)999,
								};
								var entry = new FileEntry(operation, path, display);
								return entry;
							})
							.ToList();
					}, token).ConfigureAwait(false);
				}
			}
			else if (_connection.Type == VersionControlSystem.VCS_Type.TFS)
			{
				if (_repoTfvc == null) _repoTfvc = new TfvcHistory(_connection, _parentWindow);
				// TFVC paths are server paths, so they are matched against the server prefix
				// ignoring case.
				var dbServerPrefix = await _repoTfvc.GetDbServerPrefixAsync(token).ConfigureAwait(false);
				if (!int.TryParse(revisionId, out var csId))
				{
					entries = Array.Empty<FileEntry>();
				}
				else
				{
					entries = (await _repoTfvc.GetHistoryFilesAsync(csId, token).ConfigureAwait(false))
						.Select(file =>
						{
							string path = (file.Item1 ?? string.Empty).Replace("\\", "/");
							string display = path.StartsWith(dbServerPrefix, StringComparison.OrdinalIgnoreCase) ? path.Substring(dbServerPrefix.Length) : path;
							CommitOperation_Type operation = file.Item2 switch
							{
								"Add" => CommitOperation_Type.Add,
								"Modify" => CommitOperation_Type.Modify,
								"Delete" => CommitOperation_Type.Delete,
								_ => (CommitOperation_Type)999,
							};
							var entry = new FileEntry(operation, path, display);
							return entry;
						})
						.ToList();
				}
			}
			else
			{
				// Unsupported repository types throw here, before anything is cached.
				throw new NotImplementedException("Repo type not yet supported here");
			}

			_commitFileEntriesCache[revisionId] = entries;
			return entries;
		}

		/// <returns>Loading status message as result object</returns>
		public async Task<Envelope> LoadHistory(int count = 100)
		{
			using (var perf = new TimedLogOperation("LoadHistory"))
			{
				// WaitAsync(0) returns at once. This early return sits outside the try, so the
				// finally never releases a lock that was not taken.
				if (!await _loadHistoryLock.WaitAsync(0, CancellationToken))
					return Envelope.Failure(message: "Already loading", isCancel: true);

				try
				{
					using (_steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Loading history... {0}")))
					{
						IsLoadingHistory = true;
						IsEmpty = false;
						History.RaiseListChangedEvents = false;

						// Paging continues after the last loaded entry, and existingIds keeps rows
						// already in History from being added twice.
						string? startingAfterId = null;
						if (History.Count > 0)
						{
							startingAfterId = History.Last().Id;
						}

						var targetPaths = GetHistoryTargetPaths();
						var existingIds = new HashSet<string>(History.Select(entry => entry.Id), StringComparer.Ordinal);

						if (_connection.Type == VersionControlSystem.VCS_Type.Git)
						{
							if (_repoGit == null) _repoGit = await LibGit2SharpRepo.Open(_connection, _progress, CancellationToken, _parentWindow);
							var gitHistory = await Task.Run(() => GetGitHistory(targetPaths, count, startingAfterId, existingIds, CancellationToken));
							foreach (var commit in gitHistory.entries)
							{
								// Git times are converted to local time. Every branch formats
								// dates with the invariant culture, so the column reads alike on
								// any locale.
								History.Add(new LogEntry(commit.Id, commit.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), commit.Author, commit.Message));
							}
							// A full page means more may exist; a short page marks the end, after
							// which further loads are not needed.
							IsEverythingLoaded = !gitHistory.isTruncated;
							IsEmpty = (History.Count == 0);
							// Every appended page is run through the current filter, so
							// FilteredHistory always reflects the whole History.
							await ApplyHistoryFilterAsync(_currentFilterQuery, CancellationToken);
						}
						else if (_connection.Type == VersionControlSystem.VCS_Type.Subversion)
						{
							if (_repoSvn == null) _repoSvn = new Subversion(_connection, _connection.DatabaseContext);
							long? startingAfterIdLong = null;
							if (startingAfterId != null)
							{
								// Subversion pages by revision number, so a non-numeric last id
								// stops the load with an exception.
								if (long.TryParse(startingAfterId, out var parsedId)) { startingAfterIdLong = parsedId; }
								else { throw new InvalidCastException("Selected revision id is not numeric"); }
							}
							var fetch = await Task.Run(() => GetSvnHistory(targetPaths, count, startingAfterIdLong, existingIds, CancellationToken));
							foreach (var commit in fetch.entries)
							{
								History.Add(new LogEntry(commit.Revision.ToString(), commit.Time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), commit.Author, commit.Subject));
							}
							IsEverythingLoaded = !fetch.isTruncated;
							IsEmpty = (History.Count == 0);
							await ApplyHistoryFilterAsync(_currentFilterQuery, CancellationToken);
						}
						else if (_connection.Type == VersionControlSystem.VCS_Type.TFS)
						{
							if (_repoTfvc == null) _repoTfvc = new TfvcHistory(_connection, _parentWindow);
							var fetch = await _repoTfvc.GetHistoryAsync(targetPaths, count, startingAfterId, existingIds, CancellationToken).ConfigureAwait(false);
							foreach (var commit in fetch.entries)
							{
								History.Add(new LogEntry(commit.Revision.ToString(), commit.Time.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), commit.Author, commit.Subject));
							}
							IsEverythingLoaded = !fetch.isTruncated;
							IsEmpty = (History.Count == 0);
							await ApplyHistoryFilterAsync(_currentFilterQuery, CancellationToken);
						}
						else
						{
							throw new NotImplementedException("Repo type not yet supported here");
						}

						return Envelope.Success();
					}
				}
				finally
				{
					// Runs on success, exception or cancellation, restoring list notifications and
					// the loading flag and releasing the lock.
					History.RaiseListChangedEvents = true;
					History.ResetBindingsOnUiThread(_parentWindow);

					IsLoadingHistory = false;
					_loadHistoryLock.Release();
				}
			}
		}

		/// <summary>
		/// Database context, or an empty scope, searches the database folder. Otherwise the
		/// distinct, non-blank item paths of the scope objects are used, falling back to the
		/// database folder when none remain.
		/// </summary>
		private IReadOnlyList<string> GetHistoryTargetPaths()
		{
			if (Context == ContextType.Database || _scopeObjects.Count == 0)
			{
				return new List<string> { _connection.RelPath_DatabaseLevel };
			}

			var scopedPaths = _scopeObjects
				.Select(obj => _connection.GetPathToDepth_Relative(obj, VersionControlSystem.CommitContext_Type.Item))
				.Where(path => !string.IsNullOrWhiteSpace(path))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			if (scopedPaths.Count == 0)
			{
				scopedPaths.Add(_connection.RelPath_DatabaseLevel);
			}

			return scopedPaths;
		}

		/// <summary>
		/// Each path is asked for up to count commits after startingAfterId; results are
		/// deduplicated by SHA across paths and already loaded ids are skipped. Example: count 100
		/// and two paths returning 60 new commits each gives 120 merged, which is cut to the newest
		/// 100 and flagged truncated.
		/// </summary>
		private (List<(string Id, DateTimeOffset Time, string Author, string Message, string Other)> entries, bool isTruncated) GetGitHistory(IReadOnlyList<string> targetPaths, int count, string? startingAfterId, HashSet<string> existingIds, CancellationToken cancellationToken)
		{
			var normalizedPaths = targetPaths
				.Select(path => (path ?? string.Empty).Replace("\\", "/"))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			if (normalizedPaths.Count == 0)
			{
				normalizedPaths.Add(_connection.RelPath_DatabaseLevel.Replace("\\", "/"));
			}

			var allResults = new Dictionary<string, (string Id, DateTimeOffset Time, string Author, string Message, string Other)>(StringComparer.Ordinal);
			bool truncated = false;

			foreach (var path in normalizedPaths)
			{
				cancellationToken.ThrowIfCancellationRequested();

				var partitionResults = _repoGit!.GetHistoryFollowingRenames(path, count, startingAfterId);
				foreach (var commit in partitionResults)
				{
					if (existingIds.Contains(commit.Sha)) continue;
					if (!allResults.ContainsKey(commit.Sha))
					{
						allResults.Add(commit.Sha, commit);
					}
				}

				// A path that filled its quota may have older commits left, even if some of them
				// were skipped as already loaded.
				if (partitionResults.Count >= count)
				{
					truncated = true;
				}
			}

			// Sorted newest first, with the id as tie-break so commits sharing a timestamp keep a
			// stable order between loads.
			var ordered = allResults.Values
				.OrderByDescending(entry => entry.Time)
				.ThenBy(entry => entry.Id, StringComparer.Ordinal)
				.ToList();

			// Reaching exactly count also counts as truncated, so one more load may be tried and
			// return nothing new.
			if (ordered.Count >= count)
			{
				truncated = true;
				ordered = ordered.Take(count).ToList();
			}

			return (ordered, truncated);
		}

		/// <summary>
		/// Follows the same merge, skip and cap rules as GetGitHistory, keyed by revision number.
		/// Paths are passed as given, without slash normalization.
		/// </summary>
		private (List<(long Revision, DateTime Time, string Author, string Subject)> entries, bool isTruncated) GetSvnHistory(IReadOnlyList<string> targetPaths, int count, long? startingAfterId, HashSet<string> existingIds, CancellationToken cancellationToken)
		{
			var normalizedPaths = targetPaths
				.Select(path => path ?? string.Empty)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			if (normalizedPaths.Count == 0)
			{
				normalizedPaths.Add(_connection.RelPath_DatabaseLevel);
			}

			var mergedEntries = new Dictionary<long, (long Revision, DateTime Time, string Author, string Subject)>();
			bool pathTruncated = false;

			foreach (var path in normalizedPaths)
			{
				int fetched = 0;
				foreach (var commit in _repoSvn!.GetHistory(path, cancellationToken, count, startingAfterId))
				{
					cancellationToken.ThrowIfCancellationRequested();
					// Counted before the skip, so already loaded revisions still show that the
					// path filled its quota.
					fetched++;

					if (existingIds.Contains(commit.Revision.ToString())) continue;
					if (!mergedEntries.ContainsKey(commit.Revision))
					{
						mergedEntries.Add(commit.Revision, (commit.Revision, commit.Time, commit.Author, commit.Subject));
					}
				}

				if (fetched >= count)
				{
					pathTruncated = true;
				}
			}

			var ordered = mergedEntries.Values
				.OrderByDescending(entry => entry.Time)
				.ThenByDescending(entry => entry.Revision)
				.ToList();

			if (ordered.Count >= count)
			{
				pathTruncated = true;
				ordered = ordered.Take(count).ToList();
			}

			return (ordered, pathTruncated);
		}

		/// <returns>Loading status message as result object</returns>
		public async Task<Envelope> LoadFiles()
		{
			// The selection is captured before waiting for the lock, so the files loaded belong to
			// the revision selected when the call was made.
			var log = SelectedRevision;

			using (var perf = new TimedLogOperation("LoadFiles"))
			{
				await _loadFilesLock.WaitAsync(CancellationToken);

				try
				{
					using (_steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Loading files in revision... {0}")))
					{
						CancellationToken.ThrowIfCancellationRequested();

						IsLoadingFiles = true;
						Files.RaiseListChangedEvents = false;

						// Files and the file selection are reset before the null check, so
						// deselecting a revision empties the list.
						Files.Clear();
						SelectedFileIndex = null;
						if (log == null) return Envelope.Success();

						var entries = await GetFilesForRevisionAsync(log.Id, CancellationToken).ConfigureAwait(false);
						Files.AddRange(entries);

						// Marks the files that lie outside the scope items, so the reorder in the
						// finally can pick out the primary ones.
						SetNonPrimaryEntries(Files);

						return Envelope.Success();
					}
				}
				finally
				{
					// Runs even on early return or failure. Primary files are sorted by descending
					// Operation and each is inserted at index 0, so they end up at the top in
					// ascending Operation order: values 3 and 1 give 1, 3.
					if (Context == ContextType.Item)
					{
						// Can have 1 parent (modified) and move to top
						foreach (var x in Files.Where(x => x.IsPrimary()).OrderByDescending(x => x.Operation).ToList()) { Files.Remove(x); Files.Insert(0, x); }
					}

					// Reset failures are swallowed so that the flag and the lock below are still
					// released.
					try {
						Files.RaiseListChangedEvents = true;
						Files.ResetBindingsOnUiThread(_parentWindow);
					} catch(Exception) { } // Hopefully the UI has closed, so there is no binding to refresh!
					IsLoadingFiles = false;
					_loadFilesLock.Release();
				}
			}
		}

		/// <summary>
		/// Releases the Git and Subversion handles opened on demand by the other methods.
		/// </summary>
		public void Dispose()
		{
			_repoGit?.Dispose();
			_repoSvn?.Dispose();
		}

		/// <summary>
		/// Fetches both texts and opens the diff viewer. A rename is diffed against its old path,
		/// and a missing previousRevision diffs against null, labelled "none".
		/// </summary>
		internal async Task<Envelope> Diff(FileEntry file, string? revision, string? previousRevision)
		{
			using (var perf = new TimedLogOperation("Diff"))
			{
				try
				{
					using (_steadyProgress.GetConstantThrobber(new CommitProgressForm.ProgressLog(CommitProgressForm.MessageType.Reading, "Loading file contents... {0}")))
					{
						CancellationToken ct = CancellationToken;
						ct.ThrowIfCancellationRequested();

						IsLoadingFiles = true;

						var selected = await GetScriptAtRevision(file, revision);

						FileEntry old = file;
						if (file.Operation == CommitOperation_Type.Rename && file.oldRepoRelativePath != null && previousRevision != null)
						{
							old = new FileEntry(file.Operation, file.oldRepoRelativePath, file.Path);
						}
						var previous = previousRevision == null ? null : await GetScriptAtRevision(old, previousRevision);

						await DiffViewer.DiffAsync(previous, selected, _parentWindow, _progress, previousRevision ?? "none", revision);

						return Envelope.Success();
					}
				}
				finally
				{
					IsLoadingFiles = false;
				}
			}
		}

		/// <summary>
		/// Repositories are opened on first use. With useCache false the Git and Subversion
		/// branches neither read nor write the cache.
		/// </summary>
		internal async Task<string?> GetScriptAtRevision(FileEntry file, string revision, bool useCache = true)
		{
			// The key uses the display Path, while the repository is queried with
			// repoRelativePath.
			var cacheKey = (revision, file.Path);
			if (useCache && _scriptCache.TryGetValue(cacheKey, out var cached))
			{
				return cached;
			}

			if (_connection.Type == VersionControlSystem.VCS_Type.Git)
			{
				if (_repoGit == null) _repoGit = await LibGit2SharpRepo.Open(_connection, _progress, CancellationToken, _parentWindow);
				var script = await Task.Run(() => _repoGit.GetScriptAtRevision(revision, file.repoRelativePath));
				if (useCache)
				{
					_scriptCache.AddOrUpdate(
						cacheKey,
						_ => script,
						(_, __) => script);
				}
				return script;
			}
			else if (_connection.Type == VersionControlSystem.VCS_Type.Subversion)
			{
				// Subversion and TFVC need numeric revision ids and throw on anything else.
				if (!long.TryParse(revision, out var rev)) throw new InvalidCastException("Selected revision id is not numeric");
				if (_repoSvn == null) _repoSvn = new Subversion(_connection, _connection.DatabaseContext);
				var script = await Task.Run(() => _repoSvn.GetScriptAtRevision(rev, file.repoRelativePath, CancellationToken));
				if (useCache)
				{
					_scriptCache.AddOrUpdate(
						cacheKey,
						_ => script,
						(_, __) => script);
				}
				return script;
			}
			else if (_connection.Type == VersionControlSystem.VCS_Type.TFS)
			{
				if (!int.TryParse(revision, out var csId)) throw new InvalidCastException("Selected revision id is not numeric");
				if (_repoTfvc == null) _repoTfvc = new TfvcHistory(_connection, _parentWindow);
				var dbServerPrefix = await _repoTfvc.GetDbServerPrefixAsync(CancellationToken).ConfigureAwait(false);
				// repoRelativePath is a server path like /ProjectName/Database/ServerName/Schemas/...
				// Make it relative to the connection's DB path prefix to get the file name
				string normalized = file.repoRelativePath.Replace("\\", "/");
				// The database-level part is removed and leading slashes trimmed before the rest
				// is joined to the server prefix. Example: with RelPath_DatabaseLevel "Db\Srv",
				// "Db/Srv/Schemas/a.sql" becomes "Schemas/a.sql".
				string relToDbServer = normalized.StartsWith(_connection.RelPath_DatabaseLevel.Replace("\\", "/"), StringComparison.OrdinalIgnoreCase)
					? normalized.Substring(_connection.RelPath_DatabaseLevel.Replace("\\", "/").Length).TrimStart('/')
					: normalized;
				string serverPath = TfvcUtilities.CombineServerPath(dbServerPrefix, relToDbServer);
				var script = await _repoTfvc.GetFileContentAtRevisionAsync(csId, serverPath, CancellationToken).ConfigureAwait(false);
				_scriptCache.AddOrUpdate(
					cacheKey,
					_ => script,
					(_, __) => script);
				return script;
			}
			else
			{
				throw new NotImplementedException("Repo type not yet supported here");
			}
		}

		/// <summary>
		/// Removes needle only when haystack starts with it: ("Db/Srv/Tables/t.sql", "Db/Srv")
		/// gives "/Tables/t.sql", and any other input is returned unchanged.
		/// </summary>
		internal static string RemovePrefix(string haystack, string needle)
		{
			if (haystack.StartsWith(needle))
				return haystack.Remove(0, needle.Length);
			return haystack;
		}

		/// <summary>
		/// In Item context, files whose display path ends with none of the scope items' relative
		/// paths are marked non-primary. Other contexts leave every entry as it is.
		/// </summary>
		private void SetNonPrimaryEntries(BindingList<FileEntry> list)
		{
			if (Context == ContextType.Item && _scopeObjects != null)
			{
				var itemPaths = new HashSet<string>();
				foreach (var obj in _scopeObjects)
				{
					var relativePath = RemovePrefix(_connection.GetPathToDepth_Relative(obj, VersionControlSystem.CommitContext_Type.Item), _connection.RelPath_DatabaseLevel);
					// Normalize separators so comparison works for Git (forward slashes) and TFVC/SVN (backslashes)
					var normalized = relativePath.Replace('\\', '/');
					itemPaths.Add(normalized);
				}

				foreach (var file in list)
				{
					// The display path is matched by suffix. Example: the item path
					// "/Tables/t.sql" matches the display path "/Tables/t.sql (was
					// /Tables/old.sql)" only if the suffix still ends the string, so renamed Git
					// entries with the suffix are marked non-primary.
					var matchesAnyItemPath = itemPaths.Any(p => file.Path.EndsWith(p));
					if (!matchesAnyItemPath) file.MarkNonPrimary();
				}
			}
		}
	}
}
