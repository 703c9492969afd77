/*
 * Base telemetry property bag: ToDictionary turns named values into a string map, and subclasses
 * override it and merge in the base result with CombineWith.
 */
using System.Collections.Generic;
using System.Linq;
using WelraVex.Database;
using WelraVex.Extensions;
using WelraVex.Utils.Toasts;
using WelraVex.VCS;
using static WelraVex.VCS.VersionControlSystem;

namespace WelraVex.Telemetry
{
    internal class CommonProperties : IProperties
    {
        public CommonProperties(string info = null)
        {
            Info = info;
        }

        public string Info { get; set; }

        public virtual IDictionary<string, string> ToDictionary()
        {
            return BuildDictionary(
                (nameof(Info), Info?.ToString())
            );
        }

        /// <summary>
        /// Null values are dropped, so ("Info", null) gives an empty map; each value passes through
        /// Truncate(125); repeated keys make ToDictionary throw.
        /// </summary>
        protected IDictionary<string, string> BuildDictionary(params (string, string)[] param)
        {
            return param
                .Where(x => x.Item2 != null)
                .ToDictionary(k => k.Item1, v => v.Item2.Truncate(125));
        }
    }
}
