using System;

namespace teltaRia.Core.Objects
{
    public class npMapPickResult
    {
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string Url { get; set; }
        public byte[] Attachment { get; set; }
    }
}
