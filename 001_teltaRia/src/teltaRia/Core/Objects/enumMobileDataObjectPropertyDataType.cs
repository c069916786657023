/*
 * Data types for a mobile data object property. Value types take 0 to 7, media and device inputs
 * 20 to 26, and Static is 30. Unbound is 40, followed by Toogle, Phone and LookupWithSearch.
 */
namespace teltaRia.Core.Objects
{
    public enum enumMobileDataObjectPropertyDataType
    {
        Text = 0,
        DecimalNumber = 1,
        IntegerNumber = 2,
        Date = 3,
        Lookup = 4,
        DataGrid = 5,
        NText = 6,
        ParsedNumber = 7,

        Picture = 20,
        Signature = 21,
        OpenPage = 22,
        GPS = 23,
        CameraBarcode = 24,
        WebLink = 25,
        BinaryImage = 26,

        Static = 30,

        Unbound = 40,

        Toogle = 42,
        Phone = 45,
        LookupWithSearch = 50,
        /// <summary>
        /// String takes 8, right after ParsedNumber, even though it is declared last.
        /// </summary>
        String = 8,
    }
}
