/*
 * Discount slip kinds numbered 0 to 7, with Discountless set apart at 998.
 */
namespace teltaRia.Core.Helpers
{
    public enum enumDiscountSlipType
    {
        SlipType = 0,
        SpecialCode1 = 1,
        SpecialCode2 = 2,
        ProjectCode = 3,
        Staff = 4,
        DueDay = 5,
        StaffGroup = 6,
        StaffResponsible = 7,
        Discountless = 998,
    }
}
