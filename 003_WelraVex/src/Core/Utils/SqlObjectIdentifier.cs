/*
 * Works out the type, schema and name of the SQL object that a script file defines. Three sources
 * are tried in order: a SMO-style header on the first non-blank line, the folder and file names
 * matched against the connection's configured output folder names, and finally parsing the script
 * with the TSql120 parser and an identification visitor. The lines come from File.ReadLines, so
 * each step that enumerates them reads the file again. When the result is the ambiguous
 * FunctionFolder type, the path and then the script's RETURNS clause are checked to choose scalar
 * or table function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using WelraVex.Framework;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using WelraVex.Database;
using WelraVex.VCS;

namespace WelraVex.Utils
{
    /// <summary>
    /// Identifies a SQL object from a source path by reading the script header, the folder layout 
    /// or, failing both, by parsing the script.
    /// </summary>
    internal static class SqlObjectIdentifier
    {
        /// <summary>
        /// Returns false only when all three sources fail. A missing or unreadable file surfaces as
        /// an exception from File.ReadLines, not as false.
        /// </summary>
        public static bool TryIdentifyObject(Uri scriptPath, ConnectionInfo connectionInfo, out SqlObjectIdentification identification)
        {
            IEnumerable<string> scriptLines = File.ReadLines(scriptPath.LocalPath);
            
            identification = ParseHeader(scriptLines)
                ?? ParsePath(scriptPath, connectionInfo)
                ?? ParseScript(scriptLines);

            if (identification == null) return false;

            if (identification.Type == ObjectContextMenuGroup.FunctionFolder)
            {
                ObjectContextMenuGroup type = FindFunctionTypeInPath(scriptPath, connectionInfo) 
                                              ?? FindFunctionTypeInScript(scriptLines) 
                                              ?? ObjectContextMenuGroup.FunctionFolder;
                // The with expression produces a copy that differs only in Type. If neither the
                // path nor the script settles it, the type stays FunctionFolder.
                identification = identification with { Type = type };
            }

            return true;
        }

        private static ObjectContextMenuGroup? FindFunctionTypeInScript(IEnumerable<string> scriptLines)
        {
            bool isCommentBlock = false;

            foreach (string line in scriptLines)
            {
                string trimmedLine = line.Trim();

                if (trimmedLine.StartsWith("/*")) isCommentBlock = true;
                if (trimmedLine.EndsWith("*/"))
                {
                    isCommentBlock = false;
                    continue;
                }

                if (isCommentBlock || trimmedLine.StartsWith("--")) continue;

                // Check for table function
                if (Regex.IsMatch(trimmedLine, @"returns\s+(@\w+\s+table|table)", RegexOptions.IgnoreCase)) 
                    return ObjectContextMenuGroup.TableFunction; 
                if (Regex.IsMatch(trimmedLine, @"returns\s+(\[?\w+\]?)", RegexOptions.IgnoreCase)) 
                    return ObjectContextMenuGroup.ScalarFunction;
            }

            return null;
        }

        /// <summary>
        /// When both function kinds share a folder name, the path cannot decide and null is
        /// returned. Otherwise every path segment, including the file name, is compared exactly and
        /// case-sensitively, and the scalar folder is checked first.
        /// </summary>
        private static ObjectContextMenuGroup? FindFunctionTypeInPath(Uri path, ConnectionInfo connectionInfo)
        {
            string scalarFolderName = connectionInfo.GetObjectTypeOutputFolderName(ObjectContextMenuGroup.ScalarFunction);
            string tableFolderName = connectionInfo.GetObjectTypeOutputFolderName(ObjectContextMenuGroup.TableFunction);

            // Folder names cannot tell the function types apart when they are the same
            if (scalarFolderName == tableFolderName) return null;

            string[] dirs = path.LocalPath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (dirs.Any(x => x.Equals(scalarFolderName))) return ObjectContextMenuGroup.ScalarFunction;
            if (dirs.Any(x => x.Equals(tableFolderName))) return ObjectContextMenuGroup.TableFunction;

            return null;
        }

        private static SqlObjectIdentification ParseScript(IEnumerable<string> scriptLines)
        {
            int lineCount = scriptLines.Count();
            
            do
            {
                string joinedLines = string.Join(Environment.NewLine, scriptLines.Take(lineCount));
                TSqlFragment fragment = new TSql120Parser(false).Parse(new StringReader(joinedLines), out IList<ParseError> errors);
                if (!errors.Any())
                {
                    var visitor = new IdentificationTSqlFragmentVisitor();
                    fragment.Accept(visitor);
                    if (visitor.Identification != null) return visitor.Identification;
                }

                lineCount--;
            } while (lineCount > 0);

            return null;
        }

        /// <summary>
        /// Three layouts are tried in turn. In Schema/TypeFolder/file, the parent folder names the
        /// type. In Schema/Type/Sub/file, the combined "Type/Sub" path matches a configured folder
        /// name. In TypeFolder/Schema/file, the grandparent names the type and the parent gives the
        /// schema. In each case the folder-derived schema is used only when PutSchemaInFileName is
        /// off.
        /// </summary>
        private static SqlObjectIdentification ParsePath(Uri scriptPath, ConnectionInfo connectionInfo)
        {
            var fileName = Path.GetFileNameWithoutExtension(scriptPath.LocalPath);
            var directory = Path.GetDirectoryName(scriptPath.LocalPath);
            if (directory == null) return null;
            var dirName = Path.GetFileName(directory);

            ObjectContextMenuGroup? typeNullable = ResolveTypeFromFolder(dirName, connectionInfo);
            string schema = string.Empty;

            if (!typeNullable.HasValue)
            {
                string typeDir = Path.GetDirectoryName(directory);
                if (typeDir == null) return null;
                string typeDirName = Path.GetFileName(typeDir);

                typeNullable = ResolveTypeFromFolder(Path.Combine(typeDirName, dirName), connectionInfo);

                if (!typeNullable.HasValue)
                {
                    typeNullable = ResolveTypeFromFolder(typeDirName, connectionInfo);
                    if (!typeNullable.HasValue) return null;

                    // In this layout the immediate parent folder is the schema, and dirName is
                    // moved up to the type folder so the function ambiguity check below compares
                    // against it.
                    if (!connectionInfo.PutSchemaInFileName) schema = dirName;

                    dirName = typeDirName;
                }
                else if (!connectionInfo.PutSchemaInFileName)
                    schema = Path.GetFileName(Path.GetDirectoryName(typeDir)) ?? string.Empty;

                directory = typeDir;
            }
            else
            {
                if (!connectionInfo.PutSchemaInFileName)
                    schema = Path.GetFileName(Path.GetDirectoryName(directory)) ?? string.Empty;
            }

            ObjectContextMenuGroup type = typeNullable.Value;

            // Check for overlapping folder names AND distinct types:
            // this could mean we're looking at a function type but folder scope is ambiguous
            // Once we found something, switch to the ambiguous folder type
            if (type is ObjectContextMenuGroup.ScalarFunction or ObjectContextMenuGroup.TableFunction)
            {
                // ResolveTypeFromFolder returns the first matching enum value, so when both
                // function kinds share this folder name the result is widened to FunctionFolder
                // and resolved later in TryIdentifyObject.
                if (connectionInfo.GetObjectTypeOutputFolderName(ObjectContextMenuGroup.ScalarFunction) == dirName &&
                    connectionInfo.GetObjectTypeOutputFolderName(ObjectContextMenuGroup.TableFunction) == dirName)
                {
                    type = ObjectContextMenuGroup.FunctionFolder;
                }
            }

            string name;

            // With PutSchemaInFileName on, "dbo.MyProc" gives schema "dbo" and name "MyProc",
            // while "dbo.My.Proc" has three parts and returns null. A name without a dot is used
            // whole, and the schema keeps whatever the folders gave, or empty.
            if (connectionInfo.PutSchemaInFileName && fileName.Contains("."))
            {
                string[] names = fileName.Split('.');
                if (names.Length != 2) return null;
                schema = names[0];
                name = names[1];
            }
            else
            {
                name = fileName;
            }

            // Strip schema if synthesized type does not contain schema
            if (!DBObject.TypeHasSchema(type)) schema = "";

            return new SqlObjectIdentification(type, name, schema);
        }

        /// <summary>
        /// Aggregate is checked first and so wins over any other type sharing its folder name. The
        /// rest of the enum is scanned, skipping Drop, Database and every value whose name ends in
        /// "Folder", and the first value whose folder name matches ignoring case is returned, so
        /// enum order decides between shared names.
        /// </summary>
        private static ObjectContextMenuGroup? ResolveTypeFromFolder(string folderName, ConnectionInfo connectionInfo)
        {
            if (string.IsNullOrEmpty(folderName)) return null;
            if (string.Equals(folderName, connectionInfo.GetObjectTypeOutputFolderName(ObjectContextMenuGroup.Aggregate), StringComparison.OrdinalIgnoreCase))
                return ObjectContextMenuGroup.Aggregate;

            foreach (ObjectContextMenuGroup x in Enum.GetValues(typeof(ObjectContextMenuGroup)).Cast<ObjectContextMenuGroup>())
            {
                if (x != ObjectContextMenuGroup.Drop && x != ObjectContextMenuGroup.Database
                    && !x.ToString().EndsWith("Folder", StringComparison.Ordinal)
                    && string.Equals(connectionInfo.GetObjectTypeOutputFolderName(x), folderName, StringComparison.OrdinalIgnoreCase))
                    return x;
            }

            return null;
        }

        /// <summary>
        /// Parses the first line of the file for a SMO-style object header.
        /// Handles both schema-qualified and unqualified formats.
        /// </summary>
        /// <param name="scriptLines">Lines of the script contents to evaluate</param>
        private static SqlObjectIdentification ParseHeader(IEnumerable<string> scriptLines)
        {
            // Only the first non-blank line is examined; a file with no such line yields null.
            string headerLine = scriptLines.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (headerLine == null) return null;

            // Format 1: Object: Type [Schema].[Name]
            // Format 2: Object: Type [Name]

            const string schemaPattern = @"Object:\s*(\w+)\s*\[\s*([^\]]+)\s*\]\.\[\s*([^\]]+)\s*\]";
            const string simplePattern = @"Object:\s*(\w+)\s*\[\s*([^\]]+)\s*\]";

            // The schema-qualified pattern takes priority because the simple pattern also matches
            // that form, capturing the schema as the name. For example, "Object:  Table
            // [dbo].[Orders]" gives type "Table", schema "dbo" and name "Orders".
            Match schemaMatch = Regex.Match(headerLine, schemaPattern);
            Match simpleMatch = Regex.Match(headerLine, simplePattern);

            string schema, name, typeString;

            if (schemaMatch.Success)
            {
                schema = schemaMatch.Groups[2].Value;
                name = schemaMatch.Groups[3].Value;
                typeString = schemaMatch.Groups[1].Value;
            }
            else if (simpleMatch.Success)
            {
                schema = "";
                name = simpleMatch.Groups[2].Value;
                typeString = simpleMatch.Groups[1].Value;
            }
            else return null;

            ObjectContextMenuGroup type;
            ObjectContextMenuGroup? typeNullable = ParseType(typeString);
            if (typeNullable.HasValue) type = typeNullable.Value;
            else
            {
                // Returning null here lets TryIdentifyObject fall through to the path and script
                // sources after the warning.
                ExceptionHandler.Warn(new Exception("Unrecognized type in header"), "identifier-unrecognized-type", typeString, handleSilently: false);
                return null;
            }

            return new SqlObjectIdentification(type, name, schema);
        }

        /// <summary>
        /// Maps a type string from a SMO header to an ObjectContextMenuGroup.
        /// </summary>
        private static ObjectContextMenuGroup? ParseType(string typeString)
        {
            // The first attempt is a case-sensitive match against the enum member names.
            if (Enum.TryParse(typeString, out ObjectContextMenuGroup typeNullable)) 
                return typeNullable;
            return typeString switch
            {
                "Job" => ObjectContextMenuGroup.Job,
                "TableFunction" => ObjectContextMenuGroup.TableFunction,
                "ScalarFunction" => ObjectContextMenuGroup.ScalarFunction,
                _ => null
            };
        }
    }
}
