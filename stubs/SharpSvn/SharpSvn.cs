// Stand-in for SharpSvn (a Windows-only mixed-mode Subversion client library): the types WelraVex's Subversion class uses.
// No Subversion client library can run here: every operation on a repository or working copy fails with SvnException.
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace SharpSvn
{
    public enum SvnDepth { Unknown = -2, Exclude = -1, Empty = 0, Files = 1, Children = 2, Infinity = 3 }
    public enum SvnNodeKind { None = 0, File = 1, Directory = 2, Unknown = 3 }
    public enum SvnChangeAction { None = 0, Add = 1, Delete = 2, Modify = 3, Replace = 4 }

    public class SvnException : Exception
    {
        public SvnException(string message) : base(message) { }
    }

    public class SvnRevision
    {
        public SvnRevision(long revision) { Revision = revision; }
        private SvnRevision() { Revision = -1; }
        public long Revision { get; }
        public static SvnRevision Head { get; } = new SvnRevision();
    }

    public abstract class SvnTarget
    {
        public abstract string TargetName { get; }
        public override string ToString() => TargetName;
    }

    public class SvnUriTarget : SvnTarget
    {
        public SvnUriTarget(Uri uri) : this(uri, SvnRevision.Head) { }
        public SvnUriTarget(Uri uri, long revision) : this(uri, new SvnRevision(revision)) { }
        public SvnUriTarget(Uri uri, SvnRevision revision) { Uri = uri; Revision = revision; }
        public Uri Uri { get; }
        public SvnRevision Revision { get; }
        public override string TargetName => Uri.AbsoluteUri;
    }

    public class SvnPathTarget : SvnTarget
    {
        public SvnPathTarget(string path) { FullPath = Path.GetFullPath(path); }
        public string FullPath { get; }
        public override string TargetName => FullPath;
    }

    public class SvnClientArgs
    {
        public bool ThrowOnError { get; set; } = true;
    }

    public class SvnLogArgs : SvnClientArgs
    {
        public int Limit { get; set; }
        public SvnRevision Start { get; set; }
        public SvnRevision End { get; set; }
        public bool RetrieveChangedPaths { get; set; }
    }

    public class SvnWriteArgs : SvnClientArgs
    {
        public SvnRevision Revision { get; set; }
    }

    public class SvnListArgs : SvnClientArgs
    {
        public SvnDepth Depth { get; set; } = SvnDepth.Children;
        public SvnRevision Revision { get; set; }
    }

    public class SvnChangeItem
    {
        public string Path { get; set; }
        public SvnChangeAction Action { get; set; }
        public SvnNodeKind NodeKind { get; set; }
    }

    public class SvnLogEventArgs : EventArgs
    {
        public long Revision { get; set; }
        public DateTime Time { get; set; }
        public string Author { get; set; }
        public string LogMessage { get; set; }
        public Collection<SvnChangeItem> ChangedPaths { get; set; } = new Collection<SvnChangeItem>();
    }

    public class SvnDirEntry
    {
        public SvnNodeKind NodeKind { get; set; }
    }

    public class SvnListEventArgs : EventArgs
    {
        public string Path { get; set; }
        public Uri Uri { get; set; }
        public SvnDirEntry Entry { get; set; }
    }

    public class SvnLockInfo
    {
        public string Owner { get; set; }
        public string Token { get; set; }
    }

    public class SvnInfoEventArgs : EventArgs
    {
        public Uri Uri { get; set; }
        public Uri RepositoryRoot { get; set; }
        public SvnLockInfo Lock { get; set; }
    }

    public enum SvnStatus { None = 0, NotVersioned = 2, Normal = 3, Added = 4, Missing = 5, Deleted = 6, Replaced = 7, Modified = 8, Conflicted = 10, Ignored = 11 }

    public class SvnStatusEventArgs : EventArgs
    {
        public string FullPath { get; set; }
        public SvnStatus LocalContentStatus { get; set; }
    }

    public class SvnAddArgs : SvnClientArgs
    {
        public SvnDepth Depth { get; set; } = SvnDepth.Infinity;
        public bool Force { get; set; }
        public bool AddParents { get; set; }
    }

    public class SvnDeleteArgs : SvnClientArgs
    {
        public bool Force { get; set; }
    }

    public class SvnCommitArgs : SvnClientArgs
    {
        public string LogMessage { get; set; }
    }

    public class SvnCommitResult
    {
        public long Revision { get; set; }
    }

    public class SvnClient : IDisposable
    {
        private static SvnException NotAvailable() =>
            new SvnException("Subversion (SharpSvn) is not available on this platform.");

        public bool GetLog(Uri target, SvnLogArgs args, out Collection<SvnLogEventArgs> logItems) { logItems = null; throw NotAvailable(); }
        public bool Write(SvnTarget target, Stream output, SvnWriteArgs args) => throw NotAvailable();
        public bool GetList(SvnTarget target, SvnListArgs args, out Collection<SvnListEventArgs> list) { list = null; throw NotAvailable(); }
        public bool GetInfo(SvnTarget target, out SvnInfoEventArgs info) { info = null; throw NotAvailable(); }
        public bool RemoteLock(Uri target, string comment) => throw NotAvailable();
        public bool RemoteUnlock(Uri target) => throw NotAvailable();
        public bool CheckOut(SvnUriTarget url, string path) => throw NotAvailable();
        public bool Update(string path) => throw NotAvailable();
        public bool GetStatus(string path, out Collection<SvnStatusEventArgs> statuses) { statuses = null; throw NotAvailable(); }
        public bool Add(string path, SvnAddArgs args) => throw NotAvailable();
        public bool Delete(string path, SvnDeleteArgs args) => throw NotAvailable();
        public bool Commit(string path, SvnCommitArgs args, out SvnCommitResult result) { result = null; throw NotAvailable(); }
        public void Dispose() { }
    }
}
