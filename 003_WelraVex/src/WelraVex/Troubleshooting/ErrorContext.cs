namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// Where an error happened; the error dialog names it in its heading.
    /// </summary>
    internal enum ErrorContext
    {
        Logger,
        VCS,
        Repository,
        Database,
        FileRead,
        FileWrite,
    }
}
