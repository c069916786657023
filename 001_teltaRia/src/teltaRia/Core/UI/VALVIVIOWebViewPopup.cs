using Xamarin.Forms;

namespace teltaRia.Core.UI
{
    public class VALVIVIOWebViewPopup : WebView
    {
        public string Uri { get; set; }
    }
}
