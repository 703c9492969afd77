using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Logging;
using WelraVex.VCS;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;

namespace WelraVex.Troubleshooting
{
    // The handlers for GitHub's HTTP answers: each asks GitHub what stands between the user and the repository.
    internal partial class GitHubTroubleshooter
    {
#if (!SSMS20)
        private Task<TroubleshootingResolution> Handle404(Uri uri, GitAuth gitAuth) => this.HandleAccessError(uri, gitAuth, "404");

        private Task<TroubleshootingResolution> Handle403(Uri uri, GitAuth gitAuth) => this.HandleAccessError(uri, gitAuth, "403");

        private Task<TroubleshootingResolution> Handle401(Uri uri, GitAuth gitAuth) => this.HandleAccessError(uri, gitAuth, "401");

        private async Task<TroubleshootingResolution> HandleAccessError(Uri uri, GitAuth gitAuth, string status)
        {
            if (!IsGitHubCloud(uri))
                return TroubleshootingExtensions.Report(Resolution.Unresolved);

            var restriction = await GetRepoAccessRestriction(uri).ConfigureAwait(false);
            ApplicationLog.Debug("TsGitHub" + status, restriction.ToString());
            return ReportRestriction(uri, restriction);
        }

        internal static TroubleshootingResolution ReportRestriction(Uri uri, RepoAccessRestriction restriction)
        {
            var (owner, repoName) = ParseRepoParts(uri);
            switch (restriction)
            {
                case RepoAccessRestriction.OrgDeniedAppAccess:
                    return TroubleshootingExtensions.Report(Resolution.Suggestion,
                        new TroubleshootingResolution.Option(
                            "Grant organization access",
                            $"Approve WelraVex for '{owner}' on GitHub, or ask its administrators to approve it",
                            () => PromptForOrgAccess(uri) ? DialogResult.Retry : DialogResult.None),
                        $"The organization '{owner}' has enabled OAuth App access restrictions, so WelraVex can't reach its repositories yet.");
                case RepoAccessRestriction.InvalidCredentials:
                    return TroubleshootingExtensions.Report(Resolution.Suggestion,
                        new TroubleshootingResolution.Option(
                            "Sign in again",
                            "Forget the saved GitHub credentials and sign in again",
                            () =>
                            {
                                ApplicationLog.Trace("TsGitHubSignInAgain");
                                CredentialStore.ClearCredentials(uri.AbsoluteUri);
                                GitAuth.ClearCachedIdentity(uri.AbsoluteUri);
                                return DialogResult.Retry;
                            }),
                        "GitHub did not accept the saved credentials.");
                case RepoAccessRestriction.ReadOnlyAccess:
                    return TroubleshootingExtensions.Report(Resolution.Resolved,
                        $"Your GitHub account can read '{owner}/{repoName}' but can't push to it. Ask the repository's owner for write access.");
                case RepoAccessRestriction.ProbableMistype:
                    return TroubleshootingExtensions.Report(Resolution.Resolved,
                        $"Your GitHub account '{owner}' has no repository named '{repoName}'. Please check the repository URL for typos.");
                case RepoAccessRestriction.UserNoAccessOr404:
                    return TroubleshootingExtensions.Report(Resolution.Resolved,
                        $"The repository '{owner}/{repoName}' doesn't exist or your GitHub account has no access to it. Check the URL, or ask its owner for access.");
                default:
                    return TroubleshootingExtensions.Report(Resolution.Unresolved);
            }
        }
#endif
    }
}
