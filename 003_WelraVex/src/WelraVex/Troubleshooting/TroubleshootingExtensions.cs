using System.Collections.Generic;
using Resolution = WelraVex.Troubleshooting.TroubleshootingResolution.Resolution;

namespace WelraVex.Troubleshooting
{
    internal static class TroubleshootingExtensions
    {
        /// <summary>
        /// A module's report: its resolution with a message for the dialog and an optional option.
        /// </summary>
        public static TroubleshootingResolution Report(this Resolution resolution, string message,
            TroubleshootingResolution.Option option = null)
        {
            return new TroubleshootingResolution(resolution, message,
                option == null ? null : new List<TroubleshootingResolution.Option> { option });
        }

        /// <summary>
        /// A module's report: its resolution with an optional option and message.
        /// </summary>
        public static TroubleshootingResolution Report(this Resolution resolution,
            TroubleshootingResolution.Option option = null, string message = null)
        {
            return Report(resolution, message, option);
        }
    }
}
