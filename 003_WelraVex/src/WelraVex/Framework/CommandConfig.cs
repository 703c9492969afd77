using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace WelraVex.Framework
{
	/// <summary>
	/// The menu configuration (Config/menu.xml): for each kind of Object Explorer node, the menu-item classes offered on it, in order.
	/// A node's kind is the type of the last step of its navigation URN ("Server", "Database", "JobServer", "Table", "StoredProcedure"...);
	/// for folders it is "Folder".
	/// </summary>
	[XmlRoot("CommandConfig")]
	public class CommandConfig
	{
		[XmlElement("ContextMenu")]
		public List<ContextMenuConfig> ContextMenus { get; set; } = new List<ContextMenuConfig>();

		/// <summary>The class names of the items offered on the given node kind, in order.</summary>
		public IEnumerable<string> GetMenuItemClasses(string nodeKind)
			=> ContextMenus.Where(m => m.Nodes.Contains(nodeKind)).SelectMany(m => m.Items).Select(i => i.Class);
	}

	/// <summary>The items offered on one or more node kinds.</summary>
	public class ContextMenuConfig
	{
		/// <summary>Node kinds, separated by spaces or commas.</summary>
		[XmlAttribute("Nodes")]
		public string NodeList { get; set; } = "";

		[XmlIgnore]
		public string[] Nodes => NodeList.Split(new[] { ' ', ',', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

		[XmlElement("Item")]
		public List<MenuItemConfig> Items { get; set; } = new List<MenuItemConfig>();
	}

	/// <summary>One menu item: a ToolsMenuItemBase subclass of the add-in's assembly.</summary>
	public class MenuItemConfig
	{
		[XmlAttribute("Class")]
		public string Class { get; set; }
	}
}
