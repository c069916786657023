using System;

namespace teltaRia.Core.Objects
{
    public static class npSettings
    {
        public class Settings
        {
            // the back office is reached over https (a service address given with "@" in front)
            public bool IsHttps
            {
                get
                {
                    string url = AppVALVIVIO.restServiceManager == null ? null : AppVALVIVIO.restServiceManager.GetServiceURL();
                    return url != null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        public static Settings ApplicationSettings { get; } = new Settings();
    }
}
