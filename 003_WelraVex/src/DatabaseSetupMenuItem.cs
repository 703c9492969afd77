/*
 * Adds a Tools menu entry for the database selected in Object Explorer that sets up or edits its
 * version control connection, then offers to commit straight away. GetMenuItems picks the label by
 * checking for saved connection info for the current database context. If anything fails, it
 * returns one disabled, themed item instead of throwing. Clicking opens the settings dialog, and
 * only when that reports success does the user get asked to commit. A yes loads the database's
 * objects, or only its jobs for a job node, and hands them to the loaded version control system to
 * commit.
 */
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Framework;
using WelraVex.Logging;
using WelraVex.Properties;
using WelraVex.Utils;
using WelraVex.VCS;

namespace WelraVex.MenuItems
{
	public class DatabaseSetupMenuItem : ToolsMenuItemBase, IWinformsMenuHandler
	{
		public DatabaseSetupMenuItem()
		{
			try
			{
				// Exceptions are swallowed here so that building the item can never fail.
				Text = "Connect to &Version Control";
			}
			catch (Exception)
			{
			}
		}

		public ToolStripItem[] GetMenuItems()
		{
			try
			{
				using (var timedLog = new TimedLogOperation("DatabaseSetupMenuItem.GetMenuItems"))
				{
					// The label is reset on each call because an earlier call may have left the
					// edit label on this instance.
					Text = "Connect to &Version Control";

					// A null result means no connection is stored yet, so the connect label stays.
					var existingConnectionInfo = ConnectionInfo.Load(Parent.GetDatabaseContext());

					if (existingConnectionInfo != null)
					{
						Text = "Edit &Version Control Connection";
					}

					var menuItem = new ToolStripMenuItem(Text);
					menuItem.Click += item_Click;
					menuItem.Image = Resources.ms_SourceControlManager.ToScaledImage();

					return DarkExtension.ApplyMenuTheme(new ToolStripItem[] { menuItem });
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "DatabaseSetupMenuItem.GetMenuItems", null, false);

				var menuItem = new ToolStripMenuItem("Problem connecting; see WelraVex log")
				{
					Enabled = false
				};

				return DarkExtension.ApplyMenuTheme(new ToolStripItem[] { menuItem });
			}
		}

		/// <summary>
		/// An async void handler has no caller to receive its exceptions, so this catch logs
		/// anything that escapes the awaited work.
		/// </summary>
		private async void item_Click(object sender, EventArgs e)
		{
			try
			{
				await item_Click_Execute();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "DatabaseSetupMenuItem.item_Click", null, true);
			}
		}

		private async Task item_Click_Execute()
		{
			try
			{
				var databaseContext = Parent.GetDatabaseContext();

				// A false result ends the flow before any prompt or commit.
				if (!VersionControlSystem.ShowSettingsDialog(databaseContext))
				{
					return;
				}

				var commitDBConfirmation = Common.IsSqlJob(Parent) ? "Commit jobs now?" : "Commit entire database now?";

				var dr = MessageBox.Show(string.Format("Successfully configured version control for [{0}\\{1}]\n{2}", databaseContext.BaseComponentName, databaseContext.DatabaseName, commitDBConfirmation), "WelraVex", MessageBoxButtons.YesNo, MessageBoxIcon.Information);

				ApplicationLog.Trace(dr == DialogResult.Yes ? "CommitDBPostSetupYes" : "CommitDBPostSetupNo");

				if (dr == DialogResult.Yes)
				{
					// The filter matches the confirmation text: the whole database by default, or
					// only the job folder when the node is a SQL job.
					var typeFilter = ObjectContextMenuGroup.Database;

					if (Common.IsSqlJob(Parent))
					{
						typeFilter = ObjectContextMenuGroup.JobFolder;
					}

					var dbObjectList = await DBObject.LoadAsync(typeFilter, Parent.Connection.ConnectionString, databaseContext);

					// With nothing to commit, the user gets a message and the version control
					// system is never loaded.
					if (dbObjectList.Count == 0)
					{
						Common.ShowInfoMessageBox("No schema objects found in selected database");
						return;
					}

					var vcs = VersionControlSystem.Load(Parent.GetDatabaseContext(), true);

					// If no version control system loads, the commit is skipped without any
					// message.
					if (vcs != null)
					{
						await vcs.CommitAsync(dbObjectList, VersionControlSystem.CommitContext_Type.Database, VersionControlSystem.CommitWorkflowMode.Commit);
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "DatabaseSetupMenuItem.item_Click", null, true);
			}
		}

		/// <summary>
		/// Returns a fresh instance, so no state is carried over from this one.
		/// </summary>
		public override object Clone()
		{
			return new DatabaseSetupMenuItem();
		}

		protected override void Invoke()
		{
		}
	}
}
