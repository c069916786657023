using System;

namespace teltaRia.Core.Objects
{
    public static class NSProductTestResults
    {
        public static string PASS { get; set; }
    }
}
