/*
 * Defines short string codes under readable names so other code can refer to them by name rather
 * than repeating the literal text. Because every member is a const, its value is copied at compile
 * time into each assembly that references it, so changing a value means rebuilding those
 * assemblies as well.
 */
namespace teltaRia.Core.Data
{
    /// <summary>
    /// Holds only const members; the class is not static, but an instance exposes nothing, so
    /// members are read through the type name.
    /// </summary>
    public class Constants
	{
        public const string LoginParams = "LPRMS";
        public const string AllParams = "PRMS";
        public const string UpdateRequired = "UPDREQ";
        public const string LastPosition = "GPS";
        public const string LastPosTime = "LGT";
        public const string User = "USR";
        public const string ActiveCompany = "ACMP";
        public const string ActiveBranch = "ABCH";
        public const string ActivePage = "APAGE";
        public const string ProductFilter = "PRFL";
        public const string ActiveMasterPage = "AMP";
        public const string DecimalParams = "DPRM";
        public const string PhotosTemp = "DalberaNorthstar";

        public const string OutOfVisit = "OFV";

        public const string LocalCurrency = "LCRNC";

        public const string ItemFreeQuantityChanged = "ITMQTYCHANGED";

        /// <summary>
        /// Members prefixed VS_ form their own group; most values are short codes, while the five
        /// CurrAcc...PrdList members below use their own names as values.
        /// </summary>
        public const string VS_ItemDiscountDefs = "IDFS";
        public const string VS_SlipDiscountDefs = "SDFS";

        /// <summary>
        /// The two values differ only by a trailing 2, so a mistyped suffix silently selects the
        /// other entry.
        /// </summary>
        public const string VS_ActiveCurrAcc = "CST";
        public const string VS_ActiveCurrAcc2 = "CST2";

        public const string VS_VisitReadOnly = "VDSRD";
        public const string VS_VisitStartDate = "VDS";

        public const string VS_ActiveSlip = "SLIP";

        public const string VS_ItemImagePath = "IIMGP";
        public const string VS_ItemImageFormat = "IIMGF";

        public const string VS_ActiveOrderSlipItems = "WMSOITMS";

        public const string VS_CurrAccInPrdList = "CurrAccInPrdList";
        public const string VS_CurrAccOutPrdList = "CurrAccOutPrdList";
        public const string VS_CurrAccAppePrdList = "CurrAccAppePrdList";
        public const string VS_CurrAccCatPrdList = "CurrAccCatPrdList";
        public const string VS_CurrAccMandPrdList = "CurrAccMandPrdList";

        public const string TempMaturityGroups = "TMMATGR";
        public const string TempWarehouseAmounts = "WHAMNT";

        public const string ActiveMDO = "MDO";

        public const string SlipHasMaturityIssue = "SLMATISS";
        public const string SlipMaturityIssueMessage = "SLMATISSMSG";

        public const string VS_ActiveWorkOrder = "WST";

        public const string VS_ActivePendingDispatchList = "PNDSP";

        public const string VS_ActiveToGOPin = "2GOP";
        public const string VS_ActiveToGOFilter = "2GOF";
        public const string VS_CUSTOMSEARCHDATA = "CUSSRCDAT";
    }
}
