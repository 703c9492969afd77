using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Framework;

namespace WelraVex.VCS
{
    /// <summary>What a commit does to a file.</summary>
    public enum CommitOperation_Type
    {
        Add,
        Modify,
        Delete,
        Rename,
    }

    /// <summary>
    /// A database object's file in the working directory of a repository (or the folder of a Folder connection):
    /// its path and the script it holds there.
    /// </summary>
    internal class VCSFile
    {
        private string _repoScript;
        private bool _repoScriptLoaded;

        public VCSFile(ConnectionInfo connectionInfo, DBObject data, string workingDirectoryPath)
            : this(data, workingDirectoryPath, connectionInfo.ThrowIfNull(nameof(connectionInfo)).GetPathToDepth_Relative(data, VersionControlSystem.CommitContext_Type.Item))
        {
        }

        private VCSFile(DBObject data, string workingDirectoryPath, string relPath)
        {
            Data = data.ThrowIfNull(nameof(data));
            WorkingDirectoryPath = workingDirectoryPath;
            RelPath = relPath;
            RelPath_FwdSlash = relPath.Replace('\\', '/');
        }

        /// <summary>The database object; for a file whose object is gone, an object made from the path.</summary>
        public DBObject Data { get; }

        public string WorkingDirectoryPath { get; }

        /// <summary>Path below the working directory, as the connection builds it.</summary>
        public string RelPath { get; }

        /// <summary><see cref="RelPath"/> with "/" separators, as Git knows it.</summary>
        public string RelPath_FwdSlash { get; private set; }

        /// <summary>Full local path of the file.</summary>
        public string FullPath => Path.Combine(WorkingDirectoryPath ?? string.Empty, ToLocalPath(RelPath_FwdSlash));

        /// <summary>The local file (TFVC maps it to its server path).</summary>
        public string TempFilePath => FullPath;

        /// <summary>Whether the object exists in the database (it has a script).</summary>
        public bool IsInDB => !IsDeleted && Data.Script != null;

        /// <summary>Whether the file exists in the working directory (as last read).</summary>
        public bool IsInRepo => GetRepoScript() != null;

        /// <summary>Set for files found in the working directory whose object is no longer in the database.</summary>
        public bool IsDeleted { get; private set; }

        /// <summary>Gives the path Git's index knows when it differs in case from the one built here.</summary>
        public void Override_RelPath_FwdSlash(string relPath)
        {
            RelPath_FwdSlash = relPath;
        }

        /// <summary>The file's text, or null if there is no file. Read once.</summary>
        public string GetRepoScript()
        {
            if (!_repoScriptLoaded)
            {
                _repoScript = File.Exists(FullPath) ? FullPath.ReadAllText() : null;
                _repoScriptLoaded = true;
            }
            return _repoScript;
        }

        public async Task<string> GetRepoScriptAsync()
        {
            if (!_repoScriptLoaded)
            {
                _repoScript = File.Exists(FullPath) ? await FullPath.ReadAllTextAsync() : null;
                _repoScriptLoaded = true;
            }
            return _repoScript;
        }

        /// <summary>Reads the files of all the given objects.</summary>
        public static async Task LoadAllRepoScriptsAsync(List<VCSFile> files, CancellationToken cancellationToken)
        {
            foreach (var batch in files.Select((f, i) => (f, i)).GroupBy(x => x.i / 32))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.WhenAll(batch.Select(x => x.f.GetRepoScriptAsync()));
            }
        }

        /// <summary>Whether a script and a file's text are the same, line endings and trailing white space aside.</summary>
        internal static bool ScriptsMatch(string script, string fileText)
        {
            string normalize(string s) => s?.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();
            return string.Equals(normalize(script), normalize(fileText), StringComparison.Ordinal);
        }

        /// <summary>A relative path built with either separator, in the form of this machine.</summary>
        internal static string ToLocalPath(string relPath) =>
            relPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

        /// <summary>
        /// A file found in the working directory that no database object claims: its object type and name
        /// are read back from its path (the type folder, the schema folder or prefix, the file name).
        /// Null if the path does not lead to a known type folder.
        /// </summary>
        internal static VCSFile ForDeletedFile(ConnectionInfo connectionInfo, DBObject template, string workingDirectoryPath, string fullPath)
        {
            if (template == null)
                return null;

            var relPath = GetRelativePath(workingDirectoryPath, fullPath);
            var dbLevel = VCSFile.ToLocalPath(connectionInfo.RelPath_DatabaseLevel).Trim(Path.DirectorySeparatorChar);
            var below = relPath.StartsWith(dbLevel + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? relPath.Substring(dbLevel.Length + 1) : relPath;
            var parts = below.Split(Path.DirectorySeparatorChar).ToList();
            var fileName = Path.GetFileNameWithoutExtension(parts.Last());
            var folders = parts.Take(parts.Count - 1).ToList();

            foreach (ObjectContextMenuGroup type in Enum.GetValues(typeof(ObjectContextMenuGroup)))
            {
                string folder;
                try
                {
                    folder = VCSFile.ToLocalPath(connectionInfo.GetObjectTypeOutputFolderName(type));
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                var folderParts = folder.Split(Path.DirectorySeparatorChar);
                var hasSchema = DBObject.TypeHasSchema(type);
                string schema = null, name = fileName;
                bool matches;

                if (type == ObjectContextMenuGroup.TableData && !connectionInfo.PutSchemaInFileName)
                {
                    // the static data folder comes before the schema folder
                    matches = folders.Count == folderParts.Length + 1 && folders.Take(folderParts.Length).SequenceEqual(folderParts, StringComparer.OrdinalIgnoreCase);
                    if (matches)
                        schema = folders.Last();
                }
                else if (connectionInfo.PutSchemaInFileName || !hasSchema)
                {
                    matches = folders.Count == folderParts.Length && folders.SequenceEqual(folderParts, StringComparer.OrdinalIgnoreCase);
                    if (matches && hasSchema)
                    {
                        var dot = fileName.IndexOf('.');
                        if (dot < 0) continue;
                        schema = fileName.Substring(0, dot);
                        name = fileName.Substring(dot + 1);
                    }
                }
                else
                {
                    matches = folders.Count == folderParts.Length + 1 && folders.Skip(1).SequenceEqual(folderParts, StringComparer.OrdinalIgnoreCase);
                    if (matches)
                        schema = folders[0];
                }

                if (!matches)
                    continue;

                var datum = new DBObject(type, template.ConnectionString, template.DatabaseContext, name, schema ?? string.Empty);
                return new VCSFile(datum, workingDirectoryPath, relPath) { IsDeleted = true };
            }

            return null;
        }

        private static string GetRelativePath(string basePath, string fullPath)
        {
            var root = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(fullPath);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : full;
        }
    }
}
