using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualStudio.Threading;
using Octokit;
using FileMode = System.IO.FileMode;
using System.CodeDom.Compiler;
using TfsUrlParser;
using WelraVex.Extensions;
using System.Linq;
using System.Runtime.CompilerServices;
using Octokit.Internal;
using Ookii.Dialogs.WinForms;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Troubleshooting
{
    internal partial class GitHubTroubleshooter : IModule<State, TroubleshootingResolution>
    {
#if (!SSMS20)
        public async Task<TroubleshootingResolution> Execute(State input, CancellationToken cancellationToken)
        {
            if (input.Info?.VCS?.Uri == null)
                return TroubleshootingExtensions.Report(TroubleshootingResolution.Resolution.Unresolved, (string)null, null);

            if (input.ErrorMessage.Contains("404"))
                return await this.Handle404(input.Info.VCS.Uri ?? throw new NullReferenceException(nameof(input.Info.VCS.Uri)), input.Info?.GitAuth).ConfigureAwait(false);

            if (input.ErrorMessage.Contains("403"))
                return await this.Handle403(input.Info.VCS.Uri ?? throw new NullReferenceException(nameof(input.Info.VCS.Uri)), input.Info?.GitAuth).ConfigureAwait(false);

            if (input.ErrorMessage.Contains("401"))
                return await this.Handle401(input.Info.VCS.Uri ?? throw new NullReferenceException(nameof(input.Info.VCS.Uri)), input.Info?.GitAuth).ConfigureAwait(false);

            return TroubleshootingExtensions.Report(TroubleshootingResolution.Resolution.Unresolved, (string)null, null);
        }

        public bool IsSupported(State input)
        {
            return false;
        }

        private static Task<GitHubClient> GetApiClient(Uri uri)
        {
            var creds = CredentialStore.Load(uri.AbsoluteUri);
            if (creds == null)
                return Task.FromResult((GitHubClient)null);
            return Task.FromResult(new GitHubClient(new ProductHeaderValue("WelraVex", Common.ProductVersion))
                { Credentials = new Credentials(creds.Password.ToInsecureString()) });
        }

        public static bool IsGitHubCloud(Uri uri)
        {
            return uri?.IsAbsoluteUri == true && uri.Host.EndsWith("github.com", StringComparison.OrdinalIgnoreCase);
        }

        public enum RepoAccessRestriction
        {
            Unknown,
            None,
            InvalidCredentials,
            OrgDeniedAppAccess,
            UserDeniedAppAccess,
            ReadOnlyAccess,
            UserNoAccessOr404,
            ProbableMistype,
        }
        public static async Task<RepoAccessRestriction> GetRepoAccessRestriction(Uri uri)
        {
            bool? ownerIsCurrentUser = null;
            try
            {
                GitHubClient api = await GetApiClient(uri).ConfigureAwait(false);
                if (api == null)
                    return RepoAccessRestriction.Unknown;
                var (owner, repoName) = ParseRepoParts(uri);
                var tCurUser = api.User.Current();
                var tOwner = api.User.Get(owner);
                await Task.WhenAll(tCurUser, tOwner).ConfigureAwait(false);
                User curUser = await tCurUser.ConfigureAwait(false);
                User ownerUser = await tOwner.ConfigureAwait(false);
                ownerIsCurrentUser = string.Equals(curUser.Login, ownerUser.Login, StringComparison.OrdinalIgnoreCase);
                Repository repo = await api.Repository.Get(owner, repoName).ConfigureAwait(false);
                if (!repo.Permissions.Push)
                    return RepoAccessRestriction.ReadOnlyAccess;

                return RepoAccessRestriction.None;
            }

            catch (NotFoundException)
            {
                if (ownerIsCurrentUser == true)
                    return RepoAccessRestriction.ProbableMistype;
                return RepoAccessRestriction.UserNoAccessOr404;
            }
            catch (ForbiddenException e)
            {
                if (!e.Message.Contains("organization has enabled OAuth App access restrictions"))
                    ExceptionHandler.Log(e, "GetRepoAccessRestriction");
                return RepoAccessRestriction.OrgDeniedAppAccess;
            }
            catch (AuthorizationException)
            {
                return RepoAccessRestriction.InvalidCredentials;
            }
        }

        // ReSharper disable once UnusedMember.Global
        [HandleProcessCorruptedStateExceptions()]
        public static bool PromptForOrgAccess(Uri uri)
        {
            if (!IsGitHubCloud(uri))
                return false;

            ApplicationLog.Trace("GitHub404DialogOpen");
            var repoParts = ParseRepoParts(uri);
            string owner = repoParts.Owner;
            if (!TaskDialog.OSSupportsTaskDialogs)
            {
                ApplicationLog.Warn("ErrDlgTaskDialogNotSupported", "PromptForOrgAccess");
                return MessageWaitDialog(repoParts);
            }

            using var dialog = new TaskDialog
            {
                EnableHyperlinks = true,
                WindowTitle = "Organization access required",
                MainInstruction = $"Please grant WelraVex access to '{owner}'",
                Content = $"The organization '{owner}' has enabled OAuth App access restrictions.  Please click on the appropriate option below to get access:",
                RaiseTimerEvent = true,
                Footer = @"Need help? <a href=""action:contactsupport"">Click here</a> to contact support",
                FooterIcon = TaskDialogIcon.Information,
                ButtonStyle = TaskDialogButtonStyle.CommandLinksNoIcon,
                ExpandFooterArea = false,
                ExpandedControlText = "More information",
                ExpandedInformation =
                    "GitHub enables OAuth App access restrictions for organization accounts by default.  This means that new OAuth applications such as WelraVex must be approved by both the user and the organization before they are allowed to access the organization's repositories.  You approved access to your account -- thank you!  Now all that remains is to approve access to the organization.  If you are not an administrator in your GitHub organization, you can send them an approval request though GitHub.  It'd also be good to contact them directly and let them know to look out for an email from GitHub requiring their attention.\r\n\r\nSince these access controls can be difficult to find on the GitHub website, here are direct links to the appropriate GitHub settings pages:\r\n    1) Approve WelraVex: <a href=\"https://github.com/orgs/" + owner + "/policies/applications/YOUR_OAUTH_APP_ID\">https://github.com/orgs/" + owner + "/policies/applications/YOUR_OAUTH_APP_ID</a>\r\n    2) Request approval: <a href=\"https://github.com/settings/connections/applications/YOUR_OAUTH_CLIENT_ID\">https://github.com/settings/connections/applications/YOUR_OAUTH_CLIENT_ID</a>\r\n\r\nMore information:\r\n    - <a href=\"https://docs.github.com/en/organizations/restricting-access-to-your-organizations-data/about-oauth-app-access-restrictions\">GitHub Docs: About OAuth App Access Restrictions</a>\r\n    - <a href=\"https://docs.github.com/en/organizations/restricting-access-to-your-organizations-data/approving-oauth-apps-for-your-organization\">GitHub Docs: Approving OAuth Apps for your Organization</a>",
            };

            dialog.Buttons.Add(new TaskDialogButton
            {
                ButtonType = ButtonType.Cancel,
                Default = false,
            });
            dialog.Buttons.Add(new TaskDialogActionButton(
                    () =>
                    {
                        string link = $"https://github.com/orgs/{owner}/policies/applications/YOUR_OAUTH_APP_ID";
                        ApplicationLog.Trace("ErrDlgLink", link);
                        Process.Start(link);
                        return Task.FromResult(DialogResult.None);
                    },
                    "GitHub admins: Approve organization access",
                    "Opens a new browser window. Click the 'Grant access' button.\nIf you see 'Page not found', click the 'Non-admins' button to request access from your administrator.")
                {
                    Default = true
                });
            dialog.Buttons.Add(new TaskDialogActionButton(
                () =>
                {
                    const string link = @"https://github.com/settings/connections/applications/YOUR_OAUTH_CLIENT_ID";
                    ApplicationLog.Trace("ErrDlgLink", link);
                    Process.Start(link);
                    return Task.FromResult(DialogResult.None);
                },
                "Non-admins: Generate organization access request",
                "Opens a new browser window. Click the 'Request' button underneath Organization Access.\nIf you see 'Access request pending' or a red X, contact your GitHub organization administrator."));
            dialog.Buttons.Add(new TaskDialogButton(ButtonType.Retry));
            dialog.ButtonClicked += async (sender, e) =>
            {
                try
                {
                    if (e.Item is TaskDialogActionButton button)
                    {
                        var result = await button.Operation();
                        if (result == DialogResult.None)
                            e.Cancel = true;
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "GitHubTroubleshooter.PromptForOrgAccess.ButtonClicked");
                }
            };
            dialog.HyperlinkClicked += (sender, e) =>
            {
                try
                {
                    if (e.Href.StartsWith("https://"))
                    {
                        ApplicationLog.Trace("ErrDlgLink", e.Href);
                        Process.Start(e.Href.AppendGaTracking("PromptForOrgAccess", "Click"));
                    }
                    else if (e.Href == "action:contactsupport")
                    {
                        ApplicationLog.Trace("ErrDlgContactSupport");
                        ContactSupportTroubleshooter.OpenWebContactForm("Organization access not granted");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "GitHubTroubleshooter.PromptForOrgAccess.HyperlinkClicked");
                }
            };
            dialog.HelpRequested += (sender, e) =>
            {
                ApplicationLog.Trace("ErrDlgHelpRequested");
            };

            TaskDialogButton result;
            try
            {
                result = dialog.ShowDialog();
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "GitHubTroubleshooter.PromptForOrgAccess.ShowDialog");
                return MessageWaitDialog(repoParts);
            }

            return result.ButtonType == ButtonType.Retry;
        }

        private static bool IsRepo(Uri uri, Repository repo)
        {
            return repo.CloneUrl.EndsWith(uri.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) ||
                   repo.HtmlUrl.EndsWith(uri.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        private static (string Owner, string RepoName) ParseRepoParts(Uri uri)
        {
            if (uri.Segments.Length < 3)
                return (null, null);
            return (uri.Segments[1].Trim('/'), uri.Segments[2].Trim('/').Replace(".git", ""));
        }

        internal static bool MessageWaitDialog(
            (string Owner, string RepoName) repoParts)
        {
            return MessageBox.Show($"Please grant WelraVex access to organization '{repoParts.Owner}':\r\n\r\nStep 1: Request organization access by opening your GitHub account settings in a browser and navigating to Applications -> Authorized OAuth Apps -> WelraVex and clicking the Request button underneath Organization Access\r\n\r\nStep 2: Grant WelraVex access by opening your organization's GitHub account settings in a browser and navigating to Third-party Access, then clicking Review next to WelraVex, then Grant Access.", "Organization access required", MessageBoxButtons.RetryCancel, MessageBoxIcon.Asterisk) == DialogResult.Retry;
        }
#endif
    }
}
