// Stand-in for Mono.Android (Android.*/Java.*) (not served): the screen's density (an xhdpi phone).
namespace Android.Util
{
    public class DisplayMetrics
    {
        public float Density
        {
            get { return 2f; }
        }
    }
}
