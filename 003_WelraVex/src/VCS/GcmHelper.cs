using GitCredentialManager;
using GitCredentialManager.Authentication.OAuth;
using GitCredentialManager.Interop.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Atlassian.Bitbucket;
using GitHub;
using GitLab;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.VCS.OAuth2;

namespace WelraVex.VCS;

internal class GcmHelper : IDisposable
{
    /// <summary>
    /// Supplies git config values that NoGitProcessConfiguration serves at system level. The
    /// dictionary is built on first use of this class, so the proxy is read from the global git
    /// config only once per process and later changes are not seen.
    /// </summary>
    private static class GcmOverrides
    {
        /// <summary>
        /// When no global proxy is set this returns the empty string. The "http.proxy" key is
        /// therefore always present, and a system-level lookup reports it as found with an empty
        /// value.
        /// </summary>
        private static string GetGitProxy()
        {
            using var repo = new Forms.DummyGitRepo();
            return repo.TryGetGlobalProxy(out var proxy)
                ? proxy.ToString()
                : string.Empty;
        }

        public static readonly Dictionary<string, string> GitConfig = new() { { "http.proxy", GetGitProxy() } };
    }

    /// <summary>
    /// Created over Context and disposed before it in Dispose.
    /// </summary>
    private readonly IHostProviderRegistry _providerRegistry;

    /// <summary>
    /// Shared by every provider registered in the constructor, and read and written by the
    /// credential and probe methods below.
    /// </summary>
    private ICommandContext Context { get; }

    /// <summary>
    /// parentWindow becomes the owner of any system prompts the providers show; see
    /// WelraVexContext.
    /// </summary>
    public GcmHelper(IWin32Window parentWindow, Uri repoUri)
    {
        Context = new WelraVexContext(parentWindow);
        _providerRegistry = new HostProviderRegistry(Context);

        // The wrapped hosted providers are registered at normal priority; the generic provider is the low-priority fallback.
        _providerRegistry.Register(new AzureReposProviderWrapper(Context), HostProviderPriority.Normal);
        _providerRegistry.Register(new GenericProviderWrapper(Context, new GitHubHostProvider(Context)), HostProviderPriority.Normal);
        _providerRegistry.Register(new GenericProviderWrapper(Context, new GitLabHostProvider(Context)), HostProviderPriority.Normal);
        _providerRegistry.Register(new GenericProviderWrapper(Context, new BitbucketHostProvider(Context)), HostProviderPriority.Normal);
        _providerRegistry.Register(new GenericProviderWrapper(Context, new GenericHostProvider(Context)), HostProviderPriority.Low);
    }

    /// <summary>
    /// The registry is released before the context because the providers inside it were created
    /// with this context.
    /// </summary>
    public void Dispose()
    {
        _providerRegistry?.Dispose();
        Context?.Dispose();
    }

    /// <summary>
    /// Every failure, including provider selection and store errors, is caught and written to the
    /// trace, so callers never see an exception from this method.
    /// </summary>
    public async Task EraseCredentialsAsync(Uri uri)
    {
        try
        {
            var host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
            var dict = new Dictionary<string, IList<string>>
            {
                ["protocol"] = new List<string> { uri.Scheme },
                ["host"] = new List<string> { host },
                ["path"] = new List<string> { uri.AbsolutePath },
            };
            var input = new InputArguments(dict);

            // When no provider claims the input, the provider erase is skipped but the
            // refresh-token entry below is still removed.
            var provider = await _providerRegistry.GetProviderAsync(input).ConfigureAwait(false);
            if (provider is not null)
            {
                await provider.EraseCredentialAsync(input).ConfigureAwait(false);
            }

            // Also erase the refresh token entry, which is stored under the "refresh_token." host.
            var remote = input.GetRemoteUri(false);
            var refreshHost = $"refresh_token.{remote.Host}";
            var refreshUri = new UriBuilder(remote) { Host = refreshHost }.Uri.AbsoluteUri.TrimEnd('/');
            Context.CredentialStore.Remove(refreshUri, null);
        }
        catch (Exception ex)
        {
            Context.Trace.WriteLine($"Error erasing credentials: {ex.Message}");
        }
    }

    /// <summary>
    /// Constructing it through the second constructor writes an OAuthError entry to the application
    /// log. The parameterless constructor logs nothing and leaves IsDependencyConflict false.
    /// </summary>
    public class AuthenticationUnhandledException : Exception
    {
        public bool IsDependencyConflict { get; }

