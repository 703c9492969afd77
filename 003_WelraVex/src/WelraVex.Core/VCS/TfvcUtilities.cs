/*
 * Turns Azure DevOps and TFS web addresses into a collection URI plus a TFVC server path, checks
 * such addresses, and maps local files to server paths. TryParseCollectionWebUrl reads the
 * optional "path" query with GetQueryParameter and moves visualstudio.com hosts to dev.azure.com
 * through NormalizeAzureDevOpsUrl. It then strips a trailing "_versionControl" segment and lets
 * TfsUrlParser split collection from project before building "$/Project[/...]".
 * MapLocalToServerPaths combines MakeRepoRelative and ComputeDbOverlap to drop leading folders
 * that the server base already ends with, then appends the rest to that base. The methods keep no
 * state, and ValidateUrlComponents only counts path segments without contacting a server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.VersionControl.Common;

namespace WelraVex.VCS
{
    internal static class TfvcUtilities
    {
        // --- URL / identity helpers ---------------------------------------------

        // Treat both dev.azure.com/* and *.visualstudio.com as cloud hosts.
        public static bool IsAzureDevOpsCloudHost(System.Uri uri)
        {
            // A null URI or an empty host returns false. "myorg.visualstudio.com" matches, but a
            // bare "visualstudio.com" does not, because the suffix includes the leading dot.
            if (uri == null) return false;
            if (string.IsNullOrWhiteSpace(uri.Host)) return false;

            return
                string.Equals(uri.Host, "dev.azure.com", System.StringComparison.OrdinalIgnoreCase) ||
                uri.Host.EndsWith(".visualstudio.com", System.StringComparison.OrdinalIgnoreCase);
        }

        // True if path looks like a server item (starts with "$/")
        public static bool LooksLikeServerPath(string path) =>
            !string.IsNullOrWhiteSpace(path) &&
            VersionControlPath.IsServerItem(path);

        // Combine two server paths (keeps "$/" semantics)
        public static string CombineServerPath(string basePath, string relative) =>
            VersionControlPath.Combine(basePath ?? string.Empty, relative ?? string.Empty);

        public static bool LooksLikeCollectionUrl(string s)
        {
            // Only the trimmed string's scheme is tested, so any absolute http or https address
            // passes, whatever its host or path.
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out var u)) return false;
            return string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
        }

        public static string GetQueryParameter(Uri uri, string key)
        {
            var query = uri?.Query;
            if (string.IsNullOrEmpty(query)) return null;

            // The leading '?' is dropped, pairs are split on '&' and then on the first '=' only,
            // and pairs with no '=' are skipped. The key match ignores case and the first match
            // wins. For example "?Path=%24%2FProj&x=1" with key "path" gives "$/Proj".
            var parts = query[0] == '?' ? query.Substring(1) : query;
            foreach (var kv in parts.Split('&'))
            {
                if (string.IsNullOrEmpty(kv)) continue;
                var tokens = kv.Split(new[] { '=' }, 2);
                if (tokens.Length != 2) continue;
                if (!string.Equals(tokens[0], key, StringComparison.OrdinalIgnoreCase)) continue;
                return System.Uri.UnescapeDataString(tokens[1]);
            }
            return null;
        }

        public static bool TryParseCollectionWebUrl(
            string raw,
            out System.Uri collectionUri,
            out string serverItem)
        {
            // Both outputs are reset so that every early false leaves them null.
            collectionUri = null;
            serverItem = null;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            if (!System.Uri.TryCreate(raw.Trim(), System.UriKind.Absolute, out var uri))
                return false;

            // Optional ?path=
            var pathArg = GetQueryParameter(uri, "path");

            // Normalize dev.azure.com <-> visualstudio.com
            var normalized = NormalizeAzureDevOpsUrl(raw, trimToOrganization: false) ?? uri;

            // Use TfsUrlParser to reliably split collection vs project
            System.Uri urlForParse;
            // The "path" value was already read from the original URI, so losing the query during
            // normalization costs nothing.
            try
            {
                // The query is cleared so that "?path=..." and any other parameters never reach
                // the parser.
                var ub = new System.UriBuilder(normalized) { Query = string.Empty };

                // Collapse trailing "/_versionControl"
                var p = ub.Path ?? string.Empty;
                p = p.TrimEnd('/');
                if (!string.IsNullOrEmpty(p))
                {
                    // Example: "/org/Proj/_versionControl/" trims to "/org/Proj/_versionControl",
                    // gives the segments [org, Proj, _versionControl], and becomes "/org/Proj".
                    var segs = p.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (segs.Length > 0 &&
                        string.Equals(segs[segs.Length - 1], "_versionControl",
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        // strip the last segment
                        p = string.Join("/", segs.Take(segs.Length - 1));
                        ub.Path = "/" + p;
                    }
                }

                urlForParse = ub.Uri;
            }
            catch { return false; }

            TfsUrlParser.RepositoryDescription desc;
            // RepositoryDescription reads Git repository URLs only ("…/{project}/_git/{repo}"): give it the TFVC project URL in that form.
            try { desc = new TfsUrlParser.RepositoryDescription(new System.Uri(urlForParse.AbsoluteUri.TrimEnd('/') + "/_git/" + urlForParse.Segments.Last().Trim('/'))); }
            catch { return false; }

            // Both a collection URL and a project name are required; otherwise no server path can
            // be built.
            if (desc.CollectionUrl == null || string.IsNullOrWhiteSpace(desc.ProjectName))
                return false;

            collectionUri = desc.CollectionUrl;

            // Build "$/Project[/Sub/Folders]"
            string projectRoot = VersionControlPath.Combine("$/", desc.ProjectName);

            // With no "path" argument, the result is the project root, e.g. "$/Proj".
            string folderUnderProject = projectRoot;

            if (!string.IsNullOrWhiteSpace(pathArg))
            {
                if (VersionControlPath.IsServerItem(pathArg))
                {
                    // A full server path is used exactly as given, even if it names a different
                    // project.
                    folderUnderProject = pathArg; // caller gave full server path
                }
                else
                {
                    var rel = pathArg;
                    // A leading '/' is dropped so the value is treated as relative, e.g.
                    // "/Sub/Folder" with project Proj gives "$/Proj/Sub/Folder".
                    if (rel.StartsWith("/", System.StringComparison.Ordinal)) rel = rel.Substring(1);
                    folderUnderProject = VersionControlPath.Combine(projectRoot, rel);
                }
            }

            serverItem = folderUnderProject;
            // collectionUri is already set, so it stays filled even if this final check returns
            // false.
            return VersionControlPath.IsServerItem(serverItem);
        }


        public static Uri NormalizeAzureDevOpsUrl(string url, bool trimToOrganization = false)
        {
            // Blank or unparsable input gives null. Hosts other than dev.azure.com and
            // visualstudio.com come back unchanged.
            if (string.IsNullOrWhiteSpace(url)) return null;

            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
                return null;

            bool isCloud = string.Equals(uri.Host, "dev.azure.com", StringComparison.OrdinalIgnoreCase);
            bool isOld = uri.Host.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase);

            if (!isCloud && !isOld) return uri;

            // Normalize visualstudio.com → dev.azure.com
            if (isOld)
            {
                var h = uri.Host.Split('.');
                var org = h.Length >= 1 ? h[0] : null;
                if (!string.IsNullOrWhiteSpace(org))
                {
                    uri = new Uri("https://dev.azure.com/" + org + uri.AbsolutePath);
                }
            }

            // When there is no organization segment, the full URI is returned rather than a bare
            // host.
            if (trimToOrganization)
            {
                var org = ExtractOrganizationFromUrl(uri);
                if (!string.IsNullOrWhiteSpace(org))
                    return new Uri("https://dev.azure.com/" + org);
            }

            return uri;
        }

        // Extract org from https://dev.azure.com/{org}/...
        public static string ExtractOrganizationFromUrl(Uri url)
        {
            // Only dev.azure.com is recognised, so a visualstudio.com URL gives null unless it has
            // been normalized first.
            if (url == null || !string.Equals(url.Host, "dev.azure.com", StringComparison.OrdinalIgnoreCase))
                return null;

            var segs = url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // /{org}/{project}/_git/{repo}
            // /{org}/{project}/_versionControl
            return segs.Length >= 1 ? segs[0] : null;
        }

        public static string PathAddTrailingSlash(string path)
        {
            // Trailing whitespace is removed and null becomes "". For example "a/b" becomes
            // "a/b/", and "C:\repo" becomes "C:\repo\" on Windows.
            path = path?.TrimEnd() ?? string.Empty;
            if (path.Length == 0) return path;                     // empty stays empty
            if (PathEndsWithDirectorySeparator(path)) return path; // already has one
            return path + GetDirectorySeparatorUsedInPath(path);   // keep original style
        }

        public static bool PathEndsWithDirectorySeparator(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            char c = path[path.Length - 1];
            // Both the native and the alternate separator count, so neither style gets a second
            // separator added.
            return c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;
        }

        public static char GetDirectorySeparatorUsedInPath(string path)
        {
            // Prefer the alternate separator if the string contains it;
            // otherwise default to the native one.
            if (path != null && path.Contains(Path.AltDirectorySeparatorChar))
                return Path.AltDirectorySeparatorChar;
            return Path.DirectorySeparatorChar;
        }

        public static string MakeRepoRelative(string p, string r)
        {
            // An empty root or path returns the path unchanged.
            if (string.IsNullOrEmpty(r) || string.IsNullOrEmpty(p))
                return p;
            if (p.StartsWith(r, StringComparison.OrdinalIgnoreCase))
            {
                // The prefix test ignores case, and one leading separator is then removed.
                // "C:\w\Db\a.sql" with root "C:\w" or "C:\w\" gives "Db\a.sql". A path outside the
                // root is reduced to its file name.
                var rel = p.Substring(r.Length);
                if (rel.StartsWith(Path.DirectorySeparatorChar.ToString()) ||
                    rel.StartsWith(Path.AltDirectorySeparatorChar.ToString()))
                    rel = rel.Substring(1);
                return rel;
            }
            return Path.GetFileName(p); // fallback
        }
        /// <summary>
        /// This returns the largest k for which the first k segments of dbRelPath are the last
        /// segments of serverBase. For example, base "$/Proj/Db" and "Db/Tables": k=2 fails, and
        /// k=1 matches "/Db", so the result is 1. Backslashes are converted only in serverBase;
        /// dbRelPath is split on '/' alone.
        /// </summary>
        public static int ComputeDbOverlap(string serverBase, string dbRelPath)
        {
            var sbN = (serverBase ?? string.Empty).Replace('\\', '/').TrimEnd('/');
            var segs = (dbRelPath ?? string.Empty)
                       .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            for (int k = segs.Length; k > 0; k--)
            {
                var tail = string.Join("/", segs.Take(k));
                // The "/" before the tail makes the match whole-segment, so "$/Proj/MyDb" does not
                // match "Db". The Equals branch covers a base with no slash at all.
                if (sbN.EndsWith("/" + tail, StringComparison.OrdinalIgnoreCase) ||
                    sbN.Equals(tail, StringComparison.OrdinalIgnoreCase))
                    return k;
            }
            return 0;
        }



        public static Dictionary<string, string> MapLocalToServerPaths(
            IEnumerable<VCSFile> files,
            string workingDirectory,
            string serverBase,
            string dbRelPath)
        {
            // Keys are local temp file paths compared without case, so a later file with the same
            // path overwrites an earlier entry.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int overlap = ComputeDbOverlap(serverBase, dbRelPath);

            foreach (var f in files)
            {
                var lp = f?.TempFilePath;
                // Null entries and files with no temp path are left out of the map.
                if (string.IsNullOrWhiteSpace(lp)) continue;

                // Example: working directory "C:\w", file "C:\w\Db\Tables\T.sql", overlap 1. The
                // segments [Db, Tables, T.sql] skip one and give "Tables/T.sql", which maps to
                // "$/Proj/Db/Tables/T.sql" for base "$/Proj/Db".
                var repoRel = MakeRepoRelative(lp, workingDirectory).Replace('\\', '/');
                var segs = repoRel.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                // Drop the overlapping leading DB folders from the repo-relative path
                int skip = Math.Min(Math.Max(0, overlap), segs.Length);
                var tail = string.Join("/", segs.Skip(skip));

                var serverPath = CombineServerPath(serverBase, tail);
                map[lp] = serverPath; // map by local file path
            }
            return map;
        }

        /// <summary>
        /// Result of validating TFS/Azure DevOps URL components.
        /// </summary>
        public class UrlValidationResult
        {
            public bool IsValid { get; }
            public string ErrorMessage { get; }

            public UrlValidationResult(bool isValid, string errorMessage)
            {
                IsValid = isValid;
                ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Validate that URL/server components include all required parts.
        /// Checks for Azure DevOps (dev.azure.com) organization/project or TFS collection/project.
        /// </summary>
        public static UrlValidationResult ValidateUrlComponents(string url)
        {
            // Only the structure of the address is checked, and the first failed rule's message is
            // returned.
            if (string.IsNullOrWhiteSpace(url))
            {
                return new UrlValidationResult(false, "URL or server path required.");
            }

            // Try to parse as URL
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            {
                return new UrlValidationResult(false, "Invalid URL format.");
            }

            // Check for Azure DevOps - need organization and project
            if (string.Equals(uri.Host, "dev.azure.com", StringComparison.OrdinalIgnoreCase))
            {
                var pathSegments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (pathSegments.Length == 0)
                {
                    return new UrlValidationResult(false,
                        "Organization not specified in Azure DevOps URL. Please include the organization name (e.g., https://dev.azure.com/yourorganization).");
                }

                // Project is required - check if path has project (not just org or org/_git)
                if (string.IsNullOrWhiteSpace(GetQueryParameter(uri, "project")) && pathSegments.Length < 2)
                {
                    return new UrlValidationResult(false,
                        "Project not specified in Azure DevOps URL. Please include the project name (e.g., https://dev.azure.com/yourorganization/yourproject).");
                }
            }
            // Check for TFS - need collection and project
            else
            {
                // Every other host, visualstudio.com included, is checked only if some segment is
                // "tfs"; without one the address is accepted.
                var pathSegments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                // Find tfs index
                var tfsIndex = Array.FindIndex(pathSegments, s => string.Equals(s, "tfs", StringComparison.OrdinalIgnoreCase));
                if (tfsIndex >= 0)
                {
                    // Collection should be after tfs
                    if (pathSegments.Length <= tfsIndex + 1)
                    {
                        return new UrlValidationResult(false,
                            "Collection not specified in TFS URL. Please include the collection name (e.g., https://yourserver/tfs/yourcollection).");
                    }

                    // Project should be after collection
                    if (pathSegments.Length <= tfsIndex + 2)
                    {
                        return new UrlValidationResult(false,
                            "Project not specified in TFS URL. Please include the project name (e.g., https://yourserver/tfs/yourcollection/yourproject).");
                    }
                }
            }

            // Reaching here means no rule failed, so ErrorMessage stays null.
            return new UrlValidationResult(true, null);
        }
    }
}
