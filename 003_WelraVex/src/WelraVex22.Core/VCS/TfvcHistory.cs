/*
 * Reads TFVC history, changeset file lists and file contents for one database folder through the
 * Azure DevOps TFVC web client. Every public method first awaits EnsureClientAsync, which resolves
 * the organization URI and server base from the connection's version control URL and caches a
 * client for all later calls. Repo-relative paths become server paths by dropping the segments
 * that ComputeDbOverlap reports as already contained in the server base. History is read page by
 * page going back in time from a string changeset cursor. Errors while listing changesets or
 * changeset files become empty lists, while item reads let exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.TeamFoundation.SourceControl.WebApi;

namespace WelraVex.VCS
{
    /// <summary>
    /// _orgUri, _serverBase and _tfvc are all set by EnsureClientAsync, so every member that reads
    /// them runs only after awaiting it.
    /// </summary>
    internal sealed class TfvcHistory
    {
        private readonly ConnectionInfo _connection;
        private readonly IWin32Window _owner;

        private Uri _orgUri;
        private string _serverBase;
        private TfvcHttpClient _tfvc;

        public TfvcHistory(ConnectionInfo connection, IWin32Window owner)
        {
            _connection = connection;
            _owner = owner;
        }

        private async Task EnsureClientAsync(CancellationToken token)
        {
            // The client is created once per instance; if parsing or client creation throws, _tfvc
            // stays null and the next call tries again.
            if (_tfvc != null) return;
            // The normalized URL is parsed when normalization yields one; otherwise the raw
            // connection URL is parsed as is.
            if (!TfvcUtilities.TryParseCollectionWebUrl(TfvcUtilities.NormalizeAzureDevOpsUrl(_connection.VersionControlUrl, false)?.AbsoluteUri ?? _connection.VersionControlUrl, out _orgUri, out _serverBase))
                throw new InvalidOperationException("Invalid Azure DevOps TFVC URL. Organization / project not resolved.");
            _tfvc = await TFVC.GetTfvcClientAsync(_orgUri, _owner, token, _connection, interactive: true);
        }

        private string MakeServerPath(string repoRelativePath)
        {
            var rel = (repoRelativePath ?? string.Empty).Replace('\\', '/');
            var dbRel = _connection.RelPath_DatabaseLevel.Replace('\\', '/');
            // The overlap is computed from the database-level path but skipped from rel, so rel is
            // expected to begin with the same leading segments, e.g. overlap 1 turns
            // "Db/Tables/T.sql" into "Tables/T.sql".
            int overlap = TfvcUtilities.ComputeDbOverlap(_serverBase, dbRel);
            // Removing empty entries collapses doubled or leading slashes, so "\Db\\X.sql" yields
            // the parts "Db" and "X.sql".
            var parts = rel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string suffix = string.Join("/", parts.Skip(Math.Max(0, overlap)));
            return TfvcUtilities.CombineServerPath(_serverBase, suffix);
        }

        // DB server root (collection + project + db relpath)
        private string GetDbServerPrefix()
        {
            // Uses the same overlap trimming as MakeServerPath, applied to the database path
            // itself, so the prefix matches the server paths built for files under it.
            var dbRel = _connection.RelPath_DatabaseLevel.Replace('\\', '/');
            int overlap = TfvcUtilities.ComputeDbOverlap(_serverBase, dbRel);
            var dbParts = dbRel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string tail = string.Join("/", dbParts.Skip(Math.Max(0, overlap)));
            return TfvcUtilities.CombineServerPath(_serverBase, tail);
        }

        /// <summary>
        /// Returns TFVC history entries for the given repo-relative paths.
        /// Deduplicates by Changeset ID.
        /// </summary>
        public async Task<(List<(int Revision, DateTime Time, string Author, string Subject)> entries, bool isTruncated)> GetHistoryAsync(
            IReadOnlyList<string> targetRepoRelativePaths,
            int count,
            string startingAfterId,         // string id or null
            HashSet<string> existingIds,    // to skip duplicates
            CancellationToken token)
        {
            // The first step of every public method: it sets up _serverBase, which MakeServerPath
            // needs.
            await EnsureClientAsync(token);

            // Dedup by ID
            var combined = new Dictionary<int, (int id, DateTime createdUtc, string author, string comment)>();
            bool hasMore = false;

            // paging cutoff
            int? startingAfter = null;
            // A cursor that is blank or not an integer is ignored, and the call returns the newest
            // page.
            if (!string.IsNullOrWhiteSpace(startingAfterId) && int.TryParse(startingAfterId, out var parsed))
                startingAfter = parsed;

            // Normalize paths
            var paths = targetRepoRelativePaths
                .Select(p => p ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Nulls become empty strings and duplicates are removed case-insensitively; an empty
            // list falls back to the database folder.
            if (paths.Count == 0)
                paths.Add(_connection.RelPath_DatabaseLevel);

            foreach (var relPath in paths)
            {
                token.ThrowIfCancellationRequested();

                var serverItemPath = MakeServerPath(relPath);
                // Example: count 50 with cursor "1200" asks for 51 rows with ToId 1199, and the
                // cursor row is skipped below if it still appears.
                int fetchTop = count + (startingAfter is null ? 0 : 1); // one extra row for the cursor changeset

                List<TfvcChangesetRef> changesets;
                try
                {
                    var criteria = new TfvcChangesetSearchCriteria { ItemPath = serverItemPath, FollowRenames = true };
                    if (startingAfter is not null) criteria.ToId = startingAfter.Value - 1;

                    changesets = await _tfvc.GetChangesetsAsync(
                        maxCommentLength: null,
                        skip: null,
                        top: fetchTop,
                        orderby: null,
                        searchCriteria: criteria,
                        userState: null,
                        cancellationToken: token);
                }
                catch
                {
                    // A failed query for one path gives no rows for that path instead of failing
                    // the whole call.
                    changesets = new List<TfvcChangesetRef>();
                }

                int yielded = 0;
                foreach (var cs in changesets.OrderByDescending(r => r.ChangesetId))
                {
                    token.ThrowIfCancellationRequested();

                    // Every returned row is counted, including skipped ones, so the hasMore test
                    // below reflects how many rows the server returned.
                    yielded++;

                    if (startingAfter is not null && cs.ChangesetId == startingAfter.Value)
                        continue;

                    // existingIds holds decimal string IDs, so entries already held by the caller
                    // are never returned again.
                    if (existingIds.Contains(cs.ChangesetId.ToString())) continue;

                    // When several paths return the same changeset, only the first occurrence is
                    // kept.
                    if (!combined.ContainsKey(cs.ChangesetId))
                    {
                        string author = cs.Author?.DisplayName ?? cs.Author?.UniqueName ?? string.Empty;
                        int id = cs.ChangesetId;
                        string comment = cs.Comment ?? string.Empty;
                        DateTime created = cs.CreatedDate;

                        combined.Add(id, (id, created, author, comment));
                    }
                }

                // Receiving a full page for any single path marks the result as possibly
                // incomplete.
                if (yielded >= count) hasMore = true; // we saw enough rows for this path to suggest more exist
            }

            // Final ordering
            var ordered = combined.Values
                .OrderByDescending(e => e.createdUtc)
                .ThenByDescending(e => e.id)
                .ToList();

            // Example: two paths giving 30 unique changesets each with count 50 combine to 60,
            // which are cut to the newest 50 with hasMore set.
            if (ordered.Count >= count) // we reached page size (after union) → likely more
            {
                hasMore = true;
                ordered = ordered.Take(count).ToList();
            }

            return (ordered, hasMore);
        }

        public async Task<List<(string path, string changeType)>> GetHistoryFilesAsync(int changesetId, CancellationToken token)
        {
            await EnsureClientAsync(token);
            try
            {
                var cs = await _tfvc.GetChangesetAsync(
                    id: changesetId,
                    maxChangeCount: int.MaxValue,
                    includeDetails: true,
                    includeWorkItems: null,
                    maxCommentLength: null,
                    includeSourceRename: null,
                    skip: null,
                    top: null,
                    orderby: null,
                    searchCriteria: null,
                    userState: null,
                    cancellationToken: token
                );

                // Folder changes are dropped; a change without an item is kept with an empty path.
                return (cs?.Changes ?? new List<TfvcChange>())
                    .Where(c => c != null && c.Item?.IsFolder != true)
                    .Select(c => (
                        path: c.Item?.Path ?? string.Empty,
                        changeType: MapTfvcChangeType(c.ChangeType)  // "Add", "Modify" or "Delete"
                    ))
                    .ToList();
            }
            catch
            {
                // Any failure, including an unknown changeset, yields an empty list.
                return new List<(string, string)>();
            }
        }

        /// <summary>
        /// serverPath is a full server path, not a repo-relative one; a null item returns null and
        /// errors reach the caller.
        /// </summary>
        public async Task<string> GetFileContentAtRevisionAsync(int changesetId, string serverPath, CancellationToken token)
        {
            await EnsureClientAsync(token);
            var vd = new TfvcVersionDescriptor { Version = changesetId.ToString(), VersionType = TfvcVersionType.Changeset };
            var item = await _tfvc.GetItemAsync(
                path: serverPath,
                fileName: null,
                download: null,
                scopePath: null,
                recursionLevel: VersionControlRecursionType.None,
                versionDescriptor: vd,
                includeContent: true,
                userState: null,
                cancellationToken: token);
            return item?.Content;
        }

        public async Task<string> GetDbServerPrefixAsync(CancellationToken token)
        {
            await EnsureClientAsync(token);
            // Awaiting the client first guarantees that _serverBase is set before the prefix is
            // built.
            return GetDbServerPrefix();
        }

        public async Task<List<(string content, string relPath)>> GetAllScriptsAtRevisionAsync(int? changesetId, CancellationToken token)
        {
            await EnsureClientAsync(token);

            var dbPrefix = GetDbServerPrefix();

            // Version descriptor (optional changeset)
            TfvcVersionDescriptor vd = null;
            // Without a changeset the descriptor stays null, so no version is passed for the
            // listing or the content reads.
            if (changesetId.HasValue)
            {
                vd = new TfvcVersionDescriptor
                {
                    Version = changesetId.Value.ToString(),
                    VersionType = TfvcVersionType.Changeset
                };
            }

            // Get all items below the DB prefix, recursively
            var items = await _tfvc.GetItemsAsync(
                scopePath: dbPrefix,
                recursionLevel: VersionControlRecursionType.Full,
                includeLinks: null,
                versionDescriptor: vd,
                userState: null,
                cancellationToken: token);

            var results = new List<(string content, string relPath)>();

            // Content is fetched with one request per .sql file, one after another, using the same
            // version descriptor as the listing.
            foreach (var it in items ?? new List<TfvcItem>())
            {
                token.ThrowIfCancellationRequested();
                if (it?.IsFolder == true) continue;

                var itemPath = it?.Path ?? string.Empty;
                if (!itemPath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
                    continue;

                // fetch content at the selected version
                var content = (await _tfvc.GetItemAsync(
                    path: itemPath,
                    fileName: null,
                    download: null,
                    scopePath: null,
                    recursionLevel: VersionControlRecursionType.None,
                    versionDescriptor: vd,
                    includeContent: true,
                    userState: null,
                    cancellationToken: token))?.Content ?? string.Empty;

                // rel path relative to DB server prefix
                var rel = itemPath.StartsWith(dbPrefix, StringComparison.OrdinalIgnoreCase)
                    ? itemPath.Substring(dbPrefix.Length).TrimStart('/')
                    : itemPath.TrimStart('/');

                results.Add((content, rel));
            }

            return results;
        }

        /// <summary>
        /// Flags are checked in the order Delete, Add, Edit, so a combined Add and Edit maps to
        /// "Add" and Delete wins over both.
        /// </summary>
        internal static string MapTfvcChangeType(VersionControlChangeType t)
        {
            if ((t & VersionControlChangeType.Delete) == VersionControlChangeType.Delete)
                return "Delete";
            if ((t & VersionControlChangeType.Add) == VersionControlChangeType.Add)
                return "Add";
            if ((t & VersionControlChangeType.Edit) == VersionControlChangeType.Edit)
                return "Modify";
            // Any other flag set, such as a rename with no edit, is reported as "Modify".
            return "Modify";
        }
    }
}
