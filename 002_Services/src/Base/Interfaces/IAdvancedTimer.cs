/*
 * Timer contract: Init takes an interval and an auto-reset flag, and Start, Stop and Restart
 * control when TimerElapsed fires.
 */
using System;

namespace Services.Base.Interfaces
{
    public interface IAdvancedTimer
    {
        event EventHandler TimerElapsed;

        int Counter { get; }

        void Init(int ms, bool autoReset);
        void Close();
        void Restart();
        void Start();
        void Stop();
    }
}
