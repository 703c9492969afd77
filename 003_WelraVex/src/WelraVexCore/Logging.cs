using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Licensing;
using WelraVex.Utils;
using WelraVex.VCS;

using NLog;
using NLog.Config;
using NLog.Targets;

namespace WelraVex.Logging
{
    /// <summary>
    /// Public entry point for <see cref="NLog"/> logging. Every method takes
    /// the event name and a properties dictionary -- the message is the event
    /// name, the properties carry the structured detail.
    /// </summary>
    internal static class ApplicationLog
    {
        internal static void Trace(string action, IDictionary<string, string> properties = null)
            => WriteInternal(LogLevel.Trace, action, properties);

        internal static void Trace(string action, string info)
            => WriteInternal(LogLevel.Trace, action, BuildInfoProperties(info));

        internal static void Debug(string action, IDictionary<string, string> properties = null)
            => WriteInternal(LogLevel.Debug, action, properties);

        internal static void Debug(string action, string info)
            => WriteInternal(LogLevel.Debug, action, BuildInfoProperties(info));

        internal static void Info(string action, IDictionary<string, string> properties = null)
            => WriteInternal(LogLevel.Info, action, properties);

        internal static void Info(string action, string info)
            => WriteInternal(LogLevel.Info, action, BuildInfoProperties(info));

        internal static void Warn(string action, IDictionary<string, string> properties = null)
            => WriteInternal(LogLevel.Warn, action, properties);

        internal static void Warn(string action, string info)
            => WriteInternal(LogLevel.Warn, action, BuildInfoProperties(info));

        internal static void Error(string action, IDictionary<string, string> properties = null)
            => WriteInternal(LogLevel.Error, action, properties);

        internal static void Error(string action, string info)
            => WriteInternal(LogLevel.Error, action, BuildInfoProperties(info));

        /// <summary>
        /// Logs a settings change as its own event.
        /// Equal before/after values are not logged.
        /// </summary>
        internal static void SettingChanged<T>(T first, T second, string setting, string newValue)
        {
            if (EqualityComparer<T>.Default.Equals(first, second))
            {
                return;
            }

            Debug("SettingChanged", LogPropertyBag.Create(
                ("Setting", setting),
                ("NewValue", newValue)));
        }

        /// <summary>
        /// Logs an unhandled crash. The exception detail is described by
        /// <see cref="LoggingRedactor"/> and carried as a property of the event.
        /// Fully guarded - this runs in the middle of crash handling.
        /// </summary>
        internal static void Crash(Exception ex, IDictionary<string, string> properties = null)
        {
            try
            {
                if (!WelraVexLog.EnsureConfigured())
                {
                    return;
                }

                Logger logger = WelraVexLog.Get(WelraVexLog.ResolveCallerLoggerName(typeof(ApplicationLog)));
                LogEventInfo evt = new(LogLevel.Error, logger.Name, "Crash");
                evt.Properties["Exception"] = LoggingRedactor.DescribeException(ex);

                if (properties != null)
                {
                    foreach (KeyValuePair<string, string> pair in properties)
                    {
                        if (!string.IsNullOrWhiteSpace(pair.Key) && pair.Value != null)
                        {
                            evt.Properties[pair.Key] =
                                LoggingRedactor.RedactProperty(pair.Key, pair.Value);
                        }
                    }
                }

                logger.Log(evt);
            }
            catch
            {
                // A logging failure must never compound the crash being logged.
            }
        }

        private static void WriteInternal(LogLevel level, string action, IDictionary<string, string> properties)
        {
            try
            {
                if (!WelraVexLog.EnsureConfigured())
                {
                    return;
                }

                Logger logger = WelraVexLog.Get(
                    WelraVexLog.ResolveCallerLoggerName(typeof(ApplicationLog), typeof(TimedLogOperation)));
                LogEventInfo evt = new(level, logger.Name, action);

                // Each property is redacted here, where its key is still known.
                if (properties != null)
                {
                    foreach (KeyValuePair<string, string> pair in properties)
                    {
                        if (!string.IsNullOrWhiteSpace(pair.Key) && pair.Value != null)
                        {
                            evt.Properties[pair.Key] =
                                LoggingRedactor.RedactProperty(pair.Key, pair.Value);
                        }
                    }
                }

                logger.Log(evt);
            }
            catch
            {
                // A logging failure must never be the thing that breaks a user's workflow.
            }
        }

        private static IDictionary<string, string> BuildInfoProperties(string info)
            => string.IsNullOrWhiteSpace(info) ? null : LogPropertyBag.Create(("Info", info));
    }

