using System;

namespace teltaRia.Core.Objects
{
    public static class npSettings
    {
        public static string ApplicationSettings { get; set; }
    }
}
