// Stand-in for Mono.Android (Android.*/Java.*) (not served): the resource id fix-up the generated Resource class calls (nothing to fix here).
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
