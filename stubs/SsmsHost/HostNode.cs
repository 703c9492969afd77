// Stand-in SSMS host: an Object Explorer node read from ObjectExplorer.txt.
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.UI.VSIntegration.ObjectExplorer;

namespace SsmsHost
{
	public class HostNode : INodeInformation
	{
		public HostNode Owner { get; set; }
		public List<HostNode> Children { get; } = new List<HostNode>();
		public string Name { get; set; }
		public string InvariantName { get; set; }
		/// <summary>This node's own URN step; empty for a node that only groups others.</summary>
		public string UrnStep { get; set; }
		public SqlOlapConnectionInfoBase Connection { get; set; }
		/// <summary>The server's connection string (server nodes only).</summary>
		public string ConnectionString { get; set; }

		public INodeInformation Parent => Owner;

		/// <summary>The navigation URN: the nearest ancestor's plus this node's step; null for grouping nodes.</summary>
		public string NavigationContext => string.IsNullOrEmpty(UrnStep) ? null : Combine(Owner?.NearestNavigationContext, UrnStep);

		/// <summary>The object's URN: the navigation URN without its folder steps.</summary>
		public string Context => NavigationContext == null ? null
			: string.Join("/", SplitSteps(NavigationContext).Where(s => !s.StartsWith("Folder[")));

		/// <summary>The types of the object URN's steps, e.g. "Server/Database/Table".</summary>
		public string UrnSkeleton => Context == null ? null : string.Join("/", SplitSteps(Context).Select(s => s.Split('[')[0]));

		private string NearestNavigationContext => NavigationContext ?? Owner?.NearestNavigationContext;

		private static string Combine(string parent, string step) => string.IsNullOrEmpty(parent) ? step : parent + "/" + step;

		/// <summary>Splits a URN at the slashes that are outside brackets and quotes.</summary>
		private static IEnumerable<string> SplitSteps(string urn)
		{
			int depth = 0, start = 0;
			bool quoted = false;
			for (int i = 0; i < urn.Length; i++)
			{
				var c = urn[i];
				if (c == '\'') quoted = !quoted;
				else if (!quoted && c == '[') depth++;
				else if (!quoted && c == ']') depth--;
				else if (!quoted && depth == 0 && c == '/')
				{
					yield return urn.Substring(start, i - start);
					start = i + 1;
				}
			}
			yield return urn.Substring(start);
		}

		public override string ToString() => Name;
	}
}
