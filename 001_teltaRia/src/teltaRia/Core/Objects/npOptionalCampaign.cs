/*
 * Plain data holder for a campaign record with identifier, code, name, two integer maximums, an
 * optional discount type and a style.
 */
using System;

namespace teltaRia.Core.Objects
{
    public class npOptionalCampaign
    {
        public int OID { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }

        public int MaxRepForSlip { get; set; }
        public int MaxrepForCurrAcc { get; set; }

        public Nullable<int> DiscountType { get; set; }

        public int Style { get; set; }
    }
}
