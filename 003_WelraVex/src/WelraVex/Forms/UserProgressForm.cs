using System;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Utils;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Forms
{
    /// <summary>Opens a progress window for an operation the user started.</summary>
    internal static class UserProgressForm
    {
        /// <summary>
        /// Shows a <see cref="CommitProgressForm"/> titled after the operation and returns where to report
        /// progress and the token its Cancel button sets.
        /// </summary>
        public static Task<(IProgress<ProgressLog> progress, CancellationToken cancellationToken)> ShowFormAsyncWrapper(string operationName)
        {
            var form = new CommitProgressForm(operationName, out var cancellationToken);
            IProgress<ProgressLog> progress = new VCS.VersionControlSystem.CommitProgress(form);
            form.Show(Common.SsmsWindowHandle);
            return Task.FromResult((progress, cancellationToken));
        }
    }
}
