/*
 * Builds the command manager for the executing assembly, giving it a menu definition deserialized
 * from the embedded "WelraVex.Config.menu.xml" resource and routing its logging through
 * ExceptionHandler. A missing resource or unreadable XML yields a null config, which is still
 * passed to the constructor.
 */
using System;
using System.IO;
using System.Reflection;
using WelraVex.Utils;

namespace WelraVex.Config
{
    public static class CommandManagerFactory
    {
        public static Framework.CommandManager CreateCommandManager()
        {
            var cm = new Framework.CommandManager(Assembly.GetExecutingAssembly(), GetConfig());
            // Wire the ILogger to use ExceptionHandler for consistent error logging.
            cm.Logger = new ExceptionHandlerILogger();
            return cm;
        }

        private static Framework.CommandConfig GetConfig()
        {
            try
            {
                var resourceStream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("WelraVex.Config.menu.xml");

                if (resourceStream == null)
                    return null;

                // Disposing the reader also closes the resource stream.
                using (var reader = new StreamReader(resourceStream))
                {
                    var xmlString = reader.ReadToEnd();
                    return Framework.XmlSerializerHelper.LoadObjectFromXmlString<Framework.CommandConfig>(xmlString);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so creation still goes ahead.
                ExceptionHandler.Log(ex);
            }
            return null;
        }
    }
}
