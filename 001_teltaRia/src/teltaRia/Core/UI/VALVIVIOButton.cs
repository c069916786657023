using Xamarin.Forms;

namespace teltaRia.Core.UI
{
    public class VALVIVIOButton : Button
    {
    }
}
