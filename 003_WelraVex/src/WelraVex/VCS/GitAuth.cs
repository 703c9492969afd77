using LibGit2Sharp;
using System;
using WelraVex.Forms;
using WelraVex.Extensions;
using System.Security;
using SharpSvn;
using Microsoft.Alm.Authentication;

namespace WelraVex.VCS
{
    class GitAuth
    {
        private bool triedStoredUNPW;
        private bool triedNTLM;
        private bool triedPromptingUser;
        private bool triedOAuth;
        private readonly System.Windows.Forms.IWin32Window _getCredentialsParentWindow;
        private Credentials credsToSave;
        private bool _isOAuthCreds;
        private Author authorInfoToSave;
        private string lastURL;
        private string lastUsername;
        private static string _lastSuccessfulUsername;
        private static string _lastSuccessfulURL;
        private static Author _lastSuccessfulAuthor;
        private readonly ConnectionInfo _connectionInfo;

        internal static bool ShouldSkipAuthorLookup(Author author, string oauthAccount)
        {
            if (author?.IsValid() != true) return false;
            if (author.Source == Author.AuthorSource_Type.Auto_OAuth
                && string.IsNullOrWhiteSpace(oauthAccount))
            {
                return false;
            }

            return true;
        }

        internal static void ClearCachedIdentity(string url)
        {
            if (url == _lastSuccessfulURL)
            {
                _lastSuccessfulAuthor = null;
                _lastSuccessfulUsername = null;
                _lastSuccessfulURL = null;
            }
        }

        public static string GetLastSuccessfulUsernameForURL(string url)
        {
            if (url != _lastSuccessfulURL)
                return null;
            else
                return _lastSuccessfulUsername;
        }

        public static void SetLastSuccessfulAuthor(string url, ConnectionInfo connInfo, bool callSave = false)
        {
            if (url != _lastSuccessfulURL)
                return;

            if (_lastSuccessfulAuthor == null)
                return;

            /* Copy Author if
             * currently set missing
             * OR currently non-manual while OAuth just generated OR currently OAuth while we set Manual
             */
            if ((connInfo.Author?.IsValid() ?? false) == false ||
                (( connInfo.Author?.Source != Author.AuthorSource_Type.Manual
                    && _lastSuccessfulAuthor?.Source == Author.AuthorSource_Type.Auto_OAuth)
                || _lastSuccessfulAuthor?.Source == Author.AuthorSource_Type.Manual))
            {
                connInfo.Author = _lastSuccessfulAuthor;
                if (callSave)
                    connInfo.Save(null, true);
            }
        }

        public GitAuth(ConnectionInfo connectionInfo, System.Windows.Forms.IWin32Window parent = null)
        {
            _getCredentialsParentWindow = parent;
            _connectionInfo = connectionInfo;
        }

        public void RegisterLoginSuccess()
        {
            _lastSuccessfulAuthor = authorInfoToSave ??
                ((_lastSuccessfulURL == lastURL)
                    ? _lastSuccessfulAuthor 
                    : null);
            _lastSuccessfulURL = lastURL;
            _lastSuccessfulUsername = lastUsername;

            if (credsToSave as SecureUsernamePasswordCredentials != null && !_isOAuthCreds)
            {
                CredentialStore.Save(lastURL, credsToSave as SecureUsernamePasswordCredentials);
            }

            if (_connectionInfo != null && _connectionInfo.Server != null && _connectionInfo.Database != null)
                SetLastSuccessfulAuthor(_lastSuccessfulURL, _connectionInfo, true);
        }

