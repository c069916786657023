// Stand-in for Plugin.CurrentActivity (not served): the activity in front, set by the head's MainActivity.
using Android.App;

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        private static readonly CrossCurrentActivity current = new CrossCurrentActivity();

        public static CrossCurrentActivity Current
        {
            get { return current; }
        }

        public Activity Activity { get; set; }
    }
}
