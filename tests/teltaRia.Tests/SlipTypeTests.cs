using teltaRia.Core.Objects;
using Xunit;

namespace teltaRia.Tests
{
    public class SlipTypeTests
    {
        // The stock queries of ODataService and rpWHBalanceVehicleList subtract slips "fs.Type in (10, 30)"
        // (sales invoice and dispatch) and add back returns: the enum must keep those numbers.
        [Fact]
        public void SalesSlipTypesMatchTheNumbersTheStockSqlUses()
        {
            Assert.Equal(new[] { 10, 30 }, new[] { (int)enumSlipType.SalesInvoice, (int)enumSlipType.SalesDispatch });
            Assert.Equal(110, (int)enumSlipType.SalesOrder);
        }
    }
}