        /// <summary>
        /// Takes a remote URL and returns credentials for the remote access primarily for libgit2 to consume
        /// </summary>
        /// <param name="url">Input remote URL that we're trying to access.</param>
        public Credentials GetCredentials(string url, string usernameFromUrl, SupportedCredentialTypes types)
        {
            credsToSave = null;
            _isOAuthCreds = false;
            lastURL = null;
            if (lastUsername == null)
                lastUsername = usernameFromUrl;

            //libgit2sharp doesn't handle ntlm. if we've got a username/password, prefer that
            bool usingNTLM = (types & SupportedCredentialTypes.Default) != 0;
            bool usingUsernamePassword = (types & SupportedCredentialTypes.UsernamePassword) != 0;
            if (!usingNTLM && !usingUsernamePassword)
            {
                throw new NotImplementedException(string.Format("Credential type {0} not recognized", (int)types));
            }

            if (usingUsernamePassword && !triedStoredUNPW)
            {
                //try to load saved username/password for the repo by URL. users without a specified username might break
                //this, but we need to be able to provide an explicit set of credentials when the user is storing a UN/PW.
                triedStoredUNPW = true;
                var savedCreds = CredentialStore.Load(url);
                if(savedCreds != null)
                {

                    lastURL = url;
                    lastUsername = string.IsNullOrWhiteSpace(savedCreds.Username) ?
                        lastUsername : savedCreds.Username;

                    //*after we save it to the variable above, rectify the username per below

                    //get around the git64.exe bug where it errors out at first w/ invalid (empty) usernames by
                    //giving it a fake username to error out at. we actually do support empty usernames so it doesn't matter
                    savedCreds.Username = FillEmptyWithUnknown(savedCreds.Username);

                    return savedCreds;
                }
            }

            if (usingNTLM && !triedNTLM)
            {
                triedNTLM = true;
                return new DefaultCredentials();
            }

            if (usingUsernamePassword && !triedOAuth)
            {
                triedOAuth = true;
                if (_connectionInfo?.EnableOAuth != false)
                {
                    bool skipAuthorLookup = ShouldSkipAuthorLookup(
                        _connectionInfo?.Author, _connectionInfo?.OAuthAccount);

                    var loginOAuthForm = new LoginOAuthForm(new Uri(url), _connectionInfo?.OAuthAccount, skipAuthorLookup);
                    var d = loginOAuthForm.ShowDialogWithinSsms(_getCredentialsParentWindow);
                    if (System.Windows.Forms.DialogResult.OK == d)
                    {
                        lastUsername = string.IsNullOrWhiteSpace(loginOAuthForm.Creds.Account) ?
                            lastUsername : loginOAuthForm.Creds.Account;
                        lastURL = url;

                        if (_connectionInfo != null && !string.IsNullOrWhiteSpace(loginOAuthForm.Creds.Account))
                            _connectionInfo.OAuthAccount = loginOAuthForm.Creds.Account;

                        SecureUsernamePasswordCredentials creds = new SecureUsernamePasswordCredentials()
                        {
                            Username = FillEmptyWithUnknown(loginOAuthForm.Creds.Account),
                            Password = loginOAuthForm.Creds.Password.ToSecureString()
                                ?? new SecureString()
                        };
                        credsToSave = creds;
                        _isOAuthCreds = true;

                        var author = new Author
                        {
                            Name = loginOAuthForm.Creds.Name,
                            Email = loginOAuthForm.Creds.Email,
                            Source = Author.AuthorSource_Type.Auto_OAuth
                        };
                        authorInfoToSave = author.IsValid() ? author : null;

                        RegisterLoginSuccess();

                        return creds;
                    }
                    else if (System.Windows.Forms.DialogResult.Abort == d)
                    {
                        // Abort login to avoid looping OAuth w/o passing to username prompt below
                        return null;
                    }
                }
            }

            if (usingUsernamePassword && !triedPromptingUser)
            {
                triedPromptingUser = true;
                var loginForm = new LoginUsernamePasswordForm("git", url, lastUsername);
                //*at this point we've already tried loading credentials for the repo above, and the username may
                //not be getting through as expected.
                if (System.Windows.Forms.DialogResult.OK == loginForm.ShowDialogWithinSsms(_getCredentialsParentWindow))
                {
                    lastUsername = string.IsNullOrWhiteSpace(loginForm.Username) ?
                        lastUsername : loginForm.Username;
                    lastURL = url;

                    SecureUsernamePasswordCredentials savedCreds = new SecureUsernamePasswordCredentials()
                    {
                        Username = FillEmptyWithUnknown(loginForm.Username),
                        Password = loginForm.Password ?? new SecureString()
                    };

                    if (loginForm.Remember)
                    {
                        credsToSave = savedCreds;
                    }

                    return savedCreds;
                }
            }
            return null;
        }

        private string FillEmptyWithUnknown(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "unknown";
            return s;
        }
    }
}
