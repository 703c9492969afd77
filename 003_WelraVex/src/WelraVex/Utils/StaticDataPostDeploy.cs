/*
 * Carries the static-data scripts read from a deploy source, together with the revision and
 * connection they came from, and appends them to a deployment script. The composer writes a header
 * comment and a PRINT, then each script in schema-then-name order, each ending in a GO batch
 * separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelraVex.Utils
{
	/// <summary>
	/// The static-data scripts found at a deploy source (a repository revision or a folder), to be run after the schema deployment.
	/// </summary>
	internal sealed class StaticDataPostDeployContext
	{
		/// <summary>
		/// A shared instance with no scripts and no source, so HasScripts is false.
		/// </summary>
		public static StaticDataPostDeployContext Empty { get; } = new StaticDataPostDeployContext(Array.Empty<StaticDataScript>(), null, null);

		public StaticDataPostDeployContext(IReadOnlyList<StaticDataScript> scripts, string commitHash, string connectionName)
		{
			// A null list becomes an empty array, so Scripts.Count and HasScripts never see null.
			Scripts = scripts ?? Array.Empty<StaticDataScript>();
			CommitHash = commitHash;
			ConnectionName = connectionName;
		}

		public IReadOnlyList<StaticDataScript> Scripts { get; }
		public string CommitHash { get; }
		public string ConnectionName { get; }
		public bool HasScripts => Scripts.Count > 0;
	}

	/// <summary>
	/// Appends the static-data upsert scripts to a generated deployment script as a post-deployment section.
	/// </summary>
	internal static class StaticDataPostDeployComposer
	{
		public static string AppendPostDeploySection(string script, IReadOnlyList<StaticDataScript> scripts, string commitHash, string connectionName, DateTimeOffset generatedUtc)
		{
			// With nothing to add, the input is returned as is, even when it is null.
			if (scripts == null || scripts.Count == 0)
				return script;

			var nl = Environment.NewLine;
			var sb = new StringBuilder(script ?? string.Empty);
			// Makes sure the comment block starts on its own line. Length > 0 implies script is
			// not null here. Checking for "\n" also covers "\r\n" endings.
			if (sb.Length > 0 && !EndsWithNewLine(script))
				sb.Append(nl);

			sb.Append(nl);
			sb.Append("/*").Append(nl);
			sb.Append("Post-deployment: static data").Append(nl);
			sb.Append("Source: ").Append(string.IsNullOrWhiteSpace(connectionName) ? "(unknown)" : connectionName).Append(nl);
			sb.Append("Revision: ").Append(string.IsNullOrWhiteSpace(commitHash) ? "(none)" : commitHash).Append(nl);
			sb.Append("Generated (UTC): ").Append(generatedUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss")).Append(nl);
			sb.Append("Tables: ").Append(scripts.Count).Append(nl);
			sb.Append("*/").Append(nl);
			sb.Append("PRINT N'Applying static data...';").Append(nl);
			// GO ends the batch so that the PRINT runs on its own, before the first data script.
			sb.Append("GO").Append(nl);

			// Sorting case-insensitively by schema, then name, makes the appended order
			// independent of the order the scripts were found in.
			foreach (var s in scripts.OrderBy(x => x.Schema, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
			{
				// Trailing blank lines are trimmed so that EndsWithGo sees the script's real last
				// line.
				var body = (s.Contents ?? string.Empty).TrimEnd();
				sb.Append(nl);
				sb.Append("-- Static data: ").Append(string.IsNullOrEmpty(s.Schema) ? $"[{s.Name}]" : $"[{s.Schema}].[{s.Name}]").Append(nl);
				sb.Append(body).Append(nl);
				if (!EndsWithGo(body))
					sb.Append("GO").Append(nl);
			}

			return sb.ToString();
		}

		private static bool EndsWithNewLine(string s) => s.EndsWith("\n", StringComparison.Ordinal);

		private static bool EndsWithGo(string body)
		{
			// Splitting on '\n' and then trimming drops a trailing '\r'. A body ending in
			// "...\r\ngo" therefore counts as ending in GO and gets no second separator. An empty
			// body gets one appended.
			var lastLine = body.Split('\n').LastOrDefault()?.Trim();
			return string.Equals(lastLine, "GO", StringComparison.OrdinalIgnoreCase);
		}
	}
}
