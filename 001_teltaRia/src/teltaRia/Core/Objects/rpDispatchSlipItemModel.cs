/*
 * Builds dispatch slip rows at construction by comparing the pending transactions in
 * Properties["PNDSP"] with a slip's items. Each pending line gets its own Quantity plus the
 * matching slip quantity. Slip items without HasDispatchItem are appended afterwards with Quantity
 * 0.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpDispatchSlipItemModel : rpDispatchSlipItemRepository
    {
        public rpDispatchSlipItemModel(NSProductSlip slip)
            : base()
        {
            BindData(slip);
        }

        private void BindData(NSProductSlip slip)
        {
            foreach(NSProductTransaction transaction2 in Application.Current.Properties["PNDSP"] as List<NSProductTransaction>)
            {
                // PQuantity sums Quantity2 over every slip item with the same Product. A pending
                // Quantity of 10 with slip lines of 4 and 3 gives a row of 10 and 7. Two pending
                // lines for one product each receive the full sum.
                double i = 0;
                foreach (NSProductTransaction transaction1 in slip.Items)
                {
                    if(transaction1.Product==transaction2.Product)
                    {
                        i = i + transaction1.Quantity2;
                    }
                }
                rpDispatchSlipItem model2 = new rpDispatchSlipItem
                {
                    Code = transaction2.Code,
                    Name = transaction2.Name,
                    Quantity = transaction2.Quantity,
                    PQuantity = i,
                    Unit = transaction2.Unit.Name,
                    UnitPrice = transaction2.UnitPrice,
                    Index = transaction2.Index
                };
                Data.Add(model2);
            }
            foreach (NSProductTransaction transaction1 in slip.Items)
            {
                if(!transaction1.HasDispatchItem)
                {
                    rpDispatchSlipItem model2 = new rpDispatchSlipItem
                    { 
                        Code = transaction1.Code,
                        Name = transaction1.Name,
                        Quantity = 0, PQuantity = transaction1.Quantity2,
                        Unit = transaction1.Unit.Name,
                        UnitPrice = transaction1.UnitPrice,
                        Index = transaction1.Index
                    };
                    Data.Add(model2);
                }
            }
        }
    }
}
