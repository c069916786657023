/*
 * Holds figures for one VAT rate: rate, amount, base and total.
 */
namespace teltaRia.Core.Objects
{
    public class VATGroup
    {
        public double Rate { get; set; }
        public double Amount { get; set; }
        public double VATBase { get; set; }

        public double Total { get; set; }
    }
}
