// Stand-in for Rg.Plugins.Popup (not served): a ContentPage shown above the page stack, headless.
using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty = BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public bool CloseWhenBackgroundIsClicked
        {
            get { return (bool)GetValue(CloseWhenBackgroundIsClickedProperty); }
            set { SetValue(CloseWhenBackgroundIsClickedProperty, value); }
        }

        protected virtual bool OnBackgroundClicked()
        {
            return CloseWhenBackgroundIsClicked;
        }

        // The phone's side: a tap outside the popup's content; closes it when OnBackgroundClicked says so.
        public async Task SendBackgroundClick()
        {
            if (OnBackgroundClicked())
            {
                await ((PopupNavigationImpl)PopupNavigation.Instance).RemoveAsync(this);
            }
        }
    }
}
