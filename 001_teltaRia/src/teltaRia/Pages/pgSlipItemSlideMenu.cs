/*
 * A full-screen slide menu that rises from the bottom of the slip items page and shows either an
 * item detail view or a product filter view, or instead pushes the condition list or optional
 * campaign page. The slip and the pending dispatch items are shared through
 * Application.Current.Properties under "SLIP" and "PNDSP". BeforeShow picks the content and
 * remembers the transaction; BeforeHide takes that transaction out of edit mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using teltaRia.Core.Objects;
using SlideOverKit;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgSlipItemSlideMenu : SlideMenuView
    {
        /// <summary>
        /// Holds the type last passed to BeforeShow, including types that push a page instead of
        /// setting Content.
        /// </summary>
        public SlipItemSlideType slideContentType;
        pgSlipItemDetail itemDetailView;
        pgProductFilter productFilterView;
        pgSlipItems itemPage;
        NSProductTransaction ptransaction;

        /// <summary>
        /// False for every type other than Detail, whatever the detail view's state.
        /// </summary>
        public bool IsBusy(SlipItemSlideType type)
        {
            return (type == SlipItemSlideType.Detail && itemDetailView.IsBusy);
        }

        public pgSlipItemSlideMenu(pgSlipItems page)
        {
            itemPage = page;
            IsFullScreen = true;
            // The width is 70 percent of the main page's width, so a 400-wide page gives 280.
            WidthRequest = Application.Current.MainPage.Width * 70 / 100;
            MenuOrientations = MenuOrientation.BottomToTop;
            BackgroundColor = Color.White;
            BackgroundViewColor = Color.FromRgba(0,0,0,90);

            // Both views are built once here and reused on every show, so state such as the chosen
            // filter persists between openings.
            itemDetailView = new pgSlipItemDetail(page);
            productFilterView = new pgProductFilter();
            productFilterView.OnFilterChanged += (s, e) =>
            {
                itemPage.searchBar.Text = "";
                itemPage.RefreshItems();
            };
        }

        public void BeforeHide()
        {
            // ptransaction is null until BeforeShow runs, and stays null after a Detail call that
            // passed no transaction.
            if (ptransaction != null)
            {
                ptransaction.IsInEditMode = false;
            }
        }

        public void BeforeShow(SlipItemSlideType type, NSProductTransaction pd)
        {
            ptransaction = pd;
            slideContentType = type;
            // A Detail request with no transaction is sent down the page-pushing branch and opens
            // the condition list, because only SubItemOC opens the campaign page.
            if ((type == SlipItemSlideType.Detail && pd == null) || type == SlipItemSlideType.Conditions || type == SlipItemSlideType.SubItemOC)
            {
                // the conditions open to the customer and the optional campaigns are pages of their own (as the other slip item pages open them)
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The menu is hidden before the new page is pushed.
                    itemPage.HideMenuAction?.Invoke();
                    await itemPage.Navigation.PushAsync(type == SlipItemSlideType.SubItemOC ? (Page)new pgOptionalCampaign() : new pgConditionList((Application.Current.Properties["SLIP"] as NSProductSlip).CurrAcc));
                });
            }
            else if (type == SlipItemSlideType.Detail)
            {
                this.itemDetailView.ChangeVATFlag();
                this.itemDetailView.SetBindingContext(pd);

                Content = this.itemDetailView;
            }
            else
            {
                Content = this.productFilterView;
            }
        }

        // fillSlip: the confirmed dispatch items (PNDSP) read before are put into the slip
        public void BeforeShow(SlipItemSlideType type, NSProductTransaction pd, bool fillSlip)
        {
            if (type == SlipItemSlideType.ReadAvailableReplenishmentItems && fillSlip)
            {
                NSProductSlip slip = Application.Current.Properties["SLIP"] as NSProductSlip;
                List<NSProductTransaction> pending = Application.Current.Properties["PNDSP"] as List<NSProductTransaction>;
                if (slip != null && pending != null)
                {
                    foreach (NSProductTransaction item in pending)
                    {
                        // Matching on Oid skips items already in the slip, so repeated calls do
                        // not add duplicates.
                        if (!slip.Items.Exists(t => t.Oid == item.Oid))
                        {
                            item.IsInSlip = true;
                            slip.Items.Add(item);
                        }
                    }
                    slip.CalculateDiscounts();
                    itemPage.RefreshItems();
                }
            }
            // The usual content selection always follows, whether or not items were added.
            BeforeShow(type, pd);
        }

        // the campaign discounts of the items entered so far, worked out off the UI thread; then onCalculated on the UI thread
        public void CalculateCampaigns(Action onCalculated)
        {
            // The slip is read on the calling thread; if it is missing, nothing is calculated but
            // onCalculated still runs.
            NSProductSlip slip = Application.Current.Properties["SLIP"] as NSProductSlip;
            Task.Run(() =>
            {
                if (slip != null)
                {
                    // Pending entries are added to the slip first so that the discount calculation
                    // includes them.
                    itemPage.AddItemsToSlipSilent();
                    slip.CalculateDiscounts();
                }
                Device.BeginInvokeOnMainThread(onCalculated);
            });
        }


    }
}
