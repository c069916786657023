// Stand-in for Mono.Android (Android.*/Java.*) (not served): Android.OS.Message, only imported by the head.
namespace Android.OS
{
    public class Message
    {
    }
}
