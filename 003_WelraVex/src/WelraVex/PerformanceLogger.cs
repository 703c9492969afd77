/*
 * Response and Error both go through Build, which gathers the operation name, the outcome, the
 * elapsed time and the details joined by "|". Response logs that at Debug level. Error logs it at
 * Warn level, adding the info text and the exception's type and message. Both finish their logging
 * before returning an already completed task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using WelraVex.Logging;

namespace WelraVex
{
    /// <summary>
    /// Logs how long a remote operation took and how it ended, with its details (URLs anonymized).
    /// </summary>
    internal static class PerformanceLogger
    {
        public static Task Response(string operation, Stopwatch stopwatch, List<string> details)
        {
            ApplicationLog.Debug("PerformanceResponse", Build(operation, "Response", stopwatch, details)
                .ToDictionary());
            return Task.CompletedTask;
        }

        public static Task Error(string operation, Stopwatch stopwatch, Exception exception, string info, List<string> details)
        {
            ApplicationLog.Warn("PerformanceError", Build(operation, "Error", stopwatch, details)
                .Add("Info", info)
                .Add("Exception", exception == null ? null : $"{exception.GetType().FullName}: {exception.Message}")
                .ToDictionary());
            return Task.CompletedTask;
        }

        private static LogPropertyBag Build(string operation, string outcome, Stopwatch stopwatch, List<string> details)
        {
            // Only details containing "://" are anonymized; null entries pass through unchanged. A
            // null list leaves safeDetails null, so Details is logged as null instead of as an
            // empty string.
            var safeDetails = details?.Select(x => x != null && x.Contains("://") ? LoggingRedactor.AnonymizeUrl(x) : x);
            // A null stopwatch is logged as zero elapsed time.
            return new LogPropertyBag()
                .AddRange(LogPropertyFactory.TimedOperation(operation, outcome, stopwatch?.Elapsed ?? TimeSpan.Zero))
                .Add("Details", safeDetails == null ? null : string.Join("|", safeDetails));
        }
    }
}
