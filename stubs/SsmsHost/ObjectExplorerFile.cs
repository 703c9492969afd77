// Stand-in SSMS host: reads the Object Explorer tree from its text file (see ObjectExplorer.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Management.Common;

namespace SsmsHost
{
	public static class ObjectExplorerFile
	{
		/// <summary>The top-level nodes (servers) of the file.</summary>
		public static List<HostNode> Load(string path)
		{
			var roots = new List<HostNode>();
			var stack = new List<HostNode>(); // stack[level] = last node at that level
			SqlOlapConnectionInfoBase connection = null;
			foreach (var raw in File.ReadAllLines(path))
			{
				if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("#"))
					continue;
				var level = (raw.Length - raw.TrimStart(' ').Length) / 2;
				var parts = raw.Trim().Split('|').Select(p => p.Trim()).ToArray();
				var node = new HostNode
				{
					Name = parts[0],
					UrnStep = parts.Length > 1 ? parts[1] : "",
					InvariantName = parts.Length > 2 ? parts[2] : parts[0],
				};
				if (level == 0)
				{
					node.ConnectionString = parts.Length > 3 ? parts[3] : $"Data Source={node.Name};Integrated Security=True";
					connection = CreateConnectionInfo(node.ConnectionString);
					roots.Add(node);
				}
				else
				{
					if (level > stack.Count)
						throw new FormatException($"Indentation jumps more than one level: {raw}");
					node.Owner = stack[level - 1];
					node.Owner.Children.Add(node);
				}
				node.Connection = connection;
				if (stack.Count > level)
					stack.RemoveRange(level, stack.Count - level);
				stack.Add(node);
			}
			return roots;
		}

		/// <summary>Connection info as Object Explorer gives it to a node.</summary>
		public static SqlConnectionInfo CreateConnectionInfo(string connectionString)
		{
			var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
			string Get(string key) => builder.TryGetValue(key, out var v) ? v?.ToString() : null;
			var info = new SqlConnectionInfo(Get("Data Source") ?? Get("Server") ?? "localhost");
			var user = Get("User ID");
			if (user != null)
			{
				info.UseIntegratedSecurity = false;
				info.UserName = user;
				info.Password = Get("Password");
			}
			else
				info.UseIntegratedSecurity = true;
			if (bool.TryParse(Get("TrustServerCertificate"), out var trust))
				info.TrustServerCertificate = trust;
			return info;
		}
	}
}
