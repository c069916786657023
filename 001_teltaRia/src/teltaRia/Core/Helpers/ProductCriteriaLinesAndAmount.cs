using System.Collections.Generic;
using teltaRia.Core.Objects;

namespace teltaRia.Core.Helpers
{
    public class ProductCriteriaLinesAndAmount
    {
        public float Amount { get; set; }
        public List<NSProductTransaction> Lines { get; set; } = new List<NSProductTransaction>();
    }
}
