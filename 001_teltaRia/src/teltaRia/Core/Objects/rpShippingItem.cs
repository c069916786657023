/*
 * Defines the shipping row (code, name, Quantity and PQuantity) and an abstract repository. Its
 * readonly BindingList is created in the constructor, and derived models fill it through Data.
 */
namespace teltaRia.Core.Objects
{
    public class rpShippingItem : ModelObject
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public double Quantity { get; set; }
        public double PQuantity { get; set; }
    }

    public abstract class rpShippingItemRepository
    {
        private readonly System.ComponentModel.BindingList<rpShippingItem> data;

        public rpShippingItemRepository()
        {
            data = new System.ComponentModel.BindingList<rpShippingItem>();
        }

        public System.ComponentModel.BindingList<rpShippingItem> Data
        {
            get { return data; }
        }
    }
}
