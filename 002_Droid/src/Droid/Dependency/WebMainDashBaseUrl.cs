/*
 * Returns the base URL of files shipped in the app's assets folder.
 */
using teltaRia.Pages;

namespace teltaRia.Droid.Dependency
{
    public class WebMainDashBaseUrl : IWebMainDashBaseUrl
    {
        public string Get()
        {
            return "file:///android_asset/";
        }
    }
}
