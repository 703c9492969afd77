namespace WelraVex.VCS.OAuth2
{
    /// <summary>
    /// The Git host whose REST API gives the signed-in user's name and e-mail.
    /// </summary>
    internal enum AuthorInfoHostType
    {
        Unknown,
        GitHub,
        GitLab,
        Bitbucket,
        Gitea,
        AzureRepos,
    }
}
