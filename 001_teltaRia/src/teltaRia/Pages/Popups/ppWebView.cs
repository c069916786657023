/*
 * Page that hosts a VALVIVIOWebViewPopup filling the whole content area and loads the given url
 * into it.
 */
using teltaRia.Core.UI;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppWebView : ContentPage
    {
        private VALVIVIOWebViewPopup browser;
        public ppWebView(string url)
        {
            browser = new VALVIVIOWebViewPopup
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            // The same url is set as both the control's Uri and its Source.
            browser.Uri = url;
            browser.Source = url;
            Content = browser;
        }
    }
}
