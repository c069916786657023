/*
 * A popup page that only keeps the field notification it is given in a field and builds no content
 * of its own.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Helpers;
using mobileNSCoreLib.Objects;
using teltaRia.Core;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppFieldNotification:PopupPage
    {
        Core.Helpers.NSFieldNotification ns;
        public ppFieldNotification(Core.Helpers.NSFieldNotification notification)
        {
            ns = notification;
        }
    }
}