    /// <summary>
    /// The single source of truth for this install's stable identifier,
    /// kept in a setup file in the settings directory.
    /// </summary>
    internal static class InstallIdentity
    {
        private static readonly object _lock = new();

        private static string SetupIdFilePath => Path.Combine(Common.EffectiveSettingsDir, "setup.dat");

        /// <summary>
        /// Gets this install's stable id, creating it on first use. Returns
        /// null if neither the existing id file nor a fresh one can be resolved
        /// -- callers must treat that as "no install id".
        /// </summary>
        internal static string GetInstallId()
        {
            try
            {
                if (File.Exists(SetupIdFilePath) &&
                    Guid.TryParse(File.ReadAllText(SetupIdFilePath), out Guid existingId))
                {
                    return existingId.ToString();
                }

                lock (_lock)
                {
                    // Check again in case another thread created it while we waited.
                    if (File.Exists(SetupIdFilePath) &&
                        Guid.TryParse(File.ReadAllText(SetupIdFilePath), out Guid id))
                    {
                        return id.ToString();
                    }

                    Guid newId = Guid.NewGuid();
                    _ = Directory.CreateDirectory(Path.GetDirectoryName(SetupIdFilePath));
                    File.WriteAllText(SetupIdFilePath, newId.ToString());
                    return newId.ToString();
                }
            }
            catch (Exception ex)
            {
                // Logging path -- never recurse via ApplicationLog.
                ExceptionHandler.Log(ex, nameof(InstallIdentity));
                return null;
            }
        }
    }

    /// <summary>
    /// An ordered string-valued property collection, accumulated and then
    /// handed back as the <see cref="Dictionary{TKey,TValue}"/> that
    /// <see cref="ApplicationLog"/> takes.
    /// </summary>
    internal sealed class LogPropertyBag
    {
        private readonly Dictionary<string, string> _properties = new(StringComparer.Ordinal);

        /// <summary>
        /// Adds a property if both the key and the rendered value are non-blank
        /// -- blank properties are never logged, they are dropped here rather
        /// than at every call site.
        /// </summary>
        internal LogPropertyBag Add(string key, object value)
        {
            if (string.IsNullOrWhiteSpace(key) || value == null)
            {
                return this;
            }

            string rendered = value.ToString();
            if (string.IsNullOrWhiteSpace(rendered))
            {
                return this;
            }

            _properties[key] = rendered;
            return this;
        }

        /// <summary>
        /// Copies every property from an existing dictionary into this bag.
        /// </summary>
        internal LogPropertyBag AddRange(IDictionary<string, string> properties)
        {
            if (properties == null)
            {
                return this;
            }

            foreach (KeyValuePair<string, string> kvp in properties)
            {
                _ = Add(kvp.Key, kvp.Value);
            }

            return this;
        }

        /// <summary>
        /// Renders the accumulated properties; for a repeated key the last
        /// value added wins.
        /// </summary>
        internal IDictionary<string, string> ToDictionary()
            => new Dictionary<string, string>(_properties, StringComparer.Ordinal);

        /// <summary>
        /// Builds a property dictionary from tuples in a single expression --
        /// the canonical shape for a factory's output. Blank/null values are
        /// dropped by <see cref="Add"/>.
        /// </summary>
        internal static IDictionary<string, string> Create(params (string Key, object Value)[] properties)
        {
            LogPropertyBag bag = new();

            if (properties != null)
            {
                foreach ((string Key, object Value) in properties)
                {
                    _ = bag.Add(Key, Value);
                }
            }

            return bag.ToDictionary();
        }
    }

    /// <summary>
    /// Named constructors for the recurring property shapes -- timings,
    /// error codes, file-count summaries -- so a call site uses one line here
    /// rather than inventing keys or hand-rolling formatting.
    /// </summary>
    internal static class LogPropertyFactory
    {
        /// <summary>
        /// The base timing-metric set every timed event carries. Operation-level
        /// events call this directly and splice in their own specifics.
        /// </summary>
        internal static IDictionary<string, string> Timed(TimeSpan elapsed, string info = null, int? count = null)
        {
            LogPropertyBag bag = new LogPropertyBag()
                .Add("ExecTime", elapsed)
                .Add("ExecTimeRounded", elapsed.RoundToOrderOfMagnitude())
                .Add("ElapsedMilliseconds", ((long)elapsed.TotalMilliseconds).ToString());

            if (count.GetValueOrDefault(0) > 0)
            {
                _ = bag.Add("Count", count.Value);
                _ = bag.Add("MsEach", (elapsed.TotalMilliseconds / count.Value).ToString("0.##"));
            }

            if (!string.IsNullOrWhiteSpace(info))
            {
                _ = bag.Add("Info", info);
            }

            return bag.ToDictionary();
        }

