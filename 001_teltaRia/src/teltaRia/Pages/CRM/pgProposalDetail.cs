/*
 * Builds a two-tab proposal screen (head and items) that shares its state through the app-wide
 * Properties dictionary. The constructor makes sure a product filter exists under "PRFL" and flags
 * it as changed. It then either loads an existing proposal by OID or creates a new one with a
 * fresh GUID, and stores it under "PROPOSAL" before the two tab pages are constructed.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Constants;
using mobileNSCoreLib.Controls;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.UI.KeyboardAwareController;
using teltaRia.Core;
using teltaRia.Core.Objects;
using Newtonsoft.Json;
using Plugin.Media;
using System;
using Xamarin.Forms;

namespace teltaRia.Pages.CRM
{
    public class pgProposalDetail : TabbedPage
    {

        public pgProposalDetail(string OID)
        {
            npProductFilter prFilter = AppVALVIVIO.Current.Properties["PRFL"] as npProductFilter;
            if (prFilter == null)
            {
                prFilter = new npProductFilter();
                AppVALVIVIO.Current.Properties["PRFL"] = prFilter;
            }

            // The flag is set on every construction, whether the filter was just created or reused
            // from an earlier visit.
            prFilter.IsChanged = true;

            NSProposal prProposal = null;
            if (!string.IsNullOrEmpty(OID))
            {
                prProposal = AppVALVIVIO.odService.GetProposal(OID);
                // Only an existing proposal switches the filter to Items; a new proposal keeps
                // whatever filter type is already stored.
                prFilter.ProductFilterType = enumProductFilterType.Items;
            }
            else
            {
                prProposal = new NSProposal() { OID = Guid.NewGuid().ToString() };
            }

            // This happens before the Children are added, so the proposal is already in Properties
            // when each tab page is constructed.
            AppVALVIVIO.Current.Properties["PROPOSAL"] = prProposal;
            Children.Add(new pgProposalHead());
            Children.Add(new pgProposalItems());

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
