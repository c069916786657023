using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgSlipItems
    {
        // the serial popup: a serial read from the slip's warehouse (or from the customer's invoices on returns) is added to the slip
        public async Task AddSerial()
        {
            await Navigation.PushPopupAsync(new ppSerial(slip, slip.Warehouse ?? 0, this));
        }

        // the customer's confirmed dispatches (PendingDisp) not yet taken into a slip, kept for the slip menu
        public void GetConfirmedDispatchList(Action onLoaded)
        {
            Task.Run(() =>
            {
                List<NSProductTransaction> pending = AppVALVIVIO.odService.GetPendingDispatches(slip.CurrAcc.OID);
                Application.Current.Properties["PNDSP"] = pending.Count > 0 ? pending : null;
                Device.BeginInvokeOnMainThread(onLoaded);
            });
        }

        // the slip's totals over the items' campaign discounts; the list shows the new amounts
        public async Task CalculateSlipCampaigns(bool refreshItems)
        {
            await Task.Run(() => slip.CalculateSlipTotals(false));
            if (refreshItems)
            {
                RefreshItems();
            }
        }
    }
}
