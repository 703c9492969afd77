/*
 * Extension methods that prepare SQL object scripts for storage and comparison. One group stamps a
 * single header line onto a script. Another normalises scripts so two versions compare equal when
 * they differ only in the header, the SET lines, GO lines or line endings. GenerateScripts scripts
 * a list of DBObjects in parallel, reusing SMOOperations connections from a shared stack, and
 * records failures on each object. ConvertCreateToCreateOrAlter first inserts batch terminators
 * through a cascade of three strategies, then rewrites CREATE statements to CREATE OR ALTER; the
 * only static state is the parser self-test result cached in _sqlParserWorks.
 */
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using static WelraVex.Database.DBObject.ScriptException;
using static WelraVex.Database.SMOOperations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.Logging;
using WelraVex.Utils;
using WelraVex.VCS;
using static WelraVex.Forms.CommitProgressForm;
using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
using Microsoft.SqlServer.Management.SqlParser.Parser;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using ObjectContextMenuGroup = WelraVex.Framework.ObjectContextMenuGroup;

namespace WelraVex.Extensions
{
    /// <summary>
    /// Static extension class; its only shared field is _sqlParserWorks, computed once when the
    /// type is initialised.
    /// </summary>
    static class ScriptExtensions
    {
        /// <summary>
        /// Applies an arbitrary transform inside a fluent chain, which lets PrepScriptForCompare
        /// decide per call whether to drop GO lines without breaking the chain.
        /// </summary>
        private static T Apply<T>(this T input, Func<T, T> transform) => transform(input);

        /// <summary>
        /// Builds the bracketed description: schema "dbo" and name "Foo" give "[dbo].[Foo]", while
        /// a null or empty schema gives "[Foo]".
        /// </summary>
        public static string PrependScriptHeader(this string script, string type, string schema, string name) =>
            !string.IsNullOrEmpty(schema)
                ? script.PrependScriptHeader(type, $"[{schema}].[{name}]", schema, name)
                : script.PrependScriptHeader(type, $"[{name}]", schema, name);

        private static string PrependScriptHeader(this string script, string type, string description, string schema, string name)
        {
            // The header text contains the marker that RemoveVSQLHeader looks for on the first
            // line, so the two strings must be kept in sync or headers will leak into comparisons.
            return script.ThrowIfNull(nameof(script)).Prepend($"/****** Object:  {type} {description}    Committed by WelraVex https://www.sqlcommits.example ******/", "\r\n", "\r\n");
        }

        /// <summary>
        /// WelraVex Header
        /// </summary>
        public static string PrependScriptHeader(this string script, ObjectContextMenuGroup type, string schema, string name)
        {
            // The header's type word is "TableFunction" or "ScalarFunction" for the two function
            // groups and the enum name for every other group, with no space as in FriendlyName.
            script = script.PrependScriptHeader(
                type == ObjectContextMenuGroup.TableFunction ? "TableFunction" :
                type == ObjectContextMenuGroup.ScalarFunction ? "ScalarFunction" :
                type.ToString(),
                schema, name);
            return script;
        }

        /// <summary>
        /// Splits on every entry of Common.PossibleLineEndings and keeps empty entries, so blank
        /// lines survive the split and rejoin.
        /// </summary>
        private static string[] SplitByLines(this string input) => input.Split(Common.PossibleLineEndings, StringSplitOptions.None);
        /// <summary>
        /// Trims only line-ending characters from both ends; spaces and tabs at the edges stay.
        /// </summary>
        private static string RemoveSurroundingEmptyLines(this string input) => input.Trim(Common.PossibleLineEndings_Char);
        private static string RemoveEmptyLinesAtTop(this string input) => input.TrimStart(Common.PossibleLineEndings_Char);
        /// <summary>
        /// Drops the first line only when it carries the header marker; null, empty and unmarked
        /// arrays come back unchanged.
        /// </summary>
        private static string[] RemoveVSQLHeader(this string[] input)
        {
            if (input != null && input.Length >= 1 && input[0].Contains("Committed by WelraVex https://www.sqlcommits.example"))
            {
                return input.Skip(1).ToArray();
            }
            return input;
        }

