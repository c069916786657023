/*
 * Field slots of a mobile data object, numbered in blocks. Numeric1 to Numeric9 take 1 to 9, dates
 * 10 to 14, texts 20 to 29 and notes 30 to 32. Lookups take 40 to 51 and bools 54 to 59, so 52 and
 * 53 are left unused.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileDataObjectFieldName
    {

        Numeric1 = 1,
        Numeric2 = 2,
        Numeric3 = 3,
        Numeric4 = 4,
        Numeric5 = 5,
        Numeric6 = 6,
        Numeric7 = 7,
        Numeric8 = 8,
        Numeric9 = 9,
        /// <summary>
        /// The numeric block continues at 70, since 10 to 12 already belong to Date1 to Date3.
        /// </summary>
        Numeric10 = 70,
        Numeric11 = 71,
        Numeric12 = 72,

        Date1 = 10,
        Date2 = 11,
        Date3 = 12,
        Date4 = 13,
        Date5 = 14,

        Text1 = 20,
        Text2 = 21,
        Text3 = 22,
        Text4 = 23,
        Text5 = 24,
        Text6 = 25,
        Text7 = 26,
        Text8 = 27,
        Text9 = 28,
        Text10 = 29,

        Note1 = 30,
        Note2 = 31,
        Note3 = 32,

        Lookup1 = 40,
        Lookup2 = 41,
        Lookup3 = 42,
        Lookup4 = 43,
        Lookup5 = 44,
        Lookup6 = 45,
        Lookup7 = 46,
        Lookup8 = 47,
        Lookup9 = 48,
        Lookup10 = 49,
        Lookup11 = 50,
        Lookup12 = 51,

        Bool1 = 54,
        Bool2 = 55,
        Bool3 = 56,
        Bool4 = 57,
        Bool5 = 58,
        Bool6 = 59,
    }
}
