/*
 * Defines the row shown for a dispatch slip and an abstract repository that holds those rows in a
 * BindingList for derived models to fill.
 */
using System;

namespace teltaRia.Core.Objects
{
    public class rpDispatchSlipItem : ModelObject
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public double Quantity { get; set; }
        public string Unit { get; set; }
        public double UnitPrice { get; set; }
        public int Index { get; set; }
        public double PQuantity { get; set; }
    }

    public abstract class rpDispatchSlipItemRepository
    {
        /// <summary>
        /// Created once in the constructor and readonly, so Data always returns the same list and
        /// bound views see later additions.
        /// </summary>
        private readonly System.ComponentModel.BindingList<rpDispatchSlipItem> data;

        public rpDispatchSlipItemRepository()
        {
            data = new System.ComponentModel.BindingList<rpDispatchSlipItem>();
        }

        public System.ComponentModel.BindingList<rpDispatchSlipItem> Data
        {
            get { return data; }
        }
    }
}
