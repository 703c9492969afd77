/*
 * Keeps a username/password pair and a token for each remote URL in one of two backends: the
 * Windows Credential Manager, reached through the Microsoft.Alm.Authentication SecretStore, and a
 * DPAPI-encrypted JSON file in the settings directory. The static constructor reads the current
 * settings and replaces a backend with a disabled manager when the setting excludes it. Saves go
 * to the Windows store first and fall back to the file when that throws. Loads also try the
 * Windows store first and then the file, and clearing deletes from both. All three managers share
 * one private interface, so the static methods call them the same way whichever is active.
 */
using Microsoft.Alm.Authentication;
using LibGit2Sharp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WelraVex.Extensions;
using WelraVex.Utils;

namespace WelraVex
{
    // im using this to manually store the username and password
    internal static class CredentialStore
    {
        #region fields

        /// <summary>
        /// Primary backend, the Windows Credential Manager, or a disabled manager when the setting
        /// selects DPAPI only.
        /// </summary>
        private static readonly ICredentialManager _wcm;
        /// <summary>
        /// Fallback backend, the encrypted file, or a disabled manager when the setting selects WCM
        /// only.
        /// </summary>
        private static readonly ICredentialManager _dpapi;

        #endregion

        #region constructors

        static CredentialStore()
        {
            // A setting of DPAPI disables the Windows store and a setting of WCM disables the file
            // store, while any other value leaves both active. With DPAPI selected, every save
            // throws in the disabled Windows manager and is logged as a warning before it reaches
            // the file.
            _wcm = (Settings.CurrentSettings.CredentialStore != Settings.CredentialStore_Type.DPAPI) ? new WindowsCredentialManager() : new DisabledCredentialManager("Windows Credential Manager");
            _dpapi = (Settings.CurrentSettings.CredentialStore != Settings.CredentialStore_Type.WCM) ? new DpapiCredentialManager() : new DisabledCredentialManager("DPAPI Credential Manager");
        }

        #endregion

        #region methods

        internal static void Save(string url, SecureUsernamePasswordCredentials creds)
        {
            // Both backends take a Credential with a plain string password, so the secure password
            // is turned into a string here.
            var credentials = new Credential(creds.Username, creds.Password.ToInsecureString());
            try
            {
                _wcm.SaveCredentials(url, credentials);
            }
            catch (Exception ex)
            {
                // Any exception from the Windows store, including the InvalidOperationException of
                // a disabled one, is logged and the same credential goes to the file store. If
                // that store is disabled too, its exception leaves this method.
                ExceptionHandler.Warn(ex, "dpapi-fallback", writeToLogFile: true);
                _dpapi.SaveCredentials(url, credentials);
            }
        }

        /// <summary>
        /// Deletes from both backends whatever the setting, since disabled managers ignore deletes.
        /// The Windows DeleteCredentials already removes the token as well, so the following
        /// DeleteToken repeats that step.
        /// </summary>
        internal static void ClearCredentials(string url)
        {
            _wcm.DeleteCredentials(url);
            _wcm.DeleteToken(url);

            _dpapi.DeleteCredentials(url);
            _dpapi.DeleteToken(url);
        }

        /// <summary>
        /// checks the NCM for credentials and returns their credentials, else returns null, if not.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        internal static SecureUsernamePasswordCredentials Load(string url)
        {
            // The Windows store wins when both hold an entry for the URL. The file is read only
            // when the Windows store returns null.
            var credentials = _wcm.LoadCredentials(url)
                ?? _dpapi.LoadCredentials(url);

            if (credentials != null)
            {
                // A new object is built each time, with the plain password turned back into a
                // secure string.
                return new()
                {
                    Username = credentials.Username,
                    Password = credentials.Password.ToSecureString()
                };
            }

            return null;
        }

        internal static void SaveToken(string url, string token, TokenType type)
        {
            try
            {
                _wcm.SaveToken(url, token, type);
            }
            catch (Exception ex)
            {
                // Same fallback as Save: a failure in the Windows store is logged and the token is
                // written to the file instead.
                ExceptionHandler.Warn(ex, "dpapi-fallback", writeToLogFile: true);
                _dpapi.SaveToken(url, token, type);
            }
        }

