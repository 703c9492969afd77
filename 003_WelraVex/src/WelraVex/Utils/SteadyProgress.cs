/*
 * Throttles progress reports for the commit progress form. Callers' reports and counter snapshots
 * go into a concurrent queue, and a 250 ms timer drains it into the wrapped IProgress. The Get
 * methods hand out counters, throbbers and constant throbbers as ICounter handles that only bump
 * an integer; on each tick, a counter whose value changed yields one log formatted from its
 * template. Disposing a counter can queue a final log through its OnDispose event. Disposing the
 * SteadyProgress runs one last tick before stopping the timer, so anything still queued is
 * flushed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using WelraVex.Extensions;
using WelraVex.Forms;
using static WelraVex.Forms.CommitProgressForm;

namespace WelraVex.Utils
{
    /// <summary>
    /// Stands in for the form's progress sink: Report only queues, and delivery happens later on
    /// the timer's thread.
    /// </summary>
    class SteadyProgress : IProgress<CommitProgressForm.ProgressLog>, IDisposable
    {
        private readonly IProgress<ProgressLog> _progress;
        /// <summary>
        /// 250 ms between ticks, and also the delay before the first tick.
        /// </summary>
        private const int INTERVAL_MS = 500 / 2;
        private readonly ConcurrentQueue<ProgressLog> _queue = new();
        private readonly Timer _timer;
        private readonly List<Counter> _counters = new();
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Set by Dispose after its final Tick, so timer callbacks still pending afterwards return
        /// without reporting.
        /// </summary>
        private bool isDisposed = false;

        public SteadyProgress(IProgress<ProgressLog> progress, CancellationToken cancellationToken)
        {
            _progress = progress;
            // The timer starts at once and its callbacks run on thread-pool threads, so counters
            // are read while callers may still be incrementing them.
            _timer = new Timer((_) => Tick(), null, INTERVAL_MS, INTERVAL_MS);
			_cancellationToken = cancellationToken;
        }
		private void Tick()
		{
			try
			{
                if (isDisposed)
                {
                    return;
                }
				// Each counter that changed since the last tick adds at most one log, so many
				// increments collapse into a single message.
				foreach (var item in _counters)
				{
					if (item.CheckIfChanged(out var log) && log != null)
					{
						_queue.Enqueue(log);
					}
				}
				if (_queue.TryDequeue(out var last))
				{
					// Consecutive entries with the same Type and Id collapse to the last one. For
					// example, with A(id 1, "3/10"), A(id 1, "5/10"), B(id 2) queued, only "5/10"
					// and B are reported. Entries with a null Id match each other, so consecutive
					// same-type ones also collapse.
					while (_queue.TryDequeue(out var log))
					{
                        // If the elements are the same don't log them
                        if (log.Type != last.Type || log.Id != last.Id)
                        {
                            _progress?.Report(last);
                        }
                        last = log;
					}
					// The final entry is always reported, so a non-empty queue yields at least one
					// report per tick.
					_progress?.Report(last);
					// The timer is stopped only on a tick that had something to report, and only
					// after that report has gone out.
					if (_cancellationToken.IsCancellationRequested && !isDisposed)
					{
						// Stop timers from doing more. The important thing we want to do here before
						// the form closes itself is just to empty the buffer.
						_timer.Change(-1, -1);
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed, because an unhandled exception in a timer
				// callback would end the process.
				ex.Log("SteadyProgress.Tick");
			}
		}
		public void Report(ProgressLog value)
		{
			// ConcurrentQueue accepts calls from any thread; nothing is forwarded until the next
			// tick.
			_queue.Enqueue(value);
		}
        public void Dispose()
        {
            // Drain reports (after cancellation etc.)
            Tick();
            isDisposed = true;
            _timer.Dispose();
        }
        /// <summary>
        /// The handle callers get: they can only count, pause or finish, while formatting and
        /// delivery stay inside SteadyProgress.
        /// </summary>
        public interface ICounter : IDisposable
        {
            void Increment();
            void Increment(int count);
            void Enable(bool enabled);
        }
        private class Counter : ICounter
        {
            private readonly SteadyProgress _parent;
            /// <summary>
            /// The message must contain {0}, which receives the count, "count/total" or a throbber
            /// frame.
            /// </summary>
            protected readonly ProgressLog _template;
            /// <summary>
            /// The value formatted at the last reported change; it differs from _count only when
            /// there is something new to report.
            /// </summary>
            protected int _lastCount = 0;
            protected int _count = 0;
            /// <summary>
            /// When set, messages show "count/total", and Dispose queues a completion message.
            /// </summary>
            private readonly int? _total;
            private protected readonly CancellationToken _cancellationToken;
            protected bool _enabled = true;
            public Counter(SteadyProgress parent, ProgressLog template, CancellationToken cancellationToken, int? total = null)
            {
                if (!template.Message.Contains("{0}"))
                {
                    throw new ArgumentException("Template message must contain {0}", nameof(template));
                }
                // A template without an Id gets a fresh GUID. Tick's duplicate collapsing then
                // merges a counter's own successive logs but never merges them with another
                // counter's.
                _template = template.Id == null
                    ? template with { Id = Guid.NewGuid().ToString() }
                    : template;
                _parent = parent;
                _total = total;
                _cancellationToken = cancellationToken;
            }
            public void Increment()
            {
                // Interlocked, because worker threads may increment while the timer thread reads
                // _count.
                _ = Interlocked.Increment(ref _count);
            }
            public void Increment(int count)
            {
                _ = Interlocked.Add(ref _count, count);
            }
            public void Enable(bool enabled)
            {
                // A disabled counter reports nothing; after re-enabling, the current value is
                // reported on the next tick if it changed.
                _enabled = enabled;
            }
            public virtual bool CheckIfChanged(out ProgressLog? log)
            {
                if (!_enabled || _lastCount == _count)
                {
                    log = null;
                    return false;
                }
                // _count is read once, so the message and _lastCount agree even if increments race
                // in. For example, template "Rows {0}" with total 10 and count 3 gives "Rows
                // 3/10"; without a total it gives "Rows 3".
                var count = _count;
                // Make a new log:
                string countString = (_total == null) ? $"{count}" : $"{count}/{_total}";
                log = _template with
                {
                    Message = string.Format(_template.Message, countString)
                };
                _lastCount = count;
                return true;
            }
            public class CounterDisposeEventArgs : EventArgs
            {
                public ProgressLog? FinalLog { get; set; }
            }
            /// <summary>
            /// The Get methods subscribe here to push FinalLog into the parent's queue.
            /// </summary>
            public event EventHandler<CounterDisposeEventArgs> OnDispose;
            private protected void OnDisposed(CounterDisposeEventArgs finalLog)
            {
                OnDispose(this, finalLog);
            }
            public virtual void Dispose()
            {
                // Disabling first stops further periodic logs, so no stale count follows the final
                // message.
                _enabled = false;
                // Only counters with a total send a completion message, shown as "total/total"
                // whatever the real count is; nothing is sent once cancellation was requested.
                if (_total != null)
                {
                    if (!_cancellationToken.IsCancellationRequested)
                    {
                        OnDisposed(new CounterDisposeEventArgs
                        {
                            FinalLog = _template with
                            {
                                Message = string.Format(_template.Message, $"{_total}/{_total}")
                            }
                        });
                    }
                }
            }
        }
        private class Throbber : Counter
        {
            /// <summary>
            /// Index into _frames; it advances by one on each reported change and wraps after the
            /// sixth frame.
            /// </summary>
            private int _frame;
            private readonly string[] _frames = new[] { "◜", "◠", "◝", "◞", "◡", "◟" };
            public Throbber(SteadyProgress parent, ProgressLog template, CancellationToken cancellationToken) : base(parent, template, cancellationToken) { }
            public override bool CheckIfChanged(out ProgressLog? log)
            {
                if (!_enabled || _lastCount == _count)
                {
                    log = null;
                    return false;
                }
                _lastCount = _count;
                // One frame per tick that saw a change, however many increments happened; from
                // frame 5 it wraps to 0.
                _frame = (_frame + 1) % _frames.Length;
                log = _template with
                {
                    Message = string.Format(_template.Message, _frames[_frame])
                };
                return true;
            }
            public override void Dispose()
            {
                // base.Dispose disables the throbber; since a throbber has no total, only the
                // "done." message below is queued.
                base.Dispose();
                if (!_cancellationToken.IsCancellationRequested)
                {
                    OnDisposed(new CounterDisposeEventArgs
                    {
                        FinalLog = _template with { Message = string.Format(_template.Message, "done.") },
                    });
                }
            }
        }
        private class ConstantThrobber : Throbber
        {
            public ConstantThrobber(SteadyProgress parent, ProgressLog template, CancellationToken cancellationToken) : base(parent, template, cancellationToken) { }
            public override bool CheckIfChanged(out ProgressLog? log)
            {
                // Incrementing on every check makes it show a new frame each tick while enabled,
                // with no caller activity needed.
                Increment();
                return base.CheckIfChanged(out log);
            }
        }
        public ICounter GetCounter(ProgressLog template, int? total = null)
        {
            // Registers the counter for polling and routes its final log into the same queue, so
            // completion messages get the same ordering and duplicate collapsing as other reports.
            var ret = new Counter(this, template, _cancellationToken, total);
            ret.OnDispose += (object sender, Counter.CounterDisposeEventArgs args) => _queue?.Enqueue(args?.FinalLog);
            _counters.Add(ret);
            return ret;
        }
        public ICounter GetCounter(Forms.CommitProgressForm.MessageType type, string message, int? total = null)
        {
            return GetCounter(new ProgressLog(type, message), total);
        }
        public ICounter GetThrobber(ProgressLog template)
        {
            var ret = new Throbber(this, template, _cancellationToken);
            ret.OnDispose += (object sender, Counter.CounterDisposeEventArgs args) => _queue?.Enqueue(args?.FinalLog);
            _counters.Add(ret);
            return ret;
        }
		public ICounter GetConstantThrobber(ProgressLog template)
		{
			var ret = new ConstantThrobber(this, template, _cancellationToken);
			ret.OnDispose += (object sender, Counter.CounterDisposeEventArgs args) => _queue?.Enqueue(args?.FinalLog);
			_counters.Add(ret);
			return ret;
		}
		public ICounter GetConstantThrobber(Forms.CommitProgressForm.MessageType type, string message)
		{
			return GetConstantThrobber(new ProgressLog(type, message));
		}
	}

	static class Extensions
    {
        /// <summary>
        /// Counts items lazily as the sequence is enumerated, without needing its length.
        /// </summary>
        public static IEnumerable<T> WithProgressReporting<T>(this IEnumerable<T> sequence, SteadyProgress.ICounter counter)
        {
            // We don't care too much about rowcount - length() is often slow.
            foreach (var d in sequence ?? new List<T>())
            {
                yield return d;
                // The increment runs when the consumer asks for the next item, so an item is
                // counted after it has been processed; if enumeration stops early, the current
                // item is not counted. A null sequence enumerates as empty, and a null counter
                // counts nothing.
                counter?.Increment();
            }
        }
    }
}
