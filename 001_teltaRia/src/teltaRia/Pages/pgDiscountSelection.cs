/*
 * Lists the current product slip's discount templates that have a Given value and are not yet
 * applied, opens a detail page for the tapped one, and closes itself when none remain. ConstructUI
 * reads the slip from the application properties under "SLIP", fills each pending template's
 * CriteriaString and wires up selection. OnAppearing then calls RefreshItems every time the page
 * comes into view, so templates applied on the entry page drop out when the user returns.
 * ConstructUI must run first, because RefreshItems uses the slip and list fields that it sets.
 */
using System;
using System.Linq;

using Xamarin.Forms;

using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;

using teltaRia.Core;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;

using teltaRia.Resx;

namespace teltaRia.Pages
{
    public class pgDiscountSelection : NSPage
    {
        NSProductSlip slip = null;

        ListView lstItems = null;

        public override void ConstructUI()
        {
            Title = Resx.AppLocalization.LBL_AVAILABLEGIFTS;
            Icon = null;

            // The `as` cast yields null if the stored object is not an NSProductSlip. The loop
            // below would then throw, and the catch turns that into a notification.
            slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            #region Items
            lstItems = new ListView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                RowHeight = 64,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                IsGroupingEnabled = false
            };

            try
            {
                foreach (var d in slip.DiscountTemplates)
                {
                    // Only templates with a Given value that are not yet applied get criteria
                    // text. This is the same filter RefreshItems uses, so every listed row has its
                    // third line filled.
                    if (d.Given.HasValue && !d.IsApplied)
                    {
                        d.CriteriaString = ConditionHelper.GetDiscountLevelGivenCriteriaString(d.Given.Value);
                    }
                }

                // Opens the entry page for the tapped template, then clears the selection so the
                // same row can be tapped again. Clearing raises ItemSelected once more with a null
                // item, which the null check ignores.
                lstItems.ItemSelected += (s, e) => {
                    if (e.SelectedItem != null)
                    {
                        Navigation.PushAsync(new pgDiscountSelectionEntry(e.SelectedItem as NSProductSlipDiscountTemplate));
                    }
                    lstItems.SelectedItem = null;
                };
            }
            catch (Exception ex)
            {
                OnNotify(new NSNotify() { Type = enumNotifyType.Notify, Data = ex.Message });
            }
            #endregion

            Content = lstItems;
            base.ConstructUI();
        }

        public void RefreshItems()
        {
            // The filter is rebuilt on every call, so templates marked applied since the page was
            // last shown are left out.
            lstItems.ItemsSource = slip.DiscountTemplates.Where(o => !o.IsApplied && o.Given.HasValue);

            // If no pending template remains, for example after the last one was applied on the
            // entry page, the page pops itself off the navigation stack.
            if (slip.DiscountTemplates.Where(o => !o.IsApplied && o.Given.HasValue).ToList().Count == 0)
            {
                Navigation.PopAsync();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            RefreshItems();
        }

        #region ItemTemplate
        /// <summary>
        /// Each row stacks three labels bound to the template's DiscountTemplateName, Name and
        /// CriteriaString. The list's fixed RowHeight of 64 applies because HasUnevenRows is false.
        /// </summary>
        class ItemTemplate : ViewCell
        {
            #region Constructors
            public ItemTemplate()
            {
                var lblHeader = new Label
                {
                    Margin = new Thickness(10, 0, 4, 0),
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                lblHeader.SetBinding(Label.TextProperty, "DiscountTemplateName");

                var lblName = new Label
                {
                    Margin = new Thickness(10, 0, 4, 0),
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                lblName.SetBinding(Label.TextProperty, "Name");

                var lblGiven = new Label
                {
                    Margin = new Thickness(10, 0, 4, 0),
                    TextColor = Colors.MediumGrey,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                lblGiven.SetBinding(Label.TextProperty, "CriteriaString");

                var stackLayout = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                stackLayout.Children.Add(lblHeader);
                stackLayout.Children.Add(lblName);
                stackLayout.Children.Add(lblGiven);

                View = stackLayout;
            }
            #endregion
        }
        #endregion
    }
}
