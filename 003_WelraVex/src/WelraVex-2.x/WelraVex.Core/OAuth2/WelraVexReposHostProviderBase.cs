/*
 * Shared base for the repository host providers. Identity members and IsSupported delegate to an
 * optional wrapped IHostProvider, giving null, false or an empty list when there is none; store,
 * erase and configure operations do nothing, and subclasses supply GetCredentialAsync.
 * GetAuthorizationCode and ClearCookies run a WindowsFormsWebAuthenticationDialog parented to the
 * given window through InvokeIfRequired. The wrapped provider is owned and disposed with this
 * object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Git.CredentialManager;
using WelraVex.Extensions;
using WelraVex.OAuth.Client.Platforms.net45;
using WelraVex.OAuth.Client.UI;

namespace WelraVex.VCS.OAuth2
{
    internal abstract class WelraVexReposHostProviderBase : DisposableObject, IHostProvider
    {
        protected readonly ICommandContext _context;
        /// <summary>
        /// Optional; owned by this object and disposed in ReleaseManagedResources.
        /// </summary>
        private readonly IHostProvider _overriddenProvider;
        protected readonly IWin32Window _parentWindow;
        protected readonly Uri _repoUri;

        protected WelraVexReposHostProviderBase(ICommandContext context, IWin32Window parentWindow, Uri repoUri,
            IHostProvider overriddenProvider = null)
        {
            _context = context;
            _repoUri = repoUri;
            _parentWindow = parentWindow.ThrowIfNull(nameof(parentWindow));
            _overriddenProvider = overriddenProvider;
        }

        public abstract Task<ICredential> GetCredentialAsync(InputArguments input);

        public virtual bool IsSupported(InputArguments input)
        {
            return _overriddenProvider?.IsSupported(input) ?? false;
        }

        /// <summary>
        /// Returns only on Success. UserCanceled throws UserCanceledException, Failed with error
        /// access_denied throws with status, error and description, and every other outcome,
        /// including a null result, reaches the final exception.
        /// </summary>
        public string GetAuthorizationCode(Uri authorizeUri, Uri redirectUri)
        {
            // Set inside the delegate and read after InvokeIfRequired returns; stays null if the
            // dialog never ran.
            AuthorizationResult authResult = null;
            _parentWindow.InvokeIfRequired(_ =>
            {
                using var dialog = new WindowsFormsWebAuthenticationDialog(_parentWindow);
                authResult = dialog.AuthenticateAAD(authorizeUri, redirectUri);
            }, () =>
            {
                // The second delegate logs an OAuthError event before throwing
                // AuthenticationUnhandledException.
                Telemetry.Telemetry.Log(Telemetry.Telemetry.Type.OAuthError, new Telemetry.OAuthProperties(authorizeUri){Info = "Unable to run OAuth in STA thread" });
                throw new GcmHelper.AuthenticationUnhandledException(_repoUri,
                    "Unable to invoke embedded browser on UI thread");
            });

            if (authResult != null)
                switch (authResult.Status)
                {
                    case AuthorizationStatus.Success:
                        return authResult.Code;
                    case AuthorizationStatus.UserCanceled:
                        throw new GcmHelper.UserCanceledException();
                    case AuthorizationStatus.Failed:
                        if (authResult.Error == "access_denied")
                            throw new GcmHelper.AuthenticationUnhandledException(_repoUri,
                                $@"{authResult.Status}|{authResult.Error}: {authResult.ErrorDescription}");
                        // Failures other than access_denied leave the switch and reach the generic
                        // exception below.
                        break;
                }

            // Message example: "Failed|invalid_request: description", or "null" when no result was
            // produced.
            throw new GcmHelper.AuthenticationUnhandledException(_repoUri,
                $@"Embedded browser returned unexpected result: {(authResult == null ? "null" : $@"{authResult.Status}|{authResult.Error}: {authResult.ErrorDescription}")}");
        }

        /// <summary>
        /// Returns the dialog's SuppressCookiePersistence result; false if the delegate did not
        /// run.
        /// </summary>
        public static bool ClearCookies(IWin32Window parentWindow)
        {
            var success = false;
            parentWindow.ThrowIfNull(nameof(parentWindow)).InvokeIfRequired(_ =>
            {
                using var dialog = new WindowsFormsWebAuthenticationDialog(parentWindow);
                success = dialog.SuppressCookiePersistence();
            });

            return success;
        }

        /// <summary>
        /// Does nothing and completes at once, like the other storage and configuration methods
        /// here.
        /// </summary>
        public Task EraseCredentialAsync(InputArguments input)
        {
            return Task.CompletedTask;
        }

        public Task StoreCredentialAsync(InputArguments input)
        {
            return Task.CompletedTask;
        }

        public Task ConfigureAsync(ConfigurationTarget target)
        {
            return Task.CompletedTask;
        }

        public Task UnconfigureAsync(ConfigurationTarget target)
        {
            return Task.CompletedTask;
        }

        public string Id => _overriddenProvider?.Id;

        public string Name => _overriddenProvider?.Name;

        public IEnumerable<string> SupportedAuthorityIds
        {
            // Never null: falls back to an empty array.
            get { return _overriddenProvider?.SupportedAuthorityIds ?? new string[] { }; }
        }

        /// <summary>
        /// Disposes the wrapped provider before the base release.
        /// </summary>
        protected override void ReleaseManagedResources()
        {
            _overriddenProvider?.Dispose();
            base.ReleaseManagedResources();
        }
    }
}
