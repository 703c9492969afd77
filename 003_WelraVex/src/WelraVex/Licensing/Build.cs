using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace WelraVex.Licensing
{
    /// <summary>
    /// When this build of the add-in was made. A perpetual licence covers releases built on or before its upgrade cutoff.
    /// Taken from the assembly's "BuildDate" metadata (yyyy-MM-dd) when the build stamps it, else from the assembly file's date.
    /// </summary>
    internal static class Build
    {
        private static readonly Lazy<DateTime> _buildDate = new Lazy<DateTime>(ReadBuildDate);

        public static DateTime BuildDate => _buildDate.Value;

        private static DateTime ReadBuildDate()
        {
            var assembly = typeof(Build).Assembly;
            var stamped = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value;
            if (DateTime.TryParseExact(stamped, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;

            return File.GetLastWriteTime(assembly.Location).Date;
        }
    }
}
