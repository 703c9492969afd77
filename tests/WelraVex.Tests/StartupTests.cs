/*
 * Checks that the command manager from CommandManagerFactory hooks context menus and selection
 * forwarding onto the Object Explorer it reaches through ServiceCache, and removes both on
 * Dispose. It also checks that the menu configuration names only menu-item classes of the add-in's
 * assembly and yields the expected items for each node path, and it checks how file names are
 * escaped. FakeObjectExplorer is the service provider, the Object Explorer and the context
 * provider at once, and raises its events on demand. FakeNode builds a node from nothing but a
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SqlWorkbench.Interfaces;
using WelraVex.Config;
using WelraVex.Utils;
using Xunit;

namespace WelraVex.Tests
{
	[Collection("XDG_CONFIG_HOME")] // shares the settings folder variable with the other tests that set it
	public class StartupTests : TempSettingsFolder
	{
		/// <summary>
		/// ServiceCache.ServiceProvider is static, so the host set by the first test must be
		/// cleared before the base class restores the settings variable, or later tests would still
		/// see it.
		/// </summary>
		public override void Dispose()
		{
			ServiceCache.ServiceProvider = null;
			base.Dispose();
		}

		[Fact]
		public void CommandManagerOffersMenusOnObjectExplorerAndForwardsSelectionUntilDisposed()
		{
			var host = new FakeObjectExplorer();
			// The manager's menus and selection hookups are checked on this host, so it is
			// installed before CreateCommandManager runs.
			ServiceCache.ServiceProvider = host;
			var raised = 0;
			// Counts only events whose sender is this host, so raises from any other source leave
			// the count alone.
			EventHandler onChange = (s, e) => { if (s == host) raised++; };
			Framework.CommandManager.ObjectExplorerCurrentContextChange += onChange;
			try
			{
				var manager = CommandManagerFactory.CreateCommandManager();

				// The server node's menu must hold exactly one item, the instance-wide commit
				// entry; Assert.Single fails on zero or several.
				Assert.Equal("&Commit Entire Instance", Assert.Single(host.MenuFor("Server[@Name='localhost']")).Text);
				// One selection change on the host must reach the static context-change event
				// exactly once.
				host.RaiseSelectionChanged();
				Assert.Equal(1, raised);

				// After Dispose, a further selection change leaves the count at 1 and opening the
				// server menu adds nothing, so both hookups are gone.
				manager.Dispose();
				host.RaiseSelectionChanged();
				Assert.Equal(1, raised);
				Assert.Empty(host.MenuFor("Server[@Name='localhost']"));
			}
			finally
			{
				// The event is static, so the handler is removed in finally; otherwise it would
				// keep counting in later tests even after a failed assert.
				Framework.CommandManager.ObjectExplorerCurrentContextChange -= onChange;
			}
		}

		[Fact]
		public void MenuXmlNamesMenuItemClassesOfTheAssemblyOnTheNodeKindsTheyHandle()
		{
			// No host is needed here, because the test reads the manager's Config and calls
			// CreateMenuItems directly.
			using var manager = CommandManagerFactory.CreateCommandManager();
			var assembly = typeof(WelraVexPackage).Assembly;
			// Each class name used by any context menu item, once.
			var named = manager.Config.ContextMenus.SelectMany(m => m.Items).Select(i => i.Class).Distinct().ToList();
			Assert.All(named, c =>
			{
				var type = assembly.GetType(c);
				// Each name must resolve by full name in the add-in assembly, derive from
				// ToolsMenuItemBase and implement IWinformsMenuHandler; the name is the failure
				// message.
				Assert.True(type != null && typeof(ToolsMenuItemBase).IsAssignableFrom(type) && typeof(IWinformsMenuHandler).IsAssignableFrom(type), c);
			});

			const string db = "Server[@Name='localhost']/Database[@Name='Sales']";
			// Maps node paths to the simple type names of the items expected, in order. The
			// JobServer node gets the database items without WelraVexContextMenu.
			var expected = new Dictionary<string, string[]>
			{
				["Server[@Name='localhost']"] = new[] { "CommitServerMenuItem" },
				[db] = new[] { "DatabaseSetupMenuItem", "CommitDatabaseMenuItem", "ScanDatabaseMenuItem", "HistoryMenuItem", "WelraVexContextMenu" },
				["Server[@Name='localhost']/JobServer"] = new[] { "DatabaseSetupMenuItem", "CommitDatabaseMenuItem", "ScanDatabaseMenuItem", "HistoryMenuItem" },
				[db + "/Folder[@Name='Tables' and @Type='Table']"] = new[] { "CommitSupportedMenuItem" },
				[db + "/Folder[@Name='Tables' and @Type='Table']/Table[@Name='Customer' and @Schema='dbo']"] = new[] { "CommitSupportedMenuItem", "HistoryMenuItem", "MarkStaticDataMenuItem", "WelraVexContextMenu" },
				[db + "/StoredProcedure[@Name='GetCustomer' and @Schema='dbo']"] = new[] { "CommitSupportedMenuItem", "HistoryMenuItem", "WelraVexContextMenu" },
				["Server[@Name='localhost']/JobServer/Job[@Name='Nightly']"] = new[] { "CommitSupportedMenuItem", "HistoryMenuItem", "WelraVexContextMenu" },
			};
			foreach (var pair in expected)
			{
				var node = new FakeNode(pair.Key);
				var items = manager.CreateMenuItems(node);
				// Arrays are compared element by element, so item order counts.
				Assert.Equal(pair.Value, items.Select(i => i.GetType().Name).ToArray());
				// Every created item carries the node it was made for as its Parent.
				Assert.All(items, i => Assert.Same(node, i.Parent));
			}
			// Each expected simple name must match exactly one configured full name ending in '.'
			// plus that name. For example, CommitServerMenuItem must match one name such as
			// X.CommitServerMenuItem. The matches must also cover every configured class, so a
			// configured class that no path produces fails here.
			Assert.Equal(named.OrderBy(c => c), expected.Values.SelectMany(v => v).Distinct().Select(n => named.Single(c => c.EndsWith("." + n))).OrderBy(c => c));
		}

		[Fact]
		public void FileNamesEscapeWhatFileSystemsRefuseAndDotsOnRequest()
		{
			Settings.CurrentSettings.FileNameLegacyEncoding = false;
			// Non-legacy encoding escapes '/', ':' and, with true, '.' as %XX: 'a/b:c.d' becomes
			// 'a%2Fb%3Ac%2Ed'.
			Assert.Equal("a%2Fb%3Ac%2Ed", Common.EscapeNonServerName("a/b:c.d", true));
			// Server names keep their dot and escape only the backslash between host and instance.
			Assert.Equal("HOST%5CSQL.2022", Common.EscapeServerName("HOST\\SQL.2022"));
			Settings.CurrentSettings.FileNameLegacyEncoding = true;
			// Legacy encoding puts an underscore in place of each of those characters instead.
			Assert.Equal("a_b_c_d", Common.EscapeNonServerName("a/b:c.d", true));
			Settings.CurrentSettings.FileNameLegacyEncoding = false;
			// The round trip must return the text unchanged, spaces and '+' included.
			Assert.Equal("Server + Database", Common.Base64Decode(Common.Base64Encode("Server + Database")));
			// Standard Base64 of this input contains '/', which the encoder's output must not.
			Assert.DoesNotContain("/", Common.Base64Encode("??>>??>>"));
		}

		/// <summary>
		/// Every name property returns the path it was given, with a localhost connection and no
		/// parent, so menus can be chosen from the path alone.
		/// </summary>
		private sealed class FakeNode : INodeInformation
		{
			public FakeNode(string urn) { NavigationContext = urn; }
			public SqlOlapConnectionInfoBase Connection { get; } = new SqlConnectionInfo("localhost");
			public string Context => NavigationContext;
			public string NavigationContext { get; }
			public INodeInformation Parent => null;
			public string Name => NavigationContext;
			public string InvariantName => NavigationContext;
		}

		/// <summary>Object Explorer and the host's context provider as the add-in sees them.</summary>
		private sealed class FakeObjectExplorer : IServiceProvider, IObjectExplorerService, IContextProvider
		{
			public event EventHandler SelectionChanged;
			public event EventHandler<NodeContextMenuEventArgs> ContextMenuOpening;
			public INodeInformation[] GetSelectedNodes() => new INodeInformation[0];
			public Microsoft.SqlServer.Management.Data.IContext CurrentContext { get; } = new ActionContext();
			/// <summary>
			/// Sends this object as the sender, which the test's handler checks.
			/// </summary>
			public void RaiseSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);

			/// <summary>
			/// Raises ContextMenuOpening as a right-click on that node would, then returns whatever
			/// items the subscribed handlers put into the args.
			/// </summary>
			public List<System.Windows.Forms.ToolStripItem> MenuFor(string urn)
			{
				var args = new NodeContextMenuEventArgs(new FakeNode(urn));
				ContextMenuOpening?.Invoke(this, args);
				return args.Items;
			}

			/// <summary>
			/// Answers every service type with itself, so any lookup through ServiceCache lands on
			/// this one object.
			/// </summary>
			public object GetService(Type serviceType) => this;
		}
	}
}
