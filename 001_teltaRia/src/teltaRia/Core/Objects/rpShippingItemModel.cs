/*
 * Fills the shipping list at construction from the REST call WMS_GetShippingOrderItems for the
 * given oid, adding one row per returned transaction.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    public class rpShippingItemModel : rpShippingItemRepository
    {
        public rpShippingItemModel(string oid)
            : base()
        {
            BindData(oid);
        }

        private void BindData(string oid)
        {
            List<raProductTransaction> data = AppVALVIVIO.restServiceManager.WMS_GetShippingOrderItems(oid);
            // A null reply leaves the list empty instead of throwing.
            if (data != null)
            {
                foreach (raProductTransaction transaction2 in data)
                {
                    rpShippingItem model2 = new rpShippingItem
                    {
                        Code = transaction2.Oid,
                        Name = transaction2.Description,
                        Quantity = transaction2.Quantity,
                        PQuantity = transaction2.Quantity2,
                    };
                    Data.Add(model2);
                }
            }
        }
    }
}
