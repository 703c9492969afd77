// Stand-in for Git Credential Manager's host providers (GitCredentialManager, GitHub, GitLab, Atlassian.Bitbucket,
// Microsoft.AzureRepos namespaces), which are not served here. Each provider picks its hosts by name and, instead of
// GCM's browser OAuth sign-in, asks the user for the account and an access token (SignInPrompt), then keeps the
// credential in the context's credential store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using GitCredentialManager.Authentication.OAuth;

namespace GitCredentialManager
{
    public enum HostProviderPriority
    {
        Low = 0,
        Normal = 1,
        High = 2,
    }

    public interface IHostProvider : IDisposable
    {
        string Id { get; }
        string Name { get; }
        IEnumerable<string> SupportedAuthorityIds { get; }
        bool IsSupported(InputArguments input);
        bool IsSupported(HttpResponseMessage response);
        Task<ICredential> GetCredentialAsync(InputArguments input);
        Task StoreCredentialAsync(InputArguments input);
        Task EraseCredentialAsync(InputArguments input);
    }

    public interface IHostProviderRegistry : IDisposable
    {
        void Register(IHostProvider hostProvider, HostProviderPriority priority);
        Task<IHostProvider> GetProviderAsync(InputArguments input);
    }

    /// <summary>Picks the provider for a request: the highest priority first, then in the order registered.</summary>
    public class HostProviderRegistry : IHostProviderRegistry
    {
        private readonly List<(IHostProvider Provider, HostProviderPriority Priority)> _providers = new List<(IHostProvider, HostProviderPriority)>();

        public HostProviderRegistry(ICommandContext context)
        {
        }

        public void Register(IHostProvider hostProvider, HostProviderPriority priority)
        {
            _providers.Add((hostProvider ?? throw new ArgumentNullException(nameof(hostProvider)), priority));
        }

        public Task<IHostProvider> GetProviderAsync(InputArguments input)
        {
            // This chooses only by IsSupported(input), taking the highest priority first and
            // breaking ties by registration order. Unlike GCM, it never reads a provider override
            // such as GCM_PROVIDER and never probes the remote over HTTP with
            // IsSupported(response).
            var provider = _providers
                .Select((x, index) => (x.Provider, x.Priority, index))
                .OrderByDescending(x => x.Priority)
                .ThenBy(x => x.index)
                .Select(x => x.Provider)
                .FirstOrDefault(x => x.IsSupported(input));
            if (provider == null)
                throw new Exception("No host provider available to service this request.");
            return Task.FromResult(provider);
        }

        public void Dispose()
        {
            foreach (var (provider, _) in _providers)
                provider.Dispose();
            _providers.Clear();
        }
    }

    /// <summary>The shared work of the stand-in providers.</summary>
    public abstract class HostProvider : DisposableObject, IHostProvider
    {
        protected HostProvider(ICommandContext context)
        {
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        protected ICommandContext Context { get; }

        public abstract string Id { get; }
        public abstract string Name { get; }
        public virtual IEnumerable<string> SupportedAuthorityIds => new[] { Id };

        public abstract bool IsSupported(InputArguments input);

        public virtual bool IsSupported(HttpResponseMessage response) => false;

        /// <summary>The message when the remote uses plain HTTP and the host needs HTTPS; null when HTTP is allowed.</summary>
        protected virtual string UnencryptedHttpMessage => null;

        protected static string GetServiceName(InputArguments input) =>
            input.GetRemoteUri()?.GetLeftPart(UriPartial.Authority) ?? input.Host;

        public Task<ICredential> GetCredentialAsync(InputArguments input)
        {
            if (UnencryptedHttpMessage != null && string.Equals(input.Protocol, "http", StringComparison.OrdinalIgnoreCase))
                throw new Exception(UnencryptedHttpMessage);

            var stored = Context.CredentialStore.Get(GetServiceName(input), input.UserName);
            if (stored != null)
                return Task.FromResult(stored);

            var entered = SignInPrompt.Show(Name, GetServiceName(input), input.UserName, Context.SystemPrompts.ParentWindowId);
            if (entered == null)
                throw new Exception("User cancelled the authentication prompt.");
            return Task.FromResult<ICredential>(new GitCredential(entered.Value.Account, entered.Value.Token));
        }

        public Task StoreCredentialAsync(InputArguments input)
        {
            Context.CredentialStore.AddOrUpdate(GetServiceName(input), input.UserName, input.Password);
            return Task.CompletedTask;
        }

        public Task EraseCredentialAsync(InputArguments input)
        {
            Context.CredentialStore.Remove(GetServiceName(input), input.UserName);
            return Task.CompletedTask;
        }

        protected static bool HostIs(InputArguments input, string domain) =>
            input.Host != null && (string.Equals(HostName(input), domain, StringComparison.OrdinalIgnoreCase)
                                   || HostName(input).EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));

