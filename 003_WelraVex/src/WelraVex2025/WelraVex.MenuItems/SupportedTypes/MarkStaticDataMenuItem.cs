/*
 * Adds a toggle entry on table nodes that links a table to, or unlinks it from, the static data
 * list held in the database's ConnectionInfo, then saves that setting. TryCreateMenuItem checks
 * the node and builds a DBObject. It sets the caption and check mark from whether "schema.name" is
 * already in StaticDataTables, compared case-insensitively. It reports NotApplicable, Created or
 * Error, so GetMenuItems shows nothing, the item, or a disabled error item. The click calls
 * ToggleStaticDataTable, which gets the primary key check, the row count and the warning display
 * as delegates, so it runs without a database or UI. The click then updates the item and saves the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems
{
    /// <summary>
    /// Context menu handler for linking and unlinking tables as static data.
    /// </summary>
    public class MarkStaticDataMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
    {
        /// <summary>
        /// Each caption also shows the state a click will change: a linked table shows the Unlink
        /// text and a check mark.
        /// </summary>
        private const string MenuItemText_Link = "Link Static Data";
        private const string MenuItemText_Unlink = "Unlink Static Data";

        public MarkStaticDataMenuItem()
        {
            try
            {
                // Only a starting value; each built item sets its own caption in
                // TryCreateMenuItem.
                Text = MenuItemText_Link;
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(MarkStaticDataMenuItem) + ".ctor", null, true);
            }
        }

        public ToolStripItem[] GetMenuItems()
        {
            // Created and Error both put the one item on the menu; NotApplicable yields an empty
            // array, so no entry appears.
            var state = TryCreateMenuItem(this, out var menuItem);

            ToolStripItem[] items = state switch
            {
                MenuItemCreationState.Created => new[] { menuItem },
                MenuItemCreationState.Error => new[] { menuItem },
                _ => Array.Empty<ToolStripItem>()
            };

            return items.ApplyMenuTheme();
        }

        internal enum MenuItemCreationState
        {
            NotApplicable = 0,
            Created = 1,
            Error = 2
        }

        /// <summary>
        /// A null context is thrown before the try, so the caller gets that exception and it is not
        /// logged. menuItem stays null unless Created or Error is returned.
        /// </summary>
        internal static MenuItemCreationState TryCreateMenuItem(
            ToolsMenuItemBase context,
            out ToolStripMenuItem menuItem)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            menuItem = null;

            try
            {
                // The null-conditional gives null when the parent node or its NavigationContext is
                // missing, and the node is then skipped.
                var activeObjectId = ((INodeContext)context.Parent)?.NavigationContext;
                if (activeObjectId == null)
                {
                    return MenuItemCreationState.NotApplicable;
                }

                var objURN = new Urn(activeObjectId);

                // Only nodes whose Urn type is Table, in any letter case, get the entry.
                if (!objURN.Type.Equals("Table", StringComparison.OrdinalIgnoreCase))
                {
                    return MenuItemCreationState.NotApplicable;
                }

                var node = context.Parent;
                if (node == null)
                {
                    return MenuItemCreationState.NotApplicable;
                }

                // connection may be null here; it is still captured for the click, which then
                // shows a message and changes nothing.
                var context2 = node.GetDatabaseContext(DatabaseContext.Context_Type.Context);
                var connection = ConnectionInfo.Load(context2);

                // The parent node's Urn is needed to build the DBObject, so a node without one is
                // skipped.
                var parentUrn = ((INodeContext)node.Parent)?.NavigationContext;
                if (parentUrn == null)
                {
                    return MenuItemCreationState.NotApplicable;
                }

                var obj = new DBObject(
                    objURN,
                    ((INodeContext)node).Connection.ConnectionString,
                    new Urn(parentUrn),
                    context2);

                // The key has the form schema.name, for example dbo.Orders for schema dbo and
                // table Orders. The "== true" turns a null connection or null list into unchecked.
                string fullName = obj.Schema + "." + obj.Name;
                bool isChecked = connection?.StaticDataTables?.Any(
                    t => string.Equals(t.Name, fullName, StringComparison.OrdinalIgnoreCase)) == true;

                string menuText = isChecked ? MenuItemText_Unlink : MenuItemText_Link;
                menuItem = new ToolStripMenuItem(menuText)
                {
                    Checked = isChecked
                };

                // C# does not let a lambda capture an out parameter, so the item is copied into a
                // local for the Click closure.
                var menuItemNotOut = menuItem;

                // The closure keeps the obj and connection that were loaded when the menu was
                // built, and each click acts on them.
                menuItem.Click += (s, e) => { Item_Click(obj, connection, menuItemNotOut); };
                return MenuItemCreationState.Created;
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(MarkStaticDataMenuItem) + ".TryCreateMenuItem", null, false);
                menuItem = new ToolStripMenuItem("Problem connecting; see WelraVex log")
                {
                    Enabled = false
                };
                return MenuItemCreationState.Error;
            }
        }

        private static void Item_Click(DBObject obj, ConnectionInfo connection, ToolStripMenuItem menuItem)
        {
            try
            {
                // Without connection settings, nothing can be toggled or saved.
                if (connection == null)
                {
                    Common.ShowInfoMessageBox("Version control not configured for this database.");
                    return;
                }

                // The primary key and row count delegates query the object's database context and
                // run only when a table is being linked; warnings appear as message boxes.
                bool isChecked = ToggleStaticDataTable(
                    connection,
                    obj.Schema,
                    obj.Name,
                    () => StaticDataMetadataHelper.HasPrimaryKey(obj.DatabaseContext, obj.Schema, obj.Name),
                    () => StaticDataMetadataHelper.EstimateRowCount(obj.DatabaseContext, obj.Schema, obj.Name),
                    msg => MessageBox.Show(msg, "Static Data Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning));

                // The caption and check mark are updated in place from the returned state.
                menuItem.Checked = isChecked;
                menuItem.Text = isChecked ? MenuItemText_Unlink : MenuItemText_Link;

                // The list is saved after every toggle, whether the table was added, removed or
                // refused.
                connection.Save(null, true);
            }
            catch (Exception x)
            {
                ExceptionHandler.Log(x, nameof(MarkStaticDataMenuItem) + ".Item_Click", obj.ConnectionString, true);
            }
        }

        /// <summary>
        /// Toggles static-data status for a table on the connection. Returns the new state.
        /// </summary>
        internal static bool ToggleStaticDataTable(
            ConnectionInfo connection,
            string schema,
            string table,
            Func<bool> hasPrimaryKey,
            Func<long> getRowCount,
            Action<string> warn)
        {
            // Every argument is required; a null throws ArgumentNullException before the list is
            // touched.
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            if (schema == null)
            {
                throw new ArgumentNullException(nameof(schema));
            }

            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            if (hasPrimaryKey == null)
            {
                throw new ArgumentNullException(nameof(hasPrimaryKey));
            }

            if (getRowCount == null)
            {
                throw new ArgumentNullException(nameof(getRowCount));
            }

            if (warn == null)
            {
                throw new ArgumentNullException(nameof(warn));
            }

            string fullName = schema + "." + table;
            var existing = connection.StaticDataTables.FirstOrDefault(
                t => string.Equals(t.Name, fullName, StringComparison.OrdinalIgnoreCase));

            // An existing entry is removed with no further checks, and the result reports it as
            // unlinked.
            if (existing != null)
            {
                connection.StaticDataTables.Remove(existing);
                return false;
            }

            // A table without a primary key is not added; the warning is shown and false keeps the
            // item unchecked.
            if (!hasPrimaryKey())
            {
                warn("Table " + schema + "." + table + " must have a primary key to mark as static data.");
                return false;
            }

            long count = getRowCount();
            // The threshold is inclusive: 999 rows pass silently, and 2500 rows show "has 2500
            // rows, exceeding warning threshold of 1000." The table is still added after the
            // warning.
            if (count >= 1000L)
            {
                warn(string.Format(
                    "Table {0}.{1} has {2} rows, exceeding warning threshold of {3}.",
                    schema, table, count, 1000));
            }

            // The entry is stored as the combined schema.name, the same key that the lookups
            // compare against.
            connection.StaticDataTables.Add(new DataObjectName(fullName));
            return true;
        }

        /// <summary>
        /// Returns a fresh instance; per-node state is rebuilt each time GetMenuItems runs.
        /// </summary>
        public override object Clone() => new MarkStaticDataMenuItem();

        protected override void Invoke()
        {
        }
    }
}
