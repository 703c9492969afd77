using System.Collections.Generic;

namespace WelraVex.Telemetry
{
    /// <summary>
    /// The properties of a telemetry event, as a flat string dictionary.
    /// </summary>
    internal interface IProperties
    {
        IDictionary<string, string> ToDictionary();
    }
}
