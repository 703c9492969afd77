/*
 * Times an operation as a disposable scope. The stopwatch starts at construction; each LogSegment
 * traces the time since the start or the previous segment and then restarts it. Dispose traces a
 * "Complete" entry carrying the constructor's count. Because of the restarts, the completion time
 * covers only the span after the last segment.
 */
using System;
using System.Diagnostics;

namespace WelraVex.Logging
{
    internal sealed class TimedLogOperation : IDisposable
    {
        private readonly string _operation;
        private readonly Stopwatch _stopwatch;
        private readonly int? _count;

        internal TimedLogOperation(string operation, int? count = null)
        {
            _operation = operation;
            _count = count;
            _stopwatch = Stopwatch.StartNew();
        }

        internal void LogSegment(string segmentName, int? count = null)
        {
            ApplicationLog.Trace("TimedOperation", LogPropertyFactory.TimedOperation(_operation, "Segment", _stopwatch.Elapsed, segmentName, count));
            _stopwatch.Restart();
        }

        public void Dispose()
        {
            ApplicationLog.Trace("TimedOperation", LogPropertyFactory.TimedOperation(_operation, "Complete", _stopwatch.Elapsed, null, _count));
        }
    }
}
