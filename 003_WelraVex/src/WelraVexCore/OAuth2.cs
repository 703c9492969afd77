/*
 * Defines plain data holders for user and email details from GitHub, GitLab, Bitbucket, Gitea and
 * Azure, plus two adapters that expose Git Credential Manager host providers through
 * IHostProvider. The data classes have only auto-properties and no logic. Each adapter holds one
 * inner provider and forwards every identity property, support check, and credential get, store
 * and erase call to it unchanged, so results and exceptions come straight from that provider. The
 * Azure adapter builds its inner provider from the command context, while the generic one receives
 * an existing provider. Both dispose the inner provider when they are disposed, so callers must
 * not keep using it afterwards.
 */
using GitCredentialManager;

using Microsoft.Win32;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Http;

namespace WelraVex.VCS.OAuth2
{
    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class GitHubUserInfoResponse
    {
        /// <summary>
        /// The numeric account identifier is held as a long, so values beyond the int range are
        /// kept intact.
        /// </summary>
        public long id { get; set; }
        public string login { get; set; }
        public string name { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class GitLabUserInfoResponse
    {
        public string name { get; set; }
        public string username { get; set; }
        /// <summary>
        /// Two address fields are kept side by side, and nothing in this class chooses between them
        /// or fills one from the other.
        /// </summary>
        public string public_email { get; set; }
        public string email { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class GitLabEmailResponse
    {
        public string email { get; set; }
        /// <summary>
        /// The confirmation flag travels with each address, and no filtering on it happens here.
        /// </summary>
        public bool confirmed { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class BitbucketUserInfoResponse
    {
        public string display_name { get; set; }
        public string nickname { get; set; }
        public string username { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class BitbucketEmailListResponse
    {
        /// <summary>
        /// As an auto-property this array stays null until it is set, so readers must check it
        /// before iterating.
        /// </summary>
        public BitbucketEmailResponse[] values { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class BitbucketEmailResponse
    {
        public string email { get; set; }
        public bool is_primary { get; set; }
        public bool is_confirmed { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class GiteaUserInfoResponse
    {
        public string login { get; set; }
        public string full_name { get; set; }
        public string email { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class GiteaEmailResponse
    {
        public string email { get; set; }
        public bool primary { get; set; }
        public bool verified { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    internal sealed class AzureUserInfoResponse
    {
        public string displayName { get; set; }
        public string emailAddress { get; set; }
    }

    /// <summary>
    /// Wrapper around GCM's AzureReposHostProvider to adapt it to the IHostProvider interface
    /// </summary>
    internal class AzureReposProviderWrapper : IHostProvider, IDisposable
    {
        /// <summary>
        /// This provider is created in the constructor and owned by this wrapper, which releases it
        /// in Dispose.
        /// </summary>
        private readonly Microsoft.AzureRepos.AzureReposHostProvider _gcmProvider;

        public AzureReposProviderWrapper(ICommandContext context)
        {
            // The context is checked first, so a null fails here before any GCM provider is
            // constructed.
            _ = context ?? throw new ArgumentNullException(nameof(context));
            _gcmProvider = new Microsoft.AzureRepos.AzureReposHostProvider(context);
        }

        public string Id => _gcmProvider.Id;
        public string Name => _gcmProvider.Name;
        public IEnumerable<string> SupportedAuthorityIds => _gcmProvider.SupportedAuthorityIds;

        /// <summary>
        /// The two overloads let support be judged from Git's input arguments or from an HTTP
        /// response, and both answers come from the inner provider.
        /// </summary>
        public bool IsSupported(InputArguments input) => _gcmProvider.IsSupported(input);
        public bool IsSupported(HttpResponseMessage response) => _gcmProvider.IsSupported(response);

        /// <summary>
        /// The inner provider's task is returned directly without await, so any failure reaches the
        /// caller only when it awaits the task.
        /// </summary>
        public Task<ICredential> GetCredentialAsync(InputArguments input)
            => _gcmProvider.GetCredentialAsync(input);

        public Task StoreCredentialAsync(InputArguments input)
            => _gcmProvider.StoreCredentialAsync(input);

        public Task EraseCredentialAsync(InputArguments input)
            => _gcmProvider.EraseCredentialAsync(input);

        // GCM's AzureReposHostProvider implements IDisposable, so we dispose it along with the wrapper
        public void Dispose()
        {
            _gcmProvider?.Dispose();
        }
    }

    /// <summary>
    /// Generic wrapper around a GCM host provider to adapt it to the IHostProvider interface
    /// </summary>
    /// <remarks>
    /// If no wrapper exists for a given host provider in GCM, we can use this generic wrapper to adapt it without needing to create a specific wrapper for it.
    /// </remarks>
    internal class GenericProviderWrapper : IHostProvider, IDisposable
    {
        private readonly IHostProvider _gcmProvider;

        public GenericProviderWrapper(ICommandContext context, IHostProvider gcmProvider)
        {
            // The context is only null-checked and never stored; all work goes through the
            // provider that is passed in.
            _ = context ?? throw new ArgumentNullException(nameof(context));
            _gcmProvider = gcmProvider ?? throw new ArgumentNullException(nameof(gcmProvider));
        }

        public string Id => _gcmProvider.Id;
        public string Name => _gcmProvider.Name;
        public IEnumerable<string> SupportedAuthorityIds => _gcmProvider.SupportedAuthorityIds;

        public bool IsSupported(InputArguments input) => _gcmProvider.IsSupported(input);
        public bool IsSupported(HttpResponseMessage response) => _gcmProvider.IsSupported(response);

        public Task<ICredential> GetCredentialAsync(InputArguments input)
            => _gcmProvider.GetCredentialAsync(input);

        public Task StoreCredentialAsync(InputArguments input)
            => _gcmProvider.StoreCredentialAsync(input);

        public Task EraseCredentialAsync(InputArguments input)
            => _gcmProvider.EraseCredentialAsync(input);

        // GCM providers typically implement IDisposable, so we need to dispose them if needed
        public void Dispose()
        {
            // Dispose can be called through IHostProvider, so that interface is IDisposable. The
            // provider passed in is disposed here even though the wrapper did not create it.
            _gcmProvider?.Dispose();
        }
    }
}
