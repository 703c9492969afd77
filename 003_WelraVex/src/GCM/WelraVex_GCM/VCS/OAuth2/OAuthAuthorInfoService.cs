/*
 * Looks up a commit author's name and email from a git host's REST API using an OAuth token or
 * PAT, and falls back to the account string when the lookup is skipped or fails. ResolveHostType
 * picks the host kind from the credential provider or a Gitea WWW-Authenticate realm.
 * GetAuthorInfoAsync then sends that kind to one per-host fetcher and normalizes its result.
 * Fetchers that make requests create their own HttpClient from the context factory and derive the
 * API base from the remote URI. They return (null, null) when the user request fails, and
 * GetAuthorInfoAsync catches and traces anything they throw.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace WelraVex.VCS.OAuth2
{
	internal class OAuthAuthorInfoService
	{
		/// <summary>
		/// Supplies the Trace sink used for every failure message and the HttpClientFactory each
		/// fetcher draws its client from.
		/// </summary>
		private readonly GitCredentialManager.ICommandContext _context;

		public OAuthAuthorInfoService(GitCredentialManager.ICommandContext context)
		{
			_context = context ?? throw new System.ArgumentNullException(nameof(context));
		}

		/// <summary>
		/// Checks run in a fixed order and the first match wins, so a provider whose text contains
		/// both "github" and "azure" resolves to GitHub. Gitea is tried only when no provider name
		/// matches.
		/// </summary>
		internal static AuthorInfoHostType ResolveHostType(GitCredentialManager.IHostProvider gcmProvider, GitCredentialManager.InputArguments input)
		{
			// Joins the Id and the full type name so a match in either counts; a null Id becomes
			// empty. For example, an Id of "gitlab" gives "gitlab " followed by the type name,
			// which matches GitLab.
			string text = (gcmProvider.Id ?? "") + " " + gcmProvider.GetType().FullName;

			if (text.IndexOf("github", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return AuthorInfoHostType.GitHub;
			}

			if (text.IndexOf("gitlab", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return AuthorInfoHostType.GitLab;
			}

			if (text.IndexOf("bitbucket", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return AuthorInfoHostType.Bitbucket;
			}

			if (text.IndexOf("azure", StringComparison.OrdinalIgnoreCase) >= 0 ||
			    text.IndexOf("azurerepos", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return AuthorInfoHostType.AzureRepos;
			}

			// Gitea is recognised from the request's WWW-Authenticate headers, not from the
			// provider.
			if (IsGitea(input))
			{
				return AuthorInfoHostType.Gitea;
			}

			return AuthorInfoHostType.Unknown;
		}

		public async Task<(string name, string email)> GetAuthorInfoAsync(AuthorInfoHostType hostType, string token, Uri remoteUri, string account)
		{
			// A blank token or an unknown host makes no network call and uses only the account
			// string.
			if (string.IsNullOrWhiteSpace(token) || hostType == AuthorInfoHostType.Unknown)
			{
				return GetFallback(account);
			}

			try
			{
				(string name, string email) profile = hostType switch
				{
					AuthorInfoHostType.GitLab =>
						await GetGitLabAuthorInfoAsync(token, remoteUri).ConfigureAwait(false),
					AuthorInfoHostType.Bitbucket =>
						await GetBitbucketAuthorInfoAsync(token, remoteUri).ConfigureAwait(false),
					AuthorInfoHostType.Gitea =>
						await GetGiteaAuthorInfoAsync(token, remoteUri).ConfigureAwait(false),
					AuthorInfoHostType.AzureRepos =>
						await GetAzureDevOpsAuthorInfoAsync(token).ConfigureAwait(false),
					AuthorInfoHostType.GitHub =>
						await GetGitHubAuthorInfoAsync(token, remoteUri).ConfigureAwait(false),
					_ => (null, null),
				};

				// The profile email wins if it contains '@'. Otherwise an account containing '@'
				// is used as the email, so a profile with no email still gets one from such an
				// account.
				var email = NormalizeEmail(profile.email) ?? NormalizeEmail(account);
				var name = NormalizeName(profile.name);

				// The account becomes the name only when the profile gave none and the account is
				// not email-like. For example, a null profile name with account "builder" yields
				// name "builder".
				if (name == null && NormalizeEmail(account) == null)
				{
					name = NormalizeName(account);
				}

				return (name, email);
	
			}
			catch (Exception ex)
			{
				// Any exception from a fetcher, such as a network error or bad JSON, is traced and
				// then reduced to the account-only fallback.
				_context.Trace.WriteLine($"Error getting author info for {hostType}: {ex.Message}");
				return GetFallback(account);
			}
		}

		/// <summary>
		/// Returns name if account isn't an email, and the account as an email.
		/// </summary>
		/// <param name="account"></param>
		/// <returns></returns>
		private static (string name, string email) GetFallback(string account)
		{
			// For example, account " ci-bot " has no '@', so it gives name "ci-bot" and a null
			// email. An account with '@' gives only an email.
			var email = NormalizeEmail(account);
			string name = null;
			if (email == null)
			{
				name = NormalizeName(account);
			}

			return (name, email);
		}

		/// <summary>
		/// Calls the /user endpoint once. The email is not read from the response but built as a
		/// noreply address from the numeric id and login.
		/// </summary>
		private async Task<(string name, string email)> GetGitHubAuthorInfoAsync(string token, Uri remoteUri)
		{
			var apiBase = GetGitHubApiBase(remoteUri);

			using var httpClient = _context.HttpClientFactory.CreateClient();
			httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

			var userResponse = await httpClient.GetAsync(apiBase + "user").ConfigureAwait(false);
			if (!userResponse.IsSuccessStatusCode)
			{
				_context.Trace.WriteLine($"GitHub user info request failed: {userResponse.StatusCode}");
				return (null, null);
			}

			var userInfo = JsonConvert.DeserializeObject<GitHubUserInfoResponse>(
				await userResponse.Content.ReadAsStringAsync().ConfigureAwait(false));

			// GitHub can return null name and null email, so callers must validate required fields.
			var name = userInfo?.name ?? userInfo?.login;

			var noreplyHost = GetGitHubNoreplyHost(remoteUri);
			// The address has the form id, '+', login, '@', then the noreply host. It needs a
			// positive id and a non-blank login; otherwise it is null and the caller falls back to
			// the account.
			var email = userInfo?.id > 0 && !string.IsNullOrWhiteSpace(userInfo?.login)
				? $"{userInfo.id}+{userInfo.login}@{noreplyHost}"
				: null;

			return (name, email);
		}

		private async Task<(string name, string email)> GetGitLabAuthorInfoAsync(string token, Uri remoteUri)
		{
			var apiBase = GetGitLabApiBase(remoteUri);

			using var httpClient = _context.HttpClientFactory.CreateClient();

			// GitLab 14.0 and later use Bearer; older versions use Private-Token.
			// Try Bearer first, then retry with Private-Token on 401.
			var userInfo = await TryGetGitLabUserInfoAsync(httpClient, apiBase, "Bearer", token).ConfigureAwait(false);
			// The Private-Token retry runs whenever the Bearer attempt returns null, which covers
			// any non-success status or an empty body, not only 401.
			if (userInfo == null)
				userInfo = await TryGetGitLabUserInfoAsync(httpClient, apiBase, "Private-Token", token).ConfigureAwait(false);
			if (userInfo == null)
				return (null, null);

			var name = userInfo.name ?? userInfo.username;
			// The public email is preferred over the private email field.
			var email = userInfo.public_email ?? userInfo.email;

			// If still no email, try emails endpoint
			if (string.IsNullOrWhiteSpace(email))
			{
				var emails = await TryGetGitLabEmailsAsync(httpClient, apiBase, "Bearer", token).ConfigureAwait(false);
				if (emails == null)
					emails = await TryGetGitLabEmailsAsync(httpClient, apiBase, "Private-Token", token).ConfigureAwait(false);
				// Takes the first confirmed address, else the first listed; an empty or null list
				// leaves the email null.
				email = emails?.FirstOrDefault(x => x.confirmed)?.email
						?? emails?.FirstOrDefault()?.email;
			}

			return (name, email);
		}

		/// <summary>
		/// The auth header goes on the request rather than the client defaults, so the same
		/// HttpClient can be reused for both schemes without one attempt leaking into the next.
		/// </summary>
		private async Task<GitLabUserInfoResponse> TryGetGitLabUserInfoAsync(
			HttpClient httpClient, string apiBase, string schemeOrHeaderName, string value)
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, apiBase + "user");
			ApplyAuthHeader(request, schemeOrHeaderName, value);
			var response = await httpClient.SendAsync(request).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				_context.Trace.WriteLine($"GitLab user info request failed ({schemeOrHeaderName}): {response.StatusCode}");
				return null;
			}
			return JsonConvert.DeserializeObject<GitLabUserInfoResponse>(
				await response.Content.ReadAsStringAsync().ConfigureAwait(false));
		}

		private async Task<GitLabEmailResponse[]> TryGetGitLabEmailsAsync(
			HttpClient httpClient, string apiBase, string schemeOrHeaderName, string value)
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, apiBase + "user/emails");
			ApplyAuthHeader(request, schemeOrHeaderName, value);
			var response = await httpClient.SendAsync(request).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				_context.Trace.WriteLine($"GitLab emails request failed ({schemeOrHeaderName}): {response.StatusCode}");
				return null;
			}
			return JsonConvert.DeserializeObject<GitLabEmailResponse[]>(
				await response.Content.ReadAsStringAsync().ConfigureAwait(false));
		}

		/// <summary>
		/// Only Bitbucket Cloud is queried, and always at the fixed api.bitbucket.org endpoints
		/// whatever the remote host is.
		/// </summary>
		private async Task<(string name, string email)> GetBitbucketAuthorInfoAsync(string token, Uri remoteUri)
		{
			if (!IsBitbucketCloud(remoteUri))
			{
				_context.Trace.WriteLine("Bitbucket Data Center/Server detected - skipping author info lookup.");
				return (null, null);
			}

			using var httpClient = _context.HttpClientFactory.CreateClient();
			httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

			// Both requests start before either is awaited. The emails call is therefore made even
			// when the user call fails, and an exception from either propagates out through
			// WhenAll to the caller's catch.
			var userInfoTask = httpClient.GetAsync("https://api.bitbucket.org/2.0/user");
			var emailTask = httpClient.GetAsync("https://api.bitbucket.org/2.0/user/emails");
			await Task.WhenAll(userInfoTask, emailTask).ConfigureAwait(false);

			// These tasks have already completed, so awaiting them only retrieves the responses.
			var userInfoResponse = await userInfoTask.ConfigureAwait(false);
			var emailResponse = await emailTask.ConfigureAwait(false);

			if (!userInfoResponse.IsSuccessStatusCode)
			{
				_context.Trace.WriteLine($"Bitbucket user info request failed: {userInfoResponse.StatusCode}");
				return (null, null);
			}

			var userInfoJson = await userInfoResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
			var userInfo = JsonConvert.DeserializeObject<BitbucketUserInfoResponse>(userInfoJson);

			var name = userInfo?.display_name ?? userInfo?.nickname ?? userInfo?.username;

			string email = null;
			if (emailResponse.IsSuccessStatusCode)
			{
				var emailJson = await emailResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
				var emailResult = JsonConvert.DeserializeObject<BitbucketEmailListResponse>(emailJson);
				// Priority runs from primary and confirmed, to confirmed, to the first entry in
				// the list.
				email = emailResult?.values?.FirstOrDefault(x => x.is_primary && x.is_confirmed)?.email
						?? emailResult?.values?.FirstOrDefault(x => x.is_confirmed)?.email
						?? emailResult?.values?.FirstOrDefault()?.email;
			}
			else
			{
				_context.Trace.WriteLine($"Bitbucket user emails request failed: {emailResponse.StatusCode}");
			}

			return (name, email);
		}

		/// <summary>
		/// A null remote URI gives no API base, so no request is sent.
		/// </summary>
		private async Task<(string name, string email)> GetGiteaAuthorInfoAsync(string token, Uri remoteUri)
		{
			var apiBase = GetGiteaApiBase(remoteUri);

			if (apiBase == null)
				return (null, null);

			using var httpClient = _context.HttpClientFactory.CreateClient();
			httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

			// Fire both requests at once - independent endpoints, no dependency between them
			var userInfoTask = httpClient.GetAsync(apiBase + "user");
			var emailTask = httpClient.GetAsync(apiBase + "user/emails");
			await Task.WhenAll(userInfoTask, emailTask).ConfigureAwait(false);

			var userInfoResponse = await userInfoTask.ConfigureAwait(false);
			var emailResponse = await emailTask.ConfigureAwait(false);

			if (!userInfoResponse.IsSuccessStatusCode)
			{
				_context.Trace.WriteLine($"Gitea user info request failed: {userInfoResponse.StatusCode}");
				return (null, null);
			}

			var userInfoContent = await userInfoResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
			var userInfo = JsonConvert.DeserializeObject<GiteaUserInfoResponse>(userInfoContent);

			var name = userInfo?.full_name;
			// A blank full name falls back to the login.
			if (string.IsNullOrWhiteSpace(name))
			{
				name = userInfo?.login;
			}

			string email = userInfo?.email;

			// email from profile may be null - fall back to emails endpoint (already fetched above)
			if (string.IsNullOrWhiteSpace(email) && emailResponse.IsSuccessStatusCode)
			{
				var emailsContent = await emailResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
				var emails = JsonConvert.DeserializeObject<GiteaEmailResponse[]>(emailsContent);
				email = emails?.FirstOrDefault(x => x.primary && x.verified)?.email
						?? emails?.FirstOrDefault(x => x.verified)?.email
						?? emails?.FirstOrDefault()?.email;
			}
			else if (!emailResponse.IsSuccessStatusCode)
			{
				_context.Trace.WriteLine($"Gitea user emails request failed: {emailResponse.StatusCode}");
			}

			return (name, email);
		}

		/// <summary>
		/// Tries two profile URL forms in order. For each one it uses Bearer first, then Basic with
		/// the value as a PAT, and stops at the first profile that deserializes. That means at most
		/// four requests.
		/// </summary>
		private async Task<(string name, string email)> GetAzureDevOpsAuthorInfoAsync(string accessTokenOrPat)
		{
			using var httpClient = _context.HttpClientFactory.CreateClient();

			// Try both URL formats, and both auth schemes per URL format.
			var profileUrls = new[]
			{
				"https://app.vssps.visualstudio.com/_apis/profile/profiles/me",
				"https://app.vssps.visualstudio.com/_apis/profile/profiles/me?api-version=7.0",
			};

			AzureUserInfoResponse userInfo = null;

			// First try Bearer token authentication (OAuth access token)
			// Then fall back to Basic auth for PAT token authentication
			foreach (var profileUrl in profileUrls)
			{
				// Try Bearer auth first (OAuth access token)
				var bearerHeader = new AuthenticationHeaderValue("Bearer", accessTokenOrPat);
				// TryGetProfileAsync overwrites the shared client's default Authorization header,
				// so these calls must stay sequential.
				userInfo = await TryGetProfileAsync(httpClient, profileUrl, bearerHeader).ConfigureAwait(false);

				if (userInfo == null)
				{
					// Fall back to Basic auth (PAT token)
					var basicAuthHeader = BuildBasicPatHeader(accessTokenOrPat);
					userInfo = await TryGetProfileAsync(httpClient, profileUrl, basicAuthHeader).ConfigureAwait(false);
				}

				if (userInfo != null)
					break;
			}

			if (userInfo == null)
				return (null, null);

			// Azure DevOps profile API returns displayName and emailAddress
			var name = userInfo.displayName;
			var email = userInfo.emailAddress;

			return (name, email);
		}

		/// <summary>
		/// Swallows its own exceptions and returns null, so the caller's loop moves on to the next
		/// scheme or URL instead of aborting.
		/// </summary>
		private async Task<AzureUserInfoResponse> TryGetProfileAsync(
			HttpClient httpClient, string profileUrl, AuthenticationHeaderValue authHeader)
		{
			try
			{
				httpClient.DefaultRequestHeaders.Authorization = authHeader;
				var response = await httpClient.GetAsync(profileUrl).ConfigureAwait(false);

				if (!response.IsSuccessStatusCode)
				{
					_context.Trace.WriteLine($"Failed to get Azure DevOps user profile ({authHeader.Scheme}): {response.StatusCode}");
					return null;
				}

				var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				return JsonConvert.DeserializeObject<AzureUserInfoResponse>(json);
			}
			catch (Exception ex)
			{
				_context.Trace.WriteLine($"Error getting Azure DevOps user profile ({authHeader.Scheme}): {ex.Message}");
				return null;
			}
		}

		private static AuthenticationHeaderValue BuildBasicPatHeader(string pat)
		{
			// Basic auth here has an empty user name and the PAT as the password: base64 of ":"
			// followed by the PAT. Encoding.ASCII turns non-ASCII characters into '?'.
			var pair = Encoding.ASCII.GetBytes($":{pat}");
			return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(pair));
		}

		internal static bool IsGitea(GitCredentialManager.InputArguments input)
		{
			// Matches if any WWW-Authenticate value contains the Gitea Basic realm, ignoring case.
			return input.WwwAuth.Any(x => x.IndexOf(@"Basic realm=""Gitea""", StringComparison.OrdinalIgnoreCase) >= 0);
		}

		private static void ApplyAuthHeader(HttpRequestMessage request, string schemeOrHeaderName, string value)
		{
			// Bearer goes into the Authorization header. Any other value is used as a raw header
			// name, so "Private-Token" sends the token as that header's value without format
			// validation.
			if (string.Equals(schemeOrHeaderName, "Bearer", StringComparison.OrdinalIgnoreCase))
			{
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", value);
				return;
			}

			request.Headers.TryAddWithoutValidation(schemeOrHeaderName, value);
		}

		internal static string GetGitHubApiBase(Uri remoteUri)
		{
			// A null URI, github.com, or gist.github.com maps to the public API. Any other host is
			// treated as GitHub Enterprise.
			if (remoteUri == null || IsGitHubDotCom(remoteUri))
			{
				return "https://api.github.com/";
			}

			var authority = remoteUri.GetLeftPart(UriPartial.Authority);

			// Strips a leading "raw." or "gist." subdomain while keeping scheme and port, so
			// raw.<host> maps to the API base on <host> with "/api/v3/" appended.
			var testApiUrl = System.Text.RegularExpressions.Regex.Replace(authority, @"^(https?://)raw\.", "$1",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
			testApiUrl = System.Text.RegularExpressions.Regex.Replace(testApiUrl, @"^(https?://)gist\.", "$1",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

			return testApiUrl.TrimEnd('/') + "/api/v3/";
		}

		internal static string GetGitHubNoreplyHost(Uri remoteUri)
		{
			if (remoteUri == null || IsGitHubDotCom(remoteUri))
			{
				return "users.noreply.github.com";
			}

			// Uses only the host, so a port on the remote is not included in the noreply domain.
			return "users.noreply." + remoteUri.Host;
		}

		internal static string GetGitLabApiBase(Uri remoteUri)
		{
			if (remoteUri == null)
				return "https://gitlab.com/api/v4/";

			var authority = remoteUri.GetLeftPart(UriPartial.Authority);
			// Keeps scheme, host and port and drops any path, so a GitLab instance served under a
			// subpath is addressed at its root.
			return authority.TrimEnd('/') + "/api/v4/";
		}

		internal static bool IsBitbucketCloud(Uri remoteUri)
		{
			if (remoteUri == null)
				return true;
			return remoteUri.Host.EndsWith("bitbucket.org", StringComparison.OrdinalIgnoreCase);
		}

		internal static string GetGiteaApiBase(Uri remoteUri)
		{
			if (remoteUri == null)
				return null;

			var authority = remoteUri.GetLeftPart(UriPartial.Authority);

			return authority.TrimEnd('/') + "/api/v1/";
		}

		internal static string NormalizeName(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;

			// Returns null for blank input, so callers can chain fallbacks with ??.
			return value.Trim();
		}

		internal static string NormalizeEmail(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;

			var trimmed = value.Trim();

			// Only the presence of '@' is checked, so "@" on its own passes.
			if (!trimmed.Contains("@"))
				return null;

			return trimmed;
		}

		private static bool IsGitHubDotCom(Uri uri)
		{
			// Only these two exact hosts count; other github.com subdomains take the enterprise
			// path.
			return StringComparer.OrdinalIgnoreCase.Equals(uri.Host, "github.com") ||
			       StringComparer.OrdinalIgnoreCase.Equals(uri.Host, "gist.github.com");
		}
	}
}
