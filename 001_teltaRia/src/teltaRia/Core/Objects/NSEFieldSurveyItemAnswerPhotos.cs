using System;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class NSEFieldSurveyItemAnswerPhotos
    {
        public string Data { get; set; }
        public ImageSource Source { get; set; }
    }
}