        protected static string HostName(InputArguments input) => input.Host?.Split(':')[0] ?? "";
    }

    /// <summary>Any host: the fallback.</summary>
    public class GenericHostProvider : HostProvider
    {
        public GenericHostProvider(ICommandContext context) : base(context)
        {
        }

        public override string Id => "generic";
        public override string Name => "Generic";
        public override bool IsSupported(InputArguments input) => input != null;
        public override bool IsSupported(HttpResponseMessage response) => response != null;
    }
}

namespace GitHub
{
    using GitCredentialManager;

    public class GitHubHostProvider : HostProvider
    {
        public GitHubHostProvider(ICommandContext context) : base(context)
        {
        }

        public override string Id => "github";
        public override string Name => "GitHub";
        protected override string UnencryptedHttpMessage => "Unencrypted HTTP is not supported for GitHub. Ensure the repository remote URL is using HTTPS.";
        public override bool IsSupported(InputArguments input) => HostIs(input, "github.com") || HostName(input).StartsWith("github.", StringComparison.OrdinalIgnoreCase);
        public override bool IsSupported(HttpResponseMessage response) => response?.Headers.Contains("X-GitHub-Request-Id") == true;
    }
}

namespace GitLab
{
    using GitCredentialManager;

    public class GitLabHostProvider : HostProvider
    {
        public GitLabHostProvider(ICommandContext context) : base(context)
        {
        }

        public override string Id => "gitlab";
        public override string Name => "GitLab";
        public override bool IsSupported(InputArguments input) => HostIs(input, "gitlab.com") || HostName(input).StartsWith("gitlab.", StringComparison.OrdinalIgnoreCase);
        public override bool IsSupported(HttpResponseMessage response) => response?.Headers.Contains("X-Gitlab-Meta") == true;
    }
}

namespace Atlassian.Bitbucket
{
    using GitCredentialManager;

    public class BitbucketHostProvider : HostProvider
    {
        public BitbucketHostProvider(ICommandContext context) : base(context)
        {
        }

        public override string Id => "bitbucket";
        public override string Name => "Bitbucket";
        public override bool IsSupported(InputArguments input) => HostIs(input, "bitbucket.org");
    }
}

namespace Microsoft.AzureRepos
{
    using GitCredentialManager;

    public class AzureReposHostProvider : HostProvider
    {
        public AzureReposHostProvider(ICommandContext context) : base(context)
        {
        }

        public override string Id => "azure-repos";
        public override string Name => "Azure Repos";
        protected override string UnencryptedHttpMessage => "Unencrypted HTTP is not supported for Azure Repos. Ensure the repository remote URL is using HTTPS.";
        public override bool IsSupported(InputArguments input) => HostIs(input, "dev.azure.com") || HostIs(input, "visualstudio.com");
        public override bool IsSupported(HttpResponseMessage response) => response?.Headers.Contains("X-VSS-E2EID") == true;
    }
}
