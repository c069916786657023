/*
 * Pairs an Amount with a Product and a CustomGroup identifier.
 */
namespace teltaRia.Core.Helpers
{
    public class ProductLinesAndAmount
    {
        public double Amount { get; set; }
        public int Product { get; set; }
        public int CustomGroup { get; set; }
    }
}
