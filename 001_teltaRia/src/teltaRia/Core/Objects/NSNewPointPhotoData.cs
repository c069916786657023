using System;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class NSNewPointPhotoData
    {
        public string Photo { get; set; }
        public ImageSource Source { get; set; }
    }
}
