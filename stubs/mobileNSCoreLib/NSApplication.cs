// Stand-in for mobileNSCoreLib (the maker's core library, not served): application base that shows NSNotify messages to the user.
using mobileNSCoreLib.Objects;
using Xamarin.Forms;

namespace mobileNSCoreLib
{
    public class NSApplication : Application
    {
        // Safe from any thread: the message is shown from the UI thread.
        public virtual void OnNotify(NSNotify data)
        {
            Notifier.Show(data);
        }
    }
}
