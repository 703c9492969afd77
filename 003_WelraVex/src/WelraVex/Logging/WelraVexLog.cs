/*
 * Owns a private NLog LogFactory for the add-in, separate from NLog's global LogManager, and hands
 * out loggers from it. Configuration is lazy: EnsureConfigured checks a flag under SyncRoot and
 * otherwise calls Configure. Configure normalizes the level, creates the log directory, builds
 * rules through the replaceable BuildConfiguration delegate and reconfigures loggers already
 * handed out. Shutdown flushes and closes the factory and clears the flag, so a later
 * EnsureConfigured configures it again. The class also derives "Type.Method" logger names from the
 * call stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using NLog.Config;
using WelraVex.Utils;

namespace WelraVex.Logging
{
    internal static class WelraVexLog
    {
        private static readonly object SyncRoot = new object();

        internal static readonly LogFactory Factory = new LogFactory();

        internal const int MinLogLevelOrdinal = 0;
        /// <summary>
        /// These ordinals follow NLog's LogLevel ordinals, so 0 is Trace, 2 is Info and 5 is Fatal.
        /// </summary>
        internal const int DefaultLogLevelOrdinal = 2;
        internal const int MaxLogLevelOrdinal = 5;

        /// <summary>
        /// The levels are listed in ordinal order, so an index in this list equals that level's
        /// ordinal.
        /// </summary>
        internal static readonly IReadOnlyList<LogLevel> SelectableLevels = new[]
        {
            LogLevel.Trace,
            LogLevel.Debug,
            LogLevel.Info,
            LogLevel.Warn,
            LogLevel.Error,
            LogLevel.Fatal
        };

        private static bool _isConfigured;

        /// <summary>
        /// Settable; ResetForTests restores this default and the Process.Start opener below.
        /// </summary>
        internal static Func<LogLevel, LoggingConfiguration> BuildConfiguration { get; set; } = LoggingConfigurator.BuildConfig;
        internal static Action<string> OpenPathAction { get; set; } = path => Process.Start(path);

        private static int _currentLogLevelOrdinal = DefaultLogLevelOrdinal;

        internal static Logger GetCurrentClassLogger() => Factory.GetCurrentClassLogger();

        internal static Logger Get<T>() => Factory.GetLogger(typeof(T).FullName);

        internal static Logger Get(string name) => Factory.GetLogger(name);

        internal static void Write(Logger logger, LogLevel logLevel, string message)
        {
            // Dispatches on the level's name; a null level, or any name not listed such as Off,
            // falls through to Fatal.
            switch (logLevel?.Name)
            {
                case nameof(LogLevel.Trace):
                    logger.Trace(message);
                    break;
                case nameof(LogLevel.Debug):
                    logger.Debug(message);
                    break;
                case nameof(LogLevel.Info):
                    logger.Info(message);
                    break;
                case nameof(LogLevel.Warn):
                    logger.Warn(message);
                    break;
                case nameof(LogLevel.Error):
                    logger.Error(message);
                    break;
                default:
                    logger.Fatal(message);
                    break;
            }
        }

        internal static string ResolveCallerLoggerName(params Type[] excludedTypes)
        {
            // Null entries are ignored and WelraVexLog is always excluded, so frames inside this
            // class never supply the logger name.
            var excludedTypeNames = new HashSet<string>((excludedTypes ?? Array.Empty<Type>())
                .Where(type => type != null)
                .Select(type => type.FullName), StringComparer.Ordinal);

            excludedTypeNames.Add(typeof(WelraVexLog).FullName);

            // The first frame whose type is not excluded and not in a System. or NLog. namespace
            // supplies the name. If no frame qualifies, "WelraVex.Unknown" is returned.
            foreach (StackFrame frame in new StackTrace().GetFrames() ?? Array.Empty<StackFrame>())
            {
                MethodBase method = frame.GetMethod();
                Type declaringType = method?.DeclaringType;
                if (declaringType == null)
                    continue;

                string declaringTypeName = declaringType.FullName;
                if (string.IsNullOrWhiteSpace(declaringTypeName) ||
                    excludedTypeNames.Contains(declaringTypeName) ||
                    declaringTypeName.StartsWith("System.", StringComparison.Ordinal) ||
                    declaringTypeName.StartsWith("NLog.", StringComparison.Ordinal))
                {
                    continue;
                }

                string friendlyTypeName = GetFriendlyTypeName(declaringType);
                string friendlyMethodName = NormalizeMethodName(method.Name);
                return $"{friendlyTypeName}.{friendlyMethodName}";
            }

            return "WelraVex.Unknown";
        }

        internal static bool IsConfigured
        {
            get
            {
                lock (SyncRoot)
                {
                    return _isConfigured;
                }
            }
        }

        internal static bool EnsureConfigured(int? minimumLevelOrdinal = null)
        {
            lock (SyncRoot)
            {
                // The lock covers only this flag read; Configure takes the lock again for the
                // actual work.
                if (_isConfigured)
                    return true;
            }

            // Level precedence is the argument, then the saved LogLevel setting, then the default
            // of 2 (Info).
            return Configure(minimumLevelOrdinal ?? Settings.CurrentSettings?.LogLevel ?? DefaultLogLevelOrdinal);
        }

        internal static bool Configure(int minimumLevelOrdinal)
        {
            lock (SyncRoot)
            {
                try
                {
                    LogLevel minimumLevel = NormalizeLevel(minimumLevelOrdinal);
                    _currentLogLevelOrdinal = minimumLevel.Ordinal;
                    Directory.CreateDirectory(ExceptionHandler.LogDirectory);

                    ConfigureInternalLogger();

                    Factory.Configuration = BuildConfiguration(minimumLevel);
                    // Loggers obtained before this call pick up the new rules through
                    // ReconfigExistingLoggers.
                    Factory.ReconfigExistingLoggers();
                    _isConfigured = true;

                    Get("WelraVexLog").Info("Logger configured. MinLevel={MinLevel}", minimumLevel.Name);
                    return true;
                }
                catch (Exception ex)
                {
                    // On failure the flag stays false, so a later EnsureConfigured tries again.
                    // The error goes to the minimal handler rather than the regular one.
                    _isConfigured = false;
                    var handle = new InvalidOperationException("Failed to initialize NLog.", ex);

                    // Use minimal exception handler to avoid recursion since we're in logging setup
                    ExceptionHandler_Minimal.LogSafely(handle, "WelraVexLog", showForm: false, confirmLog: true);
                    return false;
                }
            }
        }

        internal static bool OpenLogDirectory()
        {
            string directory = ExceptionHandler.LogDirectory;
            if (!Directory.Exists(directory))
                return false;

            OpenPathAction(directory);
            return true;
        }

        internal static void Shutdown()
        {
            lock (SyncRoot)
            {
                try
                {
                    // A failed flush is swallowed so that Factory.Shutdown and the flag reset
                    // still run.
                    Factory.Flush();
                }
                catch
                {
                }

                Factory.Shutdown();
                _isConfigured = false;
            }
        }

        internal static void ResetForTests()
        {
            BuildConfiguration = LoggingConfigurator.BuildConfig;
            OpenPathAction = path => Process.Start(path);
            _currentLogLevelOrdinal = DefaultLogLevelOrdinal;
            // Shutdown runs last and clears the configured flag, so the next EnsureConfigured
            // rebuilds the configuration using the restored delegate.
            Shutdown();
        }

        internal static LogLevel NormalizeLevel(int minimumLevelOrdinal)
        {
            // Ordinals outside 0–5 fall back to Debug: 7 yields Debug, while 2 yields Info.
            if (minimumLevelOrdinal < MinLogLevelOrdinal || minimumLevelOrdinal > MaxLogLevelOrdinal)
                return LogLevel.Debug;

            return LogLevel.FromOrdinal(minimumLevelOrdinal);
        }

        private static void ConfigureInternalLogger()
        {
        }

        private static string GetFriendlyTypeName(Type declaringType)
        {
            if (declaringType == null)
                return "WelraVex.Unknown";

            // Nested types whose name starts with "<>" are reported as the type that contains
            // them.
            if (declaringType.Name.StartsWith("<>", StringComparison.Ordinal) && declaringType.DeclaringType != null)
                return declaringType.DeclaringType.FullName ?? declaringType.DeclaringType.Name;

            return declaringType.FullName ?? declaringType.Name;
        }

        private static string NormalizeMethodName(string methodName)
        {
            if (string.IsNullOrWhiteSpace(methodName))
                return "UnknownMethod";

            // A name starting with "<" is cut to the text before the first ">", so "<Run>b__0"
            // becomes "Run"; a name starting with "<>" has nothing inside and is kept. Dots then
            // become underscores, which turns ".ctor" into "_ctor".
            if (methodName.StartsWith("<", StringComparison.Ordinal))
            {
                int closingIndex = methodName.IndexOf('>');
                if (closingIndex > 1)
                    methodName = methodName.Substring(1, closingIndex - 1);
            }

            return methodName.Replace('.', '_');
        }
    }
}
