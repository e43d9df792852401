// Stand-in for Plugin.CurrentActivity: holds the activity that Init was given.
using Android.App;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }

    public class CurrentActivityImplementation
    {
        public Activity Activity { get; set; }

        public void Init(Activity activity, Bundle bundle)
        {
            Activity = activity;
        }
    }
}
