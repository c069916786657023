/*
 * Builds a flat report of open current-account transactions, grouped by account, with running
 * balances. The model's constructor runs BindData in three steps. It first reads CurrAccTrUnC rows
 * joined to their account, then appends unsent ECollection rows as field items, then walks the
 * whole list once. That walk sets group labels, day counts, running totals and an amount-weighted
 * average due date. Each row's settlement amount is reduced by unsent ECurrAccTransactionUsage
 * amounts, and the final walk needs each account's rows to be adjacent.
 */
using mobileNSCoreLib;
using teltaRia.Core.Helpers;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    /// <summary>
    /// Owns the BindingList that a report binds to. It is created empty here and filled by the
    /// derived model's constructor, so Data is complete once construction returns.
    /// </summary>
    public abstract class rpCurrAccUncTrWholeRepository
    {
        private readonly BindingList<rpCurrAccUncTrWhole> data;
        public rpCurrAccUncTrWholeRepository()
        {
            data = new BindingList<rpCurrAccUncTrWhole>();
        }
        public BindingList<rpCurrAccUncTrWhole> Data
        {
            get { return data; }
        }
    }
    public class rpCurrAccUncTrWholeModel : rpCurrAccUncTrWholeRepository
    {
        public rpCurrAccUncTrWholeModel()
        {
            BindData();
        }

        /// <summary>
        /// Order matters here: the field-collection rows copy captions from first-query rows
        /// already in Data, and the totals pass needs every row in place.
        /// </summary>
        private void BindData()
        {
            // Holds the account OID of the previous row, so that consecutive rows of one account
            // can reuse the account caption instead of querying the service again; -1 means there
            // was no previous row.
            int ccoid = -1;
            // Secondary sort column within an account, after IO descending; parameter P0988
            // switches it from DueDate to ActualDate.
            var dd = "unc.DueDate ";
            if (ParamHelper.GetBoolParameterValue("P0988"))
            {
                dd = "unc.ActualDate";
            }
            // Priority and RDay come from the account's earliest RouteDef row by RDate, so an
            // account with no route rows gets null for both. Ordering by cc.OID keeps each
            // account's rows together, and IO desc puts IO = 1 rows first within an account.
            // Columns 13 and 14 (account code and name) are read only when a caption has to be
            // built.
            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select unc.OID, unc.[Type], unc.ActualDate, unc.DueDate, unc.SlipNo, unc.Description, unc.IO, unc.Staff, unc.StaffOID, unc.ProjectCode, 
unc.Amount, unc.SettAmount,unc.ShipToName, cc.Code, cc.Name, (select rf.Priority from RouteDef rf
 where rf.CurrAcc = unc.CurrAcc order by RDate asc LIMIT 1 ) as Priority, (select rf.RDate from RouteDef rf
 where rf.CurrAcc = unc.CurrAcc order by RDate asc LIMIT 1) as RDay, cc.OID as COID
from CurrAccTrUnC unc, 
CurrAcc cc
where 
  cc.OID = unc.CurrAcc
order by cc.OID, unc.IO desc, 
" + dd, new object[] { })))
            {
                while (dr.Read())
                {
                    rpCurrAccUncTrWhole item = new rpCurrAccUncTrWhole()
                    {
                        OID = Convert.ToString(dr.GetValueString(0)),
                        Type = Convert.ToInt32(dr.GetValueInt32(1)),
                        ActualDate = Convert.ToDateTime(dr.GetValueDateTime(2)),
                        DueDate = Convert.ToDateTime(dr.GetValueDateTime(3)),
                        SlipNo = dr.GetValueString(4),
                        Description = dr.GetValueString(5),
                        IO = dr.GetValueInt32(6).Value,
                        Staff = dr.GetValueString(7),
                        StaffOID = dr.GetValueString(8),
                        ProjectCode = dr.GetValueInt32(9),
                        Amount = Convert.ToDouble(dr.GetValueDouble(10)),
                        SettAmount = Convert.ToDouble(dr.GetValueDouble(11)),
                        ShipTo = Convert.ToString(dr.GetValueString(12)),
                        Priority = dr.GetValueInt32(15),
                        CCOID = dr.GetValueInt32(17).Value
                    };
                    // The caption and weekday name are filled only when the account has a route
                    // date; rows of accounts without RouteDef entries keep an empty CCName and
                    // DayName.
                    var item_rday0 = dr.GetValueDateTime(16);
                    if (item_rday0.HasValue)
                    {
                        // Same account as the previous row: copy the caption from an earlier row
                        // in Data so that the service calls below are skipped.
                        if (ccoid == item.CCOID)
                        {
                            foreach (var x in Data)
                            {
                                if (!String.IsNullOrEmpty(x.CCName) && x.CCOID == item.CCOID)
                                {
                                    item.CCName = x.CCName;
                                    break;
                                }
                            }
                        }
                        if (String.IsNullOrEmpty(item.CCName))
                        {
                            // The caption is code,name followed by a balance figure taken from the
                            // third element of the service result, plus the account's risk limit.
                            // Both use thousands separators and two to three decimals in the
                            // current culture, so 1234.5 becomes 1,234.50.
                            var crr = AppVALVIVIO.odService.GetCurrAcc(item.CCOID);
                            var bls = AppVALVIVIO.odService.GetCurrAccBalance(crr);
                            item.CCName = Convert.ToString(dr.GetValueString(13)) + "," + Convert.ToString(dr.GetValueString(14)) + " BAKİYE:" + String.Format("{0:#,##0.00#}", bls[2]) + " RİSK L.:" + String.Format("{0:#,##0.00#}", crr.RiskLimit);
                        }
                        ccoid = item.CCOID;
                        // Maps the weekday of the route date to a Turkish day name.
                        if (item_rday0.Value.DayOfWeek == DayOfWeek.Monday)
                        {
                            item.DayName = "Pazartesi";
                        }
                        else if (item_rday0.Value.DayOfWeek == DayOfWeek.Tuesday)
                        {
                            item.DayName = "Salı";
                        }
                        else if (item_rday0.Value.DayOfWeek == DayOfWeek.Wednesday)
                        {
                            item.DayName = "Çarşamba";
                        }
                        else if (item_rday0.Value.DayOfWeek == DayOfWeek.Thursday)
                        {
                            item.DayName = "Perşembe";
                        }
                        else if (item_rday0.Value.DayOfWeek == DayOfWeek.Friday)
                        {
                            item.DayName = "Cuma";
                        }
                        else if (item_rday0.Value.DayOfWeek == DayOfWeek.Saturday)
                        {
                            item.DayName = "Cumartesi";
                        }
                        else if (item_rday0.Value.DayOfWeek == DayOfWeek.Sunday)
                        {
                            item.DayName = "Pazar";
                        }
                    }
                    // Whole days from the transaction date to its due date, truncated; ActualDate
                    // 1 March and DueDate 31 March gives 30.
                    item.DueDayx = (int)item.DueDate.Subtract(item.ActualDate).TotalDays;
                    // Maps transaction type codes to display names, some from localized resources
                    // and some as fixed text; a code not listed leaves TypeName unset.
                    if (item.Type == 0)
                    {
                        item.TypeName = "Devir";
                    }
                    else if (item.Type == 1)
                    {
                        item.TypeName = Resx.AppLocalization.LBL_STATEMENT;
                    }
                    else if (item.Type == 2)
                    {
                        item.TypeName = Resx.AppLocalization.BTN_CCCOLLECTION;
                    }
                    else if (item.Type == 3)
                    {
                        item.TypeName = "K.Kart Ödeme";
                    }
                    else if (item.Type == 50)
                    {
                        item.TypeName = Resx.AppLocalization.LBL_SALESINVOICE;
                    }
                    else if (item.Type == 51)
                    {
                        item.TypeName = "Satıştan iade Fat.";
                    }
                    else if (item.Type == 60)
                    {
                        item.TypeName = Resx.AppLocalization.LBL_SALESWAYBILL;
                    }
                    else if (item.Type == 61)
                    {
                        item.TypeName = "Satıştan İade İrs.";
                    }
                    else if (item.Type == 70)
                    {
                        item.TypeName = "Alış Faturası";
                    }
                    else if (item.Type == 150)
                    {
                        item.TypeName = Resx.AppLocalization.BTN_CASHCOLLECTION;
                    }
                    else if (item.Type == 181)
                    {
                        item.TypeName = Resx.AppLocalization.BTN_CHECKCOLLECTION;
                    }
                    else if (item.Type == 182)
                    {
                        item.TypeName = Resx.AppLocalization.LBL_CHECKISSUED;
                    }
                    else if (item.Type == 161)
                    {
                        item.TypeName = Resx.AppLocalization.LBL_PNOTERECEIVED;
                    }
                    // SettAmountR keeps the settlement amount as read from the database, before
                    // the unsent usages below are deducted.
                    item.SettAmountR = item.SettAmount;

                    // Deducts the total of unsent usages that target this transaction. SUM over no
                    // rows yields null, in which case nothing is deducted. Single quotes in the
                    // OID are doubled to keep the literal intact, and a null OID becomes an empty
                    // string.
                    using (var sdr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select SUM(Amount) as LTN from ECurrAccTransactionUsage where TargetOID = '{0}' and IsSend = 0", (item.OID ?? "").Replace("'", "''"))))
                    {
                        if (sdr.Read())
                        {
                            if (sdr.GetValueDouble(0).HasValue)
                            {
                                item.SettAmount = item.SettAmount - sdr.GetValueDouble(0).Value;
                            }
                        }

                    }
                    // Also deducts unsent usages where this transaction is the source, and marks
                    // it IsUsed when any exist. Example: SettAmount 500, with 120 targeted and 80
                    // sourced, gives 300.
                    using (var sdr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select SUM(Amount) as LTN from ECurrAccTransactionUsage where SourceOID = '{0}' and IsSend = 0", (item.OID ?? "").Replace("'", "''"))))
                    {
                        if (sdr.Read())
                        {
                            if (sdr.GetValueDouble(0).HasValue)
                            {
                                item.IsUsed = true;
                                item.SettAmount = item.SettAmount - sdr.GetValueDouble(0).Value;
                            }
                        }

                    }
                    // Records this row's account for the next iteration, including rows that
                    // skipped the route-date block above.
                    ccoid = item.CCOID;
                    Data.Add(item);
                }
            }

            // The current user from the application properties supplies the staff name and id for
            // every field collection row.
            var user = (Application.Current.Properties["USR"] as NSUser);
            // Second query: unsent collections are appended after all first-query rows, as IO = -1
            // items flagged IsInField.
            using (var dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select n.OID, n.[CType], n.RDate, n.DueDate, n.Amount, cc.Code, cc.Name,cc.OID
  from ECollection n, CurrAcc cc
  where n.IsSend = 0 
  and cc.OID = n.CurrAcc 
", new object[] { })))
            {
                while (dr.Read())
                {
                    rpCurrAccUncTrWhole item = new rpCurrAccUncTrWhole()
                    {
                        OID = Convert.ToString(dr.GetValueString(0)),
                        ActualDate = Convert.ToDateTime(dr.GetValueDateTime(2)),
                        DueDate = Convert.ToDateTime(dr.GetValueDateTime(3)),
                        SlipNo = "SAHA TAHSİLAT",
                        Description = "SAHA TAHSİLAT",
                        IO = -1,
                        Staff = user.FullName,
                        StaffOID = user.OId.ToString(),
                        ProjectCode = null,
                        Amount = Convert.ToDouble(dr.GetValueDouble(4)),
                        SettAmount = 0,
                        ShipTo = "",
                        IsInField = true,
                        CCName = dr.GetValueString(5) + "," + dr.GetValueString(6),
                        CCOID = dr.GetValueInt32(7).Value,
                    };
                    // Copies caption, priority and day name from the first existing row of the
                    // same account, so the caption carries balance and risk limit when such a row
                    // exists.
                    foreach (var x in Data)
                    {
                        if (x.CCOID == item.CCOID)
                        {
                            item.CCName  = x.CCName;
                            item.Priority = x.Priority;
                            item.DayName = x.DayName;
                            break;
                        }
                    }

                    // A field collection starts fully open: its settlement amount equals its
                    // amount.
                    item.SettAmount = item.Amount;

                    // CType 0, 1 and 2 become types 150, 2 and 181, which get the same display
                    // names as in the first query. A cash collection (type 150) is due on its own
                    // date. Other CType values leave Type unchanged.
                    if (dr.GetValueInt32(1) == 0)
                    {
                        item.Type = 150;
                        item.DueDate = item.ActualDate;
                    }
                    else if (dr.GetValueInt32(1) == 1)
                    {
                        item.Type = 2;
                    }
                    else if (dr.GetValueInt32(1) == 2)
                    {
                        item.Type = 181;
                    }
                    if (item.Type == 2)
                    {
                        item.TypeName = Resx.AppLocalization.BTN_CCCOLLECTION;
                    }
                    else if (item.Type == 70)
                    {
                        item.TypeName = "Alış Faturası";
                    }
                    else if (item.Type == 150)
                    {
                        item.TypeName = Resx.AppLocalization.BTN_CASHCOLLECTION;
                    }
                    else if (item.Type == 181)
                    {
                        item.TypeName = Resx.AppLocalization.BTN_CHECKCOLLECTION;
                    }
                    // Deducts unsent usages sourced from this collection; unlike the first query,
                    // SettAmountR is set after the deduction.
                    using (var sdr = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select SUM(Amount) as LTN from ECurrAccTransactionUsage where SourceOID = '{0}' and IsSend = 0", (item.OID ?? "").Replace("'", "''"))))
                    {
                        if (sdr.Read())
                        {
                            if (sdr.GetValueDouble(0).HasValue)
                            {
                                item.SettAmount = item.SettAmount - sdr.GetValueDouble(0).Value;
                            }
                        }

                    }
                    item.SettAmountR = item.SettAmount;
                    Data.Add(item);
                }
            }
            // Final pass computes per-account running totals, reset whenever CCOID differs from
            // the previous row's. Field rows were appended after all first-query rows, so their
            // totals restart unless the row just before them has the same account.
            ccoid = -1;
            double rsum = 0;
            double tot = 0;
            double stot = 0;
            foreach (var x in Data)
            {
                if (ccoid != x.CCOID)
                {
                    tot = 0;
                    stot = 0;
                    rsum = 0;
                }
                // IO of 1 goes to the first group and any other IO to the second; the numeric
                // prefixes fix the order in which the groups sort.
                if (x.IO == 1)
                {
                    x.GroupStr = "01-Borç Hareketleri";
                }
                else
                {
                    x.GroupStr = "02-Alacak Hareketleri";
                }
                // Days until due, positive in the future and negative when overdue. A due date 10
                // days ahead gives Today - DueDate = -10, so the result is 10. The cast truncates
                // before the sign flip.
                x.DueDay = (int)(DateTime.Today - x.DueDate).TotalDays * -1;
                // The due date as a day count from 1 January 1900, used as the weight for the
                // average date.
                rsum = (int)(x.DueDate - new DateTime(1900, 1, 1)).TotalDays;
                // For IO = 1 rows, Summary is the running open amount and AvgDate the
                // amount-weighted mean due date. Example: 100 due on day 45000 and 300 due on day
                // 45004 give stot 18,001,200 and tot 400, so AvgDate is day 45003. AvgDate stays
                // unset while stot is not positive.
                if (x.IO == 1)
                {
                    tot = tot + x.SettAmount;
                    x.Summary = tot;
                    stot = stot + (rsum * x.SettAmount);
                    if (stot > 0)
                    {
                        x.AvgDate = new DateTime(1900, 1, 1).AddDays(stot / tot);
                    }
                }
                // Rows with IO = -1, which include every field collection, report zero days.
                if (x.IO == -1)
                {
                    x.DueDay = 0;
                }
                ccoid = x.CCOID;
            }
        }
    }
}
