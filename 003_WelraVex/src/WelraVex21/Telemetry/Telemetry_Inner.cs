/*
 * A thin wrapper over the App Center SDK. Initialize performs all setup on a BackgroundWorker: it
 * sets the country and user id, reloads the license, starts Analytics with Crashes (falling back
 * to Analytics alone), makes sure the SDK is enabled, sends the Start event and then invokes the
 * caller's callback. Log and LogCrash turn a property set into a dictionary and swallow any SDK
 * failure. RegisterLicenseInfo and CheckForLicenseUpdate keep App Center's DeploymentVersion equal
 * to the license's TelemetryVersion. NoInlining keeps each method a separate frame, so App Center
 * types are resolved only when that method itself is compiled and run.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Utils;
using System;
using System.ComponentModel;
using WelraVex.Licensing;

namespace WelraVex.Telemetry
{
    static class Telemetry_Inner
    {
        private const string AppCenterId = "YOUR-APPCENTER-APP-SECRET";

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Initialize(System.Diagnostics.Stopwatch sw, Action onInitialized)
        {
            // Runs setup off the calling thread, so Initialize returns immediately and the
            // blocking .Result and .Wait calls below never run on the caller's thread.
            var worker = new BackgroundWorker() { WorkerReportsProgress = true };
            worker.DoWork += (sender, e) =>
            {
                try
                {
                    AppCenter.SetCountryCode(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName);
                    AppCenter.SetUserId(AppCenter.GetInstallId()?.ToString());
                    // The license is reloaded before the Start event is built, because
                    // LicenseProperties reads LicenseModel.Instance in its field initializers.
                    WelraVex.Licensing.LicenseModel.Reload(false);
                    try
                    {
                        // If starting with crash reporting throws, the code retries with Analytics
                        // only. Either failure is logged and setup continues.
                        AppCenter.Start(AppCenterId, typeof(Analytics), typeof(Crashes));
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "Initialize crash reporting");
                        try
                        {
                            AppCenter.Start(AppCenterId, typeof(Analytics));
                        }
                        catch (Exception ex2)
                        {
                            ExceptionHandler.Log(ex2, "Initialize analytics");
                        }
                    }

                    try
                    {
                        // Re-enables the SDK if it is disabled. A failure here is logged and does
                        // not stop the Start event from being sent.
                        if (!AppCenter.IsEnabledAsync().Result)
                        {
                            AppCenter.SetEnabledAsync(true).Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Log(ex, "Initialize enable");
                    }

                    // The stopwatch's elapsed time at this point becomes the startup execution
                    // time. onInitialized runs only if nothing before it threw past the inner
                    // catch blocks.
                    Log(Telemetry.Type.Start, new StartupProperties(sw.Elapsed));
                    onInitialized();
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "Initialize");
                }
            };
            // Logs any exception that escapes DoWork, which the worker reports through e.Error.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                try
                {
                    if (e.Error != null)
                    {
                        ExceptionHandler.Log(e.Error, "Initialize worker");
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Log(ex, "RunWorkerCompleted");
                }
            };
            worker.RunWorkerAsync();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void RegisterLicenseInfo(LicenseModel license)
        {
            // The deployment version is set first and the device cache is invalidated afterwards,
            // so that later telemetry uses the new value.
            DeviceInformationHelper.DeploymentVersion = license.TelemetryVersion;
            AppCenter.InvalidateDeviceCache();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void CheckForLicenseUpdate()
        {
            var newVersion = LicenseModel.Instance.TelemetryVersion;

            // Re-registers only when the license's TelemetryVersion differs from the value
            // currently set.
            if (newVersion != DeviceInformationHelper.DeploymentVersion)
            {
                RegisterLicenseInfo(LicenseModel.Instance);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Log(Telemetry.Type type, IProperties properties = null)
        {
            try
            {
                // A null property set results in an event with no properties. Any exception is
                // swallowed, so telemetry never fails the caller.
                Analytics.TrackEvent(type.ToString(), properties?.ToDictionary());
            }
            catch (Exception) { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void LogCrash(Exception ex, IProperties properties = null)
        {
            try
            {
                Crashes.TrackError(ex, properties?.ToDictionary());
            }
            catch (Exception) { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetInstallId()
        {
            // Returns null when App Center has no install id.
            return AppCenter.GetInstallId()?.ToString();
        }
    }
}
