/*
 * Telemetry property sets that each gather values from their constructor arguments or from shared
 * application state and flatten them into a string-to-string dictionary through ToDictionary. Each
 * override builds its own entries with BuildDictionary and then merges in base.ToDictionary() via
 * CombineWith, so the common (and, for TimedProperties subclasses, timing) entries ride along with
 * every event. Most classes capture their values when constructed, while GenerateScriptProperties
 * keeps mutable concurrent state that callers update between construction and ToDictionary. The
 * dictionaries are passed to Analytics.TrackEvent or Crashes.TrackError by Telemetry_Inner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Licensing;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.Telemetry
{
    /// <summary>
    /// Carries two counts of items excluded by the global and by the per-connection ignore rules,
    /// sent as decimal strings.
    /// </summary>
    class ExclusionProperties : CommonProperties
    {
        private readonly int ExcludedByGlobalIgnore;
        private readonly int ExcludedByConnectionIgnore;

        public ExclusionProperties(int excludedByGlobalIgnore, int excludedByConnectionIgnore) : base()
        {
            ExcludedByGlobalIgnore = excludedByGlobalIgnore;
            ExcludedByConnectionIgnore = excludedByConnectionIgnore;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("ExcludedByGlobalIgnore", ExcludedByGlobalIgnore.ToString()),
                ("ExcludedByConnectionIgnore", ExcludedByConnectionIgnore.ToString())).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Forwards a warning id and message unchanged, so a null argument becomes a null value in the
    /// dictionary.
    /// </summary>
    class WarningProperties : CommonProperties
    {
        private readonly string Id;
        private readonly string Message;

        public WarningProperties(string id, string message) : base()
        {
            Id = id;
            Message = message;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("Id", Id), ("Message", Message)).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Reduces a commit's file list to three counts and discards the files themselves, so only
    /// totals are sent.
    /// </summary>
    class CommitProperties : TimedProperties
    {
        private readonly int Added;
        private readonly int Deleted;
        private readonly int Modified;

        public CommitProperties(List<VCSFile> files, TimeSpan executionTime) : base(executionTime)
        {
            // Files are classified as follows: not in the repo means Add, in the repo and in the
            // database means Modify, and in the repo but not in the database means Delete. For
            // example, files (repo+DB, repo only, DB only) give Modified 1, Deleted 1 and Added 1.
            var items = files.Select((file) =>
            {
                if (file.IsInRepo)
                {
                    return file.IsInDB ? CommitOperation_Type.Modify : CommitOperation_Type.Delete;
                }
                else
                {
                    return CommitOperation_Type.Add;
                }
            }).ToList();

            // Three separate Count passes over the classified list; the three totals always add up
            // to files.Count.
            Added = items.Count((x) => x == CommitOperation_Type.Add);
            Deleted = items.Count((x) => x == CommitOperation_Type.Delete);
            Modified = items.Count((x) => x == CommitOperation_Type.Modify);
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("Added", Added.ToString()),
                ("Deleted", Deleted.ToString()),
                ("Modified", Modified.ToString())).CombineWith(base.ToDictionary());
        }
    }
    class LicenseProperties : TimedProperties
    {
        /// <summary>
        /// These initializers run when the object is constructed, so the event reports the license
        /// state at that moment. This means the license must be loaded before construction for the
        /// event to reflect it.
        /// </summary>
        private readonly LicenseType LicenseType = LicenseModel.Instance.Type;
        /// <summary>
        /// When TrialInfo is null, both TrialType and TrialExpires are null, and their ?.ToString
        /// calls yield null values in the dictionary.
        /// </summary>
        private readonly TrialType? TrialType = LicenseModel.Instance.TrialInfo?.Type;
        private readonly string LicenseKey = LicenseModel.Instance.Key;
        private readonly DateTime? TrialExpires = LicenseModel.Instance.TrialInfo?.EndDate;
        private readonly bool TrialIsExpired = LicenseModel.Instance.IsExpiredTrial;

        public LicenseProperties(TimeSpan executionTime) : base(executionTime)
        {

        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("LicenseType", LicenseType.ToString()),
                ("TrialType", TrialType?.ToString()),
                ("LicenseKey", LicenseKey),
                ("TrialExpires", TrialExpires?.ToIsoDateString()),
                ("TrialIsExpired", TrialIsExpired.ToString())).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Adds the host and product versions and the setup id on top of the license entries, and is
    /// used for the Start event.
    /// </summary>
    class StartupProperties : LicenseProperties
    {
        public StartupProperties(TimeSpan executionTime) : base(executionTime)
        {
        }
        private string SSMSVersion => Common.SSMSVersion;
        private string WelraVexVersion => Common.ProductVersion;
        /// <summary>
        /// Re-reads the setup file on every access and returns the GUID in its normalized
        /// hyphenated form. It returns null if the file is missing, its contents do not parse as a
        /// GUID, or reading throws; an exception is logged without alerting the user.
        /// </summary>
        private string SetupId 
        {
            get
            {
                try
                {
                    var file = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "WelraVex", "setup.dat");
                    if (System.IO.File.Exists(file) && Guid.TryParse(System.IO.File.ReadAllText(file), out Guid value))
                    {
                        return value.ToString();
                    }
                }
                catch(Exception ex)
                {
                    ExceptionHandler.Log(ex, alertUser: false);
                }

                return null;
            }
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("SSMSVersion", SSMSVersion),
                ("WelraVexVersion", WelraVexVersion),
                ("SetupId", SetupId)).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Records a connection-helper interaction with its VCS type, operation, the user's answer and
    /// an anonymized path.
    /// </summary>
    class ConnHelperProperties : TimedProperties
    {
        private readonly VersionControlSystem.VCS_Type VcsType;
        private readonly string HelpOperation;
        private readonly string UserResponse;
        private readonly string Path;

        /// <summary>
        /// Delegates to the string overload, so a bool answer is sent as "True" or "False".
        /// </summary>
        public ConnHelperProperties(VersionControlSystem.VCS_Type type, TimeSpan executionTime, string path, string helpOperation, bool userResponse) : this(type, executionTime, path, helpOperation, userResponse.ToString())
        {
        }

        public ConnHelperProperties(VersionControlSystem.VCS_Type type, TimeSpan executionTime, string path, string helpOperation, string userResponse) : base(executionTime)
        {
            VcsType = type;
            HelpOperation = helpOperation;
            UserResponse = userResponse;
            // The path is anonymized once at construction, so the raw value is never stored in
            // this object.
            Path = Telemetry.AnonymizeURL(path);
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("VcsType", VcsType.ToString()),
                ("UserResponse", UserResponse),
                ("HelpOperation", HelpOperation),
                ("Path", Path)).CombineWith(base.ToDictionary());
        }
    }
    class OAuthProperties : CommonProperties
    {
        private readonly Uri Uri;

        public OAuthProperties(Uri uri) : base()
        {
            Uri = uri;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("Uri", Telemetry.AnonymizeURL(Uri.GetLeftPart(UriPartial.Authority)))).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Collects per-object-group script generation timings, possibly from several threads, so its
    /// state lives in concurrent collections. Callers pair RecordStart and RecordCompletion per
    /// group, then call ToDictionary once the work is done.
    /// </summary>
    class GenerateScriptProperties : CommonProperties
    {
        /// <summary>
        /// Holds one stopwatch per group; it is started once and never stopped.
        /// </summary>
        private readonly ConcurrentDictionary<Framework.ObjectContextMenuGroup, Stopwatch> _timers = new ConcurrentDictionary<Framework.ObjectContextMenuGroup, Stopwatch>();
        private readonly ConcurrentBag<(Framework.ObjectContextMenuGroup Type, TimeSpan Time)> _timings = new ConcurrentBag<(Framework.ObjectContextMenuGroup, TimeSpan)>();
        /// <summary>
        /// Starts at construction and feeds ExecTimeRounded, so it measures from object creation to
        /// the ToDictionary call.
        /// </summary>
        private readonly Stopwatch _overallTimer = Stopwatch.StartNew();
        /// <summary>
        /// The bulk-scripting setting is captured at construction, so later changes to the setting
        /// are not reflected.
        /// </summary>
        private readonly bool BulkTable = Settings.CurrentSettings.ScriptInBulk;
        public GenerateScriptProperties() : base()
        {
        }

        public void RecordStart(Framework.ObjectContextMenuGroup type)
        {
            // TryAdd keeps the first stopwatch if a group is started twice, so its timing still
            // counts from the earliest start.
            _ = _timers.TryAdd(type, Stopwatch.StartNew());
        }

        public void RecordCompletion(Framework.ObjectContextMenuGroup type)
        {
            // If no start was recorded, GetOrAdd stores a fresh stopwatch and the recorded time is
            // near zero. Because the stopwatch keeps running, each later completion for the same
            // group records a longer elapsed time measured from that same start.
            _timings.Add((type, _timers.GetOrAdd(type, Stopwatch.StartNew()).Elapsed));
        }

        /// <summary>
        /// Maps groups to compact key names; any group not listed falls back to its enum name.
        /// </summary>
        private string ShortName(Framework.ObjectContextMenuGroup type)
        {
            switch(type)
            {
                case Framework.ObjectContextMenuGroup.UserDefinedTableType:
                    return "UDTT";
                case Framework.ObjectContextMenuGroup.UserDefinedDataType:
                    return "UDDT";
                case Framework.ObjectContextMenuGroup.ScalarFunction:
                    return "FuncScalar";
                case Framework.ObjectContextMenuGroup.TableFunction:
                    return "FuncTable";
                case Framework.ObjectContextMenuGroup.Procedure:
                    return "SP";
                case Framework.ObjectContextMenuGroup.Sequence:
                    return "Seq";
                case Framework.ObjectContextMenuGroup.Database:
                    return "DB";
                case Framework.ObjectContextMenuGroup.Synonym:
                    return "Syn";
                case Framework.ObjectContextMenuGroup.DdlTrigger:
                    return "DdlTr";
                case Framework.ObjectContextMenuGroup.SqlAssembly:
                    return "Asm";
                case Framework.ObjectContextMenuGroup.Job:
                    return "Job";
                default:
                    return type.ToString();
            }
        }

        public override IDictionary<string, string> ToDictionary()
        {
            var lst = new List<(string, string)>() { ("ExecTimeRounded", _overallTimer.Elapsed.RoundToOrderOfMagnitude().ToString()), ("BulkTable", BulkTable ? "1" : "0") };
            // Per group, the longest recorded time is sent. For example, Procedure completions at
            // 1.2 s and 3.4 s give "SP" = "00:00:03.4000000".
            lst.AddRange(_timings.GroupBy(x => x.Type).Select(x => (ShortName(x.Key), x.Max((y => y.Time)).ToString())).ToArray());
            // Adds a companion "_#" key with the number of completions per group, so the example
            // above also yields "SP_#" = "2".
            lst.AddRange(_timings.GroupBy(x => x.Type).Select(x => (ShortName(x.Key) + "_#", x.Count().ToString())).ToArray());
            return BuildDictionary(lst.ToArray()).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Counts unreadable objects by error code; the list reference is kept, so the counts reflect
    /// its contents at the time ToDictionary is called.
    /// </summary>
    class UnreadableScriptProperties : CommonProperties
    {
        private readonly List<Database.DBObject> data;

        public UnreadableScriptProperties(List<Database.DBObject> data, string info = null) : base(info)
        {
            this.data = data;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            // Objects with a null UnreadableErrorCode are skipped. Each key is an error code's
            // string form, and each value is how many objects share that code.
            return BuildDictionary(data.Where((x) => x.UnreadableErrorCode != null).GroupBy((x) => x.UnreadableErrorCode.Value).Select((x) => (x.Key.ToString(), x.Count().ToString())).ToArray()).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Reads the contact form model when ToDictionary is called rather than at construction, so
    /// later edits to the model are included.
    /// </summary>
    class ContactFormProperties : CommonProperties
    {
        private readonly ContactFormModel _data;

        public ContactFormProperties(ContactFormModel data, string info = null) : base(info)
        {
            _data = data;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(("Action", _data.Action.ToString()),
                ("Source", _data.Source),
                ("Message", _data.Message),
                ("Purpose", _data.Purpose.ToString()),
                ("Email", _data.Email),
                ("IncludeEmail", _data.IncludeEmail.ToString()),
                ("Prompt", _data.Prompt)).CombineWith(base.ToDictionary());
        }
    }
    /// <summary>
    /// Times one section of a named flow and, when given an item count, also reports the average
    /// time per item.
    /// </summary>
    class PerformanceProperties : TimedProperties
    {
        private readonly string FlowName;
        private readonly string SectionName;
        private readonly int? Count;

        public PerformanceProperties(TimeSpan executionTime, string flowName, string sectionName, int? count = null, string info = null) : base(executionTime, info)
        {
            FlowName = flowName;
            SectionName = sectionName;
            Count = count;
        }

        public override IDictionary<string, string> ToDictionary()
        {
            var res = BuildDictionary(("FlowName", FlowName),
                ("SectionName", SectionName));

            // A null Count compares false here, so Count and MsEach are added only when Count is
            // positive. This also keeps a zero count out of the division.
            if (Count > 0)
            {
                res.Add("Count", Count.ToString());
                // Average milliseconds per item. For example, 1500 ms over a Count of 3 gives
                // "500".
                res.Add("MsEach", (ExecTime.TotalMilliseconds / Count).ToString());
            }
            return res.CombineWith(base.ToDictionary());
        }
    }
}
