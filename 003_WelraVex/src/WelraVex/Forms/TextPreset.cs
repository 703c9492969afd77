using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelraVex.Forms
{
    /// <summary>
    /// A named argument/command text offered in a preset drop-down (e.g. "Run command after save").
    /// <see cref="Args"/> is what goes into the box; <see cref="Name"/> is what the list shows.
    /// </summary>
    public class TextPreset
    {
        public string Name { get; set; }

        public string Args { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A preset for an external tool (diff viewer, merge tool): its arguments and the places it is usually installed.
    /// </summary>
    /// <remarks>
    /// In <see cref="Paths"/>, "%pf%" stands for each Program Files folder; other %variables% are environment variables.
    /// </remarks>
    public class ToolPreset : TextPreset
    {
        public List<string> Paths { get; }

        public ToolPreset(string name, string args, string path)
            : this(name, args, new List<string> { path })
        {
        }

        public ToolPreset(string name, string args, List<string> paths)
        {
            Name = name;
            Args = args;
            Paths = paths ?? new List<string>();
        }

        /// <summary>
        /// Every candidate path of this tool with its variables expanded.
        /// </summary>
        public IEnumerable<string> ExpandedPaths()
        {
            var programFolders = new[]
                {
                    Environment.GetEnvironmentVariable("ProgramW6432"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                }
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var path in Paths)
            {
                if (path.IndexOf("%pf%", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    foreach (var pf in programFolders)
                        yield return Environment.ExpandEnvironmentVariables(
                            path.Replace("%pf%", pf).Replace("%PF%", pf));
                }
                else
                {
                    yield return Environment.ExpandEnvironmentVariables(path);
                }
            }
        }

        /// <summary>
        /// Returns the first preset whose executable exists on this machine and the path where it was found,
        /// or (null, null) if none is installed.
        /// </summary>
        public static (ToolPreset preset, string path) FirstFoundPath(IEnumerable<ToolPreset> presets)
        {
            foreach (var preset in presets)
            {
                var found = preset.ExpandedPaths().FirstOrDefault(File.Exists);
                if (found != null)
                    return (preset, found);
            }
            return (null, null);
        }
    }
}
