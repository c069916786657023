namespace teltaRia.Pages
{
    public static class AppProps
    {
        // The back-office service the user logged in to.
        public static string BackendServiceUrl
        {
            get { return AppVALVIVIO.restServiceManager.GetServiceURL(); }
        }
    }
}
