/*
 * Times a named flow from construction. Each LogSegment logs the time since the previous segment
 * or the start, then restarts the stopwatch, so Dispose logs a "Complete" entry covering only the
 * time after the last segment.
 */
using System;
using System.Diagnostics;
using WelraVex.Extensions;
using WelraVex.VCS;

namespace WelraVex.Telemetry
{
    internal class Performance : IDisposable
    {
        private readonly int? _flowItemCount;
        private readonly string _flowName;
        private readonly Stopwatch _sw;

        public Performance(string flowName, int? flowItemCount = null)
        {
            _flowName = flowName;
            _sw = Stopwatch.StartNew();
            _flowItemCount = flowItemCount;
        }

        public void Dispose()
        {
            Telemetry.Log(Telemetry.Type.Performance,
                new PerformanceProperties(_sw.Elapsed, _flowName, "Complete", _flowItemCount));
        }

        /// <summary>
        /// The item count belongs to this segment, apart from the flow's count.
        /// </summary>
        public void LogSegment(string segmentName, int? segmentItemCount = null)
        {
            Telemetry.Log(Telemetry.Type.Performance,
                new PerformanceProperties(_sw.Elapsed, _flowName, segmentName, segmentItemCount));
            _sw.Restart();
        }
    }
}