        /// <summary>
        /// Always rejoins with CRLF, so input with mixed or LF-only endings comes out with uniform
        /// CRLF endings.
        /// </summary>
        private static string JoinWithStandardLineEndings(this string[] input) => String.Join("\r\n", input);

        /// <summary>
        /// With includeBatchSeparators true the script is returned untouched; otherwise GO lines
        /// are removed and line endings normalised. A null script yields null.
        /// </summary>
        public static string StripGoForComparison(this string script, bool includeBatchSeparators = false)
        {
            return !includeBatchSeparators
                ? script?.SplitByLines().RemoveGoLines().JoinWithStandardLineEndings()
                : script;
        }

        /// <summary>
        /// A line is dropped when its trimmed text is exactly GO in any case, so "GO 5" or "GO --
        /// note" are kept. With the flag set, one blank line right after each GO is also dropped:
        /// ["A","GO","","","B"] becomes ["A","","B"].
        /// </summary>
        private static string[] RemoveGoLines(this string[] input, bool alsoRemoveEmptyLinesAfterGo = true)
        {
            var output = new System.Collections.Generic.List<string>();
            bool stripNextEmptyLine = false;
            foreach (var line in input)
            {
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    stripNextEmptyLine = alsoRemoveEmptyLinesAfterGo;
                    continue;
                }
                if (stripNextEmptyLine && string.IsNullOrWhiteSpace(line))
                {
                    stripNextEmptyLine = false;
                    continue;
                }
                // Clearing the flag on any kept line means only the line directly after GO can be
                // absorbed.
                stripNextEmptyLine = false;
                output.Add(line);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Adds a single CRLF only when missing, so a script already ending in CRLF is not doubled.
        /// </summary>
        private static string EnsureEndsWithStandardLineEnding(this string input) => input.EndsWith("\r\n") ? input : $"{input}\r\n";

        /// <summary>
        /// Leading blank lines go before splitting so the header check sees the first real line.
        /// The header is removed before the SET filters. After the lines are rejoined, outer blank
        /// lines are trimmed, exactly one trailing CRLF is ensured and EnsureBrackets is applied
        /// last. A null script yields null.
        /// </summary>
        public static string PrepScriptForCompare(this string script, string schema, string name, ObjectContextMenuGroup type, bool includeBatchSeparators = false)
        {
            return script?.RemoveEmptyLinesAtTop()
                .SplitByLines()
                .RemoveVSQLHeader()
                .RemoveSetAnsiNullsOn()
                .RemoveSetQuotedIdentifierOn()
                .Apply(lines =>
                {
                    // Table scripts always keep their GO lines; other types keep them only when
                    // batch separators are requested.
                    return includeBatchSeparators || type == ObjectContextMenuGroup.Table
                        ? lines
                        : lines.RemoveGoLines();
                })
                .JoinWithStandardLineEndings()
                .RemoveSurroundingEmptyLines()
                .EnsureEndsWithStandardLineEnding()
                .EnsureBrackets(schema, name, type);
        }

        /// <summary>
        /// Exact string match: a line with trailing spaces or different case is not removed.
        /// </summary>
        public static string[] RemoveSetQuotedIdentifierOn(this string[] input) => input.Where(x => x != "SET QUOTED_IDENTIFIER ON").ToArray();
        public static string[] RemoveSetAnsiNullsOn(this string[] input) => input.Where(x => x != "SET ANSI_NULLS ON").ToArray();

        /// <summary>
        /// Runs GenerateScripts on a thread-pool thread; cancellation reaches it only through the
        /// token.
        /// </summary>
        public static Task GenerateScriptsAsync(this List<DBObject> data, CancellationToken cancellationToken, IProgress<ProgressLog> progress = null)
        {
            return Task.Run(() => GenerateScripts(data, cancellationToken, progress));
        }

        /// <summary>
        /// Display labels with a space for the two function groups; other groups show their enum
        /// name.
        /// </summary>
        public static string FriendlyName(this ObjectContextMenuGroup group) => group == ObjectContextMenuGroup.TableFunction
            ? "Table Function"
            :
            group == ObjectContextMenuGroup.ScalarFunction
            ? "Scalar Function"
            :
            group.ToString();

        /// <summary>
        /// Connection details come from the first element, so every object in data is scripted
        /// against that one database. An empty list returns at once, before any connection or
        /// progress object is created.
        /// </summary>
        public static void GenerateScripts(this List<DBObject> data, CancellationToken cancellationToken, IProgress<ProgressLog> progress = null)
        {
            if (data.Count == 0) return;
            ConcurrentStack<SMOOperations> smoOperations = new ConcurrentStack<SMOOperations>();
            using (SteadyProgress sp = new SteadyProgress(progress, cancellationToken))
            {
                var scriptTimings = new LogPropertyFactory.GenerateScriptSummary();
                ConnectionInfo info = ConnectionInfo.Load(data[0].DatabaseContext);
                // When no connection info is stored, batch separators default to included.
                bool includeBatchSeparators = info?.IncludeBatchSeparators ?? true;
                try
                {
                    // Clamped to at least 1 because ParallelOptions rejects a
                    // MaxDegreeOfParallelism of 0.
                    int maxParallelism = Math.Max(Settings.CurrentSettings.MaxSqlConnections, 1);

                    // Use Parallel.ForEach with MaxDegreeOfParallelism
                    Parallel.ForEach(
                        data.OrderBy(x => x.DataObjectType).ThenBy(x => x.Schema).ThenBy(x => x.Name).GroupBy(x => SMOOperations.SUPPORTED_TYPES.Contains(x.DataObjectType)),
                        new ParallelOptions { MaxDegreeOfParallelism = maxParallelism, CancellationToken = cancellationToken },
                        dataGroup =>
                    {
                        // Reuses a connection returned by an earlier group, otherwise opens a new
                        // one; it goes back on the stack after the group finishes.
                        if (!smoOperations.TryPop(out var objOperations))
                        {
                            objOperations = new SMOOperations(data[0].ConnectionString, data[0].Server, data[0].Database, cancellationToken);
                        }
                        {
                            // Per-group cache so each object type is bulk-scripted only once;
                            // later objects of that type read their script from the same
                            // dictionary.
                            Dictionary<ObjectContextMenuGroup, Dictionary<string, string>> scriptedByBulk = new Dictionary<ObjectContextMenuGroup, Dictionary<string, string>>();
                            // One throbber per group, shared by the Job branch and the
                            // other-objects branch; its label comes from whichever branch creates
                            // it first.
                            SteadyProgress.ICounter jobsThrobber = null;
                            foreach (var datum in dataGroup)
                            {
                                // Cancellation throws OperationCanceledException out of
                                // Parallel.ForEach; the finally block below still disposes pooled
                                // connections.
                                cancellationToken.ThrowIfCancellationRequested();
                                var scriptingStopwatch = Stopwatch.StartNew();
                                try
                                {
                                    if (Settings.CurrentSettings.ScriptInBulk
                                        && new[] { ObjectContextMenuGroup.Procedure, ObjectContextMenuGroup.View, ObjectContextMenuGroup.Trigger, ObjectContextMenuGroup.ScalarFunction, ObjectContextMenuGroup.TableFunction, ObjectContextMenuGroup.Table }.Contains(datum.DataObjectType))
                                    {
                                        if (!scriptedByBulk.ContainsKey(datum.DataObjectType) || scriptedByBulk[datum.DataObjectType] == null)
                                        {
                                            // The bulk call receives the signatures of every
                                            // object in data, not only this group. Its unreadable
                                            // reports are applied across the whole list, so
                                            // objects of this type outside the group are marked
                                            // too.
                                            scriptedByBulk[datum.DataObjectType] = datum.DataObjectType == ObjectContextMenuGroup.Table
                                                  ? objOperations.ScriptBulkTables(data.Select(x => x.Sig), progress, out var unreadable, includeBatchSeparators)
                                                  : objOperations.ScriptBulkNonSMO(data.Select(x => x.Sig), datum.DataObjectType, progress, out unreadable);
                                            HandleBulkErrors($"{datum.DataObjectType} Bulk", data, unreadable);
                                        }
                                        if (datum.IsUnreadable == true)
                                        {
                                            // Objects the bulk pass marked unreadable are skipped;
                                            // continue also skips the timing record for them.
                                            continue;
                                        }
                                        datum.GenerateScript(objOperations, scriptedByBulk[datum.DataObjectType], false, progress);
                                    }
                                    else if (datum.DataObjectType == ObjectContextMenuGroup.Job && Settings.CurrentSettings.ScriptInBulk)
                                    {
                                        if (jobsThrobber == null)
                                        {
                                            jobsThrobber = sp.GetThrobber(new ProgressLog(MessageType.Reading, "Scripting jobs... {0}"));
                                        }
                                        jobsThrobber.Increment();
                                        datum.GenerateScript(objOperations, null, false, progress);
                                    }
                                    else
                                    {
                                        if (Settings.CurrentSettings.ScriptInBulk)
                                        {
                                            if (jobsThrobber == null)
                                            {
                                                jobsThrobber = sp.GetThrobber(new ProgressLog(MessageType.Reading, "Scripting other objects... {0}"));
                                            }
                                            jobsThrobber.Increment();
                                        }
                                        else
                                        {
                                            // Without bulk scripting each object is reported by
                                            // name rather than counted on a throbber.
                                            progress?.Report(datum.DisplayName, MessageType.Reading);
                                        }
                                        datum.GenerateScript(objOperations, null, false, progress);
                                    }
                                }
                                catch (DBObject.ScriptException ex)
                                {
                                    // Only UnknownError is logged as an exception; known codes
                                    // such as encrypted objects just mark the object.
                                    if (ex.ErrorCode == ScriptingErrorCode.UnknownError)
                                    {
                                        ExceptionHandler.Log(ex, "Commit Operation", datum.ConnectionString, false);
                                    }
                                    // A scripting failure is recorded on the object and the loop
                                    // carries on with the next one.
                                    datum.IsUnreadable = true;
                                    datum.UnreadableMessage = ex.Message;
                                    datum.UnreadableErrorCode = ex.ErrorCode;
                                }
                                scriptTimings.Record(datum.DataObjectType, scriptingStopwatch.Elapsed);
                            }
                            smoOperations.Push(objOperations);
                            jobsThrobber?.Dispose();
                        }
                    });

                    // Permissions are fetched once, on a fresh connection, after all scripting
                    // ends. They are appended only to non-table objects that have a script and are
                    // readable.
                    if (info?.ScriptPermissionsOnObjects == true && !cancellationToken.IsCancellationRequested)
                    {
                        using (var so = new SMOOperations(data[0].ConnectionString, data[0].Server, data[0].Database, cancellationToken))
                        {
                            Dictionary<string, List<string>> permissions = so.GetPermissionsByObject();
                            if (permissions.Count > 0)
                            {
                                foreach (DBObject dBObject in data.Where(x => x.Script != null && x.IsUnreadable != true && x.DataObjectType != ObjectContextMenuGroup.Table))
                                {
                                    dBObject.AppendObjectPermissions(permissions);
                                }
                            }
                        }
                    }

                    // Warnings are raised after the parallel phase, so each unreadable object is
                    // reported once, whichever path marked it.
                    foreach (DBObject unreadableObject in data.Where(x => x.IsUnreadable == true))
                    {
                        progress?.Warn($"{unreadableObject.DisplayName}: {unreadableObject.UnreadableMessage}");
                    }

                    // Runs only when bulk scripting is off: CheckSql scripts the objects again in
                    // bulk in the background without blocking the caller.
                    if (!Settings.CurrentSettings.ScriptInBulk && !cancellationToken.IsCancellationRequested)
                    {
                        Task.Run(() =>
                        {
                            CheckSql(data);
                        }).FireAndForget("BulkTest", false, false, false);
                    }
                }
                finally
                {
                    ApplicationLog.Debug("CommitDatabaseScriptingFinished", scriptTimings.ToDictionary());
                    // Recycle all used connections - then dispose the final stack
                    while (true)
                    {
                        if (smoOperations.TryPop(out SMOOperations remainingSmo))
                        {
                            remainingSmo?.Dispose();
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches reports to objects by name and schema; reports with no match are ignored, and
        /// SingleOrDefault throws if two objects in data share both name and schema.
        /// </summary>
        internal static void HandleBulkErrors(string context, IEnumerable<DBObject> data, IEnumerable<SMOOperations.UnreadableReport> unreadable)
        {
            foreach (var report in unreadable)
            {
                DBObject unreadableDatum = data.SingleOrDefault(x => report.Name == x.Name && report.Schema == x.Schema);
                if (unreadableDatum != null)
                {
                    MarkUnreadable(context, report, unreadableDatum);
                }
            }
        }

        internal static void MarkUnreadable(string context, SMOOperations.UnreadableReport unreadableReport, DBObject unreadableDatum)
        {
            unreadableDatum.IsUnreadable = true;
            // Uses the report's own message and falls back to its exception's message when the
            // report has none.
            unreadableDatum.UnreadableMessage = unreadableReport.Message ?? unreadableReport.Exception.Message;
            ScriptingErrorCode errorCode;
            // A property that cannot be retrieved is classed as an encrypted object.
            if (unreadableReport.Exception is Microsoft.SqlServer.Management.Smo.PropertyCannotBeRetrievedException)
            {
                errorCode = ScriptingErrorCode.Encrypted;
            }
            else if (unreadableReport.Exception is Microsoft.SqlServer.Management.Smo.FailedOperationException failedOperation)
            {
                // FailedOperationException is translated through FromSmoException; a null
                // translation falls back to UnknownError.
                errorCode = DBObject.ScriptException.FromSmoException(unreadableReport.Name, failedOperation)?.ErrorCode ?? ScriptingErrorCode.UnknownError;
            }
            else
            {
                errorCode = ScriptingErrorCode.UnknownError;
            }
            unreadableDatum.UnreadableErrorCode = errorCode;
            // As in GenerateScripts, only unknown errors are logged; classified ones are only
            // recorded.
            if (unreadableDatum.UnreadableErrorCode == ScriptingErrorCode.UnknownError)
            {
                ExceptionHandler.Log(unreadableReport.Exception, "Commit Operation - " + context, null, false);
            }
        }

        /// <summary>
        /// Opens its own connection with a token that is never cancelled, bulk-scripts six object
        /// types and hands each result to ReportAnyDiscrepancies. Unreadable reports are discarded,
        /// and tables are always scripted with batch separators.
        /// </summary>
        internal static void CheckSql(List<DBObject> data)
        {
            using (var smo = new SMOOperations(data[0].ConnectionString, data[0].Server, data[0].Database, new CancellationTokenSource().Token))
            {
                var stopwatch = Stopwatch.StartNew();
                foreach (ObjectContextMenuGroup type in new[] { ObjectContextMenuGroup.Procedure, ObjectContextMenuGroup.View, ObjectContextMenuGroup.Trigger, ObjectContextMenuGroup.ScalarFunction, ObjectContextMenuGroup.TableFunction, ObjectContextMenuGroup.Table })
                {
                    ApplicationLog.Trace("ScriptBulkStart", type.ToString());
                    Dictionary<string, string> scripts = type == ObjectContextMenuGroup.Table
                        ? smo.ScriptBulkTables(data.Select(x => x.Sig), null, out _, true)
                        : smo.ScriptBulkNonSMO(data.Select(x => x.Sig), type, null, out _);
                    SMOOperations.ReportAnyDiscrepancies(data, type, scripts);
                    ApplicationLog.Debug("ScriptBulkSuccess", LogPropertyFactory.Timed(stopwatch.Elapsed, $"{scripts.Keys.Count} {type} scripts"));
                    // Restarting after each type makes every logged elapsed time cover that type
                    // only.
                    stopwatch.Restart();
                }
            }
        }

        /// <summary>
        /// AppendLine adds Environment.NewLine after every item, so the result ends with a newline;
        /// an empty collection gives an empty string.
        /// </summary>
        public static string Join(this StringCollection sc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string item in sc)
            {
                sb.AppendLine(item);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Evaluated once at type initialisation; when false, both fast-parser fallbacks throw
        /// SqlParsingException, sending AddBatchTerminators3 to its final fallback.
        /// </summary>
        private static readonly bool _sqlParserWorks = SqlParserWorks();

        public static string ConvertCreateToCreateOrAlter(this string sqlScript, bool throwOnParseError = false)
        {
            try
            {
                // If terminator insertion throws, sqlScript keeps the caller's original text and
                // parsing proceeds on that.
                sqlScript = AddBatchTerminators3(sqlScript);
            }
            catch (Exception)
            {
            }

            ParseResult result = Parser.Parse(sqlScript);

            if (result.Errors.Any())
            {
                Exception ex = new Exception("SQL script contains errors and could not be parsed.");
                int i = 0;
                foreach (ErrorBase error in result.Errors)
                {
                    // Parser messages are stored in ex.Data under integer keys 0, 1, 2 and so on,
                    // in error order.
                    ex.Data.Add(i++, error.Message);
                }
                if (throwOnParseError)
                    throw ex;
                ExceptionHandler.Warn(ex, "script-change-to-alter", null, true);
                // What is returned is the terminator-inserted script, not necessarily the exact
                // text the caller passed in.
                return sqlScript;
            }

            StringBuilder sb = new StringBuilder();
            bool seenCreate = false;
            var tokens = result.Script.Tokens.ToList();
            foreach (var token in tokens)
            {
                if (!token.IsSignificant)
                {
                    sb.Append(token.Text);
                    continue;
                }
                if (token.Type == "TOKEN_CREATE")
                {
                    // The CREATE token itself falls through to the append at the bottom; the state
                    // only decides what may be inserted before the next keyword.
                    seenCreate = true;
                }
                else if (seenCreate)
                {
                    switch (token.Type)
                    {
                        // After CREATE, an OR keeps the state alive; a following ALTER means the
                        // statement already reads CREATE OR ALTER and clears it.
                        case "TOKEN_OR":
                            break;
                        case "TOKEN_ALTER":
                            seenCreate = false;
                            break;
                        case "TOKEN_PROCEDURE":
                        case "TOKEN_VIEW":
                        case "TOKEN_FUNCTION":
                        case "TOKEN_TRIGGER":
                            // Inserted before the object keyword: "CREATE PROCEDURE p" becomes
                            // "CREATE OR ALTER PROCEDURE p". Any other kind, such as CREATE TABLE,
                            // clears the state unchanged.
                            sb.Append($"OR ALTER ");
                            seenCreate = false;
                            break;
                        default:
                            seenCreate = false;
                            break;
                    }
                }
                else if (token.Type == "TOKEN_ALTER"
                    && new[] { "TOKEN_PROCEDURE", "TOKEN_VIEW", "TOKEN_FUNCTION", "TOKEN_TRIGGER" }.Contains(tokens.Skip(tokens.IndexOf(token) + 1).FirstOrDefault(t => t.IsSignificant)?.Type))
                {
                    sb.Append($"CREATE OR ALTER");
                    continue;
                }
                sb.Append(token.Text);
            }
            return sb.ToString();
        }

        public class SqlParsingException : Exception
        {
            /// <summary>
            /// Parser messages are kept in Data["ParseErrors"] as a List&lt;string&gt; for later
            /// logging.
            /// </summary>
            public SqlParsingException(string message, IEnumerable<string> parseErrors = null) : base(message)
            {
                if (parseErrors != null)
                {
                    this.Data.Add("ParseErrors", parseErrors.ToList());
                }
            }
        }

        /// <summary>
        /// Splits the script into batches separated by 'GO', trying the batch-terminator logic in Undo first,
        /// then the statement-level parser fallback, and finally the T-SQL script DOM fallback.
        /// </summary>
        public static string AddBatchTerminators3(this string sqlScript)
        {
            // Local check: it throws SqlParsingException when the fast parser reports errors, so
            // the catch below chooses the final fallback.
            void AssertWillParse(string script)
            {
                var parse = Parser.Parse(script);
                if (parse.Errors.Any())
                {
                    throw new SqlParsingException("Failed to parse processed SQL script", parse.Errors.Select(x => x.Message));
                }
            }
            // Null, empty and whitespace scripts are returned unchanged.
            if (string.IsNullOrWhiteSpace(sqlScript))
                return sqlScript;
            try
            {
                // First strategy targets SQL Server 2019 syntax; a null result or any exception
                // falls through to the fast-parser path.
                var output = Undo.AddBatchTerminators(sqlScript, Microsoft.SqlServer.Dac.Model.SqlServerVersion.Sql150);
                if (output != null)
                {
                    return output;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.LogDebug(ex.Message, "AddBatchTerminators3");
                // don't care, fallback will handle it
            }
            try
            {
                // Part1 splits where a statement must stand alone in its batch. The joined result
                // is verified, then Part2 parses it again and puts each statement in its own
                // batch. These joins use "\nGO\n\n", unlike the CRLF joins of the final fallback.
                var sbs1 = AddBatchTerminatorsFallback_Part1(sqlScript).ToList();
                AssertWillParse(string.Join("\nGO\n\n", sbs1));
                var sbs2 = AddBatchTerminatorsFallback_Part2(string.Join("\nGO\n\n", sbs1)).ToList();
                return string.Join("\nGO\n\n", sbs2);
            }
            catch (SqlParsingException ex)
            {
                // ultimate fallback
                ExceptionHandler.Warn(ex, "new-batch-terminators-parse-error", null, false);
                // Only SqlParsingException reaches this fallback; any other exception propagates
                // to the caller.
                return AddBatchTerminatorsFallback(sqlScript);
            }
        }

        /// <summary>
        /// This is a test that relies only on the existence of errors when parsing stored procedure
        /// and trigger statements.
        /// </summary>
        static bool SqlParserWorks()
        {
            // The self-test fails on parser assemblies with a major version below 17 or no
            // version.
            var version = typeof(Microsoft.SqlServer.Management.SqlParser.Parser.Parser).Assembly.GetName().Version;
            if (version == null)
                return false;
            if (version.Major < 17)
                return false;
            // Passes only if the parser reports the "only statement in the batch" error, which
            // Part1 relies on to find split points.
            return Microsoft.SqlServer.Management.SqlParser.Parser.Parser.Parse("CREATE PROCEDURE foo AS SELECT 1\r\nCREATE TRIGGER bar ON foo FOR INSERT AS SELECT 1")
                .Errors
                .ToList()
                .Any(x => x.Message.Contains("must be the only statement in the batch"));
        }

        /// <summary>
        /// As an iterator method, its checks run only on enumeration, so exceptions surface at the
        /// caller's ToList. A clean parse yields the whole script. Otherwise the text before the
        /// first "only statement" error is yielded and the remainder is processed recursively.
        /// </summary>
        internal static IEnumerable<string> AddBatchTerminatorsFallback_Part1(string script)
        {
            if (!_sqlParserWorks)
                throw new SqlParsingException("Fast SQL parser self-test failed; falling back to slower parser");
            ParseResult result = Parser.Parse(script);

            if (!result.Errors.Any())
            {
                yield return script;
                yield break;
            }

            var preferredError = result.Errors.FirstOrDefault(e => e.Message.Contains("must be the only statement in the batch"));
            if (preferredError == null)
                throw new SqlParsingException("Error parsing SQL script", result.Errors.Select(x => x.Message));

            // A start offset of 0 would give an empty prefix, so the end offset is used. If the
            // error starts at offset 40, characters 0 to 39 become one batch and the rest is
            // parsed again.
            var statementLength = preferredError.Start.Offset > 0 ? preferredError.Start.Offset : preferredError.End.Offset;
            if (statementLength <= 0)
                throw new SqlParsingException("Error determining statement length");

            var statement = script.Substring(0, statementLength).Trim();
            if (!string.IsNullOrWhiteSpace(statement))
            {
                yield return statement;
            }
            // Each pass cuts at least one character, so the recursion ends.
            var remainder2 = script.Substring(statementLength).TrimStart();
            foreach (var statementPart2 in AddBatchTerminatorsFallback_Part1(remainder2))
            {
                yield return statementPart2;
            }
        }

        /// <summary>
        /// Flattens every parsed batch into its statements' SQL, so each statement becomes its own
        /// batch when the caller joins them with GO.
        /// </summary>
        internal static IEnumerable<string> AddBatchTerminatorsFallback_Part2(string script)
        {
            if (!_sqlParserWorks)
                throw new SqlParsingException("Fast SQL parser self-test failed; falling back to slower parser");
            ParseResult result = Parser.Parse(script);
            if (result.Errors.Any())
            {
                throw new SqlParsingException("Error parsing SQL script", result.Errors.Select(x => x.Message));
            }
            foreach (var batch in result.Script.Batches)
            {
                foreach (var statement in batch.Statements)
                {
                    yield return statement.Sql;
                }
            }
        }

        /// <summary>
        /// Tries the given parser first, then every SqlVersion with the same QuotedIdentifier
        /// setting; the first error-free parse wins. If none succeeds, the first result and its
        /// errors are returned.
        /// </summary>
        internal static TSqlFragment ThisParseActuallyWorks(string script, TSqlParser parser, out IList<ParseError> errors)
        {
            using var sr = new StringReader(script);
            var result = parser.Parse(sr, out errors);
            if (errors.Count == 0) return result;
            foreach (SqlVersion sqlVersion in Enum.GetValues(typeof(SqlVersion)))
            {
                var parser2 = parser.Create(sqlVersion, parser.QuotedIdentifier);
                using var sr2 = new StringReader(script);
                var result2 = parser2.Parse(sr2, out var errors2);
                if (errors2.Count == 0)
                {
                    errors = errors2;
                    return result2;
                }
            }
            return result;
        }

        /// <summary>
        /// With checkForRetry set, a matching CREATE or EXECUTE error returns null and hands that
        /// error back so the caller can insert a separator. Any other error is logged one by one
        /// and thrown with the first message.
        /// </summary>
        internal static TSqlScript ThisParse(string script, TSqlParser parser, bool checkForRetry, out ParseError retryableError)
        {
            retryableError = null;
            var result = ThisParseActuallyWorks(script, parser, out var errors);
            if (errors.Count > 0)
            {
                if (checkForRetry)
                {
                    retryableError = errors.FirstOrDefault(x => x.Number == 46010 && (x.Message.Contains("CREATE") || x.Message.Contains("EXECUTE"))); // 46010 = "Incorrect syntax near '%.*ls'. You may need to set the compatibility level of the current database to a higher value to enable this feature. See help for the SET COMPATIBILITY_LEVEL option of ALTER DATABASE."
                    if (retryableError != null)
                        return null;
                }
                foreach (var error in errors)
                {
                    ExceptionHandler.Log(new Exception($"Parse error: ({error.Line},{error.Column},{error.Offset}) ({error.Number}) {error.Message}"), "AddBatchTerminatorsFallback");
                }
                throw new Exception("Parse error: " + errors[0].Message);
            }
            // Any parse result that is not a TSqlScript is rejected with the concrete type name in
            // the message.
            if (result is not TSqlScript ret1)
                throw new InvalidOperationException("Script parse mismatched type: " + result.GetType().FullName);
            return ret1;
        }

        /// <summary>
        /// Fallback that parses the script with the T-SQL script DOM, inserting a batch separator before
        /// retryable errors a limited number of times, and joins the resulting statements with 'GO'.
        /// </summary>
        private static string AddBatchTerminatorsFallback(this string script)
        {
            // Starts with SQL Server 2022 syntax and quoted identifiers off;
            // ThisParseActuallyWorks may still switch to another version.
            TSqlParser parser = new TSql160Parser(false); // Change the SQL version as needed
            TSqlScript fragment = null;
            // The post-decrement allows ten insertions. On the eleventh retryable error retries
            // are disabled, so the next parse either succeeds or throws, which ends the loop.
            int probablySyntactingErrorDepthLimit = 10;
            bool checkForRetry = true;
            do
            {
                fragment = ThisParse(script, parser, checkForRetry, out var retryable);
                if (retryable != null)
                {
                    if (probablySyntactingErrorDepthLimit-- <= 0)
                    {
                        checkForRetry = false;
                    }
                    else
                    {
                        // Inserting GO at the error offset splits the batch exactly where the
                        // parser rejected the statement.
                        script = script.Insert(retryable.Offset, $"\r\nGO\r\n\r\n");
                    }
                }
            }
            while (fragment == null);
            // Statements are joined with CRLF GO and a final GO is appended, so every statement,
            // including the last, ends its own batch.
            return string.Join("\r\nGO\r\n\r\n", fragment
                .Batches
                .SelectMany((batch, batchIndex) => batch.Statements
                    .Select((statement, statementIndex) =>
                    {
                        // The first statement starts at token 0 so text before it is kept. Every
                        // later statement starts at its own first token, so tokens between
                        // statements, such as comments, are left out.
                        var start = statementIndex == 0 && batchIndex == 0 ? 0 : statement.FirstTokenIndex;
                        return concat(statement.ScriptTokenStream.Skip(start).Take(statement.LastTokenIndex - start + 1)
                            .Select(token => token.Text));
                    })))
                + "\r\nGO";
            string concat(IEnumerable<string> items) => string.Join("", items);
        }
    }
}
