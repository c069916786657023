using System;

namespace teltaRia.Core.Objects
{
    // the open (remaining) order items of a current account
    public class rpPOrderItemModel : rpInvoiceItemModel
    {
        public rpPOrderItemModel(int currAccID) : base(currAccID, 1)
        {
        }
    }
}