        internal static string LoadToken(string url)
        {
            // Only the token's value is returned. The stored token type is not passed back to
            // callers.
            return _wcm.LoadToken(url)
                ?? _dpapi.LoadToken(url);
        }

        #endregion

        #region WindowsCredentialManager

        /// <summary>
        /// Every method builds a fresh SecretStore, so no state is kept between calls.
        /// </summary>
        private class WindowsCredentialManager : ICredentialManager
        {
            private static ITokenStore GetTokenStore()
            {
                // Tokens live under their own namespace. The lambda makes the stored name the
                // namespace, a colon and the target URI text.
                return new SecretStore(
                    // namespace
                    "welravex-oauth",
                    // one way conversion to target uri
                    uriNameConversion: (targetUri, ns) => $"{ns}:{targetUri}"
                );
            }

            private static BasicAuthentication GetBasicAuthentication()
            {
                // Credentials use a separate namespace from tokens, so a password and a token for
                // the same URL are stored under different names.
                return new BasicAuthentication(
                    credentialStore: new SecretStore(
                        // namespace
                        "welravex-git",
                        // one way conversion to target uri
                        uriNameConversion: (targetUri, ns) => $"{ns}:{targetUri}"
                    )
                );
            }

            public void SaveCredentials(string url, Credential credentials)
            {
                var targetUri = new TargetUri(url);
                var basicAuth = GetBasicAuthentication();

                basicAuth.SetCredentials(targetUri, credentials);
            }

            public Credential LoadCredentials(string url)
            {
                var targetUri = new TargetUri(url);
                var basicAuth = GetBasicAuthentication();

                // A miss returns null, which lets the static Load move on to the file store.
                if (basicAuth.GetCredentials(targetUri, out var credentials))
                {
                    return credentials;
                }

                return null;
            }

            public void DeleteCredentials(string url)
            {
                var targetUri = new TargetUri(url);
                var tokenStore = GetTokenStore();
                var basicAuth = GetBasicAuthentication();

                // Removes the token too, so deleting credentials for a URL also drops its token
                // from the Windows store.
                basicAuth.DeleteCredentials(targetUri);
                tokenStore.DeleteToken(targetUri);
            }

            public void SaveToken(string url, string token, TokenType type)
            {
                var targetUri = new TargetUri(url);
                var tokenStore = GetTokenStore();

                tokenStore.WriteToken(targetUri, new Token(token, type));
            }

            public string LoadToken(string url)
            {
                var targetUri = new TargetUri(url);
                var tokenStore = GetTokenStore();

                // A hit returns only the token's value.
                if (tokenStore.ReadToken(targetUri, out var credentials))
                {
                    return credentials.Value;
                }

                return null;
            }

            public void DeleteToken(string url)
            {
                var targetUri = new TargetUri(url);
                var tokenStore = GetTokenStore();

                tokenStore.DeleteToken(targetUri);
            }
        }

        #endregion

        #region DPAPI

        /// <summary>
        /// DPAPI storage for credentials.
        /// This is strictly for if the WindowsCredentialManager fails for some reason.
        /// </summary>
        private class DpapiCredentialManager : ICredentialManager
        {
            /// <summary>
            /// Each method reloads the whole file, changes one entry and writes the whole file
            /// back, so nothing is cached between calls.
            /// </summary>
            public void SaveCredentials(string url, Credential credential)
            {
                var storedData = StoredData.Load();

                // The indexer replaces any entry already stored for the same URL.
                storedData.Credentials[url] = StoredData.StoredCredential.FromCredential(credential);

                storedData.Save();
            }

