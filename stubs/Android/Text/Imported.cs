// Stand-in for Mono.Android (Android.*/Java.*) (not served): Android.Text is only imported by the head (a namespace needs a type to exist).
namespace Android.Text
{
    internal static class Imported
    {
    }
}
