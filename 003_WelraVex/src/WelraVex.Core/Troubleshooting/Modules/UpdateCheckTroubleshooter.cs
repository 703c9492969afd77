/*
 * Suggests downloading a newer release when the update check reports one. The constructor starts
 * UpdateCheck.CheckForNewUpdate without awaiting it. Execute then reads UpdateStatus at the moment
 * it runs and reports Unresolved unless the status is Available. IsSupported accepts every state,
 * so the status check inside Execute is the only filter.
 */
using WelraVex.Extensions;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;
using WelraVex.Utils;

namespace WelraVex.Troubleshooting
{
    internal class UpdateCheckTroubleshooter : IModule<State, TroubleshootingResolution>
    {
        public UpdateCheckTroubleshooter()
        {
            // Started at construction and not awaited, so the check can finish before Execute
            // reads UpdateStatus.
            UpdateCheck.CheckForNewUpdate(true).FireAndForget("UpdateCheckTroubleshooter.IsSupported", false, true, true);
        }

        public System.Threading.Tasks.Task<TroubleshootingResolution> Execute(State input,
            System.Threading.CancellationToken cancellationToken)
        {
            // Both outcomes are produced synchronously, so the result is wrapped in a completed
            // task.
            TroubleshootingResolution Evaluator()
            {
                if (UpdateCheck.UpdateStatus == UpdateCheck.UpdateStatus_Type.Available)
                    return TroubleshootingExtensions.Report(Resolution.Suggestion,
                        new TroubleshootingResolution.Option(
                            "Update WelraVex",
                            "A new release of WelraVex is available. Click here to download.",
                            () =>
                            {
                                Logging.ApplicationLog.Trace("TsUpdateClick");
                                // The download URL comes from Common.UpdateDownloadUrl, labelled
                                // with the "troubleshooter" source and the "download-update"
                                // action.
                                System.Diagnostics.Process.Start(
                                    Licensing.RenewalPayloadBuilder.BuildDownloadUrl(Common.UpdateDownloadUrl, "troubleshooter", "download-update"));
                                return System.Windows.Forms.DialogResult.None;
                            }));

                return TroubleshootingExtensions.Report(Resolution.Unresolved);
            }

            return System.Threading.Tasks.Task.FromResult((TroubleshootingResolution)Evaluator());
        }

        public bool IsSupported(State input)
        {
            return true;
        }
    }
}
