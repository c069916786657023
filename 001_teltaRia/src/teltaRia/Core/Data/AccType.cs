namespace teltaRia.Core.Data
{
    // CurrAcc.Type values written for a new point (same numbers as enumCurrAccType).
    public enum AccType
    {
        Customer = 0,
        Distributor = 2,
        PotentialCustomer = 6
    }
}
