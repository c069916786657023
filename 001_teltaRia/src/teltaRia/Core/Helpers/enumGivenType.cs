/*
 * Given kinds numbered 0 to 8, with ProductToProduct set apart at 20.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumGivenType
    {
        DiscountRate = 0,
        FreeProduct = 1,
        Price = 2,
        DiscountLimit = 3,
        PassiveDiscount = 4,
        PriceLimit = 5,
        VAT = 6,
        Maturity = 7,
        PriceAdjustment = 8,
        ProductToProduct = 20,
    }
}
