/*
 * Special code kinds, where General, Other and tyProductSlip1 share 4, and ShipTo, Customer and
 * tyProductSlip2 share 5.
 */
namespace teltaRia.Core.Data
{
    public enum enumSpecCodeType
    {
        tyARAP = 0, //0
        tySafeDeposit = 1, //1
        tyBank = 2, //2
        tyCheckPNote = 3, //3
        tyProductSlip1 = 4,
        tyProductSlip2 = 5,
        General = 4,
        Other = 4,
        ShipTo = 5,
        Customer = 5,
    }
}
