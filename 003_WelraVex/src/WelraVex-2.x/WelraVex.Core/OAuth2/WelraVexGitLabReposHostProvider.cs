/*
 * Obtains a GitLab.com credential through the credential manager's OAuth2Client. The constructor
 * picks a free loopback port for the redirect; GetCredentialAsync first tries the stored refresh
 * token and otherwise runs the authorization-code flow in the system browser, asking for the api
 * scope. Either token result goes through GetCredentialFromTokensAsync, which reads the user's
 * name and email with the access token. No wrapped provider is passed to the base, so IsSupported
 * is overridden here and Id and Name are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using Microsoft.Git.CredentialManager.Authentication.OAuth;
using Newtonsoft.Json;
using WelraVex.Properties;

namespace WelraVex.VCS.OAuth2
{
    internal class WelraVexGitLabReposHostProvider : WelraVexReposHostProviderBase
    {
        /// <summary>
        /// Passed to every OAuth2Client call, so cancelling it ends the refresh, the browser wait
        /// and the token exchange.
        /// </summary>
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Fixed at construction and handed to OAuth2Client.
        /// </summary>
        private readonly Uri _redirectUri;
        private readonly string _refreshToken;

        public WelraVexGitLabReposHostProvider(ICommandContext context, IWin32Window parentWindow, Uri repoUri, string refreshToken,
            CancellationToken cancellationToken) : base(context, parentWindow, repoUri)
        {
            _refreshToken = refreshToken;
            _redirectUri = GetNextAvailableCallbackUri(repoUri);
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Matches only the exact host gitlab.com, ignoring case; subdomains and other GitLab hosts
        /// are not supported.
        /// </summary>
        public override bool IsSupported(InputArguments input)
        {
            string host = input.Host;
            return host.Equals("gitlab.com", StringComparison.OrdinalIgnoreCase);
        }
        
        private static Uri GetNextAvailableCallbackUri(Uri repoUri)
        {
            var Range = new List<int>
            {
                65352,
                51349,
                50842,
                55802,
                63334,
                57061,
                58136
            }.FirstOrDefault(x => IsPortAvailable(x));

            return new Uri("http://localhost:" + Range);
        }

        /// <summary>
        /// Tests a port by binding a listener to it; Stop in finally releases the port right away
        /// so it can be bound again.
        /// </summary>
        private static bool IsPortAvailable(int port)
        {
            var tcpListener = new TcpListener(System.Net.IPAddress.Loopback, port);
            try
            {
                tcpListener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                tcpListener.Stop();
            }
        }

        public override async Task<ICredential> GetCredentialAsync(InputArguments input)
        {
            using var httpClient = _context.HttpClientFactory.CreateClient();

            var oauthClient = new OAuth2Client(httpClient, new OAuth2ServerEndpoints(
                new Uri("https://gitlab.com/oauth/authorize"),
                new Uri("https://gitlab.com/oauth/token")), "<gitlab-client-id>", _redirectUri, "<gitlab-client-secret>");

            if (_refreshToken != null)
            {
                // A null result or any exception on the refresh path falls through to browser
                // sign-in; exceptions are logged first.
                try
                {
                    var refreshedTokens = await oauthClient.GetTokenByRefreshTokenAsync(_refreshToken, _cancellationToken)
                        .ConfigureAwait(false);
                    if (refreshedTokens != null)
                        return await GetCredentialFromTokensAsync(httpClient, refreshedTokens).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "WelraVexGitLabReposHostProvider.GetCredentialAsync.RefreshToken", null, false, true, true);
                }
            }

            // Configured with the success and failure pages from the application resources.
            var browser = new OAuth2SystemWebBrowser(_context.Environment, new OAuth2WebBrowserOptions
            {
                SuccessResponseHtml = Resources.oauth_success,
                FailureResponseHtmlFormat = Resources.oauth_failure
            });

            var authCodeResult =
                await oauthClient.GetAuthorizationCodeAsync(new List<string> {"api"}, browser, _cancellationToken)
                    .ConfigureAwait(false);
            // Null results from either the code or the token step become
            // AuthenticationUnhandledException naming the repository.
            if (authCodeResult is null)
                throw new GcmHelper.AuthenticationUnhandledException(_repoUri, "Failed to retrieve authorization code");

            var tokenResult = await oauthClient.GetTokenByAuthorizationCodeAsync(authCodeResult, _cancellationToken)
                .ConfigureAwait(false);
            if (tokenResult is null)
                throw new GcmHelper.AuthenticationUnhandledException(_repoUri, "Failed to retrieve tokens with authorization code");

            return await GetCredentialFromTokensAsync(httpClient, tokenResult).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the bearer header on the shared client and reads name and email from the
        /// /api/v4/user response; a non-success status throws.
        /// </summary>
        internal static async Task<(string userName, string email)> GetUserInfoAsync(HttpClient httpClient,
            string token)
        {
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var response = await httpClient.GetAsync("https://gitlab.com/api/v4/user").ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var userInfo = JsonConvert.DeserializeObject<GitLabUserInfoResponse>(await response.Content
                .ReadAsStringAsync().ConfigureAwait(false));
            return (userInfo.name, userInfo.email);
        }

        /// <summary>
        /// The credential's user name is always "oauth2"; the account's real name and email travel
        /// as separate arguments alongside both tokens.
        /// </summary>
        internal static async Task<ICredential> GetCredentialFromTokensAsync(HttpClient httpClient,
            OAuth2TokenResult tokenResult)
        {
            var (userName, email) = await GetUserInfoAsync(httpClient, tokenResult.AccessToken).ConfigureAwait(false);
            return new OAuthCredential("oauth2", tokenResult.AccessToken, tokenResult.RefreshToken, userName, email);
        }
    }
}
