/*
 * Tabbed container for the customer notes screen, holding the current-notes list and the
 * previous-notes list. It forwards notifications to the running NSApplication and passes page
 * refreshes on to both tabs.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgVisitNoteTab : TabbedPage, INSPage
    {
        #region Constructors

        public pgVisitNoteTab()
        {

            Title = AppLocalization.LBL_CUSTOMERNOTES;
            Icon = null;

            // The order of these two calls matters: RefreshPage reaches the tabs by index, so
            // index 0 is the current list and index 1 the previous list.
            Children.Add(new pgVisitNoteList());
            Children.Add(new pgVisitNoteOldList());
        }

        #endregion Constructors

        #region Methods
        public void OnNotify(NSNotify nSNotify)
        {
            // Notifications go to the application object, which must be an NSApplication, or the
            // as-cast yields null.
            var NsApplication = Xamarin.Forms.Application.Current as NSApplication;
            NsApplication.OnNotify(nSNotify);
        }

        public void RefreshPage()
        {
            // Refreshes both tabs in the order the constructor added them.
            if (Children.Count > 0)
            {
                ((Children[0] as INSPage)).RefreshPage();
                ((Children[1] as INSPage)).RefreshPage();
            }
        }

        #endregion Methods
    }
}
