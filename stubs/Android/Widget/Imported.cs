// Stand-in for Mono.Android (Android.*/Java.*) (not served): Android.Widget is only imported by the head (a namespace needs a type to exist).
namespace Android.Widget
{
    internal static class Imported
    {
    }
}
