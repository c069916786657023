/*
 * Contract that returns a base URL string for the main web dashboard.
 */
namespace teltaRia.Pages
{
    public interface IWebMainDashBaseUrl
    {
        string Get();
    }
}
