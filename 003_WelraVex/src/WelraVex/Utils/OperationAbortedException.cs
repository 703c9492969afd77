using System;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Utils
{
    /// <summary>
    /// Stops an operation on purpose (nothing to do, or a known failure); the progress window ends with
    /// <see cref="AbortType"/> and the message instead of an error dialog.
    /// </summary>
    internal class OperationAbortedException : Exception
    {
        public OperationAbortedException(MessageType abortType, string message) : base(message)
        {
            AbortType = abortType;
        }

        public MessageType AbortType { get; }
    }
}
