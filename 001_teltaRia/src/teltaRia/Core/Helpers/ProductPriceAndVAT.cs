/*
 * Carries a product's price, optional unit, VAT value and whether the price includes it, plus a
 * Discountless flag, ConQty, ConPrice and three optional prices.
 */
namespace teltaRia.Core.Helpers
{
    public class ProductPriceAndVAT
    {
        public double Price { get; set; } 
        public int? Unit { get; set; }

        public bool IsVATInc { get; set; }
        public double VAT { get; set; }       
        public int Product { get; set; }
        public bool Discountless { get; set; }
        public double ConQty { get; set; }
        public double ConPrice { get; set; }
        public double OptPrice1 { get; set; }
        public double OptPrice2 { get; set; }
        public double OptPrice3 { get; set; }
    }
}
