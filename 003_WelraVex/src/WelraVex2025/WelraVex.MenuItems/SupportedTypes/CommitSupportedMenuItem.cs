/*
 * Offers a Commit context menu entry on Object Explorer nodes for single database objects and for
 * folders of objects, and hides it on system objects and excluded security objects. GetMenuItems
 * decides whether the entry is shown and picks its icon from the node's URN type. On click the
 * handler builds a DBObject list: one entry for an object node, or all objects of the
 * ObjectContextMenuGroup that matches a folder. It then adds static data tables through
 * VersionControlSystem.IncludeStaticDataTables and passes the list to the Commit workflow. The
 * connection settings and the version control instance come from the first object's database
 * context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Framework;
using Microsoft.SqlServer.Management.Sdk.Sfc;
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
    /// Context menu item on database object types supported by version control
    /// that provides the ability to commit them to source control.
    /// </summary>
    public class CommitSupportedMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        /// <summary>
        /// Class constructor.
        /// </summary>
        public CommitSupportedMenuItem()
        {
            try
            {
                // The caption is fixed; the ampersand makes C the access key.
                this.Text = "&Commit";
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(CommitSupportedMenuItem) + ".constructor");
            }
        }

        /// <summary>
        /// Get the context menu. The item is not shown on system objects
        /// and excluded security objects.
        /// </summary>
        /// <returns></returns>
        public ToolStripItem[] GetMenuItems()
        {
            try
            {
                using (var op = new TimedLogOperation(nameof(CommitSupportedMenuItem) + ".GetMenuItems"))
                {
                    // An empty array means no entry appears at all for these nodes, not even a
                    // disabled one.
                    if (DBObject.IsSystemObject(this) || DBObject.IsExcludedSecurityObject(this))
                    {
                        //Not to show the commit for system and excluded security objects
                        return new ToolStripItem[0];
                    }
                    else
                    {
                        var commitItem = new ToolStripMenuItem(Text);
                        commitItem.Click += item_Click;
                        // The node's NavigationContext is parsed as an SFC Urn; a Type of "Folder"
                        // gets the batch icon and any other node gets the single-item icon.
                        var nodeUrn = new Urn(((INodeContext)Parent).NavigationContext);
                        if (nodeUrn.Type.Equals("Folder"))
                        {
                            commitItem.Image = IconProvider.ToScaledImage(Resources.ms_BatchCheckIn);
                        }
                        else
                        {
                            commitItem.Image = IconProvider.ToScaledImage(Resources.ms_CheckInItem);
                        }
                        commitItem.ToolTipText = "Save this object's script to version control";
                        return new ToolStripItem[] { commitItem }.ApplyMenuTheme();
                    }
                }
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(CommitSupportedMenuItem) + ".GetMenuItems");
                // On failure a single disabled item is shown, so the cause can be found in the
                // log.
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
            // Exceptions escaping this async void handler would be raised on the UI thread, so
            // they are logged here along with the node's connection string.
            try
            {
                await item_Click_Execute();
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(CommitSupportedMenuItem) + ".item_Click", ((INodeContext)this.Parent).Connection.ConnectionString);
            }
        }

        private async Task item_Click_Execute()
        {
            // The same Urn Type test as in GetMenuItems decides between committing a folder and
            // committing a single object.
            var nodeUrn = new Urn(((INodeContext)this.Parent).NavigationContext);
            var objectList = default(System.Collections.Generic.List<DBObject>);
            var commitContext = default(VersionControlSystem.CommitContext_Type);

            if (nodeUrn.Type.Equals("Folder"))
            {
                ApplicationLog.Trace("CommitFolder");
                commitContext = VersionControlSystem.CommitContext_Type.Type;
                // Container names are matched before the Urn's Type attribute, so
                // DatabaseSecurity, Roles and DatabaseRoles containers map directly. For functions
                // the attribute is split on '[': the text before the first '[' must be
                // UserDefinedFunction, and the text after the last '[' is checked for "1" before
                // "2", so a part holding both maps to the scalar folder. Any unmatched value
                // throws NotImplementedException, which item_Click logs, and nothing is committed.
                var objectContextGroup = Parent.InvariantName switch
                {
                    "DatabaseSecurity" => ObjectContextMenuGroup.SecurityFolder,
                    "Roles" => ObjectContextMenuGroup.RoleFolder,
                    "DatabaseRoles" => ObjectContextMenuGroup.RoleFolder,
                    _ => nodeUrn.GetAttribute("Type") switch
                    {
                        "Table" => ObjectContextMenuGroup.TableFolder,
                        "View" => ObjectContextMenuGroup.ViewFolder,
                        "StoredProcedure" => ObjectContextMenuGroup.ProcedureFolder,
                        "Sequence" => ObjectContextMenuGroup.SequenceFolder,
                        "Synonym" => ObjectContextMenuGroup.SynonymFolder,
                        "User" => ObjectContextMenuGroup.UserFolder,
                        "Role" => ObjectContextMenuGroup.RoleFolder,
                        "Schema" => ObjectContextMenuGroup.SchemaFolder,
                        "UserDefinedTableType" => ObjectContextMenuGroup.UserDefinedTableTypeFolder,
                        "UserDefinedDataType" => ObjectContextMenuGroup.UserDefinedDataTypeFolder,
                        "DdlTrigger" => ObjectContextMenuGroup.DdlTriggerFolder,
                        "SqlAssembly" => ObjectContextMenuGroup.SqlAssemblyFolder,
                        "Job" => ObjectContextMenuGroup.JobFolder,
                        var type when type?.Split('[')[0] == "UserDefinedFunction" && type.Split('[').Last().Contains("1") => ObjectContextMenuGroup.FunctionFolderScalar,
                        var type when type?.Split('[')[0] == "UserDefinedFunction" && type.Split('[').Last().Contains("2") => ObjectContextMenuGroup.FunctionFolderTable,
                        _ => throw new NotImplementedException("Folder type not recognized: " + nodeUrn.GetAttribute("Type"))
                    }
                };

                // Loads every object of the chosen group using the node's connection string and
                // database context.
                objectList = await DBObject.LoadAsync(objectContextGroup, ((INodeContext)Parent).Connection.ConnectionString, Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context));
            }
            else
            {
                ApplicationLog.Trace("CommitItem");
                // The single-object case builds one DBObject from the node's Urn, its connection
                // string, the parent node's Urn and the navigation database context. Because that
                // list always has one entry, the empty check below can only stop the folder case.
                commitContext = VersionControlSystem.CommitContext_Type.Item;
                objectList = new System.Collections.Generic.List<DBObject>()
                {
                    new DBObject (nodeUrn, ((INodeContext)this.Parent).Connection.ConnectionString, new Urn(((INodeContext)this.Parent.Parent).NavigationContext), Parent.GetDatabaseContext(DatabaseContext.Context_Type.NavigationContext))
                };
            }

            if (objectList.Count == 0)
            {
                Common.ShowInfoMessageBox("No objects found under selected folder");
                return;
            }

            // The first object stands for the whole list when loading connection settings and
            // version control.
            var connection = ConnectionInfo.Load(objectList[0].DatabaseContext);

            //Check if should include static data tables to the folder list
            VersionControlSystem.IncludeStaticDataTables(objectList, connection);
            // autoConfig is passed as true; a null result ends the click without committing.
            var vcs = VersionControlSystem.Load(objectList[0].DatabaseContext, autoConfig: true);
            if (vcs != null)
            {
                // This always runs the Commit workflow with the Type or Item context chosen above.
                await vcs.CommitAsync(objectList, commitContext, VersionControlSystem.CommitWorkflowMode.Commit);
            }
        }

        /// <summary>
        /// Returns a fresh instance; the constructor sets the caption again.
        /// </summary>
        public override object Clone() => new CommitSupportedMenuItem();

        /// <summary>
        /// Does nothing; the work runs from the Click handler of the item that GetMenuItems builds.
        /// </summary>
        protected override void Invoke()
        {
        }
    }
}
