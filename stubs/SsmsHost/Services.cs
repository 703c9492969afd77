// Stand-in SSMS host: the Object Explorer service, the context provider and the query-window factory the add-in is given.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Data;
using Microsoft.SqlServer.Management.UI.VSIntegration.Editors;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SqlWorkbench.Interfaces;

namespace SsmsHost
{
	internal class HostServices : IServiceProvider, IObjectExplorerService, IContextProvider, IScriptFactory
	{
		private readonly HostForm _host;
		private HostNode _selected;
		private ActionContext _context = new ActionContext();

		public HostServices(HostForm host) { _host = host; }

		public object Dte { get; set; }

		public object GetService(Type serviceType)
		{
			if (serviceType == typeof(IObjectExplorerService) || serviceType == typeof(IContextProvider) || serviceType == typeof(IScriptFactory))
				return this;
			if (serviceType.FullName == "EnvDTE.DTE" || serviceType.FullName == "EnvDTE80.DTE2")
				return Dte;
			return null;
		}

		public event EventHandler SelectionChanged;
		public event EventHandler<NodeContextMenuEventArgs> ContextMenuOpening;

		public INodeInformation[] GetSelectedNodes() => _selected == null ? new INodeInformation[0] : new INodeInformation[] { _selected };

		public IContext CurrentContext => _context;

		/// <summary>The user selected a node: the context changes and listeners hear of it.</summary>
		public void Select(HostNode node)
		{
			_selected = node;
			var context = new ActionContext();
			var server = node;
			while (server.Owner != null) server = server.Owner;
			// SSMS puts a SqlConnectionInfoWithConnection here; its ServerConnection needs Microsoft.Data.SqlClient's SqlConnection,
			// which cannot start under mono (and then crashes the process from its finalizer). So the plain connection info.
			context["ssms:ConnectionInfo"] = server.Connection;
			if (node.Context != null)
			{
				context["ssms:UrnPath"] = node.Context;
				context["ssms:UrnPathSkeleton"] = node.UrnSkeleton;
			}
			_context = context;
			SelectionChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>A node's context menu opens: the add-in's items for it.</summary>
		public List<System.Windows.Forms.ToolStripItem> GetContextMenuItems(HostNode node)
		{
			var args = new NodeContextMenuEventArgs(node);
			ContextMenuOpening?.Invoke(this, args);
			return args.Items;
		}

		public object CreateNewBlankScript(ScriptType scriptType) => _host.NewQueryWindow();
	}
}
