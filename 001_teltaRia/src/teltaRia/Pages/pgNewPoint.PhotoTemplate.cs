/*
 * Builds the cell a flow list uses for each photo in pgNewPoint: a 128-unit square image bound to
 * the item's Source, inside a white padded layout.
 */
using mobileNSCoreLib.Paging;
using teltaRia;
using teltaRia.Core;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Pages;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using System;
using Acr.UserDialogs;
using DLToolkit.Forms.Controls;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgNewPoint : ContentPage, INSPage, IVerificationPage
    {

        public class PhotoTemplate : FlowViewCell
        {
            public PhotoTemplate()
            {
                // AspectFill crops rather than letterboxes, so every photo fills its square cell.
                Image customimage = new Image { Aspect = Aspect.AspectFill, WidthRequest = 128, HeightRequest = 128 };
                // This binds against each cell's BindingContext, so items must expose a property
                // named Source.
                customimage.SetBinding(Image.SourceProperty, "Source");

                // The 4-by-2 padding leaves thin white gaps between neighboring photos.
                Content = new StackLayout
                {
                    Padding = new Thickness(4, 2, 4, 2),
                    BackgroundColor = Color.White,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        customimage
                    }
                }; 
            }
        }
    }
}
