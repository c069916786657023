/*
 * Extends ODataService with reads and writes on the local database, scoped to the NSCompany kept
 * under the "ACMP" application property. It counts mandatory MDO entries still open for a current
 * account, assembles an NSProposal with its stage, payment type, lost reason and item lines, works
 * out an unsent balance, saves local parameters, inserts field logs and stores locations. Reads
 * build SQL text with string.Format and walk the rows through IDbQuery, while inserts bind
 * positional parameters on a command. Local parameters can make a round trip through a
 * pipe-separated backup text file. A location is pushed online first and is written to
 * ELocationTemp only when that push is not made or does not succeed.
 */
using System;
using System.Linq;
using DevExpress.Mobile.Core;
using mobileNSCoreLib.Db;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using Plugin.Geolocator.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {

        /// <summary>
        /// Returns true when a mandatory MDO still needs an entry. With a null account it counts
        /// Type 0 mandatory MDOs that have no account-less EMDODataMaster row. With an account it
        /// counts single-entry MDOs linked through MDOCurrAcc that lack a data row whose Latitude
        /// is not -1. Only if that count is zero does it count multi-entry MDOs that do have a
        /// Latitude -1 row.
        /// </summary>
        public bool HasAvailableMandatoryMDO(NSCurrAcc currAcc)
        {
            // Stays 0 when a query returns no row, which makes the result false.
            int cnt = 0;
            // This guard comes before any cast of the property: without it the later "as
            // NSCompany" cast would give null, and reading OID from it would throw.
            if (Application.Current.Properties["ACMP"] == null)
                return false;

            if (currAcc == null)		//### genel kontrol ###
            {
                // "Company is null or Company = X" matches MDO rows shared by every company as
                // well as those of the current company.
                using (var query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from MDO " +
                    " where (Company is null or Company = {0}) " +
                    "   and IsMandatory = 1 and Type = 0 " +
                    "   and OID not in (select MDO from EMDODataMaster where CurrAcc is null) ", (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {
                    if (query.Read())
                    {
                        cnt = query.GetValueInt32(0).Value;
                    }
                }
            }
            else //### carinin kontrolü ###
            {
                // {0} becomes "=" followed by the account OID, so OID 42 gives "CurrAcc =42" in
                // both subqueries. {1} is the company OID.
                IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from MDO " +
                    " where (Company is null or Company = {1}) " +
                    "   and IsMandatory = 1 " +
                    "   and AllowMultipleEnteries = 0 " +//sadece ilk giriş için gelen
                    "   and OID in (select MDO from MDOCurrAcc where CurrAcc {0}) " +
                    "   and OID not in (select MDO from EMDODataMaster where Latitude<>-1 and CurrAcc {0}) ", (currAcc != null ? "=" + currAcc.OID.ToString() : " is null "), (Application.Current.Properties["ACMP"] as NSCompany).OID));
                // try/finally disposes the query the same way the using blocks elsewhere do.
                try
                {
                    if (query.Read())
                    {
                        cnt = query.GetValueInt32(0).Value;
                    }
                }
                finally
                {
                    if (query != null)
                        query.Dispose();
                }
                // The multi-entry count is only reached, and only decides the result, when no
                // single-entry MDO is open.
                if (cnt == 0) // no null ise geri kalan çok girişteki kayıtların kontrolü
                {
                    // This query requires an EMDODataMaster row with Latitude -1, which is the
                    // reverse of the Latitude<>-1 test in the first query.
                    using (IDbQuery query2 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from MDO " +
                    " where (Company is null or Company = {1}) " +
                    "   and IsMandatory = 1 " +
                    "   and AllowMultipleEnteries = 1 " +//çok giriş için gelen
                    "   and OID in (select MDO from MDOCurrAcc where CurrAcc {0}) " +
                    "   and OID in (select MDO from EMDODataMaster where Latitude=-1 and CurrAcc {0}) ", (currAcc != null ? "=" + currAcc.OID.ToString() : " is null "), (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                    {
                        if (query2.Read())
                        {
                            cnt = query2.GetValueInt32(0).Value;
                        }
                    }
                }
            }
            return cnt > 0;
        }

        /// <summary>
        /// True when the MDO whose OID is mdoID is in the company scope, is linked to the account
        /// in MDOCurrAcc, and already has an EMDODataMaster row with Latitude other than -1. A null
        /// currAcc turns both subqueries into "CurrAcc is null" tests.
        /// </summary>
        public bool HasAvailableDataForMDO(NSCurrAcc currAcc, int mdoID)
        {
            int cnt = 0;
            // Format arguments: {0} is the account condition, {1} the company OID and {2} the MDO
            // id.
            IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as ln from MDO " +
                " where (Company is null or Company = {1}) and OID = {2} " +
                "   and OID in (select MDO from MDOCurrAcc where CurrAcc {0}) " +
                "   and OID in (select MDO from EMDODataMaster where Latitude<>-1 and CurrAcc {0}) ", (currAcc != null ? "=" + currAcc.OID.ToString() : " is null "), (Application.Current.Properties["ACMP"] as NSCompany).OID, mdoID));
            try
            {
                if (query.Read())
                    cnt = query.GetValueInt32(0).Value;
            }
            finally
            {
                if (query != null)
                    query.Dispose();
            }

            return cnt > 0;
        }

        #region Proposal
        /// <summary>
        /// Looks up a ProposalStage by its string OID and returns null when no row matches. OIDStr
        /// is copied from the argument, not read back from the row, and the integer Meaning is
        /// stored as text in ExName. If several rows match, the last one read wins.
        /// </summary>
        public npIDName GetProposalStage(string OID)
        {
            npIDName res = null;

            // Single quotes are doubled so the value stays inside the quoted SQL literal, so O'X
            // becomes O''X. A null OID becomes an empty string.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Name, Meaning from ProposalStage where OID='" + (OID ?? "").Replace("'", "''") + "'")))
            {
                while (query.Read())
                {
                    res = new npIDName
                    {
                        OIDStr = OID,
                        Name = query.GetValueString(1),
                        ExName = Convert.ToString(query.GetValueInt32(2).Value)
                    };
                }
            }

            return res;
        }
        /// <summary>
        /// Sorts stages by Priority in ascending order and keeps one, so the stage with the lowest
        /// Priority is returned. Returns null when ProposalStage is empty.
        /// </summary>
        public npIDName GetProposalFirstStage()
        {
            npIDName res = null;

            // Unlike GetProposalStage, OIDStr here is read from column 0 because no OID is passed
            // in.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Name, Meaning from ProposalStage order by Priority limit 1")))
            {
                if (query.Read())
                {
                    res = new npIDName
                    {
                        OIDStr = query.GetValueString(0),
                        Name = query.GetValueString(1),
                        ExName = Convert.ToString(query.GetValueInt32(2).Value)
                    };
                }
            }

            return res;
        }
        /// <summary>
        /// Same pattern as GetProposalStage, but without Meaning, so ExName is left unset.
        /// </summary>
        public npIDName GetProposalPaymentType(string OID)
        {
            npIDName res = null;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Name from ProposalPaymentType where OID='" + (OID ?? "").Replace("'", "''") + "'")))
            {
                while (query.Read())
                {
                    res = new npIDName
                    {
                        OIDStr = OID,
                        Name = query.GetValueString(1)
                    };
                }
            }

            return res;
        }
        /// <summary>
        /// Same lookup pattern as GetProposalPaymentType, applied to ProposalLostReason.
        /// </summary>
        public npIDName GetProposalLostReason(string OID)
        {
            npIDName res = null;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Name from ProposalLostReason where OID='" + (OID ?? "").Replace("'", "''") + "'")))
            {
                while (query.Read())
                {
                    res = new npIDName
                    {
                        OIDStr = OID,
                        Name = query.GetValueString(1)
                    };
                }
            }

            return res;
        }
        /// <summary>
        /// Builds a full NSProposal in three steps: it reads the header row, resolves related
        /// records through the lookups in this class, then loads the item lines and recalculates
        /// the slip. Returns null when no Proposal row has this OID.
        /// </summary>
        public NSProposal GetProposal(string OID)
        {
            NSProposal res = null;
            // The quoted OID is reused in both the header query and the item query.
            var safeOID = (OID ?? "").Replace("'", "''");

            // The column order fixes the indexes 0 to 25 that are read below. Changing this list
            // means renumbering every GetValue call.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select ActualDate,CompletionDate,Summary,Description,RevisionNumber,SlipNo,Stage,CurrentAccount,ContactPerson,PhoneNumber,Email,Project,SpecCode1,SpecCode2,PaymentType,PaymentDueDay,WarrantyPeriodDemand,WarrantyPeriod,LostReason,Winner,Dispatched,DispatchDate,CustomerFeedback,IsNew,CoverageOfDemand,LostDescription
                 from Proposal
                where OID = '{0}' ", safeOID)))
            {
                if (query.Read())
                {
                    // Description and LostDescription are stored as Base64 text. Their bytes are
                    // turned back into an object through the IDeCompression service and then cast
                    // to string.
                    res = new NSProposal
                    {
                        OID = OID,
                        ActualDate = query.GetValueDateTime(0).Value,
                        CompletionDate = query.GetValueDateTime(1).Value,
                        Summary = query.GetValueString(2),
                        Description = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(query.GetValueString(3))),
                        RevisionNumber = query.GetValueInt32(4).Value,
                        SlipNo = query.GetValueString(5),
                        ContactPerson = query.GetValueString(8),
                        PhoneNumber = query.GetValueString(9),
                        Email = query.GetValueString(10),
                        PaymentDueDay = query.GetValueInt32(15).Value,
                        WarrantyPeriodDemand = query.GetValueBool(16).Value,
                        WarrantyPeriod = query.GetValueInt32(17).Value,
                        Winner = query.GetValueString(19),
                        Dispatched = query.GetValueBool(20).Value,
                        DispatchDate = query.GetValueDateTime(21).Value,
                        CustomerFeedback = query.GetValueString(22),
                        IsNew = query.GetValueBool(23).Value,
                        CoverageOfDemand = query.GetValueInt32(24).Value,
                        LostDescription = (string)DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(query.GetValueString(25)))
                    };

                    // -1 means no project or spec code. Each value is replaced only when its
                    // lookup below returns a record.
                    res._ProjectOID = -1;
                    res._SpecCode1OID = -1;
                    res._SpecCode2OID = -1;

                    // The stage is looked up by its string key, and that key is copied into
                    // _StageOID.
                    if (!string.IsNullOrEmpty(query.GetValueString(6)))
                    {
                        res.Stage = GetProposalStage(query.GetValueString(6));
                        res._StageOID = res.Stage.OIDStr;
                    }
                    // The account column is tested as a string but read as an int for GetCurrAcc.
                    if (!string.IsNullOrEmpty(query.GetValueString(7)))
                    {
                        res.CurrentAccount = GetCurrAcc(query.GetValueInt32(7).Value);
                    }
                    // Columns 11 to 13 are nullable ints, so a lookup runs only when a value is
                    // present.
                    if (query.GetValueInt32(11).HasValue)
                    {
                        res.Project = GetProjectCode(query.GetValueInt32(11).Value);
                        if (res.Project != null)
                            res._ProjectOID = res.Project.OID;
                    }
                    if (query.GetValueInt32(12).HasValue)
                    {
                        res.SpecCode1 = GetSpecCode(query.GetValueInt32(12).Value);
                        if (res.SpecCode1 != null)
                            res._SpecCode1OID = res.SpecCode1.OID;
                    }
                    if (query.GetValueInt32(13).HasValue)
                    {
                        res.SpecCode2 = GetSpecCode(query.GetValueInt32(13).Value);
                        if (res.SpecCode2 != null)
                            res._SpecCode2OID = res.SpecCode2.OID;
                    }
                    // Payment type and lost reason follow the same pattern as the stage: lookup by
                    // string key, then the key is copied into its _OID field.
                    if (!string.IsNullOrEmpty(query.GetValueString(14)))
                    {
                        res.PaymentType = GetProposalPaymentType(query.GetValueString(14));
                        res._PaymentOID = res.PaymentType.OIDStr;
                    }
                    if (!string.IsNullOrEmpty(query.GetValueString(18)))
                    {
                        res.LostReason = GetProposalLostReason(query.GetValueString(18));
                        res._LostReasonOID = res.LostReason.OIDStr;
                    }
                }
            }
            // Returning here skips the item query when the header row is absent.
            if (res == null)
                return null;

            var warehouse = Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH));
            // Joins each ProposalItem to its Product and, through a left join, to the company's
            // ProductExtra row, so eSalesUnit and ePriceUnit are null when no extra row exists.
            // whAmount is a constant 0 that fills TotalBalance.
            var sql = string.Format(@"select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit,p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, 0 as whAmount, p.AddGrp1, p.AddGrp2, tr.OID, tr.Quantity, tr.Unit, tr.UnitPrice from ProposalItem tr 
                                        , Product p 
                                        left join ProductExtra e on (e.Product = p.OID and e.Company = {1} )
                                    where tr.Proposal = '{0}'  
                                    and p.OID = tr.Product ", safeOID, (Application.Current.Properties["ACMP"] as NSCompany).OID, warehouse);
            // Numbers the items 0, 1, 2… in the order they are read.
            int idx = 0;
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (query.Read())
                {
                    var sitem = new NSProductTransaction(null)
                    {
                        Index = idx++,
                        Product = query.GetValueInt32(0).Value,
                        Code = query.GetValueString(1),
                        Name = query.GetValueString(2).ToUpper(),
                        VAT = (double)query.GetValueDouble(3).Value,
                        sSalesUnit = query.GetValueInt32(4).Value,
                        sPriceUnit = query.GetValueInt32(5).Value,
                        eSalesUnit = query.GetValueInt32(6),
                        ePriceUnit = query.GetValueInt32(7),
                        TotalBalance = query.GetValueDouble(8),
                        AddGrp1 = query.GetValueInt32(9),
                        AddGrp2 = query.GetValueInt32(10)
                    };
                    // Falls back to the product's own units. For example, with no ProductExtra
                    // row, eSalesUnit takes the value of sSalesUnit.
                    if (!sitem.eSalesUnit.HasValue)
                        sitem.eSalesUnit = sitem.sSalesUnit;
                    if (!sitem.ePriceUnit.HasValue)
                        sitem.ePriceUnit = sitem.sPriceUnit;

                    // FillUnits runs before Unit is set, because Unit is then searched for in
                    // Units by the unit OID stored on the item row.
                    sitem.FillUnits();

                    sitem.Unit = sitem.Units.Find(v => v.OID == query.GetValueInt32(13).Value);
                    // Oid is the item row's own OID (tr.OID, column 11), not the product's.
                    sitem.Oid = query.GetValueString(11);
                    sitem.Quantity = (double)query.GetValueDouble(12).Value;
                    sitem.UnitPrice = (double)query.GetValueDouble(14).Value;

                    res.Items.Add(sitem);

                }
            }
            // Runs once, after every item has been added, so totals cover all lines.
            res.CalculateSlip();
            return res;
        }
        /// <summary>
        /// Returns how far the account's unsent, non-canceled Type 10 EProductSlip grand totals,
        /// limited to slips whose SpecCode1 has code '02', exceed its unsent ECollection amounts,
        /// or 0 otherwise. For example, slips of 1000 and collections of 300 give 700, while
        /// collections of 1200 give 0.
        /// </summary>
        public double HasUnclosedInvoiceForKuyum(NSCurrAcc currAcc)
        {
            double pp = 0;
            // A SQL SUM over no rows yields one row holding null, which is why HasValue is checked
            // before the value is added.
            IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format(
            "select sum(sl.GrandTotal) " +
                " from EProductSlip sl, SpecCode pr " +
                " where sl.CurrAcc = {0} " +
                "   and sl.Type = 10 " +
                "   and pr.OID = sl.SpecCode1 " +
                "   and pr.Code = '02' " +
                "   and sl.IsCanceled = 0 " +
                "   and sl.IsSend = 0 ", currAcc.OID.ToString()));
            try
            {
                if (query.Read())
                {
                    if (query.GetValueDouble(0).HasValue)
                    {
                        pp += (double)query.GetValueDouble(0).Value; // toplam satış
                    }
                }
            }
            finally
            {
                if (query != null)
                    query.Dispose();
            }
            double receivable = 0;
            // Each collection is converted with its own rate before summing. For example, 100 at
            // ExRate 2 counts as 200.
            using (IDbQuery query1 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select SUM(Amount * ExRate) as TotalAmount from ECollection where CurrAcc = {0} and IsSend = 0", currAcc.OID)))
            {
                if (query1.Read())
                {
                    if (query1.GetValueDouble(0).HasValue)
                        receivable = (double)query1.GetValueDouble(0);
                }
            }
            // This is always 0 here, so the comparison below reduces to pp > receivable.
            double underSurveillanceQty = 0;
            // The pp > 0 test also returns 0 when there are no matching sales at all.
            if (pp > 0 && pp > receivable + underSurveillanceQty)
            {
                return pp - (receivable + underSurveillanceQty);
            }
            return 0;
        }

        #endregion
        /// <summary>
        /// Replaces the current company's ELocalParams row. It deletes every row for the company,
        /// then inserts one row with a fresh Guid as its OID, so the company ends up with one row
        /// holding these values.
        /// </summary>
        public void SaveLocalParams(NSLocalParam param)
        {
            var sql = string.Format("delete from ELocalParams where Company = {0}", (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
                cmd.Execute();
                cmd.ClearParamaters();
            }

            // The AddParameter calls below follow the column order of this list, matching the
            // positional ? placeholders.
            sql = "insert into ELocalParams(OID, InvSerial, WaybSerial, DispatchNos, Param1, Param2, Param3, Param4, Param5, Param6, Param7, Param8, Company)VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?)";
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
                cmd.AddParameter("@OID", DbType.String, Guid.NewGuid().ToString(), 100);
                cmd.AddParameter("@InvSerial", DbType.String, param.InvSerial, 30);
                cmd.AddParameter("@WaybSerial", DbType.String, param.WaybSerial, 30);
                cmd.AddParameter("@DispatchNos", DbType.String, param.DispatchNos, 30);
                cmd.AddParameter("@Param1", DbType.String, param.Param1, 100);
                cmd.AddParameter("@Param2", DbType.String, param.Param2, 100);
                cmd.AddParameter("@Param3", DbType.String, param.Param3, 100);
                cmd.AddParameter("@Param4", DbType.String, param.Param4, 100);
                cmd.AddParameter("@Param5", DbType.String, param.Param5, 100);
                cmd.AddParameter("@Param6", DbType.String, param.Param6, 100);
                cmd.AddParameter("@Param7", DbType.String, param.Param7, 100);
                cmd.AddParameter("@Param8", DbType.String, param.Param8, 100);
                cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                cmd.Execute();
                cmd.ClearParamaters();
            }
        }
        #region Queries for Master Table
        /// <summary>
        /// Inserts an unsent EFieldLog row for the current company. Nothing is written when no
        /// company is set, or when an Insert log for a Visit is asked for while the "VDS" property
        /// is null. In that Visit Insert case, RDate is the "VDS" value instead of the current
        /// time.
        /// </summary>
        public void AddSystemLog(enumLogType type, enumMNo wNo, int? currAcc, string text, double? amount, double? oldAmount)
        {
            if (Application.Current.Properties["ACMP"] == null)
                return;
            if (wNo == enumMNo.Visit && type == enumLogType.Insert && Application.Current.Properties["VDS"] == null)
                return;

            var sql = @"insert into EFieldLog(RDate, ActivityID, IsSend, CurrAcc, WNo, Type, Description, Amount, OldAmount,Company)VALUES(?,?,?,?,?,?,?,?,?,?)";
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
                if (wNo == enumMNo.Visit && type == enumLogType.Insert)
                    cmd.AddParameter("@RDate", DbType.DateTime, (DateTime)Application.Current.Properties["VDS"]);
                else
                    cmd.AddParameter("@RDate", DbType.DateTime, DateTime.Now);
                // An empty string stands in for the ActivityID when no activity Guid is set.
                cmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.HasValue ? AppVALVIVIO.ActivityGuid.ToString() : "", 100);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);
                // currAcc, amount and oldAmount may be null and are passed through as they are.
                cmd.AddParameter("@CurrAcc", DbType.Int32, currAcc);
                cmd.AddParameter("@WNo", DbType.Int32, (int)wNo);
                cmd.AddParameter("@Type", DbType.Int32, (int)type);
                cmd.AddParameter("@Description", DbType.String, text, 255);
                cmd.AddParameter("@Amount", DbType.Double, amount);
                cmd.AddParameter("@OldAmount", DbType.Double, oldAmount);
                cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                cmd.Execute();
                cmd.ClearParamaters();
            }
        }
        /// <summary>
        /// Convenience overload that leaves OldAmount null.
        /// </summary>
        public void AddSystemLog(enumLogType type, enumMNo wNo, int? OID, string message, double? amount = null)
        {
            AddSystemLog(type, wNo, OID, message, amount, null);
        }
        // a page's log without a customer or text (pgProposals): the module's name is the text the log send needs
        public void AddSystemLog(enumLogType type, enumMNo wNo)
        {
            AddSystemLog(type, wNo, null, wNo.ToString(), null, null);
        }
        /// <summary>
        /// Writes a device-information log row with CurrAcc -1, WNo 1100, Type 0, Amount 1 and
        /// OldAmount 0. It returns without writing when no company is set.
        /// </summary>
        public void AddSystemLog(bool isSystemInfo)
        {
            if (Application.Current.Properties["ACMP"] == null)
                return;
            var sql = @"insert into EFieldLog(RDate, ActivityID, IsSend, CurrAcc, WNo, Type, Description, Amount, OldAmount,Company)VALUES(?,?,?,?,?,?,?,?,?,?)";
            DateTime now = DateTime.Now;
            IFileSystem fileSystem = DependencyService.Get<IFileSystem>();
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
            {
                cmd.AddParameter("@RDate", DbType.DateTime, now);
                cmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.HasValue ? AppVALVIVIO.ActivityGuid.ToString() : "", 100);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);
                cmd.AddParameter("@CurrAcc", DbType.Int32, -1);
                cmd.AddParameter("@WNo", DbType.Int32, 1100);
                cmd.AddParameter("@Type", DbType.Int32, 0);
                // Joins model, OS version, platform, idiom and device serial with '/', within the
                // 255 size given.
                cmd.AddParameter("@Description", DbType.String, DeviceInfo.Model + "/" + DeviceInfo.VersionString + "/" + DeviceInfo.Platform.ToString() + "/" + DeviceInfo.Idiom.ToString() + "/" + fileSystem.GetDeviceSerial(), 255);
                cmd.AddParameter("@Amount", DbType.Double, 1);
                cmd.AddParameter("@OldAmount", DbType.Double, 0);
                cmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                cmd.Execute();
                cmd.ClearParamaters();
            }
        }
        #endregion

        /// <summary>
        /// Writes DispatchNos, EInvSerial, InvSerial, WaybSerial, Param1 and Param2, joined by '|',
        /// to backupsettings.txt. LoadSettingsFromFile reads the parts back in this same order. Any
        /// exception is swallowed, so a failed backup is silent.
        /// </summary>
        public void SaveSettingsToFile()
        {
            try
            {
                var param = AppVALVIVIO.odService.GetLocalParam();

                IPathService service = GlobalServices.Instance.GetService<IPathService>();
                string path = "backupsettings.txt";
                string str2 = service.GetAbsolutePath(path);
                service.EnsurePathExists(str2);
                // Null fields become empty strings in the concatenation, so values A, B, C, D, E
                // and null give "A|B|C|D|E|".
                var val = param.DispatchNos + "|"
                    + param.EInvSerial + "|"
                    + param.InvSerial + "|"
                    + param.WaybSerial + "|"
                    + param.Param1 + "|"
                    + param.Param2;
                if (!String.IsNullOrEmpty(val))
                    DependencyService.Get<IFileSystem>().SaveStringToFile(str2, val);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Restores the backed-up fields into the local parameters, saves them through
        /// SaveLocalParams, then blanks the file so the same backup is not applied again. Any
        /// exception is swallowed.
        /// </summary>
        public void LoadSettingsFromFile()
        {
            try
            {
                IPathService service = GlobalServices.Instance.GetService<IPathService>();
                string path = "backupsettings.txt";
                string str2 = service.GetAbsolutePath(path);
                service.EnsurePathExists(str2);
                var val = DependencyService.Get<IFileSystem>().LoadStringFromFile(str2);
                if (!String.IsNullOrEmpty(val))
                {
                    var arr = val.Split('|');
                    // A file written by SaveSettingsToFile splits into six parts, which are mapped
                    // back by position: part 0 to DispatchNos up to part 5 to Param2.
                    if (arr.Length > 3)
                    {
                        var param = AppVALVIVIO.odService.GetLocalParam();
                        param.DispatchNos = arr[0];
                        param.EInvSerial = arr[1];
                        param.InvSerial = arr[2];
                        param.WaybSerial = arr[3];
                        param.Param1 = arr[4];
                        param.Param2 = arr[5];
                        AppVALVIVIO.odService.SaveLocalParams(param);
                        // Runs only after the save, so the backup is cleared only once its values
                        // have been written to the database.
                        EmptySettingsToFile();
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Overwrites backupsettings.txt with an empty string, after which LoadSettingsFromFile
        /// finds nothing to restore.
        /// </summary>
        public void EmptySettingsToFile()
        {
            try
            {
                IPathService service = GlobalServices.Instance.GetService<IPathService>();
                string path = "backupsettings.txt";
                string str2 = service.GetAbsolutePath(path);
                service.EnsurePathExists(str2);
                var val = "";
                if (val != null)
                    DependencyService.Get<IFileSystem>().SaveStringToFile(str2, val);
            }
            catch
            {
            }
        }
        #region location
        /// <summary>
        /// Rejects a null position or a latitude of 0. It first tries an online push and returns
        /// true without a local write when that push succeeds. Otherwise it stores the point as an
        /// unsent ELocationTemp row and also returns true.
        /// </summary>
        public bool AddLocation(Position position)
        {
            if (position == null)
                return false;
            if (position.Latitude == 0)
                return false;
            // The local zone's current UTC offset is sent in hours, so UTC+3 gives 3.0.
            TimeZoneInfo tzone = TimeZoneInfo.Local;
            if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
            {
                if (AppVALVIVIO.restServiceManager.PushLocationTempSingleOnline(
                    new raLocationTemp
                    {
                        RDate = DateTime.Now,
                        Latitude = position.Latitude,
                        Longitude = position.Longitude,
                        Speed = position.Speed,
                        Heading = position.Heading,
                        Utc = tzone.GetUtcOffset(DateTime.Now).TotalHours
                    }
                    ))
                    return true;
            }
            // Reached when the service is unavailable or the online push returns false. The local
            // row has no Utc column.
            string query = @"insert into ELocationTemp(RDate, IsSend, Latitude, Longitude, Speed, Heading)VALUES(?,?,?,?,?,?)";
            using (var cmd = AppVALVIVIO.dbService.database.CreateCommand(query))
            {
                cmd.AddParameter("@RDate", DbType.DateTime, DateTime.Now);
                cmd.AddParameter("@IsSend", DbType.Boolean, false);
                cmd.AddParameter("@Latitude", DbType.Double, position.Latitude);
                cmd.AddParameter("@Longitude", DbType.Double, position.Longitude);
                cmd.AddParameter("@Speed", DbType.Double, position.Speed);
                cmd.AddParameter("@Heading", DbType.Double, position.Heading);
                cmd.Execute();
                cmd.ClearParamaters();
            }
            return true;
        }
        #endregion
    }
}
