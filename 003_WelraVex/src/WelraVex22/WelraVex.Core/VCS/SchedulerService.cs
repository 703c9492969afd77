/*
 * Periodically finds scheduled commits that are due and starts them. Start creates one timer. On
 * each tick the handler first scans, on a pool thread, the schedule snapshot against the open
 * server connections and their databases, building a CommitInfo for each eligible database. It
 * then runs all those commits concurrently and awaits them. Each commit loads its connection info,
 * version control system and objects, advances the next scheduled time and starts the commit. The
 * timer field is the only shared state, and scan outcomes and per-commit failures are logged
 * rather than thrown.
 */
using WelraVex.Framework;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelraVex.Database;
using WelraVex.Utils;
using WelraVex.Logging;

namespace WelraVex.VCS
{
    internal static class SchedulerService
    {
        /// <summary>
        /// Null while stopped; Start and Stop use this null check as their only running flag.
        /// </summary>
        private static InterlockedTimer _timer;

        // Check for scheduled commits every 5 minutes.
        private const int CHECK_INTERVAL_MS = 300000;

        /// <summary>
        /// Start the scheduler timer. Safe to call multiple times (no-op if already running).
        /// </summary>
        public static void Start()
        {
            // A second call while running returns here, so the first timer keeps its interval and
            // handler.
            if (_timer != null) return;

            _timer = new InterlockedTimer(CHECK_INTERVAL_MS, HandleTimerTick);
            _timer.Start();

            ApplicationLog.Debug("SchedulerStarted", LogPropertyBag.Create(("IntervalMs", CHECK_INTERVAL_MS)));
        }

        /// <summary>
        /// Stop the scheduler timer and release resources.
        /// </summary>
        public static void Stop()
        {
            if (_timer == null) return;

            _timer.Dispose();
            // Clearing the field after Dispose lets a later Start create a new timer instead of
            // returning early on the disposed one.
            _timer = null;

            ApplicationLog.Debug("SchedulerStopped");
        }

        /// <summary>
        /// Timer callback — scans all databases for due scheduled commits,
        /// then runs them in parallel and waits for all of them to finish.
        /// </summary>
        private static async Task HandleTimerTick()
        {
            // The scan enumerates SMO databases and loads contexts synchronously, so it is moved
            // onto a pool thread rather than run inline in the tick handler.
            var commits = await Task.Run(() => ScanForScheduledCommits());
            if (commits.Count == 0)
                return;

            ApplicationLog.Debug("SchedulerFiring", LogPropertyBag.Create(("Count", commits.Count)));

            // Fire all commits in parallel and await them all.
            await Task.WhenAll(commits.Select(async data =>
            {
                // Each commit catches its own exception, so one failing database does not fault
                // Task.WhenAll and the other commits still complete.
                try
                {
                    await RunScheduledCommit(data.DbContext, data.ConnectionString, data.IsSqlJob);
                }
                catch (Exception ex)
                {
                    // The error entry carries only the exception type and stack trace; the
                    // database name and message go to the debug entry below.
                    ApplicationLog.Error("SchedulerCommitError", LogPropertyBag.Create(("ExceptionType", ex.GetType().FullName), ("StackTrace", ex.StackTrace), ("Info", "Scheduled commit failed for a database. Set log level to Debug for details.")));
                    ApplicationLog.Debug("SchedulerCommitErrorDetail", LogPropertyBag.Create(("Database", data.DbContext.DatabaseName), ("ExceptionMessage", ex.Message)));
                }
            }));
        }

        /// <summary>
        /// Everything the commit-running phase needs, captured once per commit during the scan.
        /// </summary>
        private class CommitInfo
        {
            /// <summary>
            /// Context loaded during the scan from the database's URN and the server connection it
            /// was found on.
            /// </summary>
            public DatabaseContext DbContext { get; set; }
            /// <summary>
            /// Connection string of that server connection, reused when the commit loads its
            /// objects.
            /// </summary>
            public string ConnectionString { get; set; }
            /// <summary>
            /// Selects the job folder rather than the database group when the commit loads objects.
            /// </summary>
            public bool IsSqlJob { get; set; }
        }

