/*
 * Builds an authenticated TfvcHttpClient for an Azure DevOps or TFS collection by trying
 * credential sources in a fixed order. GetTfvcClientAsync runs the chain: a PAT saved in
 * CredentialStore, then the current Windows logon, and, only for interactive callers, OAuth
 * through GcmHelper and finally a PAT from GetPatAsync. That last PAT goes through
 * TryConnectWithCredentialsAsync, which tries explicit Windows credentials and then Basic auth.
 * Each connection sets CertificateChecker.ValidateVssServerCertificate as the certificate callback
 * and calls ConnectAsync before GetClientAsync. The saved PAT is keyed by the collection's
 * AbsoluteUri, both when it is read and when GetPatAsync stores it.
 */
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.OAuth;
using System;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using WelraVex.Extensions;

namespace WelraVex.VCS
{
    internal static class TFVC
    {
        /// <summary>
        /// An authenticated TFVC client for the collection: saved PAT, then integrated Windows sign-in, then (interactive only)
        /// OAuth sign-in, then a PAT prompt.
        /// </summary>
        public static async Task<TfvcHttpClient> GetTfvcClientAsync(Uri orgUri, System.Windows.Forms.IWin32Window owner, System.Threading.CancellationToken token, ConnectionInfo connection, bool interactive)
        {
            // The helper logs and swallows its own errors, so null here means either that no PAT
            // is stored or that the stored one failed to connect; either way the chain moves on.
            var client = await TryGetClientWithSavedPatAsync(orgUri, token);
            if (client != null)
                return client;

            try
            {
                // Integrated auth lets exceptions escape, so a failed Windows sign-in lands in the
                // catch below and the chain continues.
                return await TryGetClientWithIntegratedAuthAsync(orgUri, token);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ExceptionHandler.Log(ex, "tfvc-auth-integrated", null, false);
            }

            // Every remaining step can show UI, so non-interactive callers stop here with an
            // exception instead.
            if (!interactive)
                throw new InvalidOperationException("Azure DevOps / TFS sign-in required.");

            try
            {
                // Passing the connection lets the OAuth step reuse the remembered account and
                // store the one GCM returns.
                return await GetClientWithOAuthAsync(orgUri, owner, token, connection);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ExceptionHandler.Log(ex, "tfvc-auth-oauth", null, false);
            }

            // If a PAT is already saved, it is returned without prompting. A cancelled dialog
            // throws OperationCanceledException, which nothing here catches.
            var pat = await GetPatAsync(orgUri, owner);
            // The empty username means the explicit Windows attempt goes first, and the PAT is
            // then sent as the Basic-auth password.
            client = await TryConnectWithCredentialsAsync(orgUri, string.Empty, pat.ToSecureString(), token);
            // Null from the credentials helper means both the Windows and Basic attempts failed
            // and were logged.
            return client ?? throw new UnauthorizedAccessException("Unable to sign in to Azure DevOps / TFS.");
        }

        /// <summary>
        /// A WindowsCredential with no arguments uses the current logon identity, and DoNotPrompt
        /// prevents any sign-in dialog. Failures are not caught here and go to the caller.
        /// </summary>
        public static async Task<TfvcHttpClient> TryGetClientWithIntegratedAuthAsync(System.Uri orgUri, System.Threading.CancellationToken cancellationToken)
        {
            var requestSettings = new VssClientHttpRequestSettings
            {
                ServerCertificateValidationCallback = CertificateChecker.ValidateVssServerCertificate
            };

            var credentials = new VssCredentials(new WindowsCredential(), CredentialPromptType.DoNotPrompt);
            var conn = new VssConnection(orgUri, credentials, requestSettings);
            // Authentication happens in ConnectAsync, so bad credentials fail here rather than
            // when the client is requested.
            await conn.ConnectAsync(cancellationToken);
            var client = await conn.GetClientAsync<TfvcHttpClient>();
            return client;
        }

        /// <summary>
        /// This works like the integrated variant but sends the given user name and password as a
        /// NetworkCredential. Exceptions go to the caller, which lets
        /// TryConnectWithCredentialsAsync fall back to Basic auth.
        /// </summary>
        public static async Task<TfvcHttpClient> TryGetClientWithExplicitWindowsAuthAsync(System.Uri orgUri, string username, SecureString password, System.Threading.CancellationToken cancellationToken)
        {
            var networkCredential = new NetworkCredential(username, password);
            var requestSettings = new VssClientHttpRequestSettings
            {
                ServerCertificateValidationCallback = CertificateChecker.ValidateVssServerCertificate
            };

            var credentials = new VssCredentials(new WindowsCredential(networkCredential), CredentialPromptType.DoNotPrompt);
            var conn = new VssConnection(orgUri, credentials, requestSettings);
            await conn.ConnectAsync(cancellationToken);
            var client = await conn.GetClientAsync<TfvcHttpClient>();
            return client;
        }

        /// <summary>
        /// The method never throws. Each failed attempt is logged under its own tag, and null is
        /// returned when neither attempt connects.
        /// </summary>
        public static async Task<TfvcHttpClient> TryConnectWithCredentialsAsync(Uri orgUri, string username, System.Security.SecureString password, System.Threading.CancellationToken cancellationToken)
        {
            // Try with explicit NTLM credentials first
            try
            {
                var client = await TryGetClientWithExplicitWindowsAuthAsync(orgUri, username, password, cancellationToken);
                return client;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "tfvc-auth-creds-ntlm");
            }

