namespace teltaRia.Core.Data
{
    // CurrAcc.RiskActionOnSales* values (same numbers as enumRiskAction: 0 = proceed).
    public enum RiskActionOnSales
    {
        Allow = 0
    }
}