        /// <summary>
        /// Takes the due entries from the schedule snapshot and, for each database found on an
        /// open server connection, returns the data needed to run its commit.
        /// Must run on a background thread because of DB connections.
        /// </summary>
        private static List<CommitInfo> ScanForScheduledCommits()
        {
            var result = new List<CommitInfo>();

            // The snapshot gives the count of configured schedules and the due entries, each a
            // pair of server name (Item1) and database name (Item2).
            var (scheduledCount, due) = ConnectionInfo.GetScheduleSnapshot();
            var pending = due.Count;

            // Idle branch: nothing due.
            if (pending == 0)
            {
                // Returns an empty list, so the tick handler ends without logging a firing.
                ApplicationLog.Trace("SchedulerTick", LogPropertyBag.Create(("State", "Idle"), ("Configured", scheduledCount), ("Due", 0)));
                return result;
            }

            // Group active server connections by server name so we can operate per-server.
            var serverConnections = DatabaseContext.ServerConnections
                .GroupBy(kvp => kvp.Key ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(kvp => kvp.Value).ToList(), StringComparer.OrdinalIgnoreCase);

            // Names of servers with an open connection, sorted case-insensitively, used only in
            // the orphan debug entry; a null key becomes an empty string, as in the grouping
            // above.
            var serverNames = DatabaseContext.ServerConnections
                .Where(kvp => kvp.Value != null && kvp.Value.IsOpen)
                .Select(kvp => kvp.Key ?? string.Empty)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Resolve an open connection for each server that has due databases.
            var preResolvedServers = new Dictionary<string, (ServerConnection Conn, List<string> DueDBs)>(StringComparer.OrdinalIgnoreCase);
            // Due schedules whose server has no open connection.
            var orphanedSchedules = new List<string>();

            // Due entries are grouped case-insensitively by server, so "SRV" and "srv" share one
            // connection lookup and one list of due databases.
            foreach (var serverGroup in due.GroupBy(x => x.Item1, StringComparer.OrdinalIgnoreCase))
            {
                var serverName = serverGroup.Key;
                ServerConnection resolvedConn = null;
                // Only the first open connection for a server is used; a server with only closed
                // or null connections is treated like an absent one.
                if (serverConnections.TryGetValue(serverName, out var serverConns))
                    resolvedConn = serverConns.FirstOrDefault(c => c != null && c.IsOpen);

                if (resolvedConn != null)
                {
                    preResolvedServers[serverName] = (resolvedConn, serverGroup.Select(d => d.Item2).ToList());
                }
                else
                {
                    // Each entry of a server without an open connection is recorded as
                    // server.database for the log entries and gets no commit this tick.
                    foreach (var data in serverGroup)
                        orphanedSchedules.Add($"{data.Item1}.{data.Item2}");
                }
            }

            if (orphanedSchedules.Count > 0)
            {
                ApplicationLog.Warn("SchedulerOrphanedSchedules", LogPropertyBag.Create(("Count", orphanedSchedules.Count), ("Info", "Scheduled commit(s) could not run — server connection(s) not open. Set log level to Debug for details.")));
                ApplicationLog.Debug("SchedulerOrphanedSchedulesDetail", LogPropertyBag.Create(("Orphans", string.Join(", ", orphanedSchedules)), ("OpenServers", string.Join(", ", serverNames))));
            }

            // Totals for the final trace entry: matched counts de-duplicated due databases, ready
            // counts queued commits, skipped counts system or non-operational databases, missing
            // counts due names not found on the server, and errored counts scan failures.
            int matched = 0, ready = 0, skippedErrorScan = 0, skippedMissing = 0, erroredScan = 0;

            var skippedDBs = new List<string>();
            var missingDBs = new List<string>();

            foreach (var server in preResolvedServers)
            {
                string serverName = server.Key;
                ServerConnection conn = server.Value.Conn;
                // Duplicate due entries collapse here, so two entries for "Sales" and "sales" add
                // 1 to matched and yield at most one commit.
                var scheduledDBs = new HashSet<string>(server.Value.DueDBs, StringComparer.OrdinalIgnoreCase);
                var seenDBs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                matched += scheduledDBs.Count;

                // Per-server counts are added to the totals only at the end of the try or in the
                // catch, so a server-level failure can work out how many of its databases were
                // never handled.
                int serverReady = 0, serverSkippedError = 0, serverErrored = 0;
                try
                {
                    var server_ = new Server(conn);

                    // Only databases whose names are in the due set are examined, and that match
                    // is case-insensitive through the set's comparer.
                    foreach (var db in SMOOperations.SmoChildren<Microsoft.SqlServer.Management.Smo.Database>(server_, "Databases").Where(db => scheduledDBs.Contains(db.Name)))
                    {
                        seenDBs.Add(db.Name);
                        try
                        {
                            string skeletonState = null;
                            // System databases are skipped and not queued. So are databases whose
                            // SMO state is not Existing, or whose status is neither Normal nor the
                            // raw value 0x200.
                            if (db.IsSystemObject)
                            {
                                skeletonState = "SystemObject";
                            }
                            else if (db.State != SqlSmoState.Existing || (db.Status != DatabaseStatus.Normal && (int)db.Status != 0x200))
                            {
                                skeletonState = "NotOperational";
                            }

                            if (skeletonState != null)
                            {
                                serverSkippedError++;
                                skippedDBs.Add(string.Concat(serverName, ".", db.Name, "=", skeletonState));
                                continue;
                            }

                            // Because the context is loaded during the scan, a failure here counts
                            // as a database scan error, not as a commit error.
                            var dbContext = DatabaseContext.Load(db.Urn, conn.ConnectionString, conn);

                            var isSqlJob = Common.IsSqlJob(db.Urn);

                            // Queue the commit for parallel execution
                            result.Add(new CommitInfo
                            {
                                DbContext = dbContext,
                                ConnectionString = conn.ConnectionString,
                                IsSqlJob = isSqlJob
                            });
                            serverReady++;
                        }
                        catch (Exception ex)
                        {
                            // A failure for one database is counted and logged, and enumeration
                            // moves on to the next database on the same server.
                            serverErrored++;
                            ApplicationLog.Error("SchedulerScanError", LogPropertyBag.Create(("Scope", "Database"), ("ExceptionType", ex.GetType().FullName), ("StackTrace", ex.StackTrace), ("Info", "Failed to scan a scheduled database. Set log level to Debug for details.")));
                            ApplicationLog.Debug("SchedulerScanErrorDetail", LogPropertyBag.Create(("Scope", "Database"), ("Server", serverName), ("Database", db.Name), ("ExceptionMessage", ex.Message)));
                        }
                    }

                    // Every scheduled DB that was not found on this server.
                    foreach (var dbName in scheduledDBs)
                    {
                        if (!seenDBs.Contains(dbName))
                            missingDBs.Add(string.Concat(serverName, ".", dbName));
                    }
                    // Example: due {A, B, C} with only A and B found gives one missing database;
                    // the floor at zero keeps the total from decreasing.
                    int missingThisServer = scheduledDBs.Count - seenDBs.Count;
                    if (missingThisServer < 0) missingThisServer = 0;

                    ready += serverReady;
                    skippedErrorScan += serverSkippedError;
                    skippedMissing += missingThisServer;
                    erroredScan += serverErrored;
                }
                catch (Exception ex)
                {
                    // Server-level enumeration itself raised: the unaccounted due DBs count as errored.
                    int residual = scheduledDBs.Count - (serverReady + serverSkippedError + serverErrored);
                    // Example: four due databases, one queued and one skipped before the server
                    // call threw, gives a residual of 4 − 2 = 2, which is added to errored. No
                    // missing count is recorded for such a server.
                    if (residual < 0) residual = 0;
                    serverErrored += residual;
                    ready += serverReady;
                    skippedErrorScan += serverSkippedError;
                    erroredScan += serverErrored;

                    ApplicationLog.Error("SchedulerScanError", LogPropertyBag.Create(("Scope", "Server"), ("ExceptionType", ex.GetType().FullName), ("StackTrace", ex.StackTrace), ("Info", "Failed to scan a scheduled server. Set log level to Debug for details.")));
                    ApplicationLog.Debug("SchedulerScanErrorDetail", LogPropertyBag.Create(("Scope", "Server"), ("Server", serverName), ("ExceptionMessage", ex.Message)));
                }
            }

            // Detail lists are logged only at debug level, and only when their counts are nonzero.
            if (skippedErrorScan > 0) ApplicationLog.Debug("SchedulerSkippedDetail", LogPropertyBag.Create(("Skipped", string.Join(", ", skippedDBs))));
            if (skippedMissing > 0) ApplicationLog.Debug("SchedulerMissingDetail", LogPropertyBag.Create(("Missing", string.Join(", ", missingDBs))));

            // Skipped and missing databases leave the tick Clean; only orphaned schedules or scan
            // errors mark it Anomalous.
            string tickState = orphanedSchedules.Count > 0 || erroredScan > 0 ? "Anomalous" : "Clean";
            ApplicationLog.Trace("SchedulerTick", LogPropertyBag.Create(("State", tickState), ("Configured", scheduledCount), ("Due", due.Count), ("Matched", matched), ("Orphaned", orphanedSchedules.Count), ("Ready", ready), ("Skipped", skippedErrorScan), ("Missing", skippedMissing), ("Errored", erroredScan)));

            // The list can be empty even with due entries, for example when every due server is
            // orphaned, and the tick handler then returns early.
            return result;
        }

