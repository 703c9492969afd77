/*
 * Builds one process-wide license state from a key file, a stored or newly started license, or a
 * free fallback, and answers licensing questions from it. Reload picks the first source that
 * yields a model and stores it in Instance, which every static helper then reads, so callers must
 * reload after anything that may change the license files. IsProperlyLicensed is the gate: it lets
 * Express servers through, checks auto trials against the server clock, and otherwise shows a
 * prompt form and re-reads the license before answering. The import dialog copies a chosen key
 * file into the settings folder and reloads to confirm it was accepted.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Utils;

namespace WelraVex.Licensing;
/// <summary>
/// The checks below compare the date parts of these values, and MaxValue cutoffs mean no limit,
/// which is what free and trial models use.
/// </summary>
internal record LicenseModel(LicenseType Type, string Quantity, DateTime IssueDate, DateTime UpgradeCutoffDate, DateTime SupportCutoffDate, bool IsSubscription, string? Key = null, LicenseHolder? Holder = null)
{
    /// <summary>
    /// Initialised by calling Reload, which itself assigns this property, so the first use of the
    /// type loads the license without starting an auto trial.
    /// </summary>
    static public LicenseModel Instance { get; private set; } = Reload();
    public Trial? TrialInfo { get; }

    /// <summary>
    /// An active trial becomes a Trial model and an inactive one a Free model, both with unlimited
    /// cutoffs, so whether a trial is licensed depends on TrialInfo rather than on the dates.
    /// </summary>
    public LicenseModel(Trial trialInfo) : this(
        trialInfo.IsActive ? LicenseType.Trial : LicenseType.Free,
        "1",
        trialInfo.StartDate,
        DateTime.MaxValue,
        DateTime.MaxValue,
        false,
        trialInfo.Key,
        new LicenseHolder(trialInfo.IsActive ? "Trial user" : "Free user", null, null)
        )
        => TrialInfo = trialInfo;

    /// <summary>
    /// Paid tiers need both a live subscription and a build dated no later than the upgrade cutoff,
    /// while trials depend only on the trial being active.
    /// </summary>
    public bool IsFullVersionLicensed => Type switch
    {
        LicenseType.Free => false,
        LicenseType.Trial => IsActiveTrial,
        LicenseType.Professional => SubscriptionIsActive && ReleaseIsWithinUpgradeWindow,
        LicenseType.Team => SubscriptionIsActive && ReleaseIsWithinUpgradeWindow,
        LicenseType.Business => SubscriptionIsActive && ReleaseIsWithinUpgradeWindow,
        LicenseType.Enterprise => SubscriptionIsActive && ReleaseIsWithinUpgradeWindow,
        _ => false
    };

    public bool IsPaidLicense => Type is LicenseType.Business
        or LicenseType.Professional
        or LicenseType.Team
        or LicenseType.Enterprise;

    /// <summary>
    /// Both are false when TrialInfo is null, so a plain free model or a paid key-file model is
    /// neither an active nor an expired trial.
    /// </summary>
    public bool IsActiveTrial => TrialInfo?.IsActive == true;

    public bool IsExpiredTrial => TrialInfo?.IsActive == false;

    /// <summary>
    /// Non-subscription licenses never lapse here, and a subscription stays active through the
    /// cutoff day itself, so a cutoff of today still counts.
    /// </summary>
    private bool SubscriptionIsActive => !IsSubscription || DateTime.Now.Date <= UpgradeCutoffDate.Date;

    /// <summary>
    /// True for free or lapsed-trial users whose recorded last commit comes after the trial's end,
    /// or who have any last commit when there is no trial data.
    /// </summary>
    public bool IsActivelyUsingFree => (Type is LicenseType.Free
        || (Type is LicenseType.Trial && TrialInfo?.IsActive == false))
            && Settings.CurrentSettings.LastCommit is { } someCommit
            && (TrialInfo is not { EndDate: var trialEnd }
            || someCommit > (DateTime?)trialEnd);

    public static bool UpgradeAllowed(DateTime upgradeReleaseDate) => upgradeReleaseDate <= Instance.UpgradeCutoffDate;

    /// <summary>
    /// Compares this build's date with the upgrade cutoff, and with the MaxValue cutoff of free and
    /// trial models it is always true.
    /// </summary>
    private bool ReleaseIsWithinUpgradeWindow => Build.BuildDate.Date <= UpgradeCutoffDate.Date;

    public string LicenseDescription => IsExpiredTrial ? "Free" : Type.ToString();

    /// <summary>
    /// Arms are tried in order: paid tiers by name, then an active trial as its type plus "Trial"
    /// (an Auto trial gives "AutoTrial"). With no trial data it is "Unlicensed" without a last
    /// commit and "Free" with one. An expired trial gives "Free" only when the last commit is after
    /// its end, otherwise its type plus "TrialExpired".
    /// </summary>
    public string LicenseTierDescription => Type switch
    {
        LicenseType.Professional => Type.ToString(),
        LicenseType.Team => Type.ToString(),
        LicenseType.Business => Type.ToString(),
        LicenseType.Enterprise => Type.ToString(),
        _ when IsActiveTrial => $"{TrialInfo?.Type ?? TrialType.None}Trial",
        _ when !IsActiveTrial && !IsExpiredTrial && Settings.CurrentSettings.LastCommit == null => "Unlicensed",
        _ when !IsActiveTrial && !IsExpiredTrial => "Free",
        _ when !IsActiveTrial && IsExpiredTrial && Settings.CurrentSettings.LastCommit != null && Settings.CurrentSettings.LastCommit > TrialInfo?.EndDate => "Free",
        _ when !IsActiveTrial => $"{TrialInfo?.Type ?? TrialType.None}TrialExpired",
        _ => "Free"
    };

    /// <summary>
    /// Major, minor and build of the product followed by the tier text, for example
    /// "1.2.3.Professional".
    /// </summary>
    public string DiagnosticVersion =>
    $"{Common.ProductVersionComponents.Major}.{Common.ProductVersionComponents.Minor}.{Common.ProductVersionComponents.Build}.{LicenseTierDescription}";

    public string TelemetryVersion => DiagnosticVersion;

    /// <summary>
    /// The trial type check also covers key-file trials whose Key is null.
    /// </summary>
    public bool IsKeyFile => Key != null || TrialInfo?.Type == TrialType.Keyfile;

    public static bool IsProperlyLicensed(Database.DatabaseContext dbCtx, IWin32Window? parentWindow = null, bool allowIfExpressEdition = true)
    {
        // Case-insensitive substring match on the server edition name, so any edition containing
        // "express" passes.
        bool IsExpressEdition(Database.DatabaseContext d) => d.ThrowIfNull("dbCtx").ServerEdition.ThrowIfNull("ServerEdition").IndexOf("express", StringComparison.OrdinalIgnoreCase) > -1;

        if (allowIfExpressEdition && IsExpressEdition(dbCtx))
            return true;

        // Allowing an auto trial start here lets the first check begin a trial instead of falling
        // back to free.
        Reload(allowAutoTrialStart: true);

        // Checking if trial is valid needs to be done through SSMS since we can't trust
        // the user's clock settings (might have reset their trial by changing it)
        if (Instance.IsActiveTrial)
        {
            if (Instance.TrialInfo?.Type == TrialType.Auto)
            {
                // Positive when the server clock is ahead of the local one: a server 3 days ahead
                // only logs a warning, while 8 days passes the 7-day limit and forces the prompt.
                var serverShift = (dbCtx.GetServerTimeUtc() - DateTimeOffset.UtcNow).TotalDays;
                if (Math.Abs(serverShift) > 1)
                    ApplicationLog.Warn("LicenseValidateFailAutoTrial", LogPropertyBag.Create(("ShiftDays", serverShift.ToString("0.###", CultureInfo.InvariantCulture))));
                if (Math.Abs(serverShift) > 7)
                {
                    new Forms.TrialPromptForm(Forms.TrialPromptForm.PromptMode.StartTrial).ShowDialogWithinSsms();
                    Reload();
                    // A trial still of Auto type after the prompt means the clock mismatch was not
                    // settled, so access is refused.
                    if (Instance.TrialInfo?.Type == TrialType.Auto)
                        return false; // something else must have gone wrong
                }
            }
        }

        if (Instance.IsFullVersionLicensed)
            return true;

        // Prompt
        var prompt = Forms.TrialPromptForm.PromptMode.StartTrial;
        // An expired trial takes priority, then a build past the upgrade cutoff or a lapsed paid
        // subscription gets the upgrade prompt, and anything else is offered a trial.
        if (Instance.IsExpiredTrial)
            prompt = Forms.TrialPromptForm.PromptMode.TrialExpiredPurchasePro;
        else if (!Instance.ReleaseIsWithinUpgradeWindow || (Instance.IsPaidLicense && !Instance.SubscriptionIsActive))
            prompt = Forms.TrialPromptForm.PromptMode.UpgradeWindowExceeded;

        new Forms.TrialPromptForm(prompt).ShowDialogWithinSsms(parentWindow);
        // The form may have changed the license files, so the answer comes from a fresh Reload.
        Reload();
        return Instance.IsFullVersionLicensed;
    }

    /// <summary>
    /// Sources are tried in order: key file, stored license, a newly started license only when
    /// allowAutoTrialStart is set, then Free. The first non-null result wins and is also stored in
    /// Instance.
    /// </summary>
    public static LicenseModel Reload(bool allowAutoTrialStart = false)
    {
        // Free() is passed to FluentException.CatchAll as the fallback result for when loading
        // throws, for example on an unrecognised key-file license type.
        return FluentException.CatchAll(() => Instance = FromKeyFile()
                         ?? PaddleLicense.LoadExisting()
                         ?? (allowAutoTrialStart ? PaddleLicense.StartNew() : null)
                         ?? Free(),
               Free())!;
    }

    private static LicenseModel? FromKeyFile()
    {
        // A key file without a Reference yields null, letting Reload move on to the next source.
        if (KeyfileFunctions.GetKeyfileData(isTrustedInSsms: false) is not { Reference: { } @ref } keyData)
            return null;

        var issueDate = keyData.LicenseDate.LocalDateTime.Date;
        // A missing end date means no upgrade limit, and for subscriptions the cutoff goes through
        // an override looked up by the key's reference.
        var serverDate = keyData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue;
        var upgrade = keyData.IsSubscription()
            ? LicenseExpirationOverrides.GetEffectiveCutoff(reference: @ref, keyfileCutoff: serverDate)
            : serverDate;
        // The support end falls back to the license end date, then to no limit.
        var serverDate2 = keyData.SupportEndDate?.LocalDateTime.Date ?? keyData.EndDate?.LocalDateTime.Date ?? DateTime.MaxValue;
        var support = keyData.IsSubscription()
            ? LicenseExpirationOverrides.GetEffectiveCutoff(reference: @ref, keyfileCutoff: serverDate2)
            : serverDate2;

        return keyData.License switch
        {
            RSA.KeyFile.LicenseType.Trial => new LicenseModel(new Trial(TrialType.Keyfile, keyData!.LicenseDate.LocalDateTime.Date,
                                                                   keyData.EndDate is null ? 30 : (keyData.EndDate.Value.LocalDateTime.Date - keyData.LicenseDate.LocalDateTime.Date).Days.WithMaximumOf(90), @ref)),
            RSA.KeyFile.LicenseType.Professional => new LicenseModel(LicenseType.Professional, keyData.Quantity, issueDate, upgrade, support, keyData.IsSubscription(), @ref,
                                                                        new LicenseHolder(keyData.Name, keyData.Email, keyData.Company)),
            RSA.KeyFile.LicenseType.Team => new LicenseModel(LicenseType.Team, keyData.Quantity, issueDate, upgrade, support, keyData.IsSubscription(), @ref,
                                                                        new LicenseHolder(keyData.Name, keyData.Email, keyData.Company)),
            RSA.KeyFile.LicenseType.Business => new LicenseModel(LicenseType.Business, keyData.Quantity, issueDate, upgrade, support, keyData.IsSubscription(), @ref,
                                                                        new LicenseHolder(keyData.Name, keyData.Email, keyData.Company)),
            RSA.KeyFile.LicenseType.Enterprise => new LicenseModel(LicenseType.Enterprise, keyData.Quantity, issueDate, upgrade, support, keyData.IsSubscription(), @ref,
                                                                        new LicenseHolder(keyData.Name, keyData.Email, keyData.Company)),

            _ => throw new InvalidOperationException("Error loading license: Type not recognized"),
        };
    }

    /// <summary>
    /// MaxValue cutoffs keep the upgrade window open, so a free model is never refused for build
    /// date, only for its type.
    /// </summary>
    private static LicenseModel Free() => new(LicenseType.Free, "1", DateTime.MinValue, DateTime.MaxValue, DateTime.MaxValue, false, null, new LicenseHolder("Free user", null, null));

    internal static bool ShowImportLicenseKeyDialog()
    {
        var dlg = new OpenFileDialog { Title = "Locate WelraVex License Key", Filter = "License keys|*.vkf" };
        if (dlg.ShowDialog() != DialogResult.OK)
        {
            ApplicationLog.Trace("PromptLicenseButtonCancel");
            return false;
        }

        ApplicationLog.Trace("PromptLicenseButtonOK");
        try
        {
            var sw = Stopwatch.StartNew();
            Directory.CreateDirectory(Common.SettingsDir);
            // The key is stored under one fixed name in the settings folder, replacing any earlier
            // key, so the next Reload reads it as the key-file source.
            File.Copy(dlg.FileName, Path.Combine(Common.SettingsDir, "welravex.vkf"), overwrite: true);
            Reload();
            // Success is judged by whether the reloaded license came from a key file, and the
            // message then depends on the tier or the trial state.
            if (Instance.IsKeyFile)
            {
                var message = "Successfully imported " + Instance.LicenseDescription + " license.";
                if (Instance.Type == LicenseType.Professional)
                {
                    message += "  Thank you for purchasing WelraVex Professional!";
                    ApplicationLog.Debug("LicenseActivateSuccessPro", LogPropertyFactory.LicenseSnapshot(sw.Elapsed, null));
                }
                else if (Instance.Type == LicenseType.Team)
                {
                    message += "  Thank you for purchasing WelraVex Team!";
                    ApplicationLog.Debug("LicenseActivateSuccessTeam", LogPropertyFactory.LicenseSnapshot(sw.Elapsed, null));
                }
                else if (Instance.Type == LicenseType.Business)
                {
                    message += "  Thank you for purchasing WelraVex Business!";
                    ApplicationLog.Debug("LicenseActivateSuccessBusiness", LogPropertyFactory.LicenseSnapshot(sw.Elapsed, null));
                }
                else if (Instance.Type == LicenseType.Enterprise)
                {
                    message += "  Thank you for purchasing WelraVex Enterprise!";
                    ApplicationLog.Debug("LicenseActivateSuccessEnterprise", LogPropertyFactory.LicenseSnapshot(sw.Elapsed, null));
                }
                else if (Instance.IsActiveTrial)
                {
                    message += "  This trial license is valid until " + Instance.TrialInfo?.EndDate.ToShortDateString();
                    ApplicationLog.Debug("LicenseActivateSuccessTrial", LogPropertyFactory.LicenseSnapshot(sw.Elapsed, null));
                }
                else if (Instance.IsExpiredTrial)
                {
                    message += "  This trial license expired on " + Instance.TrialInfo?.EndDate.ToShortDateString()
                        + " and has automatically reverted to a free license. Please visit https://www.vendor.example/buy/ to purchase a license.";
                    ApplicationLog.Debug("LicenseActivateSuccessTrial", LogPropertyFactory.LicenseSnapshot(sw.Elapsed, null));
                }
                else
                    ApplicationLog.Error("LicenseActivateError", LogPropertyFactory.LicenseSnapshot(sw.Elapsed, Path.GetFileName(dlg.FileName)));

                Common.ShowInfoMessageBox(message);
                return true;
            }
            else
            {
                ApplicationLog.Error("LicenseActivateError", "Not loaded: " + Path.GetFileName(dlg.FileName));
                // Renaming moves the rejected key aside so later reloads stop reading it, and a
                // null result means nothing was renamed, so the message leaves out a file name.
                var renamed = KeyfileFunctions.RenameInvalidKeyfile();
                Common.ShowErrorMessageBox("Error loading license." + (renamed == null ? "" : " The key file is not valid and was renamed to " + Path.GetFileName(renamed) + "."));
            }
        }
        catch (Exception ex)
        {
            // A failure while copying or reloading lands here and returns false after logging.
            MessageBox.Show("Error: Could not read file from disk.");
            ExceptionHandler.Log(ex, "Importing license keyfile");
        }

        return false;
    }
}
