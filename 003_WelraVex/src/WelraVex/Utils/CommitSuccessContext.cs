using System;
using System.Collections.Generic;
using WelraVex.VCS;

namespace WelraVex.Utils.Toasts
{
    internal sealed class CommitSuccessContext
    {
        public CommitSuccessContext(DateTimeOffset? previousLastCommit)
        {
            PreviousLastCommit = previousLastCommit;
        }

        /// <summary>[Folder] filled in by its initializer.</summary>
        public CommitSuccessContext()
        {
        }

        /// <summary>[Git] what the commit left: the files the user did not check, and whether another commit was asked for.</summary>
        public CommitSuccessContext(VersionControlSystem.CommitWorkflowMode workflowMode, List<VCSFile> unselectedFiles, bool keepWindowOpen)
        {
            WorkflowMode = workflowMode;
            RemainderChangesCount = unselectedFiles?.Count ?? 0;
            KeepWindowOpen = keepWindowOpen;
        }

        public DateTimeOffset? PreviousLastCommit { get; internal set; }

        public bool IsFirstCommit => !PreviousLastCommit.HasValue;

        public VersionControlSystem.CommitWorkflowMode WorkflowMode { get; set; }

        public bool KeepWindowOpen { get; set; }

        public bool IsConsistent { get; set; }

        public bool IsComplete { get; set; }

        public bool WithWarning { get; set; }

        public int RemainderChangesCount { get; set; }
    }
}
