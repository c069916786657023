/*
 * Contract for the client side of a remote service. It covers activation with credentials and a
 * service URL, availability and version checks, and downloading master, lookup, report and comment
 * data. It also pushes field records such as activities, slips, collections, visits, notes,
 * answers and locations. Most push methods return a bool, a few return nothing, and the point
 * methods return an int or a check result object. The RRR_, WMS_, ToGo and Custom_ prefixes group
 * related calls.
 */
using System.Threading.Tasks;
using teltaRia.Core.Objects;
using System;
using System.Collections.Generic;

namespace teltaRia.Core.Data
{
    public interface INSRestService
    {
        string GetServiceURL();
        /// <summary>
        /// Activation state is a settable property, so callers can read or overwrite it apart from
        /// Activate and DeActivate.
        /// </summary>
        bool isActivated { get; set; }
        /// <summary>
        /// User name, password and service URL are passed together in one call.
        /// </summary>
        void Activate(string userName, string password, string serviceUrl);
        void SetClientHeaderCompanyBranch();
        void DeActivate();
        bool IsServiceAvailable();
        string GetActiveVersion();
        NSUser GetUser(string userName, string password);
        string GetUserAvatar(Guid userId);
        string GetUserDeviceID();
        string GetCompanyAvatar(Guid userId);
        /// <summary>
        /// Nullable, so the server time can be reported as absent instead of a default date.
        /// </summary>
        DateTime? GetSystemDateTime();
        /// <summary>
        /// Master data variants come back as flat string lists, while data view data is a list of
        /// string arrays.
        /// </summary>
        List<string> GetMasterData();
        List<string> GetMasterLiteData();
        List<string> GetMasterWMSLiteData();
        List<string[]> GetDataViewData();
        /// <summary>
        /// The Excel file travels as a file name plus its content encoded as base64.
        /// </summary>
        List<NSExcelItem> GetExcelItems(string fileName, string base64String);
        bool PushActivity(raActivity activity);
        bool PushKMInfo(List<raKMInfo> kminfo);
        bool PushProductSlip(raProductSlip slip);
        bool PushCollection(raCollection collection);
        bool PushClosedTransactions(List<raUnCloseTransaction> collection);
        bool PushVisitHistory(List<raVisitHistory> histories);
        bool PushSkipReason(List<raSkipReason> reasons);
        bool PushVisitNote(List<raVisitNote> notes);
        bool PushDutyAnswer(List<raDutyAnswer> answers);
        bool PushFieldsurveyAnswer(List<raFieldSurveyAnswer> answers);
        bool PushCurrAccLocations(List<raCurrAccLocation> locations);
        bool PushLocationTemp(List<raLocationTemp> locations);
        bool PushFieldLog(List<raFieldLog> logs);
        /// <summary>
        /// Unlike the other pushes, these two return an int for the sent point instead of a bool.
        /// </summary>
        int PushNewPoint(raNewPoint newPoint);
        int PushUpdateCurrAcc(raNewPoint newPoint);
        bool PushUserAvatar(raUserAvatar userAvatar);
        bool PushUserMobilInfo(raUserMobilInfo userMobilInfo);
        bool PushUserDeviceID(string deviceID);
        bool PushFieldMDODatas(raFieldMDODataMaster data);
        bool PushWorkOrderTransaction(raWorkOrderTransaction data);
        bool PushProposal(raProposal proposal);
        bool PushExpense(raCollection expense);