        /// <summary>Timed properties for a named operation with a known outcome.</summary>
        internal static IDictionary<string, string> TimedOperation(string operation, string outcome, TimeSpan elapsed,
            string segmentName = null, int? count = null)
        {
            LogPropertyBag bag = new LogPropertyBag()
                .Add("Operation", operation)
                .Add("Outcome", outcome)
                .AddRange(Timed(elapsed, null, count));

            if (!string.IsNullOrWhiteSpace(segmentName))
            {
                _ = bag.Add("Segment", segmentName);
            }

            return bag.ToDictionary();
        }

        /// <summary>
        /// Properties for an operation's "started" event -- the connection type
        /// and database context, with no timing yet since nothing has been
        /// measured.
        /// </summary>
        internal static IDictionary<string, string> OperationStart(
            VersionControlSystem.VCS_Type vcsType,
            DatabaseContext dbCtx,
            string info = null)
        {
            LogPropertyBag bag = new LogPropertyBag()
                .Add("VcsType", vcsType.ToShortNameString());
            AddDatabaseContext(bag, dbCtx);

            if (!string.IsNullOrWhiteSpace(info))
            {
                _ = bag.Add("Info", info);
            }

            return bag.ToDictionary();
        }

        /// <summary>
        /// Properties for connection-setup operations -- the operation-start
        /// shape plus the timing metrics.
        /// </summary>
        internal static IDictionary<string, string> ConnectionSetup(
            TimeSpan elapsed,
            VersionControlSystem.VCS_Type vcsType,
            DatabaseContext dbCtx,
            string info = null)
        {
            return new LogPropertyBag()
                .AddRange(OperationStart(vcsType, dbCtx))
                .AddRange(Timed(elapsed, info))
                .ToDictionary();
        }

        /// <summary>
        /// Properties for a commit that touched files -- the
        /// Added/Deleted/Modified split plus the caller's timing metrics.
        /// </summary>
        internal static IDictionary<string, string> CommitSummary(
            IEnumerable<VCSFile> files,
            TimeSpan elapsed,
            string info = null)
        {
            List<VCSFile> fileList = files?.ToList() ?? [];

            return new LogPropertyBag()
                .Add("Added", fileList.Count(file => !file.IsInRepo && file.IsInDB))
                .Add("Deleted", fileList.Count(file => file.IsInRepo && !file.IsInDB))
                .Add("Modified", fileList.Count(file => file.IsInRepo && file.IsInDB))
                .AddRange(Timed(elapsed, info, fileList.Count))
                .ToDictionary();
        }

        /// <summary>
        /// Properties for the unreadable-scripts summary -- one count per
        /// error code so a run's scripting failures are visible at a glance.
        /// </summary>
        internal static IDictionary<string, string> UnreadableScripts(IEnumerable<DBObject> data, string info = null)
        {
            LogPropertyBag bag = new();

            foreach (IGrouping<DBObject.ScriptException.ScriptingErrorCode, DBObject> group in
                (data ?? Enumerable.Empty<DBObject>())
                    .Where(item => item.UnreadableErrorCode.HasValue)
                    .GroupBy(item => item.UnreadableErrorCode.Value))
            {
                _ = bag.Add(group.Key.ToString(), group.Count());
            }

            if (!string.IsNullOrWhiteSpace(info))
            {
                _ = bag.Add("Info", info);
            }

            return bag.ToDictionary();
        }

        /// <summary>
        /// Properties for exclusions recorded during a DB refresh -- how many
        /// objects each ignore list filtered out.
        /// </summary>
        internal static IDictionary<string, string> Exclusions(
            int excludedByGlobalIgnore,
            int excludedByConnectionIgnore,
            string info = null)
            => new LogPropertyBag()
                .Add("ExcludedByGlobalIgnore", excludedByGlobalIgnore)
                .Add("ExcludedByConnectionIgnore", excludedByConnectionIgnore)
                .Add("Info", info)
                .ToDictionary();

        /// <summary>
        /// Properties for toast notification events -- a name/action/info shape.
        /// </summary>
        internal static IDictionary<string, string> Toast(string name, string action = null, string info = null)
            => new LogPropertyBag()
                .Add("Name", name)
                .Add("Action", action)
                .Add("Info", info)
                .ToDictionary();

