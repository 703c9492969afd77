// Stand-in SSMS host: the main window, with an Object Explorer tree and query windows; it loads the add-in through its package class.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.SqlServer.Management.UI.VSIntegration;

namespace SsmsHost
{
	public class HostForm : Form
	{
		private readonly TreeView _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
		private readonly TabControl _queries = new TabControl { Dock = DockStyle.Fill };
		private readonly SplitContainer _split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
		private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel("Loading add-in...");
		private readonly HostServices _services;
		private readonly List<HostNode> _servers;
		private WelraVex.WelraVexPackage _package;
		private int _queryCount;

		public HostForm(List<HostNode> servers)
		{
			_servers = servers;
			_services = new HostServices(this);
			Text = "SsmsHost - stand-in SQL Server Management Studio";
			Size = new Size(1100, 750);

			var menu = new MenuStrip();
			var file = new ToolStripMenuItem("&File");
			file.DropDownItems.Add("&New Query", null, (s, e) => NewQueryWindow());
			file.DropDownItems.Add("E&xit", null, (s, e) => Close());
			menu.Items.Add(file);

			var split = _split;
			split.Panel1.Controls.Add(_tree);
			split.Panel1.Controls.Add(new Label { Text = "Object Explorer", Dock = DockStyle.Top, Height = 20 });
			split.Panel2.Controls.Add(_queries);

			var status = new StatusStrip();
			status.Items.Add(_status);

			Controls.Add(split);
			Controls.Add(menu);
			Controls.Add(status);
			MainMenuStrip = menu;

			foreach (var server in servers)
				_tree.Nodes.Add(ToTreeNode(server));
			_tree.Nodes.Cast<TreeNode>().ToList().ForEach(n => n.Expand());
			_tree.AfterSelect += (s, e) => _services.Select((HostNode)e.Node.Tag);
			_tree.NodeMouseClick += Tree_NodeMouseClick;
		}

		private static TreeNode ToTreeNode(HostNode node)
		{
			var treeNode = new TreeNode(node.Name) { Tag = node };
			treeNode.Nodes.AddRange(node.Children.Select(ToTreeNode).ToArray());
			return treeNode;
		}

		public IEnumerable<HostNode> AllNodes => _servers.SelectMany(Flatten);

		private static IEnumerable<HostNode> Flatten(HostNode node) => new[] { node }.Concat(node.Children.SelectMany(Flatten));

		/// <summary>Loads the add-in as SSMS does: its package, given the host's services.</summary>
		public async Task LoadAddInAsync()
		{
			_services.Dte = AutomationObject.CreateDte(this);
			ServiceCache.ServiceProvider = _services;
			ServiceCache.ScriptFactory = _services;
			ServiceCache.ExtensibilityModel = _services.Dte;
			_package = new WelraVex.WelraVexPackage();
			await _package.LoadAsync(_services, CancellationToken.None);
			_status.Text = "WelraVex loaded. Right-click a node in Object Explorer.";
		}

		/// <summary>The add-in's load, started when the window loads.</summary>
		public Task AddInLoad { get; private set; }

		/// <summary>Closes the add-in as SSMS does on exit.</summary>
		public void CloseAddIn()
		{
			_package?.Dispose();
			_package = null;
		}

		protected override async void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			_split.SplitterDistance = 320;
			try
			{
				AddInLoad = LoadAddInAsync();
				await AddInLoad;
			}
			catch (Exception ex)
			{
				_status.Text = "The add-in failed to load: " + ex.Message;
			}
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			CloseAddIn();
			base.OnFormClosed(e);
		}

		private void Tree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			if (e.Button != MouseButtons.Right)
				return;
			_tree.SelectedNode = e.Node;
			var menu = new ContextMenuStrip();
			// Refresh is shown but disabled here, whereas Refresh in SSMS's Object Explorer
			// reloads the node.
			menu.Items.Add(new ToolStripMenuItem("Refresh") { Enabled = false });
			var items = _services.GetContextMenuItems((HostNode)e.Node.Tag);
			if (items.Count > 0)
			{
				menu.Items.Add(new ToolStripSeparator());
				menu.Items.AddRange(items.ToArray());
			}
			menu.Show(_tree, e.Location);
		}

		/// <summary>The add-in's menu texts for a node (used by --print-menus).</summary>
		public IEnumerable<string> DescribeMenu(HostNode node)
		{
			_services.Select(node);
			foreach (var item in _services.GetContextMenuItems(node))
			{
				yield return Describe(item, "");
				if (item is ToolStripMenuItem m)
					foreach (ToolStripItem sub in m.DropDownItems)
						yield return Describe(sub, "    ");
			}
		}

		private static string Describe(ToolStripItem item, string indent)
			=> item is ToolStripSeparator ? indent + "----" : indent + item.Text + (item.Enabled ? "" : "  (disabled)");

		/// <summary>Opens a new query window and makes it active.</summary>
		public TextBox NewQueryWindow()
		{
			var editor = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 10) };
			var page = new TabPage($"SQLQuery{++_queryCount}.sql") { Tag = editor };
			page.Controls.Add(editor);
			_queries.TabPages.Add(page);
			_queries.SelectedTab = page;
			return editor;
		}

		public string ActiveQueryName => _queries.SelectedTab?.Text;

		/// <summary>Inserts text at the end of the active query window.</summary>
		public void InsertIntoActiveQuery(string text)
		{
			if (_queries.SelectedTab?.Tag is TextBox editor)
				editor.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
		}

		public string ActiveQueryText => (_queries.SelectedTab?.Tag as TextBox)?.Text;
	}
}
