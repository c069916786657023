// Stand-in for Mono.Android (Android.*/Java.*) (not served): the saved state handed to an activity (always empty here).
namespace Android.OS
{
    public class Bundle
    {
    }
}
