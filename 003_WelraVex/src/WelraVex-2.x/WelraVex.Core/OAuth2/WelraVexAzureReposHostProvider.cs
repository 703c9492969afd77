/*
 * Obtains an Azure DevOps credential for a repository URL. GetCredentialAsync first tries the
 * stored refresh token and, if that path throws, falls back to an embedded-browser sign-in whose
 * authorization code goes through the same path. That path runs in a fixed order on one
 * HttpClient: exchange the code or refresh token for tokens, read the profile for name and email,
 * then probe the repository with the access token. A 401 from the probe leads either to an offer
 * to request organization access or to clearing browser cookies and a NotAuthorizedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AzureRepos;
using Microsoft.Git.CredentialManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelraVex.VCS.OAuth2
{
    internal class WelraVexAzureReposHostProvider : WelraVexReposHostProviderBase
    {
        /// <summary>
        /// Used inside _authorizeUri and passed to the embedded dialog; it must stay declared
        /// before _authorizeUri, since static initializers run in text order and a later one would
        /// still be null when interpolated.
        /// </summary>
        private static readonly Uri _redirectUri = new Uri("https://login.microsoftonline.com/common/oauth2/nativeclient");

        private static readonly Uri _authorizeUri =
            new Uri("https://app.vssps.visualstudio.com/oauth2/authorize?" +
                    "client_id=<azure-devops-app-id>&response_type=Assertion&state=&scope=vso.code_write&" +
                    $"redirect_uri={_redirectUri}");

        private const string _tokenUrl = @"https://app.vssps.visualstudio.com/oauth2/token";
        /// <summary>
        /// Same string as _redirectUri, sent as redirect_uri in the token request so it matches the
        /// one in the authorize request.
        /// </summary>
        private const string _redirectUrl = @"https://login.microsoftonline.com/common/oauth2/nativeclient";
        /// <summary>
        /// Read for display name and email, and again for the member id in the organization-access
        /// check.
        /// </summary>
        private const string _profileUrl = "https://app.vssps.visualstudio.com/_apis/profile/profiles/me";
        /// <summary>
        /// Null means no stored token, so GetCredentialAsync goes straight to interactive sign-in.
        /// </summary>
        private readonly string _refreshToken;

        /// <summary>
        /// The wrapped AzureReposHostProvider supplies Id, Name, IsSupported and
        /// SupportedAuthorityIds through the base class, which also disposes it.
        /// </summary>
        public WelraVexAzureReposHostProvider(ICommandContext context, IWin32Window parentWindow, Uri repoUri,
            string refreshToken) : base(context, parentWindow, repoUri, new AzureReposHostProvider(context))
        {
            _refreshToken = refreshToken;
        }

        public override async Task<ICredential> GetCredentialAsync(InputArguments input)
        {
            // One client per call, disposed on return; the token, profile and probe requests all
            // share it and its Authorization header.
            using var httpClient = _context.HttpClientFactory.CreateClient();

            if (_refreshToken != null)
            {
                // Any failure here, including a failed status, an unreadable profile or the
                // NotAuthorizedException from the probe, is logged and swallowed so the user is
                // asked to sign in again.
                try
                {
                    return await GetTokensAndUserInfo(httpClient, _refreshToken, true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "WelraVexAzureReposHostProvider.GetCredentialAsync.RefreshToken", null, false, true, true);
                }
            }

            // Throws on cancellation or failure, so only a returned code reaches the exchange
            // below.
            var code = GetAuthorizationCode(_authorizeUri, _redirectUri);
            return await GetTokensAndUserInfo(httpClient, code).ConfigureAwait(false);
        }

        /// <summary>
        /// isRefreshToken says whether code holds an authorization code or a refresh token; the
        /// access token from the first call drives the profile read and the probe.
        /// </summary>
        private async Task<ICredential> GetTokensAndUserInfo(HttpClient httpClient, string code,
            bool isRefreshToken = false)
        {
            var tokens = await GetTokensAsync(code, httpClient, _repoUri, isRefreshToken).ConfigureAwait(false);
            var (name, email) = await GetUserInfoAsync(httpClient, tokens.access_token).ConfigureAwait(false);
            await MaybePromptForAdminConsentAsync(httpClient, tokens.access_token, _repoUri, _parentWindow)
                .ConfigureAwait(false);

            // A profile without an email gives the user name "unknown" while the email argument
            // stays null.
            return new OAuthCredential(email ?? "unknown", tokens.access_token, tokens.refresh_token, name, email);
        }

        /// <summary>
        /// Returns a tuple instead of the deserialized object; a null authCode throws before any
        /// request is made.
        /// </summary>
        internal static async Task<(string access_token, string token_type, string expires_in, string refresh_token,
            string scope)>
            GetTokensAsync(string authCode, HttpClient httpClient, Uri repoUri, bool usingRefreshToken)
        {
            if (authCode == null)
                throw new GcmHelper.AuthenticationUnhandledException(repoUri, "Authorization code is null");

            // The code or refresh token travels in the assertion field either way; grant_type
            // alone tells the endpoint which one it is.
            var formContent = new Dictionary<string, string>
            {
                {"client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"},
                {
                    "client_assertion",
                    "<azure-devops-client-secret>"
                },
                {"grant_type", usingRefreshToken ? "refresh_token" : "urn:ietf:params:oauth:grant-type:jwt-bearer"},
                {"assertion", authCode},
                {"redirect_uri", _redirectUrl}
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, _tokenUrl)
                {Content = new FormUrlEncodedContent(formContent)};
            using var response = await httpClient.SendAsync(request).ConfigureAwait(false);

            // A non-success status throws HttpRequestException, which GetCredentialAsync catches
            // on the refresh path only.
            response.EnsureSuccessStatusCode();
            var tokenResponse = JsonConvert.DeserializeObject<AzureAuthorizationResponse>(await response.Content
                .ReadAsStringAsync().ConfigureAwait(false));
            return (tokenResponse.access_token, tokenResponse.token_type, tokenResponse.expires_in,
                tokenResponse.refresh_token, tokenResponse.scope);
        }

        /// <summary>
        /// Leaves the bearer header set on the passed client, so later requests on it carry the
        /// same token.
        /// </summary>
        internal static async Task<(string displayName, string emailAddress)> GetUserInfoAsync(HttpClient httpClient,
            string token)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await httpClient.GetAsync(_profileUrl).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var userInfo = JsonConvert.DeserializeObject<AzureUserInfoResponse>(await response.Content
                .ReadAsStringAsync().ConfigureAwait(false));
            return (userInfo.displayName, userInfo.emailAddress);
        }

        /// <summary>
        /// Only a 401 on the repository URL counts as refusal; any other status returns without
        /// action. After the user accepts the organization-access prompt the method calls itself to
        /// probe again, so it keeps offering while the probe stays 401 and the user keeps
        /// accepting; declining, or failing the membership check, clears cookies and throws
        /// NotAuthorizedException.
        /// </summary>
        internal static async Task MaybePromptForAdminConsentAsync(HttpClient httpClient, string token, Uri repoUri,
            IWin32Window parentWindow)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await httpClient.GetAsync(repoUri).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The user is a member of the organization but cannot reach its projects: offer to request access
                if (await IsMemberWithoutOrgAccessAsync())
                {
                    var orgName = GetOrgName(repoUri);
                    if (orgName != null && AzureReposOrgAccessPrompt.PromptForOrgAccess(orgName))
                    {
                        await MaybePromptForAdminConsentAsync(httpClient, token, repoUri, parentWindow);
                        return;
                    }
                }

                // ClearCookies' result is not checked before throwing.
                ClearCookies(parentWindow);
                throw new GcmHelper.NotAuthorizedException();
            }

            // True only when the organization name parses, its project list cannot be read, and
            // the organization is among the user's account names, compared case-insensitively.
            async Task<bool> IsMemberWithoutOrgAccessAsync()
            {
                var orgName = GetOrgName(repoUri);
                if (orgName == null)
                    return false;

                // A readable project list means the token does reach the organization, so the 401
                // is not treated as an access problem.
                if (await CanListProjectsAsync())
                    return false;

                var accountNames = await GetMemberAccountNamesAsync();
                return accountNames != null &&
                       accountNames.Any(x => x.Equals(orgName, StringComparison.OrdinalIgnoreCase));

                async Task<bool> CanListProjectsAsync()
                {
                    var projectsResponse = await httpClient
                        .GetAsync("https://dev.azure.com/" + orgName + "/_apis/projects?api-version=7.0")
                        .ConfigureAwait(false);
                    return projectsResponse.IsSuccessStatusCode;
                }
            }

            // Two requests: the profile yields the member id, then the accounts list for that id
            // yields account names; a failed status, missing id or missing value array gives null,
            // which the caller reads as false.
            async Task<List<string>> GetMemberAccountNamesAsync()
            {
                var profileResponse = await httpClient.GetAsync(_profileUrl).ConfigureAwait(false);
                if (!profileResponse.IsSuccessStatusCode)
                    return null;

                var profileJson = await profileResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (profileJson == null)
                    return null;

                var memberId = JObject.Parse(profileJson)?.Value<string>("id");
                if (string.IsNullOrEmpty(memberId))
                    return null;

                var accountsResponse = await httpClient
                    .GetAsync("https://app.vssps.visualstudio.com/_apis/accounts?memberId=" + memberId + "&api-version=7.0")
                    .ConfigureAwait(false);
                if (!accountsResponse.IsSuccessStatusCode)
                    return null;

                var accountsJson = await accountsResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (accountsJson == null)
                    return null;

                return JObject.Parse(accountsJson)["value"]?.Select(x => x.Value<string>("accountName")).ToList();
            }
        }

        internal static string GetOrgName(Uri repoUri)
        {
            var hostname = repoUri.Host;
            if (hostname.EndsWith(".visualstudio.com", StringComparison.OrdinalIgnoreCase))
                return hostname.Substring(0, hostname.Length - ".visualstudio.com".Length);
            if (hostname.Equals("dev.azure.com", StringComparison.OrdinalIgnoreCase))
                if (repoUri.Segments.Length >= 2)
                    return repoUri.Segments[1].TrimEnd('/');

            return null;
        }
    }
}