        /// <summary>
        /// Properties for entry points that deal with a server URL -- only the
        /// anonymized authority part of the URI is logged, run through
        /// <see cref="LoggingRedactor.AnonymizeUrl"/>.
        /// </summary>
        internal static IDictionary<string, string> OAuth(Uri uri, string info = null)
        {
            return new LogPropertyBag()
                .Add("Uri", uri == null ? null : LoggingRedactor.AnonymizeUrl(uri.GetLeftPart(UriPartial.Authority)))
                .Add("Info", info)
                .ToDictionary();
        }

        /// <summary>
        /// Properties for contact/feedback events. The message body and the
        /// prompt are replaced with a fixed marker for renewal contact,
        /// whatever the caller passed.
        /// </summary>
        internal static IDictionary<string, string> ContactForm(Forms.ContactFormModel model, string info = null)
        {
            return new LogPropertyBag()
                .Add("Action", model?.Action)
                .Add("Source", model?.Source)
                .Add("Message", model?.Purpose == Purpose.RenewalContact ? "[redacted: renewal contact]" : model?.Message)
                .Add("Purpose", model?.Purpose)
                .Add("Email", model?.Email)
                .Add("IncludeEmail", model?.IncludeEmail)
                .Add("Prompt", model?.Purpose == Purpose.RenewalContact ? "[redacted: renewal contact]" : model?.Prompt)
                .Add("Info", info)
                .ToDictionary();
        }

        /// <summary>
        /// Properties for a Remove-All-Credentials run -- which VCS was used
        /// and which backing stores were cleared.
        /// </summary>
        internal static IDictionary<string, string> ClearCredentials(string vcsType, string storesCleared, string info = null)
        {
            return new LogPropertyBag()
                .Add("VcsType", vcsType)
                .Add("StoresCleared", storesCleared)
                .Add("Info", info)
                .ToDictionary();
        }

        /// <summary>
        /// The license-state snapshot -- classification, trial status and timing.
        /// </summary>
        internal static IDictionary<string, string> LicenseSnapshot(TimeSpan elapsed, string info = null)
        {
            return new LogPropertyBag()
                .Add("LicenseType", LicenseModel.Instance.Type)
                .Add("TrialType", LicenseModel.Instance.TrialInfo?.Type)
                .Add("LicenseKey", LicenseModel.Instance.Key)
                .Add("TrialExpires", LicenseModel.Instance.TrialInfo?.EndDate.ToIsoDateString())
                .Add("TrialIsExpired", LicenseModel.Instance.IsExpiredTrial)
                .AddRange(Timed(elapsed, info))
                .ToDictionary();
        }

        /// <summary>
        /// Properties for a connection-helper dialog outcome, including the
        /// repository path run through <see cref="LoggingRedactor.AnonymizeUrl"/>.
        /// </summary>
        internal static IDictionary<string, string> ConnectionHelper(
            VersionControlSystem.VCS_Type vcsType,
            TimeSpan elapsed,
            string path,
            string helpOperation,
            object userResponse)
        {
            return new LogPropertyBag()
                .Add("VcsType", vcsType)
                .Add("UserResponse", userResponse)
                .Add("HelpOperation", helpOperation)
                .Add("Path", LoggingRedactor.AnonymizeUrl(path))
                .AddRange(Timed(elapsed))
                .ToDictionary();
        }

        /// <summary>
        /// The startup log payload. <c>SetupId</c> comes from
        /// <see cref="InstallIdentity.GetInstallId"/>, which yields null rather
        /// than throwing if the install identity can't be resolved.
        /// </summary>
        internal static IDictionary<string, string> Startup(TimeSpan elapsed)
        {
            return new LogPropertyBag()
                .Add("SSMSVersion", Common.SSMSVersion)
                .Add("WelraVexVersion", Common.ProductVersion)
                .Add("SetupId", InstallIdentity.GetInstallId())
                .AddRange(Timed(elapsed))
                .ToDictionary();
        }

        private static void AddDatabaseContext(LogPropertyBag bag, DatabaseContext dbCtx)
        {
            if (bag == null || dbCtx == null)
            {
                return;
            }

            try
            {
                _ = bag.Add("DBEdition", dbCtx.ServerEdition)
                    .Add("IsLocalDB", dbCtx.IsLocalDb ? "1" : "0")
                    .Add("DBVersion", dbCtx.ServerVersion)
                    .Add("Server", dbCtx.BaseComponentName?.GetHashCode().ToString("x"))
                    .Add("DB", dbCtx.DatabaseName?.GetHashCode().ToString("x"));
            }
            catch
            {
                // never let telemetry fields break a log write
            }
        }

