using System;
using System.Collections.Generic;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    // The pallets of a product read into a warehouse slip: the user confirms the pallet items (Result true, Data the
    // List<NSProductPalletItem>) or cancels (Result false); the answer goes to the caller's callback once.
    public class pgProductPalletList : PopupPage
    {
        public class Notify
        {
            public bool Result { get; set; }
            public object Data { get; set; }
        }

        readonly Action<Notify> onClose;
        readonly List<NSProductPalletItem> palletItems = new List<NSProductPalletItem>();
        bool answered;

        public object PropertyBag { get; set; }

        public pgProductPalletList(int product, int warehouse, int location, string serialNo, Action<Notify> onClose)
        {
            this.onClose = onClose;

            var lblSerial = new Label()
            {
                Text = string.IsNullOrEmpty(serialNo) ? string.Empty : AppLocalization.LBL_SERIALNO + ": " + serialNo,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            var lstPallets = new ListView()
            {
                ItemsSource = palletItems,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var btnOk = new Button() { Text = AppLocalization.BTN_OK, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnOk.Clicked += (s, e) => Close(true);
            var btnCancel = new Button() { Text = AppLocalization.BTN_CANCEL, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnCancel.Clicked += (s, e) => Close(false);

            Content = new StackLayout()
            {
                BackgroundColor = Color.White,
                Padding = new Thickness(10),
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    lblSerial,
                    lstPallets,
                    new StackLayout() { Orientation = StackOrientation.Horizontal, Children = { btnCancel, btnOk } }
                }
            };
        }

        public void Show()
        {
            PopupNavigation.Instance.PushAsync(this);
        }

        protected override bool OnBackButtonPressed()
        {
            Close(false);
            return true;
        }

        void Close(bool result)
        {
            if (answered)
                return;
            answered = true;
            PopupNavigation.Instance.PopAsync();
            onClose?.Invoke(new Notify() { Result = result, Data = result ? palletItems : null });
        }
    }
}
