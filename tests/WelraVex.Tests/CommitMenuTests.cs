/*
 * Exercises the add-in's commit menus on Object Explorer nodes without a SQL Server. Each test
 * builds the chain server, database, Tables folder and Customer table from the nested Node class,
 * whose navigation URNs grow by one step per level. Menu items get a node as Parent and their
 * texts are checked, while private steps are reached by reflection. Connect writes a Folder-type
 * connection into the temporary settings home and reads it back, so a step before Connect in a
 * test sees an unconnected database and a step after it sees a connected one. The class is in the
 * XDG_CONFIG_HOME collection, so xUnit runs it one at a time with the other classes of that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using WelraVex.Database;
using WelraVex.Forms;
using WelraVex.Framework;
using WelraVex.MenuItems;
using WelraVex.VCS;
using Xunit;

namespace WelraVex.Tests
{
	/// <summary>Jobs 4-7: the commit menus on Object Explorer nodes, up to the step that reads the database (no SQL Server here).</summary>
	[Collection("XDG_CONFIG_HOME")]
	public class CommitMenuTests : TempSettingsFolder
	{
		private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
		private readonly DatabaseContext _db;
		private readonly Node _server, _database, _tables, _customer;

		public CommitMenuTests()
		{
			// Eight hex digits of a fresh GUID give each test its own database name, so a
			// connection saved for one test's database is not the one another test's database
			// context loads.
			var name = "Db" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// the context SSMS's connection would give for this database's nodes
			_db = TestDatabase.Context("SRV", name, cached: true);

			// Each step is appended to the parent's navigation URN. For example, _customer's URN
			// is Server[@Name='SRV']/Database[...]/Folder[@Name='Tables'
			// ...]/Table[@Name='Customer' and @Schema='dbo'], and its Context drops the Folder
			// step.
			_server = new Node(null, "SRV", "Server[@Name='SRV']");
			_database = new Node(_server, name, $"Database[@Name='{name}']");
			_tables = new Node(_database, "Tables", "Folder[@Name='Tables' and @Type='Table']");
			_customer = new Node(_tables, "Customer", "Table[@Name='Customer' and @Schema='dbo']");
		}

		/// <summary>Connects the database to a folder, as the settings dialog saves it.</summary>
		private ConnectionInfo Connect()
		{
			// The repository folder is created under Home before the connection is saved. The
			// value read back by Load is returned instead of the one built here, so callers work
			// with what was persisted.
			new ConnectionInfo(_db, Directory.CreateDirectory(Path.Combine(Home, "repo")).FullName, VersionControlSystem.VCS_Type.Folder, ConnectionInfo.Protocol_Type.Local, _ => false).Save();
			return ConnectionInfo.Load(_db);
		}

		private DBObject Table(string name) => new DBObject(ObjectContextMenuGroup.Table, "Server=SRV", _db, name, "dbo");

		[Fact]
		public void ScanMenuRunsTheScanWorkflowAndItsDialogListsChangesUntilCommitIsChosen()
		{
			var scan = new ScanDatabaseMenuItem { Parent = _database };
			Assert.Equal("&Scan for Uncommitted Changes", Assert.Single(scan.GetMenuItems()).Text);
			// Reading CommitDatabaseMenuItem's private WorkflowMode from the scan item only works
			// because the scan item is a CommitDatabaseMenuItem. The check shows that it runs the
			// commit workflow in Scan mode.
			Assert.Equal(VersionControlSystem.CommitWorkflowMode.Scan, typeof(CommitDatabaseMenuItem).GetProperty("WorkflowMode", Private).GetValue(scan));

			var folder = VersionControlSystem.Load(Connect(), _db);
			var files = folder.GetVcsFileObjects(new List<DBObject> { Table("Customer") }, Path.Combine(Home, "repo"));
			// In Scan mode the dialog lists the changes with Commit offered and Save hidden.
			// Clicking Commit switches the same form to the commit-message layout, where Save
			// appears, and Cancel then closes it with DialogResult.Cancel.
			using var form = new CommitMessageForm(files, _db, "SRV\\" + _db.DatabaseName, CommitMessageForm.CommitMessageFormMode.Scan);
			form.Show();
			Button Btn(string name) => (Button)form.Controls.Find(name, true).Single();
			Assert.Equal("Uncommitted Changes - SRV\\" + _db.DatabaseName, form.Text);
			Assert.False(Btn("btnSave").Visible);
			Assert.True(Btn("btnCommitChanges").Visible && Btn("btnCommitChanges").Enabled);
			Assert.Equal("&Close", Btn("btnCancel").Text);

			Btn("btnCommitChanges").PerformClick();
			Assert.StartsWith("Commit Log Message", form.Text);
			Assert.True(Btn("btnSave").Visible && Btn("btnSave").Enabled);
			Btn("btnCancel").PerformClick();
			Assert.Equal(DialogResult.Cancel, form.DialogResult);
		}

		[Fact]
		public async Task CommitIsOfferedOnUserObjectsAndFoldersAndMapsTheNodeToItsObjectKind()
		{
			Assert.Equal("&Commit", Assert.Single(new CommitSupportedMenuItem { Parent = _customer }.GetMenuItems()).Text);
			Assert.Single(new CommitSupportedMenuItem { Parent = _tables }.GetMenuItems());
			// A table under a SystemTables folder gets no Commit item, and neither does the dbo
			// user, while the user table and its Tables folder each get exactly one.
			var systemTable = new Node(new Node(_tables, "SystemTables", "Folder[@Name='SystemTables' and @Type='Table']"), "spt_values", "Table[@Name='spt_values' and @Schema='dbo']");
			Assert.Empty(new CommitSupportedMenuItem { Parent = systemTable }.GetMenuItems());
			var dboUser = new Node(new Node(_database, "Users", "Folder[@Name='Users' and @Type='User']"), "dbo", "User[@Name='dbo']");
			Assert.Empty(new CommitSupportedMenuItem { Parent = dboUser }.GetMenuItems());

			// the object the click commits, as the menu item builds it from its node
			var functions = new Node(_database, "ScalarValuedFunctions", "Folder[@Name='ScalarValuedFunctions' and @Type='UserDefinedFunction[@FunctionType=1]']");
			var function = new Node(functions, "Total", "UserDefinedFunction[@Name='Total' and @Schema='sales']");
			// Builds the object as the menu item does, from the node's navigation URN, its
			// connection string, the parent folder's URN and the navigation-context database. The
			// folder is typed UserDefinedFunction[@FunctionType=1] and the expected kind is
			// ScalarFunction, with schema and name taken from the function's own step.
			var datum = new DBObject(new Urn(function.NavigationContext), function.Connection.ConnectionString, new Urn(functions.NavigationContext), function.GetDatabaseContext(DatabaseContext.Context_Type.NavigationContext));
			Assert.Equal((ObjectContextMenuGroup.ScalarFunction, "sales", "Total"), (datum.DataObjectType, datum.Schema, datum.Name));
			Connect();
			// Once Connect has saved a Folder connection, the object's database context loads,
			// with autoConfig, as a Folder system.
			Assert.IsType<Folder>(VersionControlSystem.Load(datum.DatabaseContext, autoConfig: true));

			var unknownFolder = new CommitSupportedMenuItem { Parent = new Node(_database, "Rules", "Folder[@Name='Rules' and @Type='Rule']") };
			// Invoke hands back the method's Task, and the NotImplementedException for the
			// unrecognised Rules folder arrives through that task. That is why the test awaits the
			// task instead of catching around Invoke.
			var run = (Task)typeof(CommitSupportedMenuItem).GetMethod("item_Click_Execute", Private).Invoke(unknownFolder, null);
			Assert.Contains("Folder type not recognized", (await Assert.ThrowsAsync<NotImplementedException>(() => run)).Message);
		}

		[Fact]
		public async Task InstanceCommitSkipsDatabasesNotConnectedAndQueuesNoEmptyCommit()
		{
			var menu = new CommitServerMenuItem { Parent = _server };
			var prepare = typeof(CommitServerMenuItem).GetMethod("CommitProgressPrepare", Private);
			// Connect has not run yet, so the database has no saved connection and preparing its
			// commit gives null, which means the database is skipped.
			Assert.Null(await (Task<(VersionControlSystem, List<DBObject>)?>)prepare.Invoke(menu, new object[] { new Urn(_database.Context), ObjectContextMenuGroup.Database }));

			var vcs = VersionControlSystem.Load(Connect(), _db);
			// An empty object list gives false, and so does a null system; FinalLogType still
			// being null afterwards shows that no commit was queued.
			Assert.False(await CommitServerMenuItem.CommitProgressQueue(vcs, new List<DBObject>()));
			Assert.False(await CommitServerMenuItem.CommitProgressQueue(null, new List<DBObject> { Table("Customer") }));
			Assert.Null(vcs.FinalLogType);
		}

		[Fact]
		public void LinkingATableAsStaticDataSavesItAndCommitsTakeItsDataScript()
		{
			var menu = new MarkStaticDataMenuItem { Parent = _customer };
			var connection = Connect();
			Assert.Equal(MarkStaticDataMenuItem.MenuItemCreationState.Created, MarkStaticDataMenuItem.TryCreateMenuItem(menu, out var item));
			Assert.Equal(("Link Static Data", false), (item.Text, item.Checked));

			var warnings = new List<string>();
			// With the first callback false, the link is refused and one warning mentions a
			// primary key. With true and 5000, the link succeeds, but a warning names the 5000
			// rows.
			Assert.False(MarkStaticDataMenuItem.ToggleStaticDataTable(connection, "dbo", "Customer", () => false, () => 1, warnings.Add));
			Assert.Contains("primary key", Assert.Single(warnings));
			Assert.True(MarkStaticDataMenuItem.ToggleStaticDataTable(connection, "dbo", "Customer", () => true, () => 5000, warnings.Add));
			Assert.Contains("5000 rows", warnings.Last());
			connection.Save(null, true);

			// Init reloads the saved connections, so the next menu item reflects the link saved
			// just above.
			ConnectionInfo.Init(); // read the saved connection back
			MarkStaticDataMenuItem.TryCreateMenuItem(menu, out item);
			Assert.Equal(("Unlink Static Data", true), (item.Text, item.Checked));

			var data = new List<DBObject> { Table("Customer"), Table("Order") };
			// Only Customer is linked, so exactly one TableData object is added for it alongside
			// the two tables, and its relative path ends in a Data/dbo/Customer entry.
			VersionControlSystem.IncludeStaticDataTables(data, ConnectionInfo.Load(_db));
			var tableData = data.Single(x => x.DataObjectType == ObjectContextMenuGroup.TableData);
			Assert.Equal("dbo.Customer", tableData.DisplayName);
			Assert.Matches("/Data/dbo/Customer[^/]*$", ConnectionInfo.Load(_db).GetPathToDepth_Relative(tableData, VersionControlSystem.CommitContext_Type.Item).Replace('\\', '/'));

			// The table is linked under "dbo"/"Customer", but toggling it with different letter
			// case still unlinks it. The call returns false and the list read back through Load is
			// empty.
			Assert.False(MarkStaticDataMenuItem.ToggleStaticDataTable(ConnectionInfo.Load(_db), "DBO", "customer", () => true, () => 1, warnings.Add));
			Assert.Empty(ConnectionInfo.Load(_db).StaticDataTables);
		}

		/// <summary>An Object Explorer node as SSMS hands it to a menu item.</summary>
		private sealed class Node : INodeInformation
		{
			/// <summary>
			/// A root node takes its step as the whole URN, and each child appends its step to its
			/// parent's. Every node gets its own connection info for SRV.
			/// </summary>
			public Node(Node parent, string invariantName, string step)
			{
				_parent = parent;
				InvariantName = invariantName;
				NavigationContext = parent == null ? step : parent.NavigationContext + "/" + step;
			}
			private readonly Node _parent;
			public SqlOlapConnectionInfoBase Connection { get; } = new SqlConnectionInfo("SRV");
			public string NavigationContext { get; }
			/// <summary>
			/// Splits at every slash and drops the Folder steps, giving the object URN that the
			/// menu items read as Context.
			/// </summary>
			public string Context => string.Join("/", NavigationContext.Split('/').Where(s => !s.StartsWith("Folder[")));
			public INodeInformation Parent => _parent;
			public string Name => InvariantName;
			public string InvariantName { get; }
		}
	}
}
