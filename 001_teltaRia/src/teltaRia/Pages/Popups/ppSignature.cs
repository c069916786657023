/*
 * Full-page signature capture that hosts a SignaturePad preloaded with earlier point data and
 * returns the drawing through a Save toolbar item. Both constructors build the same page but send
 * the result to different places: the first writes the application Properties keys SIGNOK,
 * SIGNDATA and SIGN64DATA, and the second writes the Photo and PhotoBase64 of the given
 * MDODataSign. Saving stores the point string and a Base64 string, then pops the page.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Resx;
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages.Popups
{
    public class ppSignature : ContentPage, INSPage
    {
        SignaturePad siPad;
        MDODataSign _sessid;
        public ppSignature(String data)
        {
            this.Icon = null;
            this.Title = AppLocalization.BTN_SIGN;
            (AppVALVIVIO.Current as NSApplication).Properties["SIGNDATA"] = null;
            (AppVALVIVIO.Current as NSApplication).Properties["SIGNOK"] = null;
            // SIGNOK and SIGNDATA are cleared just above, so a caller reading them after the page
            // closes sees null unless Save was pressed.
            siPad = new SignaturePad();
            siPad.DefaultPoints = data;
            this.Content = siPad;
            this.ToolbarItems.Add(new ToolbarItem("","",() => {
                String data64, data2;
                data64 = siPad.GetPointString();
                data2 = siPad.GetBase64String();

                (AppVALVIVIO.Current as NSApplication).Properties["SIGNOK"] = "Y";
                (AppVALVIVIO.Current as NSApplication).Properties["SIGNDATA"] = data64;
                (AppVALVIVIO.Current as NSApplication).Properties["SIGN64DATA"] = data2;
                // SIGNOK is set to "Y" so the caller can tell a save from a back navigation.
                Navigation.PopAsync();
            }) { Text = AppLocalization.BTN_SAVE, Order=ToolbarItemOrder.Primary });
            this.Icon = null;
        }
        public ppSignature(String data,MDODataSign signData)
        {
            this._sessid = signData;
            this.Icon = null;
            this.Title = AppLocalization.BTN_SIGN;
            siPad = new SignaturePad();
            siPad.DefaultPoints = data;
            this.Content = siPad;
            this.ToolbarItems.Add(new ToolbarItem("", "", () => {
                String data64, data2;
                data64 = siPad.GetPointString();
                data2 = siPad.GetBase64String();

                // The results go into the caller's object instead of the application properties.
                this._sessid.Photo = data64;
                this._sessid.PhotoBase64 = data2;
                Navigation.PopAsync();
            })
            { Text = AppLocalization.BTN_SAVE, Order = ToolbarItemOrder.Primary });
            this.Icon = null;


        }
        /// <summary>
        /// Passes notifications on to the application.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }
    }
}
