// Stand-in for Microsoft.VisualStudio.Services.* (the Azure DevOps / TFS connection and credential types).
// No server can be reached here: VssConnection.ConnectAsync fails as an unreachable server does.
using System;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.Services.Common
{
    public enum CredentialPromptType { PromptIfNeeded = 0, DoNotPrompt = 1 }

    public abstract class FederatedCredential { }

    public class WindowsCredential
    {
        public WindowsCredential() { }
        public WindowsCredential(ICredentials credentials) { Credentials = credentials; }
        public ICredentials Credentials { get; }
    }

    public class VssCredentials
    {
        public VssCredentials() { }
        public VssCredentials(WindowsCredential windowsCredential, CredentialPromptType promptType) { Windows = windowsCredential; PromptType = promptType; }
        public VssCredentials(FederatedCredential federatedCredential) { Federated = federatedCredential; }
        public WindowsCredential Windows { get; }
        public FederatedCredential Federated { get; }
        public CredentialPromptType PromptType { get; }
        public static implicit operator VssCredentials(FederatedCredential credential) => new VssCredentials(credential);
    }

    public class VssBasicCredential : FederatedCredential
    {
        public VssBasicCredential(string userName, string password) { UserName = userName; Password = password; }
        public string UserName { get; }
        public string Password { get; }
    }

    public class VssHttpRequestSettings { }

    public class VssClientHttpRequestSettings : VssHttpRequestSettings
    {
        public RemoteCertificateValidationCallback ServerCertificateValidationCallback { get; set; }
    }

    public class VssServiceException : Exception
    {
        public VssServiceException() { }
        public VssServiceException(string message) : base(message) { }
        public VssServiceException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Microsoft.VisualStudio.Services.OAuth
{
    public class VssOAuthAccessTokenCredential : Microsoft.VisualStudio.Services.Common.FederatedCredential
    {
        public VssOAuthAccessTokenCredential(string accessToken) { AccessToken = accessToken; }
        public string AccessToken { get; }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    using Microsoft.VisualStudio.Services.Common;

    public class IdentityRef
    {
        public string DisplayName { get; set; }
        public string UniqueName { get; set; }
    }

    public class VssServiceResponseException : VssServiceException
    {
        public VssServiceResponseException(HttpStatusCode code, string message, Exception innerException) : base(message, innerException) { HttpStatusCode = code; }
        public HttpStatusCode HttpStatusCode { get; }
    }

    public class VssConnection
    {
        public VssConnection(Uri baseUrl, VssCredentials credentials, VssHttpRequestSettings settings) { Uri = baseUrl; Credentials = credentials; Settings = settings; }
        public VssConnection(Uri baseUrl, VssCredentials credentials) : this(baseUrl, credentials, null) { }
        public Uri Uri { get; }
        public VssCredentials Credentials { get; }
        public VssHttpRequestSettings Settings { get; }
        public bool HasAuthenticated { get; private set; }

        /// <summary>No Azure DevOps / TFS server can be reached from here.</summary>
        public Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            // Every call that is not cancelled returns a faulted task, and HasAuthenticated is
            // never set to true here. The real VssConnection instead connects to the server and
            // authenticates.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromException(new VssServiceResponseException(HttpStatusCode.ServiceUnavailable,
                $"TF400324: Team Foundation services are not available from server {Uri}.", null));
        }

        /// <summary>
        /// Nothing in this stub sets HasAuthenticated, so GetClientAsync here always returns a
        /// faulted task. The real one returns a client for the connection.
        /// </summary>
        public Task<T> GetClientAsync<T>(CancellationToken cancellationToken = default) where T : class
        {
            if (!HasAuthenticated)
                return Task.FromException<T>(new VssServiceException("The connection has not been authenticated."));
            return Task.FromResult((T)Activator.CreateInstance(typeof(T), Uri));
        }
    }
}