            public Credential LoadCredentials(string url)
            {
                var storedData = StoredData.Load();

                if (!storedData.Credentials.TryGetValue(url, out var credential))
                {
                    return null;
                }

                // A null entry, such as one written as a JSON null, is removed on a best-effort
                // basis. A failed Save is only logged, and the caller still gets null.
                if (credential is null)
                {
                    try
                    {
                        storedData.Credentials.Remove(url);
                        storedData.Save();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.LogSilently(ex, "DpapiCredentialManager.LoadCredentials.Save");
                    }
                    return null;
                }

                try
                {
                    // Decryption errors come through here: a FormatException from bad Base64, a
                    // CryptographicException when the data can't be unprotected for the current
                    // user, or an ArgumentNullException from a null field. Each one drops the
                    // entry, so later lookups miss cleanly.
                    return credential.ToCredential();
                }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentNullException)
                {
                    ExceptionHandler.LogSilently(ex, "DpapiCredentialManager.LoadCredentials");
                    try
                    {
                        storedData.Credentials.Remove(url);
                        storedData.Save();
                    }
                    catch (Exception ex2)
                    {
                        ExceptionHandler.LogSilently(ex2, "DpapiCredentialManager.LoadCredentials.Save");
                    }
                    return null;
                }
            }

            public void DeleteCredentials(string url)
            {
                var storedData = StoredData.Load();

                // The file is written only when an entry was removed, so deleting an unknown URL
                // neither rewrites nor creates the file.
                if (storedData.Credentials.ContainsKey(url))
                {
                    storedData.Credentials.Remove(url);
                    storedData.Save();
                }
            }

            public void SaveToken(string url, string token, TokenType type)
            {
                var storedData = StoredData.Load();

                // Replaces any token already stored for the URL, together with its type.
                storedData.Tokens[url] = StoredData.StoredToken.FromTokenValue(token, type);

                storedData.Save();

            }

            public string LoadToken(string url)
            {
                var storedData = StoredData.Load();

                if (!storedData.Tokens.TryGetValue(url, out var token))
                {
                    return null;
                }

                // Null token entries get the same best-effort cleanup as null credentials.
                if (token is null)
                {
                    try
                    {
                        storedData.Tokens.Remove(url);
                        storedData.Save();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.LogSilently(ex, "DpapiCredentialManager.LoadToken.Save");
                    }
                    return null;
                }

                try
                {
                    // Decryption failures are handled as in LoadCredentials: log, remove the
                    // entry, try to save and return null.
                    return token.ToValue();
                }
                catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentNullException)
                {
                    ExceptionHandler.LogSilently(ex, "DpapiCredentialManager.LoadToken");
                    try
                    {
                        storedData.Tokens.Remove(url);
                        storedData.Save();
                    }
                    catch (Exception ex2)
                    {
                        ExceptionHandler.LogSilently(ex2, "DpapiCredentialManager.LoadToken.Save");
                    }
                    return null;
                }
            }

            public void DeleteToken(string url)
            {
                var storedData = StoredData.Load();

                // Writes only when a token was actually removed.
                if (storedData.Tokens.ContainsKey(url))
                {
                    storedData.Tokens.Remove(url);
                    storedData.Save();
                }
            }

            // Serialised form of stored credentials.
            [Obfuscation(Exclude = false, Feature = "-rename")]
            private class StoredData
            {
                #region fields
                /// <summary>
                /// JsonConvert reads and writes these public settable properties. The dictionaries
                /// are keyed by the URL string exactly as passed in, with the default
                /// case-sensitive comparer, so URLs that differ in case are separate entries.
                /// </summary>
                public int Version { get; set; } = 1;

                public Dictionary<string, StoredCredential> Credentials { get; set; } = new();

                public Dictionary<string, StoredToken> Tokens { get; set; } = new();

                /// <summary>
                /// Computed once, when StoredData is first used.
                /// </summary>
                private static readonly string _filePath = Path.Combine(Common.EffectiveSettingsDir, "dpapi_store");
                #endregion

                #region methods

                /// <summary>
                /// Protects the UTF-8 bytes with no extra entropy under the CurrentUser scope, so
                /// only the same Windows user can unprotect them. The result is Base64 encoded so
                /// it fits in a JSON string.
                /// </summary>
                private static string Encrypt(string plainText)
                {
                    var encrypted = ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(plainText),
                        null,
                        DataProtectionScope.CurrentUser);
                    return Convert.ToBase64String(encrypted);
                }

