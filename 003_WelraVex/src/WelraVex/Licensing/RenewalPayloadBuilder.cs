using System;
using System.Globalization;
using WelraVex.Utils;

namespace WelraVex.Licensing
{
    /// <summary>
    /// Builds the links to the download and update pages with the payload they need: where the click came from,
    /// what it does, the running version and the last release date the licence covers (so the page offers a
    /// version the licence may use).
    /// </summary>
    internal static class RenewalPayloadBuilder
    {
        /// <param name="baseUrl">The download or update page.</param>
        /// <param name="source">Where the link was clicked (e.g. "trial-dialog").</param>
        /// <param name="action">What the link does (e.g. "download-compatible").</param>
        /// <param name="upgradeCutoff">Last release date the licence covers; null takes the current licence's (none when it has no limit).</param>
        public static string BuildDownloadUrl(this string baseUrl, string source, string action, DateTime? upgradeCutoff = null)
        {
            if (string.IsNullOrEmpty(baseUrl))
                return baseUrl;

            var cutoff = upgradeCutoff ?? (LicenseModel.Instance.IsPaidLicense ? LicenseModel.Instance.UpgradeCutoffDate : (DateTime?)null);

            var url = baseUrl + (baseUrl.Contains("?") ? "&" : "?")
                + "src=" + Uri.EscapeDataString(source ?? "")
                + "&act=" + Uri.EscapeDataString(action ?? "")
                + "&v=" + Uri.EscapeDataString(Common.ProductVersion);
            if (cutoff is { } date && date != DateTime.MaxValue && date != DateTime.MinValue)
                url += "&cutoff=" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return url;
        }

        /// <summary>True when the link leads to the update or download pages (those take the download payload).</summary>
        public static bool IsDownloadOrUpdateUrl(this string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            return url.StartsWith(Common.UpdateDownloadUrl, StringComparison.OrdinalIgnoreCase)
                || url.StartsWith(Common.UpdateUrl, StringComparison.OrdinalIgnoreCase)
                || (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && (uri.AbsolutePath.IndexOf("/download", StringComparison.OrdinalIgnoreCase) >= 0
                        || uri.AbsolutePath.IndexOf("/update", StringComparison.OrdinalIgnoreCase) >= 0));
        }
    }
}
