using System;
using System.Collections.Generic;
using WelraVex.VCS;

namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// What the failing operation knew, handed to the troubleshooters with the error.
    /// </summary>
    internal class AdditionalInformation
    {
        /// <summary>The version control target of the operation.</summary>
        internal record VcsTarget(Uri Uri);

        public AdditionalInformation(List<string> items = null)
        {
            Items = items ?? new List<string>();
        }

        /// <summary>The first items the operation worked on (script paths).</summary>
        public List<string> Items { get; init; }

        /// <summary>How many items the operation worked on in all.</summary>
        public int ItemCount { get; init; }

        public VcsTarget VCS { get; init; }

        public GitAuth GitAuth { get; init; }
    }
}
