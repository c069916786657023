/*
 * Declares, nested in ODataService, an integer-backed code list whose members carry explicit
 * values, with None at -1 and two pairs of members sharing a value.
 */
using System;
using Xamarin.Forms;
using teltaRia.Core.Objects;
using mobileNSCoreLib.Utility;
using mobileNSCoreLib.Curl;
using mobileNSCoreLib.Msg;
using mobileNSCoreLib.Db;
using mobileNSCoreLib;
using Acr.UserDialogs;
using Plugin.Geolocator;
using Xamarin.Essentials;
using Rectangle = Xamarin.Forms.Rectangle;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        /// <summary>
        /// Each member has a fixed integer, so the number stored or compared for a member stays the
        /// same even if the declaration order changes.
        /// </summary>
        public enum enumMNo
        {
            Startup = 0,
            Version = 1,
            Warn = 4,
            Error = 5,
            Visit = 10,
            OrderSlip = 20,
            Invoice = 30,
            Waybill = 40,
            Return = 50,
            CashC = 60,
            CreditC = 61,
            Check = 62,
            PNote = 63,
            Closer = 66,
            SkipReason = 69,
            VisitNote = 70,
            Location = 80,
            Task = 90,
            Survey = 91,
            Documents = 100,
            Reports = 200,
            Activity = 300,
            SendSync = 350,
            GetSync = 351,
            NewPoint = 400,
            Proposal = 450,
            MDO = 500,
            WMSList = 600,
            WorkOrderResult = 650,
            HotSaleLoadingRequest = 655,
            Expense = 700,
            LocationChanged = 900,
            SystemInfo = 1100,
            AndroidIMEI = 1200,
            /// <summary>
            /// None is the only negative value and sits outside every other value used here.
            /// </summary>
            None = -1,
            BO_VISIT = 11,
            Order = 21,
            SkipReasonForVisit = 67,
            SkipReasonForLocation = 68,
            UpdatePoint = 401,
            StageChange = 451,
            /// <summary>
            /// M400 equals NewPoint and M450 equals Proposal, so these pairs compare equal and
            /// ToString on 400 or 450 may return either name.
            /// </summary>
            M400 = 400,
            M450 = 450,
        }
    }
}
