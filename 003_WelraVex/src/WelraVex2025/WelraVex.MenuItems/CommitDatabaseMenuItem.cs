/*
 * Adds Object Explorer context menu entries that send a whole database, or all jobs when
 * Common.IsSqlJob says the node is a jobs node, through the version control workflow. The base
 * class takes its caption, tooltip, icon and workflow mode from virtual properties.
 * ScanDatabaseMenuItem overrides only those properties, so it reuses the same menu-building and
 * click path to run the Scan workflow instead of Commit. A click loads the node's objects through
 * DBObject.LoadAsync and passes them to the VersionControlSystem loaded for the node's database
 * context. Exceptions are logged through ExceptionHandler and are not rethrown.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Framework;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Logging;
using WelraVex.Properties;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems
{
    /// <summary>
    /// Context menu handler for SQL Server Database nodes.
    /// </summary>
    public class CommitDatabaseMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        /// <summary>
        /// These are filled once in the constructor from the virtual properties, so a subclass's
        /// overrides decide them; GetMenuItems chooses between the two captions on each call.
        /// </summary>
        private readonly string defaultMenuText;
        private readonly string defaultJobMenuText;
        private readonly string defaultToolTipText;

        /// <summary>
        /// C# sends virtual calls made in a base constructor to the most derived override, so
        /// ScanDatabaseMenuItem gets its own captions here; if reading them throws, the error is
        /// logged and the fields stay null.
        /// </summary>
        public CommitDatabaseMenuItem()
        {
            try
            {
                defaultMenuText = MenuText;
                defaultJobMenuText = JobMenuText;
                defaultToolTipText = MenuToolTipText;
                this.Text = defaultMenuText;
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(CommitDatabaseMenuItem) + ".constructor");
            }
        }

        /// <summary>
        /// Builds the menu item for the selected database or jobs node.
        /// </summary>
        /// <returns></returns>
        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                using (var op = new TimedLogOperation(nameof(CommitDatabaseMenuItem) + ".GetMenuItems"))
                {
                    // Set text dynamically based on selected node
                    this.Text = defaultMenuText;
                    // Text was reset to the database caption just above, so a jobs node seen on an
                    // earlier call cannot leave the job caption on a database node.
                    if (Common.IsSqlJob((INodeContext)this.Parent))
                    {
                        this.Text = defaultJobMenuText;
                    }

                    var item1 = new ToolStripMenuItem(this.Text)
                    {
                        ToolTipText = defaultToolTipText
                    };

                    item1.Click += item_Click;
                    item1.Image = IconProvider.ToScaledImage(MenuIcon);
                    // Returns a single themed item whose click runs the workflow chosen by
                    // WorkflowMode.
                    return new ToolStripItem[] { item1 }.ApplyMenuTheme();
                }
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(CommitDatabaseMenuItem) + ".GetMenuItems");
                // On failure a single disabled item is shown, so the menu still shows an entry and
                // the cause is left in the log.
                var item = new ToolStripMenuItem("Problem connecting; see WelraVex log");
                item.Enabled = false;
                return new ToolStripItem[] { item }.ApplyMenuTheme();
            }
        }

        /// <summary>
        /// The actual menu item that is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void item_Click(object sender, EventArgs e)
        {
            // Exceptions that escape an async void event handler are raised on the UI thread, so
            // every failure is caught here and logged along with the node's connection string.
            try
            {
                await item_Click_Execute();
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(CommitDatabaseMenuItem) + ".item_Click", ((INodeContext)this.Parent).Connection.ConnectionString);
            }
        }

        private async Task item_Click_Execute()
        {
            // Passing the virtual WorkflowMode lets one click path commit for this class and scan
            // for ScanDatabaseMenuItem.
            await ExecuteCommitAsync(WorkflowMode);
        }

        /// <summary>
        /// Executes database commit or scan workflow based on the current menu item mode.
        /// </summary>
        private protected async Task ExecuteCommitAsync(VersionControlSystem.CommitWorkflowMode workflowMode)
        {
            ApplicationLog.Trace("CommitDB");
            // These defaults apply to a database node; a jobs node switches the load group to
            // JobFolder and keeps the Database commit context.
            var objectGroup = ObjectContextMenuGroup.Database;
            var commitContext = VersionControlSystem.CommitContext_Type.Database;

            if (Common.IsSqlJob((INodeContext)this.Parent))
            {
                objectGroup = ObjectContextMenuGroup.JobFolder;
                commitContext = VersionControlSystem.CommitContext_Type.Database;
            }

            var objectList = await DBObject.LoadAsync(objectGroup, ((INodeContext)this.Parent).Connection.ConnectionString, Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context));

            // If the load finds nothing, the user gets an info message and version control is
            // never loaded.
            if (objectList.Count == 0)
            {
                Common.ShowInfoMessageBox("No schema objects found in selected database");
                return;
            }

            // autoConfig is passed as true; when the call returns null the method ends and nothing
            // is committed or scanned.
            var vcs = VersionControlSystem.Load(Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context), autoConfig: true);
            if (vcs != null)
            {
                await vcs.CommitAsync(objectList, commitContext, workflowMode);
            }
        }

        /// <summary>
        /// Returns a fresh instance with no copied state; its constructor reads the default
        /// captions again.
        /// </summary>
        public override object Clone() => new CommitDatabaseMenuItem();

        /// <summary>
        /// Does nothing; the work runs from the Click handler of the items that GetMenuItems
        /// builds.
        /// </summary>
        protected override void Invoke()
        {
        }

        /// <summary>
        /// The ampersand marks the WinForms access key in each caption.
        /// </summary>
        protected virtual string MenuText => "&Commit Entire Database";
        protected virtual string JobMenuText => "&Commit All Jobs";
        protected virtual string MenuToolTipText => "Save everything to version control";
        protected virtual VersionControlSystem.CommitWorkflowMode WorkflowMode => VersionControlSystem.CommitWorkflowMode.Commit;
        protected virtual System.Drawing.Icon MenuIcon => Resources.ms_BatchCheckIn;
    }

    /// <summary>
    /// Context menu handler for scanning database objects against source control.
    /// </summary>
    public class ScanDatabaseMenuItem : CommitDatabaseMenuItem
    {
        protected override string MenuText => "&Scan for Uncommitted Changes";
        protected override string JobMenuText => "&Scan Jobs for Uncommitted C&hanges";
        protected override string MenuToolTipText => "Compare the database to the repository to find uncommitted changes";
        protected override VersionControlSystem.CommitWorkflowMode WorkflowMode => VersionControlSystem.CommitWorkflowMode.Scan;
        protected override System.Drawing.Icon MenuIcon => Resources.ms_DatabaseScan;

        /// <summary>
        /// Must be overridden, otherwise the inherited Clone would return a CommitDatabaseMenuItem
        /// and the copy would lose the scan behaviour.
        /// </summary>
        public override object Clone() => new ScanDatabaseMenuItem();
    }
}
