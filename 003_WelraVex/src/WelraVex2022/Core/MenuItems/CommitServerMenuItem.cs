/*
 * Adds an Object Explorer command that commits every eligible database on a SQL Server instance,
 * plus its job server, to version control in one run. After the user confirms, the click handler
 * connects through SMO with the parent node's connection string and opens a progress window. On a
 * worker thread, CommitProgressCallback walks the databases and uses CommitProgressPrepare to keep
 * only those with a loaded version control system and at least one object. CommitProgressQueue
 * then starts one database-level commit per pair, and all commits are awaited together. Each
 * pair's FinalLogType is summarized in the window, and the progress window's cancellation token is
 * honored both during the scan and during the wait.
 */
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Extensions;
using WelraVex.Utils;

namespace WelraVex.MenuItems
{
    /// <summary>
    /// Object menu handler for commit at server.
    /// </summary>
    public class CommitServerMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        /// <summary>
        /// Instantiates the object.
        /// </summary>
        public CommitServerMenuItem()
        {
            // If setting the caption fails, the failure is logged instead of thrown, so creating
            // the handler never fails for that reason.
            try
            {
                Text = "&Commit Entire Instance";
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "CommitServerMenuItem.constructor");
            }
        }

        /// <summary>
        /// Returns the menu item object.
        /// </summary>
        /// <returns>the menu item object</returns>
        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                using (new Logging.TimedLogOperation("CommitServerMenuItem.GetMenuItems"))
                {
                    // Each call builds a new menu item that uses the caption set in the
                    // constructor and wires its Click to this instance.
                    var menu = new ToolStripMenuItem(Text);
                    menu.Click += item_Click;

                    menu.Image = Utils.IconProvider.ToScaledImage(Properties.Resources.ms_BatchCheckIn);
                    menu.ToolTipText = "Start a full-database commit for every database on this server";

                    return new ToolStripItem[] { menu }.ApplyMenuTheme();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "CommitServerMenuItem.GetMenuItems", null, false);

                // If anything fails while building the item, a single disabled placeholder is
                // returned so the menu still renders.
                var errorMenu = new ToolStripMenuItem("Problem connecting; see WelraVex log")
                {
                    Enabled = false
                };
                return new ToolStripItem[] { errorMenu }.ApplyMenuTheme();
            }
        }

        /// <summary>
        /// This is an async void event handler, so every exception from item_Click_Execute must be
        /// caught and logged here, including the one it rethrows after reporting an error in the
        /// window.
        /// </summary>
        private async void item_Click(object sender, EventArgs e)
        {
            try
            {
                await item_Click_Execute();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "CommitServerMenuItem.item_Click");
            }
        }

        private async Task item_Click_Execute()
        {
            Logging.ApplicationLog.Trace("CommitDB", "Server");

            // Any result other than OK, such as Cancel or closing the dialog, ends the command
            // before any server connection is made.
            if (MessageBox.Show("Scanning every database in this SQL Server instance simultaneously will increase server load.  Continue?", "Prepare to unleash the hydra",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.OK)
            {
                Logging.ApplicationLog.Trace("CommitServerDeclined");
                return;
            }
            Logging.ApplicationLog.Trace("CommitServerConfirmed");

            // The SMO server is named after the parent node and given that node's connection
            // string. It is connected before the progress window appears, so a connection failure
            // propagates to item_Click and is logged.
            var server = new Microsoft.SqlServer.Management.Smo.Server(Parent.Name);
            server.ConnectionContext.ConnectionString = Parent.Connection.ConnectionString;
            server.ConnectionContext.Connect();

            // The form returns the cancellation token through its out parameter, and that token is
            // the one the scan and the final wait observe.
            var progressWindow = new Forms.CommitProgressForm("Full Server Instance Commit - " + Parent.Name, out var cancellationToken);

            // Progress<T> captures the synchronization context when it is constructed, so reports
            // made from the worker thread run LogMessage back on the UI thread.
            IProgress<Forms.CommitProgressForm.ProgressLog> progress = new Progress<Forms.CommitProgressForm.ProgressLog>(progressWindow.LogMessage);
            progressWindow.Show();

            var steadyProgress = new Utils.SteadyProgress(progress, cancellationToken);
            progress.Report(new Forms.CommitProgressForm.ProgressLog(Forms.CommitProgressForm.MessageType.Preparing, "Initializing..."));

            try
            {
                // Task.Run keeps the SMO enumeration and the per-database loading off the UI
                // thread, and it unwraps the Task returned by the async lambda.
                var connections = await Task.Run(() => CommitProgressCallback(server, steadyProgress, cancellationToken));

                // An empty list means that no database, and not the job server either, had both a
                // version control system and objects.
                if (connections.Count == 0)
                {
                    Common.ShowErrorMessageBox("No databases in this instance are connected to version control. Please right-click on a database and select \"Connect to Version Control\" to begin.");
                    await progressWindow.Done(new Forms.CommitProgressForm.ProgressLog(Forms.CommitProgressForm.MessageType.Error, "No configured databases"));
                    return;
                }

                List<Task<bool>> tasks;
                // ToList forces Select to call CommitProgressQueue for every pair right here, so
                // all commits start concurrently. This throbber covers only starting them.
                using (steadyProgress.GetConstantThrobber(new(Forms.CommitProgressForm.MessageType.Preparing, "Starting full-database commits... {0}")))
                    tasks = connections.Select(x => CommitProgressQueue(x.Item1, x.Item2)).ToList();

                // The combined wait goes through AbortOnCancellation with the form's token. An
                // OperationCanceledException from this wait or from the scan reaches the cancel
                // branch below.
                using (steadyProgress.GetConstantThrobber(new(Forms.CommitProgressForm.MessageType.Preparing, "Waiting for commits to complete... {0}")))
                    await Task.WhenAll(tasks).AbortOnCancellation(cancellationToken);
                
                var warningsExist = false;
                var errorsExist = false;
                foreach (var connection in connections)
                {
                    // Pairs whose commit left no FinalLogType are not reported. Requiring Count >
                    // 0 ensures Item2[0] exists to supply the database name.
                    if (connection.Item1.FinalLogType is not null && connection.Item2.Count > 0)
                    {
                        if (connection.Item1.FinalLogType is Forms.CommitProgressForm.MessageType.Warning)
                            warningsExist = true;
                        if (connection.Item1.FinalLogType is Forms.CommitProgressForm.MessageType.Error)
                            errorsExist = true;

                        // Maps the outcome to a phrase. For example, a Warning outcome for
                        // database db1 reports "db1 finished with warning(s)". Any type not listed
                        // yields an empty phrase.
                        var word = connection.Item1.FinalLogType switch
                        {
                            Forms.CommitProgressForm.MessageType.Complete => "finished successfully",
                            Forms.CommitProgressForm.MessageType.Warning => "finished with warning(s)",
                            Forms.CommitProgressForm.MessageType.Error => "finished with error(s)",
                            Forms.CommitProgressForm.MessageType.Info => "had no changes",
                            Forms.CommitProgressForm.MessageType.Cancel => "was canceled",
                            _ => ""
                        };
                        progress.Report(new Forms.CommitProgressForm.ProgressLog(connection.Item1.FinalLogType.Value, $"{connection.Item2[0].Database} {word}"));
                    }
                }

                // Errors outrank warnings, so one error among many warnings gives the error
                // summary. The Complete summary appears whenever neither was seen, even if some
                // databases had no changes or were canceled.
                if (errorsExist)
                    await progressWindow.Done(new Forms.CommitProgressForm.ProgressLog(Forms.CommitProgressForm.MessageType.Error, "One or more databases finished with error(s)"));
                else if (warningsExist)
                    await progressWindow.Done(new Forms.CommitProgressForm.ProgressLog(Forms.CommitProgressForm.MessageType.Warning, "One or more databases finished with warning(s)"));
                else
                    await progressWindow.Done(new Forms.CommitProgressForm.ProgressLog(Forms.CommitProgressForm.MessageType.Complete, "All databases report complete"));
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the window with a Cancel entry and is not rethrown, so
                // item_Click logs nothing for it.
                await progressWindow.Done(new Forms.CommitProgressForm.ProgressLog(Forms.CommitProgressForm.MessageType.Cancel, "Operation canceled"));
            }
            catch (Exception ex)
            {
                // Any other failure is shown in the window using the exception message, then
                // rethrown so item_Click logs it.
                await progressWindow.Done(new Forms.CommitProgressForm.ProgressLog(Forms.CommitProgressForm.MessageType.Error, ex.Message));
                throw;
            }
        }

        /// <summary>
        /// Returns a new instance with the default caption; no state is copied.
        /// </summary>
        public override object Clone()
        {
            return new CommitServerMenuItem();
        }

        /// <summary>
        /// Left empty; the command runs through the Click handler attached in GetMenuItems.
        /// </summary>
        protected override void Invoke()
        {
        }

        /// <summary>
        /// Retrieves information about a single <see cref="Microsoft.SqlServer.Management.Smo.Database"/>.
        /// </summary>
        /// <param name="urn">SMO <see cref="Microsoft.SqlServer.Management.Sdk.Sfc.Urn"/></param>
        /// <param name="objectType"><see cref="Framework.ObjectContextMenuGroup"/></param>
        /// <returns>Two-tuple of connected <see cref="VCS.VersionControlSystem"/> and <see cref="Database.DBObject"/>s, or null if not connected or empty.</returns>
        private async Task<(VCS.VersionControlSystem, List<Database.DBObject>)?> CommitProgressPrepare(Microsoft.SqlServer.Management.Sdk.Sfc.Urn urn, Framework.ObjectContextMenuGroup objectType)
        {
            // If no version control system loads for the database, this returns null before any
            // objects are read.
            var databaseContext = Database.DatabaseContext.Load(urn, Parent.Connection.ConnectionString);
            var vcs = VCS.VersionControlSystem.Load(databaseContext, false);
            if (vcs is null)
                return null;

            var data = await Database.DBObject.LoadAsync(objectType, Parent.Connection.ConnectionString, databaseContext);
            // A database with no loaded objects also returns null, so callers only ever receive
            // pairs with at least one object.
            if (data.Count == 0)
                return null;

            return (vcs!, data);
        }

        /// <summary>
        /// Commits a full database.
        /// </summary>
        /// <param name="vcs"><see cref="VCS.VersionControlSystem"/></param>
        /// <param name="data">List of <see cref="Database.DBObject"/>s.</param>
        internal static async Task<bool> CommitProgressQueue(VCS.VersionControlSystem vcs, List<Database.DBObject> data)
        {
            // Returns false without committing when there is nothing to do. True only means
            // CommitAsync completed without throwing; the summary reads FinalLogType rather than
            // this value.
            if (data.Count == 0 || vcs is null)
                return false;

            await vcs.CommitAsync(data, VCS.VersionControlSystem.CommitContext_Type.Database, VCS.VersionControlSystem.CommitWorkflowMode.Commit);
            return true;
        }

        /// <summary>
        /// Iterates over all databases in an instance.
        /// </summary>
        /// <returns>A list of two-tuples of eligible <see cref="VCS.VersionControlSystem"/>s and <see cref="Database.DBObject"/>s.</returns>
        /// <param name="server">SMO <see cref="Microsoft.SqlServer.Management.Smo.Server"/></param>
        /// <param name="steadyProgress">Steady progress utility to avoid spamming the event uselessly.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        private async Task<List<(VCS.VersionControlSystem, List<Database.DBObject>)>> CommitProgressCallback(Microsoft.SqlServer.Management.Smo.Server server, Utils.SteadyProgress steadyProgress, System.Threading.CancellationToken cancellationToken)
        {
            List<(VCS.VersionControlSystem, List<Database.DBObject>)> connections = new();

            // Databases are loaded one after another, not in parallel.
            foreach (Microsoft.SqlServer.Management.Smo.Database database in server.Databases.Cast<Microsoft.SqlServer.Management.Smo.Database>())
            {
                // System databases are skipped.
                if (database.IsSystemObject)
                    continue;

                // Only databases in the Existing state with status Normal or AutoClosed pass this
                // check. For example, an Offline database fails both status comparisons and is
                // skipped.
                if (database.State != Microsoft.SqlServer.Management.Smo.SqlSmoState.Existing
                    || (database.Status != Microsoft.SqlServer.Management.Smo.DatabaseStatus.Normal
                    && database.Status != Microsoft.SqlServer.Management.Smo.DatabaseStatus.AutoClosed))
                {
                    continue;
                }

                // The token is checked before each database, so cancelling stops the scan between
                // databases rather than during a load.
                cancellationToken.ThrowIfCancellationRequested();
                // The using declaration disposes the throbber at the end of each iteration, so
                // each "Loading ..." message lasts only for that database.
                using var throbber = steadyProgress.GetConstantThrobber(new(Forms.CommitProgressForm.MessageType.Preparing, "Loading " + database.Name + "... {0}"));
                var result = await CommitProgressPrepare(database.Urn, Framework.ObjectContextMenuGroup.Database);
                if (result is not null)
                    connections.Add(result.Value);
            }
            // The job server is added as one more pair, built from JobFolder objects. An
            // UnsupportedFeatureException anywhere in this step skips only the job server, and the
            // database pairs are still returned.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (server.JobServer is not null)
                {
                    using var throbber = steadyProgress.GetConstantThrobber(new(Forms.CommitProgressForm.MessageType.Preparing, "Loading Job Server... {0}"));
                    var result = await CommitProgressPrepare(server.JobServer.Urn, Framework.ObjectContextMenuGroup.JobFolder);
                    if (result is not null)
                        connections.Add(result.Value);
                }
            }
            catch (Microsoft.SqlServer.Management.Smo.UnsupportedFeatureException)
            {
                // Unsupported feature; skip this step
            }

            return connections;
        }
    }
}
