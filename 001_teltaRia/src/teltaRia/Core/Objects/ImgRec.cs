using System;

namespace teltaRia.Core.Objects
{
    public class ImgRec
    {
        public string AzureKey { get; set; }
        public string ImageString { get; set; }
        public Guid MasterKey { get; set; }
        public double Threshold { get; set; }
        public string iteration { get; set; }
        public string predictionKey { get; set; }
    }
}
