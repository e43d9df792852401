/*
 * Wraps a System.Timers.Timer behind IAdvancedTimer. Init builds a new timer, and Start, Stop and
 * Restart drive it. Close unhooks it and disposes of it, after which only a new Init makes it work
 * again.
 */
using System;
using System.Timers;
using Services.Base.Interfaces;

namespace RalriRa.Droid.Timers
{
    /// <summary>
    /// System.Timers based; TimerElapsed is raised on a pool thread. Counter counts the ticks since
    /// the last Start.
    /// </summary>
    public class AdvancedTimer : IAdvancedTimer
    {
        private Timer _timer;

        public event EventHandler TimerElapsed;

        public int Counter { get; private set; }

        public void Init(int ms, bool autoReset)
        {
            // Closes any earlier timer so that it cannot keep firing into TimerElapsed.
            Close();
            // Not started yet; with autoReset false the timer ticks once after each Start.
            _timer = new Timer(ms) { AutoReset = autoReset };
            _timer.Elapsed += TimerOnElapsed;
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            Counter++;
            TimerElapsed?.Invoke(this, EventArgs.Empty);
        }

        public void Start()
        {
            // Reset on every Start, so Restart also starts the count again from 0.
            Counter = 0;
            _timer?.Start();
        }

        public void Stop()
        {
            // Keeps the timer so a later Start can resume it.
            _timer?.Stop();
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public void Close()
        {
            if (_timer == null)
                return;

            _timer.Elapsed -= TimerOnElapsed;
            _timer.Dispose();
            _timer = null;
        }
    }
}
