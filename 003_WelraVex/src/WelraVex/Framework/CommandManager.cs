using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;
using SqlWorkbench.Interfaces;

namespace WelraVex.Framework
{
	/// <summary>
	/// Registers the add-in's menu items with Object Explorer: when a node's context menu opens, it offers the items that the
	/// <see cref="CommandConfig"/> names for the node's kind; when the selected node changes, it raises <see cref="ObjectExplorerCurrentContextChange"/>.
	/// </summary>
	public class CommandManager : IDisposable
	{
		private readonly Assembly _assembly;
		private readonly CommandConfig _config;
		private readonly IObjectExplorerService _objectExplorer;
		private readonly Dictionary<string, ToolsMenuItemBase> _prototypes = new Dictionary<string, ToolsMenuItemBase>();

		/// <summary>Raised when the Object Explorer selection changes; the sender is the host's context provider (IContextProvider).</summary>
		public static event EventHandler ObjectExplorerCurrentContextChange;

		/// <summary>Where errors of the menu items are reported.</summary>
		public ILogger Logger { get; set; }

		public CommandConfig Config => _config;

		public CommandManager(Assembly assembly, CommandConfig config)
		{
			_assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
			_config = config ?? new CommandConfig();
			_objectExplorer = ServiceCache.ServiceProvider?.GetService(typeof(IObjectExplorerService)) as IObjectExplorerService;
			if (_objectExplorer != null)
			{
				_objectExplorer.SelectionChanged += OnSelectionChanged;
				_objectExplorer.ContextMenuOpening += OnContextMenuOpening;
			}
		}

		/// <summary>A node's kind as menu.xml names it: the type of the last step of its navigation URN ("Server", "Database", "Folder", "Table"...).</summary>
		public static string GetNodeKind(INodeInformation node)
		{
			if (string.IsNullOrEmpty(node?.NavigationContext))
				return null;
			return new Urn(node.NavigationContext).Type;
		}

		/// <summary>The menu-item classes offered on a kind of node.</summary>
		public IEnumerable<string> GetMenuItemClasses(string nodeKind) => _config.GetMenuItemClasses(nodeKind);

		/// <summary>Makes the configured menu items for a node, each given the node as its Parent.</summary>
		public List<ToolsMenuItemBase> CreateMenuItems(INodeInformation node)
		{
			var items = new List<ToolsMenuItemBase>();
			var kind = GetNodeKind(node);
			if (kind == null)
				return items;

			foreach (var className in GetMenuItemClasses(kind))
			{
				try
				{
					var item = (ToolsMenuItemBase)GetPrototype(className).Clone();
					item.Parent = node;
					items.Add(item);
				}
				catch (Exception ex)
				{
					WriteLog(ex, $"CommandManager.CreateMenuItems|{className}", node);
				}
			}
			return items;
		}

		/// <summary>The WinForms menu items that the configured menu items give for a node.</summary>
		public ToolStripItem[] GetMenuItems(INodeInformation node)
		{
			var result = new List<ToolStripItem>();
			foreach (var item in CreateMenuItems(node))
			{
				try
				{
					if (item is IWinformsMenuHandler handler)
					{
						result.AddRange(handler.GetMenuItems() ?? Array.Empty<ToolStripItem>());
					}
					else
					{
						var plain = new ToolStripMenuItem(item.Text);
						plain.Click += (s, e) => item.Execute();
						result.Add(plain);
					}
				}
				catch (Exception ex)
				{
					WriteLog(ex, $"CommandManager.GetMenuItems|{item.GetType().Name}", node);
				}
			}
			return result.ToArray();
		}

		private ToolsMenuItemBase GetPrototype(string className)
		{
			if (!_prototypes.TryGetValue(className, out var prototype))
			{
				var type = _assembly.GetType(className, false)
					?? _assembly.GetTypes().FirstOrDefault(t => t.Name == className)
					?? throw new TypeLoadException($"Menu item class {className} not found in {_assembly.GetName().Name}");
				if (!typeof(ToolsMenuItemBase).IsAssignableFrom(type))
					throw new InvalidOperationException($"{className} is not a menu item (ToolsMenuItemBase)");
				prototype = (ToolsMenuItemBase)Activator.CreateInstance(type);
				_prototypes[className] = prototype;
			}
			return prototype;
		}

		private void OnContextMenuOpening(object sender, NodeContextMenuEventArgs e)
		{
			e.Items.AddRange(GetMenuItems(e.Node));
		}

		private void OnSelectionChanged(object sender, EventArgs e)
		{
			var contextProvider = ServiceCache.ServiceProvider?.GetService(typeof(IContextProvider)) ?? sender;
			try
			{
				ObjectExplorerCurrentContextChange?.Invoke(contextProvider, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				WriteLog(ex, "CommandManager.ObjectExplorerCurrentContextChange", _objectExplorer?.GetSelectedNodes()?.FirstOrDefault());
			}
		}

		private void WriteLog(Exception ex, string context, INodeInformation node)
		{
			string connectionString = null;
			try { connectionString = node?.Connection?.ConnectionString; } catch { }
			if (Logger != null)
				Logger.WriteLog(ex, ServiceCache.ExtensibilityModel, context, connectionString);
			else
				System.Diagnostics.Trace.WriteLine($"{context}: {ex}");
		}

		public void Dispose()
		{
			if (_objectExplorer != null)
			{
				_objectExplorer.SelectionChanged -= OnSelectionChanged;
				_objectExplorer.ContextMenuOpening -= OnContextMenuOpening;
			}
		}
	}
}
