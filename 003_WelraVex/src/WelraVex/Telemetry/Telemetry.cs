using WelraVex.Logging;

namespace WelraVex.Telemetry
{
    /// <summary>
    /// Usage events. They go to the application log (ApplicationLog), which redacts each property.
    /// </summary>
    internal static class Telemetry
    {
        public enum Type
        {
            Start,
            Performance,
            OAuthError,
        }

        public static void Log(Type type, IProperties properties = null)
        {
            var dictionary = properties?.ToDictionary();
            switch (type)
            {
                case Type.OAuthError:
                    ApplicationLog.Warn(type.ToString(), dictionary);
                    break;
                case Type.Performance:
                    ApplicationLog.Debug(type.ToString(), dictionary);
                    break;
                default:
                    ApplicationLog.Info(type.ToString(), dictionary);
                    break;
            }
        }

        /// <summary>
        /// A URL without credentials, query or readable path names.
        /// </summary>
        public static string AnonymizeURL(string url) => LoggingRedactor.AnonymizeUrl(url);
    }
}