        public AuthenticationUnhandledException() { }
        public AuthenticationUnhandledException(Uri uri, string message, Exception? innerException = null, bool isDependencyConflict = false) : base(message, innerException)
        {
            IsDependencyConflict = isDependencyConflict;
            ApplicationLog.Error("OAuthError", LogPropertyFactory.OAuth(uri, message));
        }
    }
    public class UserCanceledException : Exception
    {
        public UserCanceledException() { }
    }
    public class NotAuthorizedException : Exception
    {
        public NotAuthorizedException() { }
    }

    /// <summary>
    /// Returns true when the author info must be looked up: either the caller did not ask for
    /// the lookup to be skipped, or the OAuth account differs from the returned account.
    /// </summary>
    internal static bool ShouldLookupAuthorInfo(bool skipAuthorLookup, string? oauthAccount, string? returnedAccount)
    {
        // An empty or null oauthAccount never forces a lookup. For example, with skipAuthorLookup
        // true and oauthAccount "user1", a returned "USER1" matches ignoring case and skips the
        // lookup, while a returned "user2" forces it.
        var oauthDisagrees = !string.IsNullOrEmpty(oauthAccount)
                             && !string.Equals(oauthAccount, returnedAccount, StringComparison.OrdinalIgnoreCase);
        return !skipAuthorLookup || oauthDisagrees;
    }

