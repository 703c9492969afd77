/*
 * Asks an update server whether a newer version exists and turns the answer into a status and a
 * message. GetNewVersionText is the entry point: an automatic call starts CheckForNewUpdate in the
 * background and reports whatever an earlier check left behind, while a manual call awaits a fresh
 * check when needsCheck allows one. CheckForNewUpdate gates automatic checks, records the attempt
 * time, builds the query URL and calls ExecuteRequest. ExecuteRequest reads one line of JSON and
 * stores the result in the shared static lastUpdate. Update compares the reported
 * major.minor.build with the running version to pick the status.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WelraVex.Extensions;
using WelraVex.Licensing;

namespace WelraVex.Utils
{
    internal static class UpdateCheck
    {
        /// <summary>
        /// Time of the last attempt in this process; MinValue makes the first automatic check pass
        /// the in-session interval.
        /// </summary>
        private static DateTime lastCheck = DateTime.MinValue;
        private static readonly TimeSpan autoCheckMinimumIntervalWithinSession = new TimeSpan(24, 0, 0);
        private static readonly TimeSpan manualCheckMinimumInterval = new TimeSpan(0, 0, 1);
        /// <summary>
        /// Shared result of the latest check; null until a check has produced one.
        /// </summary>
        private static Update lastUpdate = null;

        public static UpdateStatus_Type UpdateStatus => lastUpdate?.status ?? UpdateStatus_Type.Unchecked;

        public enum UpdateStatus_Type
        {
            Unchecked,
            UpToDate,
            Available,
            ProxyError,
            VersionMissingDot,
            ParseError
        }

        public static async Task<string> GetNewVersionText(bool automatic = true)
        {
            // Don't allow automatic check when software has explicity disabled check
            if (automatic && !Settings.CurrentSettings.UpdateCheckEnabled)
                return null;

            // Run update check in the background on program startup (don't hang the UI)
            if (automatic)
                CheckForNewUpdate().FireAndForget("GetNewVersionText");

            // An automatic call is not awaited, so the switch below reads the previous result; on
            // a first startup that is null and the method returns null.
            try
            {
                // Wait for check
                if (!automatic && needsCheck())
                    await CheckForNewUpdate(false).ConfigureAwait(false);

                // UpToDate or error?
                switch (lastUpdate?.status)
                {
                    // Case order matters: Available is reported for automatic and manual calls
                    // alike, and the next case then silences every other status, including null,
                    // when automatic.
                    case UpdateStatus_Type.Available: // Show update notification
                        return "New version " + lastUpdate.version + " available at https://www.updates.example/update/";
                    case var _ when automatic:
                        return null;
                    case null:
                    case UpdateStatus_Type.Unchecked:
                        return "Delay or error communicating with update server. Please try again later."; // Only after check is requested manualy
                    case UpdateStatus_Type.UpToDate:
                        return "WelraVex is up to date";
                    case UpdateStatus_Type.ProxyError:
                        return "Update check failed - please verify that your proxy settings are correct";
                    case UpdateStatus_Type.VersionMissingDot:
                        return "Version number not understood: " + Environment.NewLine + lastUpdate.version + Environment.NewLine + "Raw response:" + Environment.NewLine + lastUpdate.json;
                    case UpdateStatus_Type.ParseError:
                        return "Error communicating with update server. Please try again later."; // Only after check is requested manualy
                    default: // Error checking update
                        return $"Update status not understood: {Environment.NewLine}{Environment.NewLine}{lastUpdate.status}";
                }
               
            }
            catch (Exception e)
            {
                // Couldn't retrieve. Skip this time.
                ExceptionHandler.Log(e, "UpdateCheck.GetNewVersionText");
                return null;
            }
        }

        public static async Task CheckForNewUpdate(bool automatic = true)
        {
            // Perform only allowed checks
            if (automatic && !AutoUpdateCheckAllowed())
                return;

            // Remember this attempt & save current time
            lastCheck = DateTime.Now;
            Settings.CurrentSettings.UpdateCheckLastChecked = DateTime.Now;
            // The time is stored before the request, so a failed or slow attempt still counts
            // towards both the in-session and the persisted interval.
            Settings.Save();

            // Do the check
            string url = Common.UpdateUrl +
                string.Format("?v={0}&s={1}&l={2}&b={3}&m={4}&t={5}&a={6}",
                    Common.ProductVersion.ToBase64(),
                    System.Windows.Forms.Application.ProductVersion.ToBase64(),
                    (LicenseModel.Instance.Key ?? LicenseModel.Instance.Type.ToString()).ToBase64(),
                    "obsolete".ToBase64(), // No longer used, but required by update server
                    (automatic ? "auto" : "manual").ToBase64(),
                    DateTime.Now.ToUniversalTime().ToString("u").ToBase64(),
                    (Logging.InstallIdentity.GetInstallId() ?? "unk").ToBase64()
                );

            try
            {
                await ExecuteRequest(url);
            }
            catch (WebException e) when ((e.Status == WebExceptionStatus.ProtocolError && e.Message.Contains("407")) /* Proxy Authentication required*/
                || (e.Status == WebExceptionStatus.ProxyNameResolutionFailure || e.Status == WebExceptionStatus.RequestProhibitedByProxy)
                || (e.Status == WebExceptionStatus.ConnectFailure))
            {
                // Proxy authentication, proxy resolution, proxy refusal and connection failures
                // become ProxyError; other exceptions reach the caller, where a manual
                // GetNewVersionText logs them and returns null.
                lastUpdate = new Update(null, UpdateStatus_Type.ProxyError);
            }
        }

        private static bool AutoUpdateCheckAllowed()
        {
            // Both limits must pass: at least 24 hours since the last attempt in this process, and
            // the configured frequency since the persisted last check.
            bool autoCheckAllowed = Settings.CurrentSettings.UpdateCheckEnabled &&
                    (DateTime.Now - lastCheck) >= autoCheckMinimumIntervalWithinSession; // Only check once per day when user doesn't restart VSQL (or hasn't restarted in a while)

            if (autoCheckAllowed)
            {
                TimeSpan intervalBetweenLastCheck = (DateTime.Now - Settings.CurrentSettings.UpdateCheckLastChecked);
                TimeSpan requiredInterval = Settings.CurrentSettings.UpdateCheckFrequency switch
                {
                    Settings.UpdateCheckFrequency_Type.Daily => TimeSpan.FromDays(1),
                    Settings.UpdateCheckFrequency_Type.Weekly => TimeSpan.FromDays(7),
                    Settings.UpdateCheckFrequency_Type.Monthly => TimeSpan.FromDays(31),
                    _ => TimeSpan.MinValue,
                };

                // For example with Weekly and a last check three days ago, 3 < 7 days gives false;
                // an unknown frequency maps to TimeSpan.MinValue, so any interval passes.
                autoCheckAllowed = intervalBetweenLastCheck >= requiredInterval;
            }

            return autoCheckAllowed;
        }

        private static async Task ExecuteRequest(string url)
        {
            // Get new version
            var result = WebRequest.CreateHttp(url);
            result.UseDefaultCredentials = true; // Depricated - Use result.Proxy.Credentials instead?
            result.Proxy = Settings.GetUpdateProxy();
            Settings.SetProxyCredentials(result);
            result.Timeout = 10000; // 10s

            // Read first line of the response
            var responseStream = (await result.GetResponseAsync().ConfigureAwait(false)).GetResponseStream();
            var reader = new System.IO.StreamReader(responseStream, System.Text.Encoding.UTF8);
            // Only the first line of the response is parsed.
            string responseText = await reader.ReadLineAsync().ConfigureAwait(false);
            // Remove BOM and other invisible leading characters if present
            responseText = responseText?.Trim('\uFEFF', '\u200B');

            try
            {

                var version = JObject.Parse(responseText);
                // Format "1.0" is deserialized whole and keeps the raw JSON for the
                // VersionMissingDot message.
                if (version["format"] != null && (string)version["format"] is "1.0")
                {
                    var updateInfo = JsonConvert.DeserializeObject<UpdateDTO>(responseText);

                    string json = responseText;
                    lastUpdate = new Update(updateInfo, null, json);
                }
                else if (version["format"] != null && version["version"] != null)
                {
                    // Fallback for other formats that still carry a version
                    lastUpdate = new Update(new UpdateDTO
                    {
                        format = version["format"].ToString(),
                        version = version["version"].ToString()
                    });
                }
            }
            catch (Exception e)
            {

                ExceptionHandler.Warn(e, "update-parse", responseText);
                // Any parse or deserialization failure, including a non-numeric part in the
                // version number, ends here as ParseError.
                lastUpdate = new Update(null, UpdateStatus_Type.ParseError);
            }
        }

        // Make sure we check when neccessary
        internal static bool needsCheck()
        {
            // A manual check runs when more than a second has passed since the last attempt, or
            // when no usable result exists yet.
            return DateTime.Now - lastCheck > manualCheckMinimumInterval || lastUpdate == null || lastUpdate?.status == UpdateStatus_Type.Unchecked;
        }
    }

    class Update
    {
        public string format { get; private set; }
        public string version { get; private set; }
        public string json { get; private set; }
        public UpdateCheck.UpdateStatus_Type status { get; private set; }

        /// <summary>
        /// The status is derived from update unless forceStatus is given, which overrides it at the
        /// end; a null update alone gives ParseError.
        /// </summary>
        public Update(UpdateDTO update, UpdateCheck.UpdateStatus_Type? forceStatus = null, string json = null)
        {
            this.json = json;
            status = UpdateCheck.UpdateStatus_Type.Unchecked;
            if (update != null)
            {
                version = update.version;
                format = update.format;
                if (version != null && version.Contains("."))
                {
                    //compare versions
                    string[] parts = version.Split('.');
                    // Missing parts count as 0; for example server "2.1" with current 2.0.5 gives
                    // maj 2 = 2, min 1 > 0, so Available, while "2" without a dot gives
                    // VersionMissingDot.
                    int maj = parts.Length > 0 ? int.Parse(parts[0]) : 0;
                    int min = parts.Length > 1 ? int.Parse(parts[1]) : 0;
                    int bld = parts.Length > 2 ? int.Parse(parts[2]) : 0;
                    int curMaj = Common.ProductVersionComponents.Major;
                    int curMin = Common.ProductVersionComponents.Minor;
                    int curBld = Common.ProductVersionComponents.Build;
                    bool available = maj > curMaj || (maj == curMaj && min > curMin) || (maj == curMaj && min == curMin && bld > curBld);
                    status = available ? UpdateCheck.UpdateStatus_Type.Available : UpdateCheck.UpdateStatus_Type.UpToDate;
                }
                else
                {
                    status = UpdateCheck.UpdateStatus_Type.VersionMissingDot;
                }
            }
            else
            {
                status = UpdateCheck.UpdateStatus_Type.ParseError;
            }

            if (forceStatus.HasValue)
                status = forceStatus.Value;
        }
    }
        
    [System.Reflection.Obfuscation(Feature = "-rename", Exclude = false)]
    public class UpdateDTO
    {
        public string format { get; set; }
        public string version { get; set; }
    }
}
