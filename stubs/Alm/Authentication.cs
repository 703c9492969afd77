// Stand-in for Microsoft.Alm.Authentication (Git Credential Manager for Windows v1 library; not served here).
// SecretStore keeps credentials and tokens in memory for the life of the process, keyed by the target name
// that the caller's uriNameConversion builds (the real one keeps them in the Windows Credential Manager).
using System;
using System.Collections.Concurrent;

namespace Microsoft.Alm.Authentication
{
    public enum TokenType { Unknown, Access, Refresh, Personal, Federated, Test }

    public sealed class TargetUri
    {
        public TargetUri(string targetUri)
        {
            if (targetUri == null) throw new ArgumentNullException(nameof(targetUri));
            ActualUri = new Uri(targetUri, UriKind.Absolute);
        }

        public Uri ActualUri { get; }

        public override string ToString() => ActualUri.ToString();
    }

    public class Credential
    {
        public Credential(string username, string password)
        {
            Username = username ?? string.Empty;
            Password = password ?? string.Empty;
        }

        public string Username { get; }
        public string Password { get; }
    }

    public class Token
    {
        public Token(string value, TokenType type)
        {
            Value = value;
            Type = type;
        }

        public string Value { get; }
        public TokenType Type { get; }
    }

    public interface ICredentialStore
    {
        bool ReadCredentials(TargetUri targetUri, out Credential credentials);
        bool WriteCredentials(TargetUri targetUri, Credential credentials);
        bool DeleteCredentials(TargetUri targetUri);
    }

    public interface ITokenStore
    {
        bool ReadToken(TargetUri targetUri, out Token token);
        bool WriteToken(TargetUri targetUri, Token token);
        bool DeleteToken(TargetUri targetUri);
    }

    public class SecretStore : ICredentialStore, ITokenStore
    {
        private static readonly ConcurrentDictionary<string, object> _secrets = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly string _namespace;
        private readonly Func<TargetUri, string, string> _getTargetName;

        public SecretStore(string @namespace, Func<TargetUri, string, string> uriNameConversion = null)
        {
            _namespace = @namespace ?? throw new ArgumentNullException(nameof(@namespace));
            _getTargetName = uriNameConversion ?? ((uri, ns) => ns + ":" + uri);
        }

        private string Key(TargetUri targetUri) => _getTargetName(targetUri ?? throw new ArgumentNullException(nameof(targetUri)), _namespace);

        private bool Read<T>(TargetUri targetUri, out T value) where T : class
        {
            value = _secrets.TryGetValue(Key(targetUri), out var o) ? o as T : null;
            return value != null;
        }

        public bool ReadCredentials(TargetUri targetUri, out Credential credentials) => Read(targetUri, out credentials);
        public bool WriteCredentials(TargetUri targetUri, Credential credentials) { _secrets[Key(targetUri)] = credentials ?? throw new ArgumentNullException(nameof(credentials)); return true; }
        public bool DeleteCredentials(TargetUri targetUri) => _secrets.TryRemove(Key(targetUri), out _);

        public bool ReadToken(TargetUri targetUri, out Token token) => Read(targetUri, out token);
        public bool WriteToken(TargetUri targetUri, Token token) { _secrets[Key(targetUri)] = token ?? throw new ArgumentNullException(nameof(token)); return true; }
        public bool DeleteToken(TargetUri targetUri) => _secrets.TryRemove(Key(targetUri), out _);
    }

    /// <summary>Username/password credentials for a target, kept in the given store.</summary>
    public class BasicAuthentication
    {
        private readonly ICredentialStore _store;

        public BasicAuthentication(ICredentialStore credentialStore)
        {
            _store = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));
        }

        public bool GetCredentials(TargetUri targetUri, out Credential credentials) => _store.ReadCredentials(targetUri, out credentials);
        public bool SetCredentials(TargetUri targetUri, Credential credentials) => _store.WriteCredentials(targetUri, credentials);
        public bool DeleteCredentials(TargetUri targetUri) => _store.DeleteCredentials(targetUri);
    }
}
