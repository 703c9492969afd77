/*
 * Adds a "View History" entry to Object Explorer that opens the history window for a database, the
 * job server, or a single object. GetMenuItems hides the entry for system objects and excluded
 * security objects. It enables the entry only when connection info loads and the repository type
 * is Git, AzureGit or TFS. On click, History_Click derives the context from the node's URN type,
 * builds the scope objects for a single item, and passes the form a callback that commits that
 * scope when the form invokes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems
{
    /// <summary>
    /// Object menu handler for view history.
    /// </summary>
    public class HistoryMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        public HistoryMenuItem()
        {
            try
            {
                Text = "View &History";
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "HistoryMenuItem.constructor");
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
                using (new Logging.TimedLogOperation("HistoryMenuItem.GetMenuItems"))
                {
                    // Returning an empty array removes the entry entirely, unlike the disabled
                    // entry shown for unsupported repository types.
                    if (Database.DBObject.IsSystemObject(this) || Database.DBObject.IsExcludedSecurityObject(this))
                        return Array.Empty<ToolStripItem>();

                    // Connection info is read from the node that the menu handler targets.
                    var connInfo = ConnectionInfo.Load(((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext());
                    var menu = new ToolStripMenuItem(Text);
                    menu.Click += History_Click;

                    menu.Image = Utils.IconProvider.ToScaledImage(Properties.Resources.ms_History);
                    // The entry starts disabled when no connection info exists for the node.
                    menu.Enabled = connInfo is not null;
                    menu.ToolTipText = "View a history of changes";
                    // Any other repository type also disables the entry, and the tooltip names
                    // that type.
                    if (connInfo is not null && connInfo.Type != VersionControlSystem.VCS_Type.Git && connInfo.Type != VersionControlSystem.VCS_Type.AzureGit && connInfo.Type != VersionControlSystem.VCS_Type.TFS)
                    {
                        menu.Enabled = false;
                        menu.ToolTipText = $"History not available for the {connInfo.Type} repository type";
                    }

                    return new ToolStripItem[] { menu }.ApplyMenuTheme();
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.Log(e, "HistoryMenuItem.GetMenuItems", null, false);

                var errorMenu = new ToolStripMenuItem("Problem connecting; see WelraVex log")
                {
                    Enabled = false
                };
                return new ToolStripItem[] { errorMenu }.ApplyMenuTheme();
            }
        }

        private void History_Click(object sender, EventArgs e)
        {
            Forms.HistoryFormModel.ContextType context;
            List<Database.DBObject>? scopeObjects;
            INodeInformation? menuItemBaseParent = null;
            try
            {
                Logging.ApplicationLog.Trace("MenuHistoryClick");
                menuItemBaseParent = ((ToolsMenuItemBase)MenuHandler.Target).Parent;

                var urn = new Microsoft.SqlServer.Management.Sdk.Sfc.Urn(menuItemBaseParent.NavigationContext);
                // Database and JobServer URNs both map to the Database context. Every other URN
                // type is treated as a single item.
                context = urn.Type switch
                {
                    "Database" => Forms.HistoryFormModel.ContextType.Database,
                    "JobServer" => Forms.HistoryFormModel.ContextType.Database,
                    _ => Forms.HistoryFormModel.ContextType.Item
                };

                var dbCtx = menuItemBaseParent.GetDatabaseContext();
                ConnectionInfo? connInfo = null;
                connInfo = ConnectionInfo.Load(dbCtx);

                scopeObjects = null;
                if (context == Forms.HistoryFormModel.ContextType.Item)
                {
                    // A single-item scope is built from the node's URN together with its parent
                    // node's URN.
                    var obj = new Database.DBObject(urn, menuItemBaseParent.Connection.ConnectionString, new Microsoft.SqlServer.Management.Sdk.Sfc.Urn(menuItemBaseParent.Parent.NavigationContext), dbCtx);
                    scopeObjects = new() { obj };
                    // A table listed among the connection's static data tables also gets a
                    // TableData object, so its data history appears too. The name is matched as
                    // schema.name when a schema exists, for example dbo.Orders, and as the bare
                    // name otherwise.
                    if (obj.DataObjectType == Framework.ObjectContextMenuGroup.Table && connInfo != null)
                    {
                        var tableName = obj.HasSchema ? obj.Schema + "." + obj.Name : obj.Name;
                        if (connInfo.StaticDataTables?.Any(t => t.Name == tableName) == true)
                        {
                            var obj2 = new Database.DBObject(Framework.ObjectContextMenuGroup.TableData, menuItemBaseParent.Connection.ConnectionString, dbCtx, obj.Name, obj.Schema);
                            scopeObjects.Add(obj2);
                        }
                    }
                }

                // The callback reloads the version control system when it runs and does nothing if
                // that returns null. In the Item context, only the first scope object is
                // committed; that is the table or other object, never the added TableData entry.
                // In the Database context, the full object set is reloaded, as JobFolder objects
                // when the parent is a SQL job.
                Forms.HistoryForm.Show(connInfo, context, async delegate
                {
                    var vcs = VersionControlSystem.Load(Parent.GetDatabaseContext(), true);
                    if (vcs is not null)
                    {
                        if (context == Forms.HistoryFormModel.ContextType.Item && scopeObjects?.Any() == true)
                        {
                            var obj = scopeObjects.First();
                            await vcs.CommitAsync(new() { obj }, VersionControlSystem.CommitContext_Type.Item, VersionControlSystem.CommitWorkflowMode.Commit);
                        }
                        else if (context == Forms.HistoryFormModel.ContextType.Database)
                        {
                            var type = Common.IsSqlJob(Parent) ? Framework.ObjectContextMenuGroup.JobFolder : Framework.ObjectContextMenuGroup.Database;
                            var objs = await Database.DBObject.LoadAsync(type, menuItemBaseParent.Connection.ConnectionString, dbCtx);
                            await vcs.CommitAsync(objs, VersionControlSystem.CommitContext_Type.Database, VersionControlSystem.CommitWorkflowMode.Commit);
                        }
                        else
                            throw new InvalidOperationException("Object information not found or unknown context");
                    }
                }, scopeObjects);
            }
            catch (Exception f)
            {
                // Failures while preparing or opening the form are logged along with the parent
                // node's connection string.
                ExceptionHandler.Log(f, "WelraVexContextMenu.History_Click", Parent.Connection.ConnectionString);
            }
        }

        /// <summary>
        /// Returns a new instance with the default caption.
        /// </summary>
        public override object Clone()
        {
            return new HistoryMenuItem();
        }

        /// <summary>
        /// Left empty; the work runs from History_Click.
        /// </summary>
        protected override void Invoke()
        {
        }
    }
}
