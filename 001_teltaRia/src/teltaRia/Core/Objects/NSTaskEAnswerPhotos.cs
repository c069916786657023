using System;

namespace teltaRia.Core.Objects
{
    public class NSTaskEAnswerPhotos
    {
        public string Data { get; set; }
    }
}
