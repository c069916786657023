/*
 * Plain data holder for risk figures: three doubles, an integer maturity and an enumRiskAction
 * value.
 */
namespace teltaRia.Core.Objects
{
    public class npRiskInfo
    {
        public double RiskTotal { get; set; }
        public double RiskAmount { get; set; }
        public int RiskMaturity { get; set; }

        public double RiskTotalInfo { get; set; }


        public enumRiskAction RiskAction { get; set; }
    }
}
