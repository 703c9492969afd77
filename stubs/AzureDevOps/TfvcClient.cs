// Stand-in for the Azure DevOps / TFS .NET client (Microsoft.TeamFoundationServer.Client, Microsoft.VisualStudio.Services.Client):
// the server can't be had here. Types and members are only those WelraVex calls; every call that would reach the server
// fails as an unreachable server does (VssServiceException), so the project's own code runs up to that point.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.TeamFoundation.SourceControl.WebApi
{
    public enum TfvcVersionType { None, Changeset, Shelveset, Change, Date, Latest, Tip, MergeSource }

    [Flags]
    public enum VersionControlChangeType { None = 0, Add = 1, Edit = 2, Encoding = 4, Rename = 8, Delete = 16, Undelete = 32, Branch = 64, Merge = 128, Lock = 256, Rollback = 512, SourceRename = 1024, TargetRename = 2048, Property = 4096, All = 8191 }

    public enum VersionControlRecursionType { None = 0, OneLevel = 1, OneLevelPlusNestedEmptyFolders = 4, Full = 120 }

    public class TfvcVersionDescriptor
    {
        public string Version { get; set; }
        public TfvcVersionType VersionType { get; set; }
    }

    public class TfvcChangesetSearchCriteria
    {
        public string ItemPath { get; set; }
        public bool FollowRenames { get; set; }
        public int ToId { get; set; }
    }

    public class TfvcItem
    {
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public string Content { get; set; }
    }

    public class TfvcChange
    {
        public TfvcItem Item { get; set; }
        public VersionControlChangeType ChangeType { get; set; }
    }

    public class TfvcChangesetRef
    {
        public int ChangesetId { get; set; }
        public Microsoft.VisualStudio.Services.WebApi.IdentityRef Author { get; set; }
        public string Comment { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    public class TfvcChangeset : TfvcChangesetRef
    {
        public List<TfvcChange> Changes { get; set; }
    }

    public class TfvcItemDescriptor
    {
        public string Path { get; set; }
        public VersionControlRecursionType RecursionLevel { get; set; }
    }

    public class TfvcItemRequestData
    {
        public bool IncludeContentMetadata { get; set; }
        public TfvcItemDescriptor[] ItemDescriptors { get; set; }
    }

    public class TfvcHttpClient
    {
        private readonly Uri _baseUrl;

        /// <summary>
        /// Takes only the base address, unlike the client library's TfvcHttpClient, whose
        /// constructors also need credentials or a message handler; here no request is sent, and
        /// each call below returns a task already failed with VssServiceException.
        /// </summary>
        public TfvcHttpClient(Uri baseUrl) { _baseUrl = baseUrl; }

        private Exception Unreachable() =>
            new Microsoft.VisualStudio.Services.Common.VssServiceException($"TF400324: Team Foundation services are not available from server {_baseUrl}.");

        public Task<List<TfvcChangesetRef>> GetChangesetsAsync(int? maxCommentLength = null, int? skip = null, int? top = null, string orderby = null,
            TfvcChangesetSearchCriteria searchCriteria = null, object userState = null, CancellationToken cancellationToken = default)
            => Task.FromException<List<TfvcChangesetRef>>(Unreachable());

        public Task<TfvcChangeset> GetChangesetAsync(int id, int? maxChangeCount = null, bool? includeDetails = null, bool? includeWorkItems = null,
            int? maxCommentLength = null, bool? includeSourceRename = null, int? skip = null, int? top = null, string orderby = null,
            TfvcChangesetSearchCriteria searchCriteria = null, object userState = null, CancellationToken cancellationToken = default)
            => Task.FromException<TfvcChangeset>(Unreachable());

        public Task<TfvcItem> GetItemAsync(string path, string fileName = null, bool? download = null, string scopePath = null,
            VersionControlRecursionType? recursionLevel = null, TfvcVersionDescriptor versionDescriptor = null, bool? includeContent = null,
            object userState = null, CancellationToken cancellationToken = default)
            => Task.FromException<TfvcItem>(Unreachable());

        public Task<List<TfvcItem>> GetItemsAsync(string scopePath = null, VersionControlRecursionType? recursionLevel = null, bool? includeLinks = null,
            TfvcVersionDescriptor versionDescriptor = null, object userState = null, CancellationToken cancellationToken = default)
            => Task.FromException<List<TfvcItem>>(Unreachable());

        public Task<List<List<TfvcItem>>> GetItemsBatchAsync(TfvcItemRequestData itemRequestData, object userState = null, CancellationToken cancellationToken = default)
            => Task.FromException<List<List<TfvcItem>>>(Unreachable());
    }
}

namespace Microsoft.TeamFoundation.VersionControl.Common
{
    /// <summary>TFVC server paths: "$/Project/Folder".</summary>
    public static class VersionControlPath
    {
        public static bool IsServerItem(string path) =>
            path != null && (path == "$" || path.StartsWith("$/", StringComparison.Ordinal));

        public static string Combine(string parent, string relative)
        {
            relative = (relative ?? string.Empty).Replace('\\', '/');
            if (IsServerItem(relative))
                return relative;
            parent = (parent ?? string.Empty).Replace('\\', '/').TrimEnd('/');
            relative = relative.Trim('/');
            if (relative.Length == 0)
                return parent.Length == 0 || parent == "$" ? "$/" : parent;
            return parent + "/" + relative;
        }
    }
}