            // Try with Basic auth (PAT in password)
            try
            {
                // Basic auth needs the plain text. A null or whitespace password skips this
                // attempt, and the method returns null.
                string plain = password?.ToInsecureString();
                if (!string.IsNullOrWhiteSpace(plain))
                {
                    var requestSettings = new VssClientHttpRequestSettings
                    {
                        ServerCertificateValidationCallback = CertificateChecker.ValidateVssServerCertificate
                    };

                    // Azure DevOps takes a PAT as the Basic password with an empty user name.
                    var conn = new VssConnection(
                        orgUri,
                        new VssBasicCredential(string.Empty, plain),
                        requestSettings);

                    await conn.ConnectAsync(cancellationToken);
                    var client = await conn.GetClientAsync<TfvcHttpClient>();
                    return client;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "tfvc-auth-creds-pat");
            }

            return null;
        }

        /// <summary>
        /// When nothing non-blank is stored, this returns null before any network call is made.
        /// Every exception, including cancellation, is logged and turned into null.
        /// </summary>
        public static async Task<TfvcHttpClient> TryGetClientWithSavedPatAsync(System.Uri orgUri, System.Threading.CancellationToken cancellationToken)
        {
            var saved = CredentialStore.Load(orgUri.AbsoluteUri);
            var plain = saved?.Password?.ToInsecureString();

            if (string.IsNullOrWhiteSpace(plain))
                return null;

            try
            {
                var requestSettings = new VssClientHttpRequestSettings
                {
                    ServerCertificateValidationCallback = CertificateChecker.ValidateVssServerCertificate
                };

                var conn = new VssConnection(
                    orgUri,
                    new VssBasicCredential(string.Empty, plain),
                    requestSettings);

                await conn.ConnectAsync(cancellationToken);
                var client = await conn.GetClientAsync<TfvcHttpClient>();
                return client;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "tfvc-auth-savedpat");
                return null;
            }
        }

        public static async Task<TfvcHttpClient> GetClientWithOAuthAsync(
            System.Uri orgUri,
            System.Windows.Forms.IWin32Window owner,
            System.Threading.CancellationToken cancellationToken,
            ConnectionInfo connectionInfo = null)
        {
            var testUri = new Uri(orgUri.OriginalString + "/_apis/projects");

            // The GCM helper is disposed only after the connection and the client have been
            // obtained.
            using (var gcm = new GcmHelper(owner, testUri))
            {
                // 1) Let GCM give us the VSTS token (fills username)
                var cred = await gcm.GetCredentialsAsync(
                    uri: testUri,
                    oauthAccount: connectionInfo?.OAuthAccount);

                // 2) Persist username back into ConnectionInfo
                if (connectionInfo != null)
                {
                    // A blank account is never written back, so a previously remembered account is
                    // kept.
                    if (!string.IsNullOrWhiteSpace(cred?.Account))
                    {
                        connectionInfo.OAuthAccount = cred.Account;
                        connectionInfo.Save();
                    }
                }

                // 3) Use the token as an OAuth access token credential
                var requestSettings = new VssClientHttpRequestSettings
                {
                    ServerCertificateValidationCallback = CertificateChecker.ValidateVssServerCertificate
                };

                // The password field from GCM holds the token and is sent as an OAuth bearer
                // credential.
                var conn = new VssConnection(
                    orgUri,
                    new VssOAuthAccessTokenCredential(cred.Password),
                    requestSettings);

                await conn.ConnectAsync(cancellationToken);
                return await conn.GetClientAsync<TfvcHttpClient>();
            }
            
        }
        public static async Task<string> GetPatAsync(System.Uri orgUri, System.Windows.Forms.IWin32Window owner)
        {
            // 1) reuse saved PAT
            var saved = CredentialStore.Load(orgUri.AbsoluteUri);
            var plain = saved?.Password?.ToInsecureString();
            if (!string.IsNullOrWhiteSpace(plain))
                return plain;

            // 2) prompt
            var login = new Forms.LoginUsernamePasswordForm("tfvc", orgUri.AbsoluteUri);
            // Any result other than OK aborts with OperationCanceledException rather than
            // returning an empty PAT.
            if (login.ShowDialogWithinSsms(owner) != System.Windows.Forms.DialogResult.OK)
                throw new System.OperationCanceledException("Azure DevOps authentication canceled.");

            // If the dialog returns no password, the result is null, and no save is attempted.
            var pat = login.Password?.ToInsecureString();

            // 3) optional save
            if (login.Remember && !string.IsNullOrWhiteSpace(pat))
            {
                // A failure to store the PAT only produces a warning; the PAT is still returned
                // and used for this sign-in.
                try
                {
                    // The PAT is stored in the same store and under the same key that
                    // TryGetClientWithSavedPatAsync reads. The user name defaults to "pat" when
                    // the dialog gave none.
                    CredentialStore.Save(orgUri.AbsoluteUri,
                        new LibGit2Sharp.SecureUsernamePasswordCredentials
                        {
                            Username = login.Username ?? "pat",
                            Password = login.Password
                        });
                }
                catch (System.Exception ex)
                {
                    ExceptionHandler.Warn(ex, "store-pat");
                }
            }

            // Task.Yield makes the rest of the method run as an asynchronous continuation, since
            // nothing else here is awaited.
            await System.Threading.Tasks.Task.Yield();
            return pat;
        }




    }
}
