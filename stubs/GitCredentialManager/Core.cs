// Stand-in for Git Credential Manager (GitCredentialManager core library), which is not served here.
// Only the members WelraVex's GcmHelper, OAuth2.cs and OAuthAuthorInfoService call. It is a sign-in
// service: the host providers ask the user for an account and access token in a plain dialog instead
// of GCM's browser sign-in; everything else (inputs, registry, in-memory credential store, HTTP) is real.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace GitCredentialManager
{
    public interface ICredential
    {
        string Account { get; }
        string Password { get; }
    }

    public class GitCredential : ICredential
    {
        public GitCredential(string account, string password)
        {
            Account = account;
            Password = password;
        }

        public string Account { get; }
        public string Password { get; }
    }

    /// <summary>The key/value lines git hands a credential helper (protocol, host, path, username, password, wwwauth).</summary>
    public class InputArguments
    {
        private readonly IDictionary<string, IList<string>> _dict;

        public InputArguments(IDictionary<string, IList<string>> dict)
        {
            _dict = new Dictionary<string, IList<string>>(dict ?? throw new ArgumentNullException(nameof(dict)), StringComparer.OrdinalIgnoreCase);
        }

        private string Get(string key) => _dict.TryGetValue(key, out var values) ? values?.LastOrDefault() : null;

        public string Protocol => Get("protocol");
        public string Host => Get("host");
        public string Path => Get("path");
        public string UserName => Get("username");
        public string Password => Get("password");
        public IList<string> WwwAuth => _dict.TryGetValue("wwwauth", out var values) && values != null ? values : new List<string>();

        public Uri GetRemoteUri(bool includeUser = false)
        {
            if (string.IsNullOrEmpty(Protocol) || string.IsNullOrEmpty(Host))
                return null;
            var builder = new UriBuilder(Protocol + "://" + Host);
            if (!string.IsNullOrEmpty(Path))
                builder.Path = Path;
            if (includeUser && !string.IsNullOrEmpty(UserName))
                builder.UserName = Uri.EscapeDataString(UserName);
            return builder.Uri;
        }
    }

    public abstract class DisposableObject : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            ReleaseManagedResources();
        }

        protected virtual void ReleaseManagedResources()
        {
        }
    }

    public interface ITrace : IDisposable
    {
        void WriteLine(string message);
    }

    public class Trace : DisposableObject, ITrace
    {
        public void WriteLine(string message) => System.Diagnostics.Trace.WriteLine(message, "GCM");
    }

    public interface ITrace2 : IDisposable
    {
    }

    public class Trace2 : DisposableObject, ITrace2
    {
        /// <summary>
        /// This Trace2 ignores the context and records nothing, whereas GCM's Trace2 writes git
        /// TRACE2 events.
        /// </summary>
        public Trace2(ICommandContext context)
        {
        }
    }

    public interface IStandardStreams
    {
    }

    public class StandardStreams : IStandardStreams
    {
    }

    public interface ITerminal
    {
    }

    public interface ISessionManager
    {
    }

    public interface IFileSystem
    {
    }

    public interface IProcessManager
    {
    }

    public interface ISystemPrompts
    {
        /// <summary>The window the sign-in prompt belongs to.</summary>
        IntPtr ParentWindowId { get; set; }
    }

    public interface IEnvironment
    {
        IReadOnlyDictionary<string, string> Variables { get; }
        bool IsDirectoryOnPath(string directoryPath);
        void AddDirectoryToPath(string directoryPath, EnvironmentVariableTarget target);
        void RemoveDirectoryFromPath(string directoryPath, EnvironmentVariableTarget target);
        bool TryLocateExecutable(string program, out string path);
        void SetEnvironmentVariable(string variable, string value, EnvironmentVariableTarget target = EnvironmentVariableTarget.Process);
        void Refresh();
    }

    public interface ICredentialStore
    {
        ICredential Get(string service, string account);
        void AddOrUpdate(string service, string account, string secret);
        bool Remove(string service, string account);
    }

    public interface IHttpClientFactory
    {
        HttpClient CreateClient();
    }

    public interface ISettings : IDisposable
    {
        string CredentialNamespace { get; }
        bool IsCertificateVerificationEnabled { get; }
        /// <summary>The proxy from git's http.proxy setting, or null.</summary>
        string ProxyAddress { get; }
    }

    /// <summary>Settings read from the environment and git configuration.</summary>
    public class Settings : DisposableObject, ISettings
    {
        private readonly IEnvironment _environment;
        private readonly IGit _git;

        public Settings(IEnvironment environment, IGit git)
        {
            _environment = environment;
            _git = git;
        }

        public string CredentialNamespace =>
            _environment.Variables.TryGetValue("GCM_NAMESPACE", out var ns) && !string.IsNullOrEmpty(ns) ? ns : "git";

        /// <summary>
        /// Here only GIT_SSL_NO_VERIFY set to 1 or true (in any case) turns verification off. GCM
        /// also reads git's http.sslVerify, which this stub ignores.
        /// </summary>
        public bool IsCertificateVerificationEnabled =>
            !(_environment.Variables.TryGetValue("GIT_SSL_NO_VERIFY", out var v) && (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)));

        public string ProxyAddress
        {
            get
            {
                // Only http.proxy is read, and the first non-blank value wins in the order local,
                // global, system. GCM also honours proxy environment variables such as HTTPS_PROXY
                // and GCM_HTTP_PROXY, which this stub never reads.
                var config = _git.GetConfiguration();
                foreach (var level in new[] { GitConfigurationLevel.Local, GitConfigurationLevel.Global, GitConfigurationLevel.System })
                {
                    if (config.TryGet(level, GitConfigurationType.Raw, "http.proxy", out var value) && !string.IsNullOrWhiteSpace(value))
                        return value;
                }
                return null;
            }
        }
    }

    /// <summary>Makes HTTP clients that go through git's proxy when one is set.</summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        private readonly ISettings _settings;

        public HttpClientFactory(IFileSystem fileSystem, ITrace trace, ITrace2 trace2, ISettings settings, IStandardStreams streams)
        {
            _settings = settings;
        }

        public bool TryCreateProxy(out IWebProxy proxy)
        {
            proxy = null;
            var address = _settings.ProxyAddress;
            if (string.IsNullOrWhiteSpace(address) || !Uri.TryCreate(address, UriKind.Absolute, out var uri))
                return false;
            proxy = new WebProxy(uri);
            return true;
        }

        /// <summary>
        /// This stub applies only the proxy. Unlike GCM's factory, it never turns certificate
        /// checks off when IsCertificateVerificationEnabled is false. A proxy address that is not
        /// an absolute URI falls back to a client with no proxy.
        /// </summary>
        public HttpClient CreateClient()
        {
            return TryCreateProxy(out var proxy)
                ? new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true })
                : new HttpClient();
        }
    }

    public interface ICommandContext : IDisposable
    {
        ISettings Settings { get; }
        IStandardStreams Streams { get; }
        ITerminal Terminal { get; }
        ISessionManager SessionManager { get; }
        ITrace Trace { get; }
        IFileSystem FileSystem { get; }
        ICredentialStore CredentialStore { get; }
        IHttpClientFactory HttpClientFactory { get; }
        IGit Git { get; }
        IEnvironment Environment { get; }
        ISystemPrompts SystemPrompts { get; }
        IProcessManager ProcessManager { get; }
        ITrace2 Trace2 { get; }
    }
}
