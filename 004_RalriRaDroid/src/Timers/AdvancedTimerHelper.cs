/*
 * Gives out a new, uninitialised AdvancedTimer on each call; callers must Init it.
 */
using Services.Base.Interfaces;

namespace RalriRa.Droid.Timers
{
    public class AdvancedTimerHelper : IAdvancedTimerHelper
    {
        public IAdvancedTimer GetTimer()
        {
            return new AdvancedTimer();
        }
    }
}
