/*
 * Extension methods on TfvcHttpClient that check whether version-control server paths exist. A
 * single-path check fetches the item without recursion. A service error whose message contains
 * VS403405, or an HTTP 404 response, counts as absent. The batch check sends all paths in one
 * batch request. It then re-checks, one request per path, any path that request did not mark as
 * existing. Path comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.VisualStudio.Services.Common;

namespace WelraVex.Extensions
{
    public static class TfvcHttpClientExtensions
    {
        /// <summary>
        /// Fetches the item without recursion and discards the result, so only a thrown exception
        /// tells the caller anything.
        /// </summary>
        public static async Task TryGetItemHeadAsync(this TfvcHttpClient tfvc, string serverPath, CancellationToken cancellationToken = default)=> await tfvc.GetItemAsync(serverPath, null, null, null, VersionControlRecursionType.None, null, false, null, cancellationToken);

        public static async Task<bool> ExistsAsync(this TfvcHttpClient tfvc, string serverPath, CancellationToken cancellationToken = default)
        {
            try
            {
                return await tfvc.GetItemAsync(serverPath, null, null, null, VersionControlRecursionType.None, null, false, null, cancellationToken) != null;
            }
            catch (VssServiceException ex) when (ex.Message != null && ex.Message.Contains("VS403405"))
            {
                return false;
            }
            catch (Microsoft.VisualStudio.Services.WebApi.VssServiceResponseException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public static async Task<HashSet<string>> ExistsManyAsync(
    this TfvcHttpClient tfvc,
    IEnumerable<string> serverPaths,
    CancellationToken cancellationToken = default)
        {
            // A null sequence becomes an empty list, blank paths are dropped, and "$/A/x" and
            // "$/a/X" collapse to one entry.
            var list = serverPaths?.Where(p => !string.IsNullOrWhiteSpace(p))
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToList() ?? new List<string>();

            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // No service call is made when nothing is left to check.
            if (list.Count == 0) return existing;

            var data = new TfvcItemRequestData
            {
                IncludeContentMetadata = false,
                ItemDescriptors = list.Select(p => new TfvcItemDescriptor { Path = p, RecursionLevel = VersionControlRecursionType.None }).ToArray()
            };

            try
            {
                var results = await tfvc.GetItemsBatchAsync(data, null, cancellationToken);
                // Results are paired with requested paths by position, stopping at the shorter of
                // the two lists.
                for (int i = 0; i < results.Count && i < list.Count; i++)
                {
                    var g = results[i];
                    if (g != null && g.Count > 0)
                    {
                        var path = g[0]?.Path;
                        // Keeps the server's path when present, else the requested one; the
                        // case-insensitive set lets either match the later lookup.
                        existing.Add(!string.IsNullOrWhiteSpace(path) ? path : list[i]);
                    }
                }
            }
            catch
            {
            }

            // Runs after a partial or failed batch; other exceptions from the single-path calls
            // propagate to the caller.
            if (existing.Count < list.Count)
            {
                foreach (var p in list)
                {
                    if (existing.Contains(p)) continue;
                    try
                    {
                        if (await tfvc.GetItemAsync(p, null, null, null, VersionControlRecursionType.None, null, false, null, cancellationToken) != null)
                            existing.Add(p);
                    }
                    catch (VssServiceException ex) when (ex.Message != null && ex.Message.Contains("VS403405"))
                    {
                    }
                    catch (Microsoft.VisualStudio.Services.WebApi.VssServiceResponseException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
                    {
                    }
                }
            }

            return existing;
        }
    }
}
