using System;

namespace WelraVex.Utils.Toasts
{
    internal sealed class CommitSuccessContext
    {
        public CommitSuccessContext(DateTimeOffset? previousLastCommit)
        {
            PreviousLastCommit = previousLastCommit;
        }

        public DateTimeOffset? PreviousLastCommit { get; }

        public bool IsFirstCommit => !PreviousLastCommit.HasValue;
    }
}
