using System;
using System.Security.Cryptography;
using System.Text;

namespace WelraVex.Licensing
{
    /// <summary>
    /// Decides whether the license renewal "is this email right?" prompt should be shown.
    /// Pure logic — no UI — so it can be unit-tested without a dispatcher or window.
    /// </summary>
    internal static class RenewalContactPrompt
    {
        /// <summary>Days before the permanent cutoff date on which the prompt appears (watch-out window).</summary>
        internal const int WindowDays = 45;

        internal const string ConfirmLinkText = "Yes, that's correct";
        internal const string UpdateLinkText = "No, update it";

        /// <summary>
        /// True when the user is in the watch-out window before the permanent cutoff date and has not
        /// already reviewed the contact email since the window opened.
        ///
        /// Dormant paid installs (no support coverage, not in the window) are left alone — they never see this.
        /// </summary>
        internal static bool ShouldShow(DateTime now, LicenseModel license, DateTime lastReviewed)
        {
            if (license == null || !license.IsPaidLicense)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(license.Holder?.Email))
            {
                return false;
            }

            DateTime cutoff = license.SupportCutoffDate;

            // No support coverage on record — dormant license, nothing to warn about.
            if (cutoff == DateTime.MaxValue)
            {
                return false;
            }

            DateTime today = now.Date;

            // Cutoff already passed — renewal is a price decision, do not nag the buyer.
            if (today > cutoff.Date)
            {
                return false;
            }

            DateTime windowStart = cutoff.Date.AddDays(-WindowDays);

            // Not close enough to the cutoff yet.
            if (today < windowStart)
            {
                return false;
            }

            // Already confirmed during this window — do not repeat within 45 days.
            if (lastReviewed >= windowStart)
            {
                return false;
            }

            return true;
        }

        internal static bool ShouldShow()
        {
            return ShouldShow(
                DateTime.Now,
                LicenseModel.Instance,
                Settings.CurrentSettings.LicenseEmailLastReviewed);
        }

        internal static string Message()
        {
            return Message(LicenseModel.Instance.Holder?.Email);
        }

        internal static string Message(string email)
        {
            return "Is " + DisplayEmail(email) + " still the right email to send keys and notices?";
        }

        internal static string DisplayEmail(string email)
        {
            return email ?? string.Empty;
        }

        internal static void RecordReviewed()
        {
            Settings.CurrentSettings.LicenseEmailLastReviewed = DateTime.Now;
            Settings.Save();
        }
    }

    static class HashFunctions
    {
        private static byte[] GetHash(string inputString)
        {
            using (HashAlgorithm algorithm = SHA1.Create())
            {
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
            }
        }

        internal static string GetHashString(string inputString)
        {
            var sb = new StringBuilder();

            foreach (byte b in GetHash(inputString))
            {
                sb.Append(b.ToString("X2"));
            }

            return sb.ToString();
        }
    }
}