        /// <summary>
        /// Runs one scheduled commit: loads the connection info, the version control system and
        /// the database objects, advances the next scheduled commit time and starts the commit.
        /// </summary>
        private static async Task RunScheduledCommit(DatabaseContext dbContext, string connectionString, bool isSqlJob)
        {
            // A missing connection info or version control configuration ends the commit with a
            // warning and leaves the next scheduled time unchanged.
            ConnectionInfo connInfo = ConnectionInfo.Load(dbContext);

            if (connInfo == null)
            {
                EmitCommitSkipped(dbContext, "MissingConnectionInfo", "connection info missing");
                return;
            }

            VersionControlSystem vcs = VersionControlSystem.Load(dbContext, false);

            if (vcs == null)
            {
                EmitCommitSkipped(dbContext, "MissingVcsConfiguration", "version control system not configured");
                return;
            }

            // Objects come from the job folder when the scan flagged the database as a SQL job,
            // otherwise from the database group, using the scan's connection string.
            var objects = await WelraVex.Database.DBObject.LoadAsync(isSqlJob ? Framework.ObjectContextMenuGroup.JobFolder : Framework.ObjectContextMenuGroup.Database, connectionString, dbContext);

            // An empty object list is logged only at debug level and, like the other skips, leaves
            // the next scheduled time unchanged.
            if (objects.Count == 0)
            {
                ApplicationLog.Debug("SchedulerCommitSkippedDetail", LogPropertyBag.Create(("Server", dbContext.BaseComponentName), ("Database", dbContext.DatabaseName), ("Reason", "NoSchemaObjects")));
                return;
            }

            // Server and database names appear in this info entry only as hexadecimal string hash
            // codes; the plain names are kept to debug entries.
            ApplicationLog.Info("ScheduledCommitStart", LogPropertyBag.Create(("Server", dbContext.BaseComponentName.GetHashCode().ToString("x")), ("DB", dbContext.DatabaseName.GetHashCode().ToString("x"))));

            // The schedule is advanced before the commit starts, so a commit that then throws
            // still moves it forward, and the exception reaches the per-commit catch in the tick
            // handler.
            connInfo.SetNextScheduledCommitTime();

            await vcs.StartScheduledCommitAsync(objects);
        }

        /// <summary>
        /// Writes the reason code at warning level without any names, and the server and database
        /// names together with the code at debug level.
        /// </summary>
        private static void EmitCommitSkipped(DatabaseContext dbContext, string reason, string humanReason)
        {
            ApplicationLog.Warn("SchedulerCommitSkipped", LogPropertyBag.Create(("Reason", reason), ("Info", "Scheduled commit skipped — " + humanReason + ". Set log level to Debug for details.")));
            ApplicationLog.Debug("SchedulerCommitSkippedDetail", LogPropertyBag.Create(("Server", dbContext.BaseComponentName), ("Database", dbContext.DatabaseName), ("Reason", reason)));
        }
    }
}
