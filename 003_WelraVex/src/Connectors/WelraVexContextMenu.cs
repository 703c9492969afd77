/*
 * Builds the WelraVex submenu that SQL Server Management Studio's Object Explorer shows for a
 * node, and runs the version-control actions chosen from it. GetMenuItems picks the items from the
 * node type and from the type of the loaded connection (Git, Subversion or Folder), and disables
 * the repository items when no connection loads. Each click handler is an async void wrapper that
 * logs and catches errors, then calls an _Execute method that hands a lambda to
 * RepoOperationSingle or RepoOperation. RepoOperation opens a progress window, loads the database
 * objects and their repository files, runs the lambda, and turns its result or exception into the
 * window's final state. Actions that produce SQL text open it in a new query window through
 * CreateNewScriptWindow.
 */
using EnvDTE;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SSMSAddin.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Forms;
using WelraVex.Logging;
using WelraVex.Properties;
using WelraVex.Utils;
using WelraVex.VCS;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.MenuItems
{
	/// <summary>
	/// Context-menu entry for Object Explorer nodes; its content comes from GetMenuItems, and
	/// Invoke does nothing.
	/// </summary>
	public class WelraVexContextMenu : ToolsMenuItemBase, IWinformsMenuHandler
	{
		public WelraVexContextMenu() : base()
		{
			try
			{
				// The ampersand makes W the keyboard access key in the menu.
				this.Text = "&WelraVex";
			}
			catch (Exception e)
			{
				// A failure while setting the caption is logged, not thrown, so the menu object is
				// still created.
				ExceptionHandler.Log(e, "WelraVexContextMenu.constructor", null, true);
			}
		}

		public ToolStripItem[] GetMenuItems()
		{
			try
			{
				using (new TimedLogOperation("WelraVexContextMenu.GetMenuItems"))
				{
					// System objects and excluded security objects get an empty array, so no
					// WelraVex entry appears for them at all.
					if (Database.DBObject.IsSystemObject(this) || Database.DBObject.IsExcludedSecurityObject(this))
					{
						return Array.Empty<ToolStripItem>();
					}

					var mainMenu = new ToolStripMenuItem(Text);
					mainMenu.Image = Utils.IconProvider.ToScaledImage(Resources.welravex);
					
					// Connection settings come from the database context of the node the handler
					// targets. A null result means no connection loaded, and it drives the
					// disabled state set further down.
					var connection = VCS.ConnectionInfo.Load(((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context));
					var connected = connection != null;

					// A node whose URN type is "Database" only gets Deploy, plus branch switching
					// for Git. Every other node gets the per-object operations in the else branch.
					if (new Microsoft.SqlServer.Management.Sdk.Sfc.Urn(Parent.NavigationContext).Type == "Database")
					{
						mainMenu.DropDownItems.Add(new ToolStripMenuItem("&Deploy Changes (experimental)", Utils.IconProvider.ToScaledImage(Resources.ms_StoredPackage), Deploy_Click));
						if (connection?.Type == VersionControlSystem.VCS_Type.Git)
						{
							mainMenu.DropDownItems.Add(new ToolStripMenuItem("&Switch/Create Branch", Utils.IconProvider.ToScaledImage(Resources.ms_Branch), Switch_Click));
						}
					}
					else
					{
						if (connection?.Type == VersionControlSystem.VCS_Type.Folder)
						{
							// Each custom command of a Folder connection becomes its own item. The
							// lambda captures both connection and cmd, so each item runs the
							// command it was built from.
							connection.CustomCommands.ForEach(cmd =>
							{
								mainMenu.DropDownItems.Add(new ToolStripMenuItem(cmd.Name, Utils.IconProvider.ToScaledImage(Resources.ms_BatchFile), async (sender, e) =>
								{
									await CustomCommand_Click(connection, cmd);
								}));
							});
							mainMenu.DropDownItems.Add(new ToolStripSeparator());
						}

						if (connection?.Type == VersionControlSystem.VCS_Type.Subversion)
						{
							mainMenu.DropDownItems.Add(new ToolStripMenuItem("&Lock", Utils.IconProvider.ToScaledImage(Resources.ms_Lock), Lock_Click)
							{
								ToolTipText = "Toggle the SVN lock for this object"
							});
							mainMenu.DropDownItems.Add(new ToolStripSeparator());
						}

						// Diff, Open and Merge apply to every connection type. They are kept in a
						// list so that later steps can append to it, insert into it and disable
						// all entries together.
						var menuItems = new List<ToolStripItem>()
						{
							new ToolStripMenuItem("&Diff", Utils.IconProvider.ToScaledImage(Resources.ms_Compare), Diff_Click)
							{
								ToolTipText = "Compare this object's current database script with the most recent script in the repository"
							}, new ToolStripSeparator(),
							new ToolStripMenuItem("&Open Latest from Repo", Utils.IconProvider.ToScaledImage(Resources.ms_OpenTopic), Open_Click)
							{
								ToolTipText = "Fetch the most recently-committed script for this object from the repository"
							},
							new ToolStripMenuItem("&Merge Latest from Repo", Utils.IconProvider.ToScaledImage(Resources.ms_InsertClause), Merge_Click)
							{
								ToolTipText = "Open an external merge tool to combine the most recently committed script for this object with the current state of the object in the database"
							}
						};

						// Created adds a separator followed by the item. Error adds the returned
						// item without a separator. Any other result adds nothing.
						var result = MarkStaticDataMenuItem.TryCreateMenuItem(this, out var staticDataMenu);

						if (result == MarkStaticDataMenuItem.MenuItemCreationState.Created)
						{
							menuItems.Add(new ToolStripSeparator());
							menuItems.Add(staticDataMenu);
						}
						else if (result == MarkStaticDataMenuItem.MenuItemCreationState.Error)
						{
							menuItems.Add(staticDataMenu);
						}

						if (!Common.IsSqlJob(Parent.NavigationContext))
						{
							// Inserted at index 0 so Undo heads the list; it is left out for nodes
							// that Common.IsSqlJob reports as jobs.
							menuItems.Insert(0, (new ToolStripMenuItem("&Undo Changes", Utils.IconProvider.ToScaledImage(Resources.ms_Undo), Undo_Click)
							{
								ToolTipText = "Revert this object to a previous revision"
							}));
						}

						// With no connection the items stay visible but disabled, and every
						// tooltip is replaced. Custom commands and Lock never reach this point
						// disabled, because they are only added when a non-null connection has the
						// matching type.
						if (!connected)
						{
							menuItems.ForEach(x =>
							{
								x.Enabled = false;
								x.ToolTipText = "Connect to version control to enable this operation";
							});
						}

						mainMenu.DropDownItems.AddRange(menuItems.ToArray());
					}
					return new ToolStripItem[] { mainMenu }.ApplyMenuTheme();
				}
			}
			catch (Exception ex)
			{
				// Any failure while building the menu is logged and replaced by one disabled item,
				// so the context menu still opens.
				ExceptionHandler.Log(ex, "WelraVexContextMenu.GetMenuItems", null, false);
				var errMenu = new ToolStripMenuItem("Problem connecting; see WelraVex log");
				errMenu.Enabled = false;
				return new ToolStripItem[] { errMenu }.ApplyMenuTheme();
			}
		}

		/// <summary>
		/// async void is needed for a WinForms event handler. No caller awaits it, so exceptions
		/// must be caught here or they would escape the handler.
		/// </summary>
		private async void Diff_Click(object sender, EventArgs e)
		{
			try
			{
				ApplicationLog.Trace("DiffStart");
				await Diff_Click_Execute();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.Diff_Click", Parent.Connection.ConnectionString);
			}
		}

		private async Task Diff_Click_Execute()
		{
			await RepoOperationSingle("Diff", Parent,
				async (VersionControlSystem vcs, DBObject datum, VCSFile vcsFile, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow) =>
				{
					// The repository file is compared with the object's live definition, read
					// through SMOOperations. AbortOnCancellation lets the progress window's cancel
					// end the wait.
					await DiffViewer.DiffAsync(vcsFile, new SMOOperations(datum.ConnectionString, datum.Server, datum.Database, cancellationToken), progress, parentWindow).AbortOnCancellation(cancellationToken);
					ApplicationLog.Debug("DiffSuccess");
					return true;
				});
		}

		private async void Deploy_Click(object sender, EventArgs e)
		{
			try
			{
				ApplicationLog.Trace("MenuDeployClick");
				// The deploy form works on the database context of the targeted node. Only a
				// successful result is opened, in a window switched to SQLCMD mode.
				var deployScript = await DeployForm.Open(((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context));
				if (deployScript.IsSuccessful)
				{
					CreateNewScriptWindow(deployScript.Result, true);
				}
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.Deploy_Click", Parent.Connection.ConnectionString);
			}
		}

		private async void Undo_Click(object sender, EventArgs e)
		{
			try
			{
				ApplicationLog.Trace("MenuUndoClick");
				await Undo_Click_Execute();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.Undo_Click", Parent.Connection.ConnectionString);
			}
		}

		private async Task Undo_Click_Execute()
		{
			await RepoOperationSingle("Undo", Parent,
				async (VersionControlSystem vcs, DBObject datum, VCSFile vcsFile, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow) =>
				{
					ApplicationLog.Trace("UndoStart");
					// UndoAsync receives a callback that loads its own VersionControlSystem and
					// commits just this object with Item context; when Load returns null the
					// commit is skipped. The returned script goes through
					// ConvertCreateToCreateOrAlter(false) and opens in SQLCMD mode.
					CreateNewScriptWindow((await Undo.UndoAsync(vcsFile, datum, progress, cancellationToken, async () =>
					{
						var undoVcs = VCS.VersionControlSystem.Load(this.Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context), true);
						if (undoVcs != null)
						{
							await undoVcs.CommitAsync(new List<Database.DBObject>() { datum }, VCS.VersionControlSystem.CommitContext_Type.Item, VCS.VersionControlSystem.CommitWorkflowMode.Commit);
						}
					}, parentWindow).AbortOnCancellation(cancellationToken)).ConvertCreateToCreateOrAlter(false), true);
					ApplicationLog.Debug("UndoSuccess");
					return true;
				});
		}

		private async void Merge_Click(object sender, EventArgs e)
		{
			try
			{
				ApplicationLog.Trace("MergeStart");
				await Merge_Click_Execute();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.Merge_Click", Parent.Connection.ConnectionString);
			}
		}

		private async Task Merge_Click_Execute()
		{
			await RepoOperationSingle("Merge", Parent,
				async (VersionControlSystem vcs, DBObject datum, VCSFile vcsFile, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow) =>
				{
					var merged = await MergeTool.MergeAsync(vcsFile, cancellationToken, new SMOOperations(datum.ConnectionString, datum.Server, datum.Database, cancellationToken), progress, parentWindow).AbortOnCancellation(cancellationToken);

					// A null merge result is reported as an error and returns false. RepoOperation
					// then ends the progress window as Cancel rather than Complete.
					if (merged == null)
					{
						progress.Error("Unable to read merge output");
						ApplicationLog.Error("MergeError", "Unable to read merge output");
						return false;
					}

					CreateNewScriptWindow(merged, false);
					ApplicationLog.Debug("MergeSuccess");
					return true;
				});
		}

		private async void Open_Click(object sender, EventArgs e)
		{
			try
			{
				ApplicationLog.Trace("OpenStart");
				await Open_Click_Execute();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.Open_Click", Parent.Connection.ConnectionString);
			}
		}

		private async Task Open_Click_Execute()
		{
			await RepoOperationSingle("Open", Parent,
				(VersionControlSystem vcs, DBObject datum, VCSFile vcsFile, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow) =>
				{
					progress.Report("Loading script", MessageType.Preparing);

					// A missing repository script throws. RepoOperation's general catch shows the
					// message as an error.
					if (vcsFile.GetRepoScript() == null)
					{
						throw new Exception("Object is not present in repository. Has it been committed?");
					}

					CreateNewScriptWindow(vcsFile.GetRepoScript(), false);
					ApplicationLog.Debug("OpenSuccess");
					return Task.FromResult(true);
				});
		}

		private async void Lock_Click(object sender, EventArgs e)
		{
			try
			{
				ApplicationLog.Trace("LockStart");
				await Lock_Click_Execute();
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.Lock_Click", Parent.Connection.ConnectionString);
			}
		}

		private async Task Lock_Click_Execute()
		{
			await RepoOperationSingle("Lock", Parent,
				(VersionControlSystem vcs, DBObject datum, VCSFile vcsFile, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow) =>
				{
					// Only a Subversion instance can toggle locks. Any other system throws, and
					// RepoOperation reports that as an error. The menu itself only offers Lock for
					// Subversion connections.
					if (vcs is Subversion svn)
					{
						if (svn.ToggleLock(datum, vcsFile, cancellationToken, progress, parentWindow))
						{
							ApplicationLog.Debug("LockSuccess");
							return Task.FromResult(true);
						}
						else
						{
							ApplicationLog.Error("LockError", "Lock operation returned false");
							return Task.FromResult(false);
						}
					}
					else
					{
						throw new InvalidOperationException("File locking only available in Subversion repositories");
					}
				});
		}

		private async Task CustomCommand_Click(ConnectionInfo connection, VCS.ConnectionInfo.CustomCommand cmd)
		{
			try
			{
				ApplicationLog.Trace("CustomCommandStart", cmd.DisplayName);

				// When CommitOutput is set, Database context loads every object of the database,
				// so that the command output can be matched against all of them; otherwise only
				// this node is loaded. The fixed "CustomCommand" prefix keeps the log action names
				// independent of the command's display name.
				await RepoOperation(cmd.CommitOutput ? OperationContextType.Database : OperationContextType.Item, cmd.DisplayName, Parent,
					async (VersionControlSystem vcs, List<VCSFile> vcsFiles, IProgress<ProgressLog> progress, CancellationToken cancellationToken, IWin32Window parentWindow) =>
					{
						progress.Report("Running command", MessageType.Preparing);

						// Every backslash in the root and database paths is doubled before
						// substitution. An empty value falls back to ".".
						var dir = connection.RootDirectory.Replace("\\", "\\\\");
						var path = connection.RelPath_DatabaseLevel.Replace("\\", "\\\\");
						if (string.IsNullOrEmpty(dir))
						{
							dir = ".";
						}

						if (string.IsNullOrEmpty(path))
						{
							path = ".";
						}

						// %filepath takes the first file: in Item context that is this node's
						// file, and in Database context it is whichever file comes first in the
						// loaded list. %message starts empty and carries a prompt text for the
						// user.
						var result = await CommandExecute.RunCommandAsync(connection.VersionControlUrl, cmd.Command, new List<CommandExecute.Variable>()
						{
							new CommandExecute.Variable("%filepath", vcsFiles.First().RelPath.Replace("\\", "\\\\"), null),
							new CommandExecute.Variable("%dbpath", path, null),
							new CommandExecute.Variable("%rootdir", dir, null),
							new CommandExecute.Variable("%message", "", "Please enter a message:")
						},
							progress, cancellationToken, cmd.AutoClose, cmd.CommitOutput);

						if (result.Success == true)
						{
							if (cmd.CommitOutput)
							{
								progress.Report("Reading command output", MessageType.Reading);

								if (result.Output?.Count > 0)
								{
									progress.Report($"Processing {result.Output.Count} lines", MessageType.Reading);

									var files = new List<VCSFile>();
									foreach (var line in result.Output)
									{
										// Each output line is matched, ignoring case, as a suffix
										// of the repository relative paths. One line can therefore
										// match several files, and all of them are collected; a
										// line with no match only raises a warning.
										var candidateFiles = vcsFiles.Where(x => x.RelPath.EndsWith(line, StringComparison.OrdinalIgnoreCase)).ToList();
										if (candidateFiles.Count == 0)
										{
											progress.Warn("No match found for " + line);
										}

										files.AddRange(candidateFiles);
									}

									if (files.Count == 0)
									{
										progress.Error("Unable to match command output to any database objects");
										ApplicationLog.Error("CustomCommandError", "Unable to match command output to any database objects");
									}
									else
									{
										progress.Report("Starting commit", MessageType.Preparing);
										// Distinct drops files collected more than once (as
										// VCSFile equality defines it) before their objects are
										// committed with Custom context.
										await vcs.CommitAsync(files.Distinct().Select(x => x.Data).ToList(), VersionControlSystem.CommitContext_Type.Custom, VersionControlSystem.CommitWorkflowMode.Commit);
									}
								}
								else
								{
									progress.Warn("No output from command");
								}
							}

							progress.Report("Command finished", MessageType.Complete);
							ApplicationLog.Debug("CustomCommandSuccess");
						}
						else
						{
							progress.Report("Command finished with errors.", MessageType.Warning);
							ApplicationLog.Error("CustomCommandError", result.Error);
						}

						return result.Success;
					}, "CustomCommand");
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.CustomCommand_Click", Parent.Connection.ConnectionString);
			}
		}

		private async void Switch_Click(object sender, EventArgs e)
		{
			try
			{
				ApplicationLog.Trace("MenuSwitchClick");
				// The connection is loaded again at click time rather than reused from menu
				// construction.
				await SwitchBranchForm.Open(new SwitchBranchFormModel(VCS.ConnectionInfo.Load(((ToolsMenuItemBase)MenuHandler.Target).Parent.GetDatabaseContext(DatabaseContext.Context_Type.Context))));
			}
			catch (Exception ex)
			{
				ExceptionHandler.Log(ex, "WelraVexContextMenu.Switch_Click", Parent.Connection.ConnectionString);
			}
		}

		/// <summary>
		/// Database loads every object of the database; Item wraps only the clicked node.
		/// </summary>
		private enum OperationContextType
		{
			Database,
			Item
		}

		/// <summary>
		/// Item context yields a single DBObject, so Single() expects exactly one repository file.
		/// Zero or several files throw inside RepoOperation's try and are reported as an error.
		/// </summary>
		private static async Task RepoOperationSingle(string operationName, INodeInformation parent,
			Func<VersionControlSystem, DBObject, VCSFile, IProgress<ProgressLog>, CancellationToken, IWin32Window, Task<bool>> operation)
		{
			await RepoOperation(OperationContextType.Item, operationName, parent, async (vcs, vcsFiles, progress, cancellationToken, parentWindow) =>
			{
				return await operation(vcs, vcsFiles.Single().Data, vcsFiles.Single(), progress, cancellationToken, parentWindow);
			});
		}

		private static async Task RepoOperation(OperationContextType context, string operationName, INodeInformation parent,
			Func<VersionControlSystem, List<VCSFile>, IProgress<ProgressLog>, CancellationToken, IWin32Window, Task<bool>> operation,
			string? logActionPrefix = null)
		{
			// The node's URN, its parent's URN, the connection string and the navigation database
			// context are extracted here, so the core overload works without the node object.
			await RepoOperation(context, operationName, new Urn(parent.NavigationContext), new Urn(parent.Parent.NavigationContext), parent.Connection.ConnectionString,
				parent.GetDatabaseContext(DatabaseContext.Context_Type.NavigationContext), operation, logActionPrefix);
		}

		private static async Task RepoOperation(OperationContextType context, string operationName, Urn urn, Urn parentContextUrn, string connectionString, DatabaseContext dbCtx,
			Func<VersionControlSystem, List<VCSFile>, IProgress<ProgressLog>, CancellationToken, IWin32Window, Task<bool>> operation,
			string? logActionPrefix = null)
		{
			var prefix = logActionPrefix ?? operationName;
			// The form hands out the cancellation token that its cancel control triggers.
			// Progress<T> posts each report through the synchronization context captured at
			// construction, which is the UI thread when this runs on it.
			var progressWindow = new CommitProgressForm(operationName + " Progress", out var cancellationToken);
			IProgress<ProgressLog> progress = new Progress<ProgressLog>(progressWindow.LogMessage);
			progressWindow.Show();

			try
			{
				progress.Preparing("Reading from database");
				var dbObjects = context switch
				{
					OperationContextType.Database => await Database.DBObject.LoadAsync(Framework.ObjectContextMenuGroup.Database, connectionString, dbCtx),
					_ => new List<Database.DBObject>() { new(urn, connectionString, parentContextUrn, dbCtx) }
				};

				progress.Preparing("Reading from repository");
				// The version-control object is disposed when the using block ends. A null from
				// Load is treated as a user cancel, not an error.
				using (var vcs = VCS.VersionControlSystem.Load(dbCtx, true))
				{
					if (vcs == null)
					{
						ApplicationLog.Trace(prefix + "Cancel");
						await progressWindow.Done(ProgressLog.Cancel("Operation canceled"));
						return;
					}

					var files = await vcs.GetFilesFromRepo(dbObjects, progress, cancellationToken, progressWindow);

					var result = await operation(vcs, files, progress, cancellationToken, progressWindow);
					// true ends the window as Complete; false ends it as Cancel.
					await progressWindow.Done(result ? MessageType.Complete : MessageType.Cancel);
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation raised through the token closes the window with a cancel message.
				ApplicationLog.Trace(prefix + "Cancel");
				await progressWindow.Done(ProgressLog.Cancel("Operation canceled"));
			}
			catch (OperationAbortedException ex)
			{
				// The exception carries its own end state: Cancel is traced, Error is logged as an
				// error, and other types are not logged. The message is shown only when it is
				// non-empty; otherwise only the type is shown.
				if (ex.AbortType == MessageType.Cancel)
				{
					ApplicationLog.Trace(prefix + "Cancel");
				}

				if (ex.AbortType == MessageType.Error)
				{
					ApplicationLog.Error(prefix + "Error", ex.Message);
				}

				if (!string.IsNullOrEmpty(ex.Message))
				{
					await progressWindow.Done(new ProgressLog(ex.AbortType, ex.Message));
				}
				else
				{
					await progressWindow.Done(ex.AbortType);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Error(prefix + "Error", ex.Message);
				// An exception whose Data holds a non-null "IsWarning" entry ends the window as a
				// warning instead of an error. Both cases are logged as errors.
				if (ex.Data["IsWarning"] != null)
				{
					await progressWindow.Done(ProgressLog.Warn(ex.Message));
				}
				else
				{
					await progressWindow.Done(ProgressLog.Error(ex.Message));
				}
			}
		}

		public static void CreateNewScriptWindow(string text, bool sqlCmd = false)
		{
			// The text is inserted into the DTE's active document, so this relies on the blank
			// script just created being the active one. The two private properties are set by name
			// through reflection to switch the window to SQLCMD mode.
			var script = ServiceCache.ScriptFactory.CreateNewBlankScript(ScriptType.Sql);
			if (sqlCmd)
			{
				ReflectionPropertyHelper.SetPrivatePropertyValue(script, "IsWithOleSQLScripting", true);
				ReflectionPropertyHelper.SetPrivatePropertyValue(script, "IsSqlCmdMode", true);
			}
			var window = (EnvDTE.TextDocument)((EnvDTE.DTE)ServiceCache.ExtensibilityModel).Application.ActiveDocument.Object(null);
			window.EndPoint.CreateEditPoint().Insert(text);
		}

		/// <summary>
		/// Returns a fresh instance; no state is copied, since the constructor only sets Text.
		/// </summary>
		public override object Clone()
		{
			return new WelraVexContextMenu();
		}

		/// <summary>
		/// Left empty because every action runs from the items that GetMenuItems builds.
		/// </summary>
		protected override void Invoke()
		{
		}
	}
}
