/*
 * Runs an async callback on a Windows Forms timer without letting runs overlap. A tick that
 * arrives while the previous callback's task is still pending is skipped, not queued. _isRunning
 * is 1 while a run is in flight and is reset in finally, so a callback that throws is logged
 * silently and later ticks still run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WelraVex.Utils
{
    internal class InterlockedTimer : IDisposable
    {
        private readonly Func<Task> _callback;
        private readonly System.Windows.Forms.Timer _timer;
        private int _isRunning;

        public InterlockedTimer(int intervalMs, Func<Task> callback)
        {
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
            _timer = new System.Windows.Forms.Timer
            {
                Interval = intervalMs
            };
            _timer.Tick += Timer_Elapsed;
        }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();

        // Marshalled to UI thread, 
        // no synchronization context dispatch needed
        private async void Timer_Elapsed(object sender, EventArgs e)
        {
            // CompareExchange sets the flag to 1 only if it was 0; any other value means a run is
            // still awaiting, so this tick returns at once.
            if (Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0) return;

            try
            {
                await _callback();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Log(ex, "InterlockedTimer.Timer_Elapsed", handleSilently: true);
            }
            finally
            {
                _isRunning = 0;
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
