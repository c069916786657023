/*
 * Shows one photo full-screen by embedding its base64 JPEG data in an img tag with a data URI
 * inside a web view. Each constructor takes a different kind of photo holder. Unless its canRemove
 * flag is false, it adds a secondary toolbar item that removes the photo from its source and
 * closes the page. The first constructor removes through MDOData.RemoveMemberPicture with the
 * member ID; the others remove the item from the collection passed in.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core;
using teltaRia.Core.Objects;
using Xamarin.Forms;


namespace teltaRia.Pages.Popups
{
    public class ppImage : ContentPage,INSPage
    {
        Core.UI.VALVIVIOWebViewPopup siPad;

        MDOData _mdodata = null;

        public ppImage(string data,MDOData mdoData, string memberID)
        {
            this.Icon = null;

            this.Title = teltaRia.Resx.AppLocalization.LBL_CAMERA;

            _mdodata = mdoData;

            // The data is inserted into the HTML unchanged, so it must be plain base64 text; the
            // web view decodes and displays it.
            siPad = new teltaRia.Core.UI.VALVIVIOWebViewPopup
            { HorizontalOptions = LayoutOptions.FillAndExpand,
              VerticalOptions = LayoutOptions.FillAndExpand,
              Source = new HtmlWebViewSource { Html = "<img src=\"data:image/jpg;base64," + data+"\" />" }
            };

            this.Content = siPad;

            // The initializer replaces the empty text and Default order given to the constructor,
            // so the item reads BTN_REMOVE and sits in the Secondary toolbar group.
            this.ToolbarItems.Add(new ToolbarItem("", null, () =>
            {
                // The picture is removed before the page is popped, and the pop is not awaited.
                mdoData.RemoveMemberPicture(memberID);
                Navigation.PopAsync();
            },ToolbarItemOrder.Default, 0)
            { Text = teltaRia.Resx.AppLocalization.BTN_REMOVE, Order = ToolbarItemOrder.Secondary });
        }

        public ppImage(MDODataPhoto itm, ObservableCollection<MDODataPhoto> source, bool canRemove)
        {
            this.Icon = null;

            this.Title = teltaRia.Resx.AppLocalization.LBL_CAMERA;

            siPad = new teltaRia.Core.UI.VALVIVIOWebViewPopup
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Source = new HtmlWebViewSource { Html = "<img src=\"data:image/jpg;base64," + itm.Photo + "\" />" }
            };
            this.Content = siPad;

            // Without canRemove the photo is view-only and no toolbar item is added.
            if (canRemove)
            {
                this.ToolbarItems.Add(new ToolbarItem("", null, () =>
                {
                    source.Remove(itm);
                    // Setting itm to null clears only the variable captured by this lambda; the
                    // line above is what removes the photo from source.
                    itm = null;
                Navigation.PopAsync();
                }, ToolbarItemOrder.Default, 0)
                { Text = teltaRia.Resx.AppLocalization.BTN_REMOVE, Order = ToolbarItemOrder.Secondary });
            }
        }

        public ppImage(NSEFieldSurveyItemAnswerPhotos itm, List<NSEFieldSurveyItemAnswerPhotos> source)
        {
            this.Icon = null;

            this.Title = teltaRia.Resx.AppLocalization.LBL_CAMERA;

            siPad = new teltaRia.Core.UI.VALVIVIOWebViewPopup
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Source = new HtmlWebViewSource { Html = "<img src=\"data:image/jpg;base64," + itm.Data + "\" />" }
            };
            this.Content = siPad;

            // This constructor always offers removal and removes the item from the plain List
            // passed in.
            this.ToolbarItems.Add(new ToolbarItem("", null, () =>
            {
                source.Remove(itm);
                itm = null;
                Navigation.PopAsync();
            }, ToolbarItemOrder.Default, 0)
            { Text = teltaRia.Resx.AppLocalization.BTN_REMOVE, Order = ToolbarItemOrder.Secondary });
        }

        /// <summary>
        /// Works like the photo-collection constructor above, but for survey answer photos held in
        /// an observable collection; removal is offered only when canRemove is true.
        /// </summary>
        public ppImage(NSEFieldSurveyItemAnswerPhotos itm, ObservableCollection<NSEFieldSurveyItemAnswerPhotos> source, bool canRemove,int isR)
        {
            this.Icon = null;

            this.Title = teltaRia.Resx.AppLocalization.LBL_CAMERA;

            siPad = new teltaRia.Core.UI.VALVIVIOWebViewPopup
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Source = new HtmlWebViewSource { Html = "<img src=\"data:image/jpg;base64," + itm.Data + "\" />" }
            };
            this.Content = siPad;

            if (canRemove)
            {
                this.ToolbarItems.Add(new ToolbarItem("", null, () =>
                {
                    source.Remove(itm);
                    itm = null;
                Navigation.PopAsync();
                }, ToolbarItemOrder.Default, 0)
                { Text = teltaRia.Resx.AppLocalization.BTN_REMOVE, Order = ToolbarItemOrder.Secondary });
            }
        }

        

        /// <summary>
        /// Notifications are forwarded to the running application, which must be an NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
           (Xamarin.Forms.Application.Current as NSApplication).OnNotify(data);
        }


        public void RefreshPage()
        {

        }

    }
}