                /// <summary>
                /// Undoes Encrypt in reverse order: Base64 decode, unprotect, then UTF-8 decode.
                /// </summary>
                private static string Decrypt(string encryptedBase64)
                {
                    var encrypted = Convert.FromBase64String(encryptedBase64);
                    var decrypted = ProtectedData.Unprotect(
                        encrypted,
                        null,
                        DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(decrypted);
                }
                #endregion

                #region methods

                /// <summary>
                /// A missing file gives an empty store. No file is created until Save is called.
                /// </summary>
                public static StoredData Load()
                {
                    if (!File.Exists(_filePath))
                    {
                        return new StoredData();
                    }

                    try
                    {
                        // A file holding the JSON literal null deserializes to null, which is
                        // replaced by an empty store.
                        var data = JsonConvert.DeserializeObject<StoredData>(File.ReadAllText(_filePath))
                            ?? new StoredData();

                        // JSON can set either dictionary to null. Restoring them here lets callers
                        // index without null checks.
                        data.Credentials ??= new Dictionary<string, StoredCredential>();
                        data.Tokens ??= new Dictionary<string, StoredToken>();

                        return data;
                    }
                    catch (Exception ex) when (ex is JsonException || ex is System.Text.DecoderFallbackException)
                    {
                        // An unparsable file yields an empty store. The next Save then overwrites
                        // the file, and the earlier entries are gone.
                        ExceptionHandler.LogSilently(ex, "DpapiCredentialManager.StoredData.Load");

                        return new StoredData();
                    }
                }

                public void Save()
                {
                    // Overwrites the whole file with this object's JSON.
                    File.WriteAllText(
                        _filePath,
                        JsonConvert.SerializeObject(this));
                }

                #endregion

                /// <summary>
                /// The username and password are encrypted separately. Exceptions from Decrypt
                /// propagate to the catch in LoadCredentials.
                /// </summary>
                public record StoredCredential(
                    string EncryptedUsername,
                    string EncryptedPassword)
                {
                    public Credential ToCredential()
                    {
                        return new Credential(
                            Decrypt(EncryptedUsername),
                            Decrypt(EncryptedPassword));
                    }

                    public static StoredCredential FromCredential(Credential credential)
                    {
                        return new StoredCredential(
                            Encrypt(credential.Username),
                            Encrypt(credential.Password));
                    }
                }

                /// <summary>
                /// The token type is kept unencrypted, and ToValue decrypts only the value.
                /// </summary>
                public record StoredToken(
                    string EncryptedValue,
                    TokenType Type)
                {
                    public string ToValue()
                    {
                        return Decrypt(
                            EncryptedValue);
                    }

                    public static StoredToken FromTokenValue(string tokenValue, TokenType type)
                    {
                        return new StoredToken(
                            Encrypt(tokenValue),
                            type);
                    }
                }
            }
        }

        #endregion

        #region DisabledCredentialManager

        /// <summary>
        /// Credential manager used when a store is disabled, does not actually store credentials.
        /// </summary>
        private class DisabledCredentialManager : ICredentialManager
        {
            /// <summary>
            /// Used only to name the backend in exception messages.
            /// </summary>
            private string _name;

            public DisabledCredentialManager(string name)
            {
                _name = name;
            }

            public void SaveCredentials(string url, Credential credential)
            {
                // Throwing here is what sends the static Save into its fallback branch.
                throw new InvalidOperationException($"{_name} is disabled");
            }

            public Credential LoadCredentials(string url)
            {
                // Returning null lets the ?? chains in the static loads move on to the other
                // backend.
                return null;
            }

            /// <summary>
            /// A no-op, so ClearCredentials can call every backend without checking which are
            /// disabled.
            /// </summary>
            public void DeleteCredentials(string url) { }


            public void SaveToken(string url, string token, TokenType type)
            {
                throw new InvalidOperationException($"{_name} is disabled");
            }

            public string LoadToken(string url)
            {
                return null;
            }

            public void DeleteToken(string url) { }
        }

        #endregion

        /// <summary>
        /// The common contract the static methods use for both real backends and the disabled one.
        /// Loads return null on a miss, and saves may throw.
        /// </summary>
        private interface ICredentialManager
        {
            void SaveCredentials(string url, Credential credential);

            Credential LoadCredentials(string url);

            void DeleteCredentials(string url);

            void SaveToken(string url, string token, TokenType type);

            string LoadToken(string url);

            void DeleteToken(string url);
        }
    }
}
