using System;
using System.Diagnostics;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using Plugin.Geolocator;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia
{
    public class AppVALVIVIO : NSApplication
    {
        public static DbService dbService;
        public static ODataService odService;
        public static RestServiceManager restServiceManager;
        public static bool IsDebugMode;
        public static Guid? ActivityGuid;
        public static Guid? VisitID;
        public static Stopwatch stWatch = new Stopwatch();
        public static DebugHelper DebugHelper = new DebugHelper();
        public static string appVersion = typeof(AppVALVIVIO).Assembly.GetName().Version.ToString(3);

        // Session keys: read by the pages before any page writes them. Not among them: ISLOGGED (the log-off mark, kept
        // between runs), UPDREQ and FIRSTLOGIN (set by the login before it resets the session).
        private static readonly string[] sessionKeys =
        {
            "ACMP", "AMP", "CST", "ABCH", "LCRNC", "SLIP", "PRFL", "USR", "LPRMS", "CurrAccOutPrdList", "CurrAccInPrdList",
            "WST", "PNDSP", "OFV", "ITKeypad", "VDSRD", "CurrAccAppePrdList", "GPS", "DPRM", "WMSOITMS", "IDFS", "WMS_ORDEROID",
            "TMPCOLLOK", "PROPOSAL", "CONTENTPAGE", "ROUTENOTIFI", "PROPOSAL_ITEMS", "UNTACCS", "PRDPRC", "CurrAccCatPrdList",
            "2GOVISIT", "VDS", "PRMS", "HASPRCENTRY", "CURRVIEW", "TMMATGR", "SIGNDATA", "PCUSG", "OCKeypad", "DLG", "DLC", "DL",
            "BARTYPES", "WMS_CURRACCNAME", "WHAMNT", "SIGN64DATA", "RP_SLIP_TBPRF", "LOADINGSLIP", "CREATEDSERIAL", "ADDFDTYPE",
            "ACT_CURRACCSLIP", "2GOF", "WMS_ORDERNO", "SLMATISS", "SIGNOK", "RP_SLIP_DESC", "RP_SLIPID", "ITMPG", "AMDO", "2GOP",
            "WMS_ROID", "SLMATISSMSG", "RP_SLIPNO", "RP_PREV", "PRODUCTLIST", "IIMGP", "IIMGF", "CST2", "pgOptionalCampaignEntryGiven",
            "pgOptionalCampaignEntryCondition", "pgDiscountSelectionEntry", "RP_INVID", "MDO", "FLTONLYSTOCK", "CurrAccMandPrdList",
            "WMS_ORDERONO", "VISIT_ESTIMATEDINT", "RP_INV_DESC", "LGT", "CUSSRCDAT"
        };

        public AppVALVIVIO()
        {
            dbService = new DbService(new SqliteDatabase());
            odService = new ODataService();
            restServiceManager = new RestServiceManager(new NSRestService());

            if (!Properties.ContainsKey("ISLOGGED"))
                Properties["ISLOGGED"] = "";
            Properties["UPDREQ"] = null;
            Properties["FIRSTLOGIN"] = null;
            ResetAppProperties();

            MainPage = Styles.GenerateNavigationPage(new NavigationPage(new pgLogin()));
        }

        public void ResetAppProperties()
        {
            foreach (string key in sessionKeys)
                Properties[key] = null;
            Properties["VDS"] = DateTime.Now;
            Properties["VDSRD"] = "";
            Properties["2GOVISIT"] = "";
            // no customer's product listings until a visit sets them ("" as pgReportView sets them without a customer)
            Properties["CurrAccInPrdList"] = "";
            Properties["CurrAccOutPrdList"] = "";
            Properties["CurrAccAppePrdList"] = "";
            ActivityGuid = null;
            VisitID = null;
        }

        public static void ProcessLogGetMethod(enumLogMethod method, ODataService.enumMNo mNo, string text)
        {
            if (IsDebugMode)
                Debug.WriteLine(string.Format("{0:HH:mm:ss.fff} {1} {2} {3}", DateTime.Now, method, mNo, text));
        }

        // Sync is needed when the last full sync was not made today.
        public static bool CheckSyncIsNeeded()
        {
            DateTime? last = odService.GetLastSyncDate();
            return !last.HasValue || last.Value.Date != DateTime.Today;
        }

        // The device clock must agree with the server's (within a few minutes) before visits and documents are dated with it.
        public static bool CheckSystemDateTimeCorrection(Page page)
        {
            DateTime? server = null;
            try
            {
                if (restServiceManager.IsServiceAvailable())
                    server = restServiceManager.GetSystemDateTime();
            }
            catch
            {
            }
            if (server.HasValue && Math.Abs((DateTime.Now - server.Value).TotalMinutes) > 5)
            {
                page?.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_SYSTEMDATETIMENOTEQUAL, AppLocalization.LBL_CLOSE);
                return false;
            }
            return true;
        }

        public static bool CheckLocationServiceEnabled(ContentPage page)
        {
            if (!CrossGeolocator.Current.IsGeolocationEnabled)
            {
                page?.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.WARN_LOCATIONSERVICENOTENABLED, AppLocalization.LBL_CLOSE);
                return false;
            }
            return true;
        }
    }
}
