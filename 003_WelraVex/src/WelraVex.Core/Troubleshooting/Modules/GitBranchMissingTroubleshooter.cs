/*
 * Handles failures caused by a BranchNotFoundException. IsSupported checks the exception type, and
 * Execute checks it again, reporting Unresolved for anything else. If the exception lists no
 * available branches, it suggests clearing the connection's branch so the default branch is used.
 * Otherwise it suggests opening SwitchBranchForm on the same connection. Each option returns Retry
 * after the connection's branch has been changed, and the form option returns None when the form
 * does not return true.
 */
using WelraVex.Forms;
using static WelraVex.VCS.LibGit2SharpRepo;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;

namespace WelraVex.Troubleshooting
{
    internal class GitBranchMissingTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public System.Threading.Tasks.Task<TroubleshootingResolution> Execute(State input,
            System.Threading.CancellationToken cancellationToken)
        {
            var ex = input.BaseException;
            // The pattern both tests and binds the exception, so Execute reports Unresolved rather
            // than failing if it is called for another exception type.
            if (ex is not BranchNotFoundException bnfex)
            {
                return System.Threading.Tasks.Task.FromResult(
                    TroubleshootingExtensions.Report(Resolution.Unresolved));
            }

            // A null or empty branch list is treated as an uninitialized repository, so no
            // existing branch can be offered and only the default-branch option remains.
            if (string.IsNullOrEmpty(bnfex.AvailableBranches))
            {
                return System.Threading.Tasks.Task.FromResult(
                    TroubleshootingExtensions.Report(Resolution.Suggestion,
                        new TroubleshootingResolution.Option(
                            "Use the default branch now",
                            "Switch to the repository's default branch and proceed with the current operation",
                            () =>
                            {
                                Logging.ApplicationLog.Trace("TsSuggestionClick", "Default branch");
                                // The connection carried by the exception is changed in place. An
                                // empty branch stands for the default branch, as the option text
                                // says.
                                bnfex.Connection.Branch = "";
                                return System.Windows.Forms.DialogResult.Retry;
                            }),
                        "This repository appears to be uninitialized and has no branches.  To use this repository, something must be sent that creates the default branch."));
                    
            }

            // The exception's own message becomes the explanatory text shown with this suggestion.
            return System.Threading.Tasks.Task.FromResult(
                TroubleshootingExtensions.Report(Resolution.Suggestion,
                    new TroubleshootingResolution.Option(
                        "Pick or create a different branch",
                        "Select from a list of detected branches or create a new one",
                        async () =>
                        {
                            Logging.ApplicationLog.Trace("TsSuggestionClick");
                            // The form is awaited. Only a true result turns into Retry.
                            if (await SwitchBranchForm.Open(new SwitchBranchFormModel(bnfex.Connection)))
                                return System.Windows.Forms.DialogResult.Retry;
                            return System.Windows.Forms.DialogResult.None;
                        }), bnfex.Message));
        }

        public bool IsSupported(State input)
        {
            return input.BaseException is BranchNotFoundException;
        }
    }
}
