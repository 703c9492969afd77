using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using WelraVex.VCS;

namespace WelraVex.Utils
{
    /// <summary>
    /// Loads static data scripts from discovered SQL script paths. A script qualifies when its file lives
    /// under a folder named <see cref="DefaultDataFolderName"/> (configurable via
    /// <see cref="WelraVex.VCS.ConnectionInfo.GetObjectTypeOutputFolderName"/>) and either carries the
    /// standard WelraVex header comment (the Object: TableData [schema].[name] form) or, failing that,
    /// follows WelraVex's output naming (schema and table name, decoded from the path). In that second
    /// form the schema is the folder directly under the data folder unless
    /// <see cref="WelraVex.VCS.ConnectionInfo.PutSchemaInFileName"/> is set, in which case the file name
    /// carries schema and table as its two dot separated parts. Scripts that are not under the data folder,
    /// headered as some other object, or headerless without an output name are skipped.
    /// </summary>
    static class StaticDataScriptLoader
    {
        internal enum HeaderResult
        {
            TableData,
            OtherObject,
            NoHeader
        }

        /// <summary>
        /// Folder name assumed when <see cref="WelraVex.VCS.ConnectionInfo"/> is not supplied.
        /// </summary>
        private const string DefaultDataFolderName = "Data";

        /// <summary>
        /// Parses the table name and schema from the first non empty line of a script if that line is the
        /// standard WelraVex header comment. Headers without a schema qualification (the <c>[name]</c>
        /// form) parse with an empty schema and report <c>TableData</c>; other object types report
        /// <c>OtherObject</c>. A non-header first line reports <c>NoHeader</c>.
        /// </summary>
        internal static HeaderResult ParseHeader(string scriptText, out string schema, out string name)
        {
            schema = string.Empty;
            name = string.Empty;

            if (string.IsNullOrWhiteSpace(scriptText))
            {
                return HeaderResult.NoHeader;
            }

            using (var reader = new StringReader(scriptText))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var match = HeaderWithSchemaRegex.Match(line);
                    if (match.Success)
                    {
                        if (IsTableData(match))
                        {
                            schema = match.Groups["schema"].Value;
                            name = match.Groups["name"].Value;
                            return HeaderResult.TableData;
                        }
                        return HeaderResult.OtherObject;
                    }

                    // header without schema qualification: the unqualified [name] form
                    match = HeaderWithoutSchemaRegex.Match(line);
                    if (match.Success)
                    {
                        if (IsTableData(match))
                        {
                            schema = string.Empty;
                            name = match.Groups["name"].Value;
                            return HeaderResult.TableData;
                        }
                        return HeaderResult.OtherObject;
                    }

                    // only the first non blank line is checked for a header
                    break;
                }
            }

            return HeaderResult.NoHeader;
        }

        /// <summary>
        /// Loads every qualifying script from the explicit list of discovered scripts. Each entry pairs the
        /// script text with its project file path. Entries not under the data folder, headered as other
        /// object types, or undecodable are skipped; the optional log action reports each headerless script
        /// that is included from its path.
        /// </summary>
        public static IReadOnlyList<StaticDataScript> LoadDiscoveredScripts(
            IEnumerable<(string contents, string relativePath)> discoveredScripts,
            ConnectionInfo connectionInfo = null,
            Action<string> logAction = null)
        {
            if (discoveredScripts == null)
            {
                throw new ArgumentNullException("discoveredScripts");
            }

            string dataFolderName = connectionInfo?.GetObjectTypeOutputFolderName(Framework.ObjectContextMenuGroup.TableData)
                ?? DefaultDataFolderName;
            bool putSchemaInFileName = connectionInfo?.PutSchemaInFileName ?? false;

            var scripts = new List<StaticDataScript>();
            foreach (var entry in discoveredScripts)
            {
                string contents = entry.contents;
                string relativePath = entry.relativePath;
                if (string.IsNullOrWhiteSpace(contents) || !IsInDataFolder(relativePath, dataFolderName))
                {
                    continue;
                }

                switch (ParseHeader(contents, out var schema, out var name))
                {
                    case HeaderResult.TableData:
                        scripts.Add(new StaticDataScript(schema, name, contents));
                        break;
                    case HeaderResult.OtherObject:
                        break;
                    default:
                        // Headerless under the data folder: decode the WelraVex output name from the path.
                        if (TryExtractFromPath(relativePath, dataFolderName, putSchemaInFileName, out schema, out name))
                        {
                            logAction?.Invoke(
                                "Including headerless static data script from data folder: " + relativePath);
                            scripts.Add(new StaticDataScript(schema, name, contents));
                        }
                        break;
                }
            }
            return scripts;
        }

        private static readonly Regex HeaderWithSchemaRegex = new Regex(
            @"Object:\s*(?<type>\w+)\s*\[\s*(?<schema>[^\]]+)\s*\]\.\[\s*(?<name>[^\]]+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex HeaderWithoutSchemaRegex = new Regex(
            @"Object:\s*(?<type>\w+)\s*\[\s*(?<name>[^\]]+)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// True when the header type matches TableData (case insensitive).
        /// </summary>
        private static bool IsTableData(Match match)
        {
            return string.Equals(match.Groups["type"].Value, "TableData", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the path contains the data folder as one of its folder segments. The segment match
        /// excludes folders that merely share a prefix (e.g. DataImport).
        /// </summary>
        private static bool IsInDataFolder(string path, string dataFolderName)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dataFolderName))
            {
                return false;
            }

            var segments = path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return Array.Exists(segments, s => string.Equals(s, dataFolderName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Decodes schema and table name from the WelraVex output name when a script carries no header.
        /// Only .sql files are decoded. Without schema in the file name, the table is the file name and the
        /// schema is the folder directly under the data folder; a file placed directly in the data folder
        /// gets an empty schema. When schema is in the file name (PutSchemaInFileName), the file name must
        /// consist of exactly two dot separated parts, schema and table.
        /// </summary>
        private static bool TryExtractFromPath(
            string path, string dataFolderName, bool putSchemaInFileName, out string schema, out string name)
        {
            schema = string.Empty;
            name = string.Empty;
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var parts = path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return false;
            }

            int dataIndex = Array.FindIndex(
                parts, s => string.Equals(s, dataFolderName, StringComparison.OrdinalIgnoreCase));
            if (dataIndex < 0)
            {
                return false;
            }

            string fileName = parts[parts.Length - 1];
            if (!fileName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string dotted = Path.GetFileNameWithoutExtension(fileName);

            if (putSchemaInFileName)
            {
                // the file name must be exactly schema.table
                string[] nameParts = dotted.Split(new[] { '.' });
                if (nameParts.Length != 2)
                {
                    return false;
                }
                schema = nameParts[0];
                name = nameParts[1];
                return true;
            }

            int schemaIndex = dataIndex + 1;
            if (schemaIndex < parts.Length - 1)
            {
                schema = parts[schemaIndex];
            }
            name = dotted;
            return true;
        }
    }
}
