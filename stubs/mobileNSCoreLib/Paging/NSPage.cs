// Stand-in for mobileNSCoreLib (the maker's core library, not served): content page that builds its UI on creation.
using mobileNSCoreLib.Objects;
using Xamarin.Forms;

namespace mobileNSCoreLib.Paging
{
    public class NSPage : ContentPage, INSPage
    {
        public NSPage()
        {
            ConstructUI();
        }

        // Subclasses build their views here and end with base.ConstructUI().
        public virtual void ConstructUI()
        {
        }

        // Shows the message to the user the way the application does.
        public virtual void OnNotify(NSNotify data)
        {
            NSApplication application = Application.Current as NSApplication;
            if (application != null)
            {
                application.OnNotify(data);
            }
            else
            {
                Notifier.Show(data);
            }
        }

        public virtual void RefreshPage()
        {
        }
    }
}
