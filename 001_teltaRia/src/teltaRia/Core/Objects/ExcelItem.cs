/*
 * Two plain data holders with no logic: one pairs a file name with Base64 text, the other
 * describes a product line with its code, unit, quantity and optional price.
 */
namespace teltaRia.Core.Objects
{
    public class raExcelRequest
    {
        public string FileName { get; set; }
        public string Base64String { get; set; }
    }

    public class NSExcelItem
    {
        public string ProductCode { get; set; }
        public string UnitName { get; set; }
        public double Quantity { get; set; }
        public double? UnitPrice { get; set; }
    }
}
