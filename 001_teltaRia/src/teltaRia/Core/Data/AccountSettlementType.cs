namespace teltaRia.Core.Data
{
    public enum AccountSettlementType
    {
        FirstInFirstOut = 0
    }
}
