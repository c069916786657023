/*
 * Product kinds numbered one to eight, so no member has zero, the default enum value.
 */
namespace teltaRia.Core.Objects
{
    public enum enumProdutType
    {
        Product = 1,
        SemiProduct = 2,
        RawMaterial = 3,
        Service = 4,
        Investment = 5,
        Deposit = 6,
        Cap = 7,
        MixedBox = 8,
    }
}
