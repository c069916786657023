using System;

namespace teltaRia.Core.Objects
{
    public enum enumSlipPaymentMethod
    {
        Cash
    }
}