        /// <summary>
        /// Accumulates per-item scripting timings during a bulk generate-script
        /// run and renders them as properties once the run finishes --
        /// minimizes logging overhead while scripting.
        /// </summary>
        internal sealed class GenerateScriptSummary
        {
            private readonly ConcurrentBag<(Framework.ObjectContextMenuGroup Type, TimeSpan Elapsed)> _timings = [];
            private readonly Stopwatch _overallTimer = Stopwatch.StartNew();

            internal void Record(Framework.ObjectContextMenuGroup type, TimeSpan elapsed)
            {
                _timings.Add((type, elapsed));
            }

            internal IDictionary<string, string> ToDictionary()
            {
                LogPropertyBag bag = new LogPropertyBag()
                    .Add("ExecTimeRounded", _overallTimer.Elapsed.RoundToOrderOfMagnitude())
                    .Add("BulkTable", Settings.CurrentSettings.ScriptInBulk ? "1" : "0");

                foreach (IGrouping<Framework.ObjectContextMenuGroup, (Framework.ObjectContextMenuGroup Type, TimeSpan Elapsed)> group in
                    _timings.GroupBy(item => item.Type))
                {
                    string shortName = ShortName(group.Key);

                    _ = bag.Add(shortName, group.Max(item => item.Elapsed))
                        .Add(shortName + "_#", group.Count());
                }

                return bag.ToDictionary();
            }

            // Short property keys for each kind of scriptable object; anything
            // without a short code just falls back to its own enum name.
            private static string ShortName(Framework.ObjectContextMenuGroup type)
                => type switch
                {
                    Framework.ObjectContextMenuGroup.ScalarFunction => "FuncScalar",
                    Framework.ObjectContextMenuGroup.TableFunction => "FuncTable",
                    Framework.ObjectContextMenuGroup.Procedure => "SP",
                    Framework.ObjectContextMenuGroup.Sequence => "Seq",
                    Framework.ObjectContextMenuGroup.Database => "DB",
                    Framework.ObjectContextMenuGroup.Synonym => "Syn",
                    Framework.ObjectContextMenuGroup.UserDefinedDataType => "UDDT",
                    Framework.ObjectContextMenuGroup.UserDefinedTableType => "UDTT",
                    Framework.ObjectContextMenuGroup.DdlTrigger => "DdlTr",
                    Framework.ObjectContextMenuGroup.SqlAssembly => "Asm",
                    Framework.ObjectContextMenuGroup.Job => "Job",
                    _ => type.ToString()
                };
        }
    }

    /// <summary>
    /// Builds the NLog configuration with a debug file target and an error
    /// file target, both archiving by size.
    /// </summary>
    internal static class LoggingConfigurator
    {
        /// <summary>
        /// Layout shared by both file targets: date, level, logger and message,
        /// then the event properties separated by <c>; </c> when there are any,
        /// then the full exception text including its <c>Data</c> when present.
        /// </summary>
        private const string StandardLayout = "${longdate}|${level:uppercase=true}|${logger}|${message}"
            + "${when:when=length('${all-event-properties:separator=; }')>0:inner=; ${all-event-properties:separator=; }}"
            + "${onexception:inner= |${exception:format=tostring,Data}}";

        /// <summary>
        /// Builds a fresh <see cref="LoggingConfiguration"/> with the two
        /// file targets wired to their per-level rules -- not yet installed.
        /// </summary>
        internal static LoggingConfiguration BuildConfig(LogLevel minimumLevel)
        {
            _ = Directory.CreateDirectory(ExceptionHandler.LogDirectory);

            LoggingConfiguration config = new();

            FileTarget debugFileTarget = new("WelraVexDebugFile")
            {
                FileName = ExceptionHandler.DebugLogPath,
                CreateDirs = true,
                ConcurrentWrites = true,
                KeepFileOpen = false,
                Layout = StandardLayout,
                ArchiveAboveSize = 10 * 1024 * 1024,
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                ArchiveDateFormat = "yyyy-MM-dd",
                MaxArchiveFiles = 10,
                MaxArchiveDays = 30
            };

            FileTarget errorFileTarget = new("WelraVexErrorFile")
            {
                FileName = ExceptionHandler.ErrorLogPath,
                CreateDirs = true,
                ConcurrentWrites = true,
                KeepFileOpen = false,
                Layout = StandardLayout,
                ArchiveAboveSize = 10 * 1024 * 1024,
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                ArchiveDateFormat = "yyyy-MM-dd",
                MaxArchiveFiles = 10,
                MaxArchiveDays = 30
            };

            config.AddRule(minimumLevel, LogLevel.Fatal, debugFileTarget);
            config.AddRule(LogLevel.Error, LogLevel.Fatal, errorFileTarget);

            return config;
        }
    }
}
