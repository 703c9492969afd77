using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// What one troubleshooter module found: how far it got, a message for the error dialog
    /// and the options it offers (each becomes a command link in the dialog).
    /// </summary>
    internal class TroubleshootingResolution
    {
        public enum Resolution
        {
            Unresolved,
            Resolved,
            Suggestion,
        }

        /// <summary>
        /// An action offered to the user. The operation's result is the dialog's result:
        /// Retry re-runs the failed operation, None keeps the dialog open.
        /// </summary>
        public class Option
        {
            public string Title { get; }
            public string Description { get; }
            public Func<Task<DialogResult>> Operation { get; }

            public Option(string title, string description, Func<Task<DialogResult>> operation)
            {
                Title = title;
                Description = description;
                Operation = operation;
            }

            public Option(string title, string description, Func<DialogResult> operation)
                : this(title, description, () => Task.FromResult(operation()))
            {
            }

            public Option(string title, Func<DialogResult> operation)
                : this(title, null, operation)
            {
            }
        }

        public TroubleshootingResolution(Resolution result, string message = null, List<Option> options = null)
        {
            Result = result;
            Message = message;
            Options = options ?? new List<Option>();
        }

        public Resolution Result { get; }

        public string Message { get; }

        public List<Option> Options { get; }
    }
}
