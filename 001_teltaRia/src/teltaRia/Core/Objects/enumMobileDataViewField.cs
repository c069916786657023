/*
 * Columns of a mobile data view, with OID at zero. It is followed by six text, six numeric and
 * five date fields, numbered contiguously from 1 to 17.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileDataViewField
    {
        OID = 0,

        Text1 = 1,
        Text2 = 2,
        Text3 = 3,
        Text4 = 4,
        Text5 = 5,
        Text6 = 6,

        Numeric1 = 7,
        Numeric2 = 8,
        Numeric3 = 9,
        Numeric4 = 10,
        Numeric5 = 11,
        Numeric6 = 12,

        Date1 = 13,
        Date2 = 14,
        Date3 = 15,
        Date4 = 16,
        Date5 = 17,
    }
}
