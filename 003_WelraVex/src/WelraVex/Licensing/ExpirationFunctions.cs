using System;

namespace WelraVex.Licensing
{
    /// <summary>
    /// The notification-bar text about the licence running out (empty when there is nothing to say).
    /// The link ends the text before a final '.', which the bar's link reader (GetLink) drops.
    /// </summary>
    internal static class ExpirationFunctions
    {
        /// <summary>How many days before the end a trial or subscription starts being announced.</summary>
        internal const int WarningDays = 14;

        private const string BuyUrl = "https://www.vendor.example/buy/";

        public static string LicenseExpirationText() => LicenseExpirationText(LicenseModel.Instance, DateTime.Now);

        internal static string LicenseExpirationText(LicenseModel license, DateTime now)
        {
            var today = now.Date;

            if (license.TrialInfo is { } trial && license.IsActiveTrial)
            {
                var daysLeft = (trial.EndDate.Date - today).Days;
                if (daysLeft > WarningDays)
                    return string.Empty;
                return (daysLeft <= 0 ? "WelraVex trial ends today." : $"WelraVex trial ends in {daysLeft} day{(daysLeft == 1 ? "" : "s")}.")
                    + " Purchase a license at " + BuyUrl + ".";
            }

            if (license.IsExpiredTrial && !license.IsActivelyUsingFree)
                return "WelraVex trial ended on " + license.TrialInfo!.EndDate.ToShortDateString() + ". Purchase a license at " + BuyUrl + ".";

            if (license.IsPaidLicense && license.IsSubscription && license.UpgradeCutoffDate != DateTime.MaxValue)
            {
                var cutoff = license.UpgradeCutoffDate.Date;
                if (today > cutoff)
                    return "WelraVex subscription ended on " + cutoff.ToShortDateString() + ". Renew at " + BuyUrl + ".";
                if ((cutoff - today).Days <= WarningDays)
                    return "WelraVex subscription ends on " + cutoff.ToShortDateString() + ". Renew at " + BuyUrl + ".";
            }

            return string.Empty;
        }
    }
}
