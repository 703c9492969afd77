namespace WelraVex.Licensing
{
    /// <summary>Licence tier that LicenseModel holds.</summary>
    internal enum LicenseType
    {
        Free,
        Trial,
        Professional,
        Team,
        Business,
        Enterprise
    }

    /// <summary>Where a trial came from: Auto (Paddle, started on first use) or a trial keyfile.</summary>
    internal enum TrialType
    {
        None,
        Auto,
        Keyfile
    }

    /// <summary>The person and company a licence is issued to.</summary>
    internal record LicenseHolder(string Name, string? Email, string? Company);
}