        /// <summary>
        /// Checking, posting and updating a point each return an NSCurrAccCheckResult instead of a
        /// flag.
        /// </summary>
        NSCurrAccCheckResult CheckNewPoint(raNewPoint newPoint);
        NSCurrAccCheckResult PostNewPoint(raNewPoint newPoint);
        NSCurrAccCheckResult PostUpdatePoint(raNewPoint newPoint);
        List<NSRoutePlanRequest> RRR_GetRoutePlanRequests();
        List<NSCodeNameObject> RRR_GetRouteDefs();
        bool RRR_AddRequest(raRoutePlanRequest req);
        List<NSCodeNameObject> WMS_GetCurrAccList(string criteria);
        List<NSCodeNameObject> GetCurrAccListRoute(string criteria, int routeDefID, bool all);
        List<string> WMS_GetCurrAcc(int Oid);
        bool PushWMSProductSlip(raProductSlip slip);
        List<NSCodeNameObject> WMS_GetOrderSlipList(int currAccOID, int type);
        /// <summary>
        /// The oids are passed as one string, unlike the int identifiers used by neighbouring
        /// calls.
        /// </summary>
        List<raProductTransaction> WMS_GetOrderSlipItems(string oids);
        raProductTransaction WMS_GetOrderSlipItemInfo(int product, string shippingOrderOID);
        bool WMS_PostShippingOrderLoad(raProductTransaction tr);
        List<raProductTransaction> WMS_GetShippingOrderItems(string oid);
        List<NSCodeNameObject> WMS_GetShippingOrderSlipList(string oid);
        List<raProductTransaction> WMS_GetShippingOrderSlipRead(string oid);
        List<NSCodeNameObject> WMS_GetIncompleteReason();
        List<raECSlip> WMS_GetECSlips();
        List<raECSlip> WMS_GetECReadSlips();
        /// <summary>
        /// These pushes return void, so callers get no success flag back.
        /// </summary>
        void PushECAssingOrderRead(raProductTransaction transaction);
        void PushECAssingOrderReadRemove(raProductTransaction transaction);
        void PushECOrderStateDelivered(string Oid);
        List<NSCodeNameObject> WMS_GetProductManufacturersAndSerialStates();
        void PushProductSerial(NSProductSerial serial);
        void PushProductSerialState(NSProductSerial serial);
        raProductSerial PullProductSerial(string serialNo);
        /// <summary>
        /// This is the only asynchronous member, so callers must await the unit list.
        /// </summary>
        Task<List<NSProductUnit>> PullProductUnits(int product);
        List<NSCodeNameObject> WMS_GetProposalSlipList(int currAccOID);
        List<raProductTransaction> WMS_GetProposalSlipItems(string oid);
        /// <summary>
        /// Markers are requested around a latitude and longitude within a distance given in whole
        /// kilometres.
        /// </summary>
        List<NSToGOMarker> GetToGoMarkers(double latitude, double longitude, int distanceKM);
        List<NSMobileReport> GetToGoPoiReports();
        List<NSMobileReport> GetToGoStaffReports();
        NSToGoPoiCardInfo GetToGoPoiCardInfo(int Oid);
        List<NSCodeNameObject> GetToGoStaffPoiResponsibles(int currAccOID);
        List<NSToGoDutyList> GetToGOMyDutyList();
        NSToGoDuty GetToGOMyDuty(int Oid);
        void PushToGOMyDuty(NSToGoDuty duty);
        List<NSMobileReport> GetVisitReports();
        List<NSMobileReport> GetGeneralReports();
        /// <summary>
        /// Report output comes either as raw PDF bytes or as HTML or PDF strings keyed by report
        /// oid and object oid.
        /// </summary>
        byte[] GetXtraReportPdfStream(string oid);
        string GetXtraReportHtml(string oid, string objectOid);
        string GetXtraReportPDF(string oid, string objectOid);

        List<raWorkOrderComment> GetWorkOrderComments(string OID);
        /// <summary>
        /// Takes an actualDate alongside the OID, which is what separates it from
        /// GetWorkOrderComments.
        /// </summary>
        List<raWorkOrderComment> GetNewWorkOrderComments(string OID, DateTime actualDate);
        void PostWorkOrderComment(raWorkOrderComment comment);
        NSNotification GetNotification(string receiver);

        /// <summary>
        /// These custom calls take their own URL argument instead of relying on the service URL.
        /// </summary>
        GALDAVIKCurrAccShipmentDateResultEx Custom_GALDAVIK_GetShipmentDate(string currAccCode, string url);
        double Custom_GALDAVIK_GetPoint(string currAccCode, string url);
    }
}
