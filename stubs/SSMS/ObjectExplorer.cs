// Stand-in for SSMS's Object Explorer extensibility API (SqlWorkbench.Interfaces / Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer).
// Only what the add-in calls, plus the small service the stand-in host (stubs/SsmsHost) uses to tell the add-in about
// selection changes and context menus. Own code written from the callers.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer
{
	/// <summary>What a menu item needs of an Object Explorer node.</summary>
	public interface INodeContext
	{
		/// <summary>The node's connection (in SSMS a SqlConnectionInfoWithConnection).</summary>
		SqlOlapConnectionInfoBase Connection { get; }
		/// <summary>The node's URN, e.g. Server[@Name='x']/Database[@Name='y'].</summary>
		string Context { get; }
		/// <summary>The node's navigation URN (folders included), e.g. Server[@Name='x']/Database[@Name='y']/Folder[@Name='Tables' and @Type='Table'].</summary>
		string NavigationContext { get; }
	}

	/// <summary>An Object Explorer node.</summary>
	public interface INodeInformation : INodeContext
	{
		INodeInformation Parent { get; }
		/// <summary>The node's display name.</summary>
		string Name { get; }
		/// <summary>The node's language-independent name (e.g. "Tables", "SystemTables", "DatabaseSecurity").</summary>
		string InvariantName { get; }
	}

	/// <summary>A context-menu item that hands SSMS WinForms menu items.</summary>
	public interface IWinformsMenuHandler
	{
		ToolStripItem[] GetMenuItems();
	}

	/// <summary>Base class of an Object Explorer context-menu item.</summary>
	public abstract class ToolsMenuItemBase : ICloneable
	{
		protected ToolsMenuItemBase()
		{
			MenuHandler = new Action(Invoke);
		}

		/// <summary>The item's text.</summary>
		public string Text { get; set; }

		/// <summary>The node the menu is shown for (set by the menu framework before the items are asked for).</summary>
		public INodeInformation Parent { get; set; }

		/// <summary>The handler of this item; its Target is the item itself.</summary>
		public Delegate MenuHandler { get; protected set; }

		public abstract object Clone();

		/// <summary>Runs the item when it is clicked as a plain (non-WinForms) menu item.</summary>
		protected abstract void Invoke();

		/// <summary>Runs <see cref="Invoke"/> for a host.</summary>
		public void Execute() => Invoke();
	}
}

namespace SqlWorkbench.Interfaces
{
	using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

	/// <summary>Arguments of <see cref="IObjectExplorerService.ContextMenuOpening"/>: handlers add their items for <see cref="Node"/>.</summary>
	public class NodeContextMenuEventArgs : EventArgs
	{
		public NodeContextMenuEventArgs(INodeInformation node) { Node = node; }
		public INodeInformation Node { get; }
		public List<ToolStripItem> Items { get; } = new List<ToolStripItem>();
	}

	/// <summary>The Object Explorer as a service (got through ServiceCache.ServiceProvider).</summary>
	public interface IObjectExplorerService
	{
		/// <summary>Raised when the selected node changes.</summary>
		event EventHandler SelectionChanged;
		/// <summary>Raised when a node's context menu opens.</summary>
		event EventHandler<NodeContextMenuEventArgs> ContextMenuOpening;
		/// <summary>The selected nodes (none or one).</summary>
		INodeInformation[] GetSelectedNodes();
	}
}
