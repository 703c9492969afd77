namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// What an OAuth sign-in gives back: the account and access token, and the Git author
    /// (name and e-mail) looked up from the host.
    /// </summary>
    internal class OAuthCredential
    {
        public OAuthCredential(string account, string password, string oauthAccount = null, string authorName = null, string authorEmail = null)
        {
            Account = account;
            Password = password;
            OAuthAccount = oauthAccount;
            Name = authorName;
            Email = authorEmail;
        }

        public string Account { get; }

        /// <summary>The access token.</summary>
        public string Password { get; }

        /// <summary>The account the sign-in was asked for, when it differs from <see cref="Account"/>.</summary>
        public string OAuthAccount { get; }

        /// <summary>The Git author name.</summary>
        public string Name { get; }

        /// <summary>The Git author e-mail.</summary>
        public string Email { get; }
    }
}