    /// <summary>
    /// Walks the exception chain (including nested AggregateExceptions) looking for a
    /// TypeLoadException, FileLoadException or FileNotFoundException whose details name one
    /// of the known conflicting assemblies or describe an assembly load failure.
    /// </summary>
    internal static bool IsDependencyConflict(Exception? ex)
    {
        if (ex is null)
        {
            return false;
        }

        // Entries are matched as case-insensitive substrings of the exception's full ToString
        // text. That text includes the message, the stack trace and the inner exceptions, so both
        // assembly names and loader message fragments can hit.
        string[] conflictingAssemblies =
        {
            "Microsoft.Identity.Client",
            "Microsoft.IdentityModel.Abstractions",
            "System.Security.Cryptography.ProtectedData",
            "System.Security.AccessControl",
            "System.Security.Principal.Windows",
            "manifest definition does not match assembly reference",
            "Could not load file or assembly",
            "Could not load type",
        };

        // An explicit stack walks the chain depth-first. Each popped exception pushes its
        // InnerException and, for an aggregate, every flattened inner exception.
        var stack = new Stack<Exception>();
        stack.Push(ex);
        while (stack.Count > 0)
        {
            var cur = stack.Pop();
            if (cur.InnerException is not null)
            {
                stack.Push(cur.InnerException);
            }
            if (cur is AggregateException agg)
            {
                foreach (var inner in agg.Flatten().InnerExceptions.Where(x => x is not null))
                {
                    stack.Push(inner);
                }
            }

            // Only these three loader exception types are matched against the list; other
            // exceptions are walked through but their own text is never tested.
            if (cur is TypeLoadException or System.IO.FileLoadException or FileNotFoundException)
            {
                var details = cur.ToString();
                if (conflictingAssemblies.Any(m => details.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the provider's credential with author details filled in when a lookup runs, or
    /// throws one of the nested exception types for the failures mapped below. Other exceptions
    /// propagate unchanged.
    /// </summary>
    public async Task<OAuthCredential?> GetCredentialsAsync(Uri uri, string? oauthAccount = null, bool skipAuthorLookup = false)
    {
        try
        {
            var host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";

            // Build the input
            var inputDict = new Dictionary<string, IList<string>>
            {
                ["protocol"] = new List<string> { uri.Scheme },
                ["host"] = new List<string> { host },
                ["path"] = new List<string> { uri.AbsolutePath },
            };

            // A requested account is passed as "username" so the provider can target it;
            // whitespace-only values are ignored.
            if (!string.IsNullOrWhiteSpace(oauthAccount))
            {
                inputDict["username"] = new List<string> { oauthAccount };
            }

            // Probe the remote and pass its WWW-Authenticate headers to provider selection when available.
            var wwwAuthHeaders = await ProbeWwwAuthenticateHeadersAsync(uri).ConfigureAwait(false);
            // The "wwwauth" key is added only when the probe found headers, so provider selection
            // sees either real headers or no key at all.
            if (wwwAuthHeaders.Count > 0)
            {
                inputDict["wwwauth"] = wwwAuthHeaders;
            }

            var input = new InputArguments(inputDict);

            // Gitea servers get the read:user OAuth scope for the duration of the credential request.
            bool isGitea = wwwAuthHeaders.Any(x => x.IndexOf("Basic realm=\"Gitea\"", StringComparison.OrdinalIgnoreCase) >= 0);
            // The cast relies on WelraVexContext always installing an OAuthEnvironmentWrapper as
            // its Environment.
            GcmHelper.OAuthEnvironmentWrapper envWrapper = (GcmHelper.OAuthEnvironmentWrapper)Context.Environment;
            if (isGitea)
            {
                // The scope is set on the wrapper shared by the whole context, so the provider
                // reads it through Context.Environment. The finally block below removes it even
                // when GetCredentialAsync throws.
                envWrapper.SetVariable("GCM_OAUTH_SCOPES", "read:user");
            }

            // Selection failures surface as exceptions whose messages are mapped by the catch
            // clauses at the end of this method.
            IHostProvider provider = await _providerRegistry.GetProviderAsync(input).ConfigureAwait(false);
            ICredential cred;
            try
            {
                cred = await provider.GetCredentialAsync(input).ConfigureAwait(false);
            }
            finally
            {
                if (isGitea)
                {
                    envWrapper.RemoveVariable("GCM_OAUTH_SCOPES");
                }
            }

            // A credential counts as empty only when both account and password are empty. This
            // exception is thrown inside the try, but the first catch clause rethrows it as-is.
            if (cred is null || (string.IsNullOrEmpty(cred.Account) && string.IsNullOrEmpty(cred.Password)))
            {
                throw new AuthenticationUnhandledException(uri, "Provider returned empty credentials");
            }

            // Store the credential so that later requests find it.
            try
            {
                // Copies the request input, including any wwwauth and username entries, and
                // overwrites username with the account the provider returned.
                var storeDict = new Dictionary<string, IList<string>>(inputDict)
                {
                    ["username"] = new List<string> { cred.Account },
                    ["password"] = new List<string> { cred.Password },
                };
                // A failure to store is only traced; the credential is still returned.
                await provider.StoreCredentialAsync(new InputArguments(storeDict)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Context.Trace.WriteLine($"Error storing credentials: {ex.Message}");
            }

            // Resolve the author identity from the access token through the host's service.
            string? authorName = null;
            string? authorEmail = null;
            // The lookup uses the returned password as the access token against the remote built
            // from the same input.
            if (ShouldLookupAuthorInfo(skipAuthorLookup, oauthAccount, cred.Account))
            {
                OAuthAuthorInfoService service = new(Context);
                AuthorInfoHostType hostType = OAuthAuthorInfoService.ResolveHostType(provider, input);
                (authorName, authorEmail) = await service.GetAuthorInfoAsync(
                    hostType,
                    cred.Password,
                    input.GetRemoteUri(false),
                    cred.Account).ConfigureAwait(false);
            }

            // oauthAccount is always passed as null here, whatever account was requested.
            return new OAuthCredential(
                cred.Account,
                cred.Password,
                oauthAccount: null,
                authorName: authorName,
                authorEmail: authorEmail);
        }
        // Rethrow our own exceptions as-is.
        catch (AuthenticationUnhandledException) { throw; }
        catch (NotAuthorizedException) { throw; }
        // Assembly version conflict: keep the underlying exception so the caller can recognize it.
        catch (Exception ex) when (IsDependencyConflict(ex))
        {
            throw new AuthenticationUnhandledException(uri, ex.Message, ex, isDependencyConflict: true);
        }
        // Map known provider-selection and platform-support exceptions to user-facing ones.
        catch (Exception ex) when (ex.Message == "No host provider available to service this request.")
        {
            throw new AuthenticationUnhandledException(uri, ex.Message);
        }
        catch (Exception ex) when (ex.Message == "Unencrypted HTTP is not supported for GitHub. Ensure the repository remote URL is using HTTPS.")
        {
            throw new AuthenticationUnhandledException(uri, ex.Message);
        }
        catch (Exception ex) when (ex.Message == "Unencrypted HTTP is not supported for Azure Repos. Ensure the repository remote URL is using HTTPS.")
        {
            throw new AuthenticationUnhandledException(uri, ex.Message);
        }
        catch (Exception ex) when (ex.Message.StartsWith("Provided URI") && ex.Message.EndsWith("is not a valid Azure DevOps hostname"))
        {
            throw new AuthenticationUnhandledException(uri, ex.Message);
        }
        catch (Exception ex) when (ex.Message == "User cancelled the authentication prompt.")
        {
            throw new UserCanceledException();
        }
        catch (Exception ex) when (ex.Message == "Failed to find location service")
        {
            throw new NotAuthorizedException();
        }
    }

    /// <summary>
    /// Requests the remote's discovery endpoint (/info/refs?service=...) with GET and returns
    /// the server's WWW-Authenticate headers. Returns an empty list for non-HTTP remotes and
    /// for remotes that don't send the header.
    /// </summary>
    private async Task<IList<string>> ProbeWwwAuthenticateHeadersAsync(Uri uri)
    {
        // Remotes with other schemes, such as ssh, are not probed.
        if (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>();
        }

        // Try the upload-pack endpoint first, then the receive-pack endpoint.
        var basePath = uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
        string[] services = { "git-upload-pack", "git-receive-pack" };

        // Stops at the first endpoint that returns headers, so at most two requests are made.
        foreach (var service in services)
        {
            var headers = await ProbeServiceEndpointAsync(
                new Uri(basePath + "/info/refs?service=" + service)).ConfigureAwait(false);
            if (headers.Count > 0)
            {
                return headers;
            }
        }
        return new List<string>();
    }

    /// <summary>
    /// Returns the WWW-Authenticate values of one GET. Any network, timeout or protocol error is
    /// traced and yields an empty list.
    /// </summary>
    private async Task<IList<string>> ProbeServiceEndpointAsync(Uri probeUri)
    {
        try
        {
            using var client = Context.HttpClientFactory.CreateClient();
            // Each probe request gets its own 10-second limit, so probing both endpoints can take
            // up to about 20 seconds.
            client.Timeout = TimeSpan.FromSeconds(10);

            using var request = new HttpRequestMessage(HttpMethod.Get, probeUri);
            // ResponseHeadersRead lets the call complete once headers arrive; the body is never
            // read.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // The header is read whatever the status code, since an authentication challenge
            // normally comes with an error status.
            if (response.Headers.TryGetValues("WWW-Authenticate", out var values))
            {
                return values.ToList();
            }
        }
        catch (Exception ex)
        {
            Context.Trace.WriteLine($"Failed to probe WWW-Authenticate headers for '{probeUri}': {ex.Message}");
        }
        return new List<string>();
    }

    /// <summary>
    /// Builds Windows implementations of Git Credential Manager's services in dependency order.
    /// Environment exists before the session manager and settings, and settings exist before the
    /// credential store, which uses its namespace. The HTTP client factory is created last.
    /// </summary>
    private class WelraVexContext : DisposableObject, ICommandContext
    {
        /// <summary>
        /// Location can be empty, for example for an assembly loaded from memory.
        /// InstallationDirectory then also becomes empty.
        /// </summary>
        public string ApplicationPath { get; set; } = Assembly.GetExecutingAssembly().Location ?? string.Empty;

        public WelraVexContext(IWin32Window? parentWindow = null)
        {
            Streams = new StandardStreams();
            FileSystem = new WindowsFileSystem();
            WindowsEnvironment environment = new WindowsEnvironment(FileSystem);
            Environment = new OAuthEnvironmentWrapper(environment);
            Trace = new Trace();
            Trace2 = new Trace2(this);
            SessionManager = new WindowsSessionManager(Environment, FileSystem);
            ProcessManager = new WindowsProcessManager(Trace2);
            Terminal = new WindowsTerminal(Trace, Trace2);
            SystemPrompts = new WindowsSystemPrompts();
            Git = new NoGit();
            Settings = new GitCredentialManager.Settings(Environment, Git);
            CredentialStore = new WindowsCredentialManager(Settings.CredentialNamespace);
            HttpClientFactory = new WelraVexHttpClientFactory(FileSystem, Trace, Trace2, Settings, Streams);

            if (parentWindow is not null)
            {
                // The window handle makes system prompts owned by that window.
                SystemPrompts.ParentWindowId = parentWindow.Handle;
            }
        }

        public ISettings Settings { get; }
        public IStandardStreams Streams { get; }
        public ITerminal Terminal { get; }
        public ISessionManager SessionManager { get; }
        public ITrace Trace { get; }
        public IFileSystem FileSystem { get; }
        public ICredentialStore CredentialStore { get; }
        public IHttpClientFactory HttpClientFactory { get; }
        public IGit Git { get; }
        public IEnvironment Environment { get; }
        public ISystemPrompts SystemPrompts { get; }
        public IProcessManager ProcessManager { get; }
        public ITrace2 Trace2 { get; }

        public string InstallationDirectory
        {
            get
            {
                return Path.GetDirectoryName(ApplicationPath) ?? string.Empty;
            }
        }

        /// <summary>
        /// Releases only the settings and both traces; the other services are not disposed here.
        /// </summary>
        protected override void ReleaseManagedResources()
        {
            Settings?.Dispose();
            Trace?.Dispose();
            Trace2?.Dispose();

            base.ReleaseManagedResources();
        }
    }

    // Minimal IGit implementation; no git process or repository is used.
    private class NoGit : IGit
    {
        /// <summary>
        /// Reports version 0.0.0 because no git executable is consulted.
        /// </summary>
        public GitVersion Version => new GitVersion(0, 0, 0);

        public IGitConfiguration GetConfiguration()
        {
            return new NoGitProcessConfiguration();
        }

        public ChildProcess CreateProcess(string args)
        {
            // Any request to spawn git fails with NotSupportedException.
            throw new NotSupportedException();
        }

        public bool IsInsideRepository()
        {
            return false;
        }

        public string? GetCurrentRepository()
        {
            return null;
        }

        public IEnumerable<GitRemote> GetRemotes()
        {
            return [];
        }

        public Task<IDictionary<string, string>> InvokeHelperAsync(string args, IDictionary<string, string>? standardInput = null)
        {
            return Task.FromResult<IDictionary<string, string>>(new Dictionary<string, string>());
        }

        public class NoGitProcessConfiguration : IGitConfiguration
        {
            public void Enumerate(GitConfigurationLevel level, GitConfigurationEnumerationCallback cb)
            {
            }

            public bool TryGet(GitConfigurationLevel level, GitConfigurationType type, string name,
                out string value)
            {
                value = string.Empty;
                // Only system-level lookups reach the overrides. For a missing key at that level,
                // TryGetValue sets value to null; at other levels it stays empty and the result is
                // false.
                return level == GitConfigurationLevel.System
                       && GcmOverrides.GitConfig.TryGetValue(name, out value);
            }

            public IEnumerable<string> GetAll(GitConfigurationLevel level, GitConfigurationType type, string name)
            {
                return [];
            }

            public IEnumerable<string> GetRegex(GitConfigurationLevel level, GitConfigurationType type, string nameRegex,
                string valueRegex)
            {
                return [];
            }

            /// <summary>
            /// Writes are discarded, so config changes requested by providers do not persist.
            /// </summary>
            public void Set(GitConfigurationLevel level, string name, string value)
            {
            }

            public void Add(GitConfigurationLevel level, string name, string value)
            {
            }

            public void Unset(GitConfigurationLevel level, string name)
            {
            }

            public void UnsetAll(GitConfigurationLevel level, string name, string valueRegex)
            {
            }

            public void ReplaceAll(GitConfigurationLevel level, string nameRegex, string valueRegex, string value)
            {
            }
        }
    }

    /// <summary>
    /// Wraps the environment and pins the variables that select the authentication modes:
    ///   GCM_GUI_PROMPT=false, GCM_AZREPOS_CREDENTIALTYPE=oauth, GCM_BITBUCKET_AUTHMODES=oauth,
    ///   GCM_GITLAB_AUTHMODES=browser, GCM_GITHUB_AUTHMODES=browser, GCM_ALLOW_UNSAFE_REMOTES=true.
    /// </summary>
    private class OAuthEnvironmentWrapper : GitCredentialManager.IEnvironment
    {
        private const string GcmGuiPrompt = "GCM_GUI_PROMPT";
        private const string GcmAzReposCredentialType = "GCM_AZREPOS_CREDENTIALTYPE";
        private const string GcmBitbucketAuthModes = "GCM_BITBUCKET_AUTHMODES";
        private const string GcmGitLabAuthModes = "GCM_GITLAB_AUTHMODES";
        private const string GcmGitHubAuthModes = "GCM_GITHUB_AUTHMODES";
        private const string GcmAllowUnsafeRemotes = "GCM_ALLOW_UNSAFE_REMOTES";
        private const string OAuthCredentialType = "oauth";
        private const string BrowserCredentialType = "browser";

        private readonly GitCredentialManager.IEnvironment _inner;
        private readonly Dictionary<string, string> _vars;

        /// <summary>
        /// Inner variables are copied once, so later changes in the inner environment do not show
        /// up in Variables. The pinned values then overwrite any existing keys, matched
        /// case-insensitively, so "gcm_gui_prompt" from the process is replaced too.
        /// </summary>
        public OAuthEnvironmentWrapper(GitCredentialManager.IEnvironment inner)
        {
            _inner = inner;
            _vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in inner.Variables)
            {
                _vars[pair.Key] = pair.Value;
            }
            _vars[GcmGuiPrompt] = bool.FalseString;
            _vars[GcmAzReposCredentialType] = OAuthCredentialType;
            _vars[GcmBitbucketAuthModes] = OAuthCredentialType;
            _vars[GcmGitLabAuthModes] = BrowserCredentialType;
            _vars[GcmGitHubAuthModes] = BrowserCredentialType;
            _vars[GcmAllowUnsafeRemotes] = bool.TrueString;
        }

        /// <summary>
        /// These change only the private copy and never the process environment;
        /// GetCredentialsAsync uses them for the temporary Gitea scope.
        /// </summary>
        public void SetVariable(string key, string value) => _vars[key] = value;
        public void RemoveVariable(string key) => _vars.Remove(key);

        public IReadOnlyDictionary<string, string> Variables => _vars;
        public bool IsDirectoryOnPath(string directoryPath) => _inner.IsDirectoryOnPath(directoryPath);
        public void AddDirectoryToPath(string directoryPath, EnvironmentVariableTarget target) => _inner.AddDirectoryToPath(directoryPath, target);
        public void RemoveDirectoryFromPath(string directoryPath, EnvironmentVariableTarget target) => _inner.RemoveDirectoryFromPath(directoryPath, target);
        public bool TryLocateExecutable(string program, out string? path) => _inner.TryLocateExecutable(program, out path);
        /// <summary>
        /// Passes straight through to the inner environment and does not update the copy returned
        /// by Variables.
        /// </summary>
        public void SetEnvironmentVariable(string variable, string? value, EnvironmentVariableTarget target = EnvironmentVariableTarget.Process) => _inner.SetEnvironmentVariable(variable, value, target);
        public void Refresh() => _inner.Refresh();
    }

    /// <summary>
    /// Creates clients for Git Credential Manager's HTTP calls and for the WWW-Authenticate probe.
    /// Each client gets its own handler carrying the detected proxy, a certificate check and fixed
    /// default headers.
    /// </summary>
    private class WelraVexHttpClientFactory : IHttpClientFactory
    {
        private readonly ISettings _settings;
        private readonly HttpClientFactory _base;

        public WelraVexHttpClientFactory(IFileSystem fileSystem, ITrace trace, ITrace2 trace2,
            ISettings settings, IStandardStreams streams)
        {
            _settings = settings;
            // GCM's own HttpClientFactory is reused for proxy detection.
            _base = new HttpClientFactory(fileSystem, trace, trace2, settings, streams);
        }

        public HttpClient CreateClient()
        {
            HttpClientHandler handler;
            // Proxy detection goes through the wrapped factory, so it follows Git Credential
            // Manager's proxy settings, including the http.proxy override served by
            // NoGitProcessConfiguration.
            if (_base.TryCreateProxy(out IWebProxy? proxy))
            {
                handler = new HttpClientHandler { Proxy = proxy, UseProxy = true };
            }
            else
            {
                handler = new HttpClientHandler();
            }

            // The setting is read on every handshake. When verification is enabled the certificate
            // is checked by CertificateChecker; when it is disabled every certificate is accepted.
            handler.ServerCertificateCustomValidationCallback = (req, cert, chain, errors) =>
                _settings.IsCertificateVerificationEnabled
                    ? CertificateChecker.ValidateVssServerCertificate(req, cert, chain, errors)
                    : true;

            var client = new HttpClient(handler);
            // The user agent reads "WelraVex/" followed by Common.ProductVersion.
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"WelraVex/{Common.ProductVersion}");
            // no-cache asks intermediaries to revalidate, so probes and token requests do not get
            // stale cached answers.
            client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            return client;
        }
    }
}
