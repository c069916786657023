/*
 * Tabbed page for one optional campaign: a condition tab always, and a given tab only when
 * ConditionHelper reports given products for the campaign and the slip's type. Both child pages
 * receive this page. The public conditionItems list must be set before CalculateGiven runs, which
 * combines condition quantities with the campaign's discount levels into a DeservedContainer.
 */
using System;
using teltaRia.Core.Objects;
using Xamarin.Forms;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.UI;
using teltaRia.Resx;

using System.Collections.Generic;


namespace teltaRia.Pages
{
    public class pgOptionalCampaignEntry : TabbedPage
    {
        public List<NSProductTransaction> conditionItems;
        public List<NSProductTransaction> givenItems;
        public List<DiscountLevel> levels;

        private npOptionalCampaign xtemplate;
        private NSProductSlip slip;
        public bool _isonlyconditionitems = false;

        public pgOptionalCampaignEntry(npOptionalCampaign template)
        {
            slip = Application.Current.Properties["SLIP"] as NSProductSlip;

            xtemplate = template;
            this.Title = template.Name;

            // CalculateGiven takes the highest-index level whose MinValue is reached, so the order
            // returned here decides which level wins.
            levels = ConditionHelper.GetOCLevels(template.OID);
            if (ConditionHelper.GetOCGivenProductList(template.OID, slip.Type).Count > 0)
            {
                _isonlyconditionitems = false;
            }
            else
            {
                _isonlyconditionitems = true;
            }

            this.Children.Add(new pgOptionalCampaignEntryCondition(template, this));
            if (!_isonlyconditionitems)
            {
                this.Children.Add(new pgOptionalCampaignEntryGiven(template, this));
            }
        }

        public DeservedContainer CalculateGiven()
        {
            DeservedContainer ret = new DeservedContainer();
            ret.Deserved = 0;
            ret.Fold = 0;
            ret.OCDeserved = 0;

            double deserved = 0;

            double totalCondQuantity = 0;

            bool isfold = true;

            // Every condition item must reach its own FFold quantity; one short item leaves the
            // result all zero, even when the total would reach a level.
            for (int i = 0; i < conditionItems.Count; i++)
            {
                if (conditionItems[i].Quantity < conditionItems[i].FFold)
                {
                    isfold = false;
                }
                totalCondQuantity += conditionItems[i].Quantity;
            }

            if (isfold)
            {
                // Scans levels from last to first and stops at the first one whose MinValue the
                // total reaches.
                for (int i = levels.Count - 1; i >= 0; i--)
                {
                    if (levels[i].MinValue <= totalCondQuantity)
                    {
                        int multQ = 1;
                        // Style 1 multiplies only when the match is level 0; any other style only
                        // when it is the last level; every other match gets a multiplier of 1.
                        // Example, style not 1: last level MinValue 10, MaxValue 2, total 25 gives
                        // multQ 2, Deserved 4, OCDeserved 20.
                        if (xtemplate.Style == 1)
                        {
                            if (i == 0)
                            {
                                multQ = (int)Math.Floor(totalCondQuantity / levels[i].MinValue);
                            }
                        }
                        else
                        {
                            if (i == levels.Count - 1)
                            {
                                multQ = (int)Math.Floor(totalCondQuantity / levels[i].MinValue);
                            }
                        }

                        deserved = levels[i].MaxValue * multQ;

                        ret.Deserved = deserved;
                        ret.Fold = multQ;
                        ret.MinQ = levels[i].MinValue;
                        ret.OCDeserved = levels[i].MinValue * multQ;
                        break;
                    }
                }
            }

            GC.Collect(0);

            return ret;
        }

        protected override void OnAppearing()
        {
            GC.Collect(GC.MaxGeneration);
            base.OnAppearing();
        }
        protected override void OnDisappearing()
        {
            GC.Collect(GC.MaxGeneration);
            base.OnDisappearing();
        }

    }
}
