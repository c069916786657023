/*
 * Reads locally stored expenses, order slips, product slips, collections, visit records and MDO
 * flags from the device database into transfer objects, and marks or deletes those rows once they
 * have been sent. Every reader runs a select keyed on an OID and maps columns by ordinal position,
 * so any change to a table's column order changes what lands in each property. The slip readers
 * open child queries for discount templates and transactions inside the header query's scope, and
 * one more query per transaction for its discount lines. The Set...Sended methods use
 * parameterized commands with positional placeholders, while the readers build SQL text with
 * doubled single quotes. All queries go through the shared AppVALVIVIO.dbService.database handle.
 */
using System;
using System.Collections.Generic;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {

        /// <summary>
        /// Returns null when no EExpenseTr row matches; otherwise it fills an NSCollection from the
        /// first matching row using fixed column ordinals, for example Amount from column 9 and
        /// CreditCardPlan from column 4.
        /// </summary>
        public NSCollection GetExpense(string OID)
        {
            NSCollection item = null;
            var company = AppVALVIVIO.Current.Properties["LPRMS"];
            // Doubling single quotes keeps the value inside the SQL literal, so O'Brien becomes
            // O''Brien; a null OID is formatted as an empty string, which gives OID = ''.
            string sql = string.Format("select * from EExpenseTr where OID = '{0}'", OID?.Replace("'", "''"));
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (query.Read())
                {
                    item = new NSCollection();
                    // The Guid constructor throws when OID is not in a GUID format, so this method
                    // only works with OIDs that parse as GUIDs, unlike GetraExpense, which keeps
                    // the OID as a string.
                    item.OID = new Guid(OID);
                    item.IsNew = false;
                    // The getters return nullable values, so a cast such as (DateTime) throws
                    // InvalidOperationException when the column holds NULL; the uncast int getters
                    // pass NULL through unchanged.
                    item.RDate = (DateTime)query.GetValueDateTime(1);
                    item.Description = query.GetValueString(5);
                    item.ReceiptNumber = query.GetValueString(6);
                    item.SpecCode = query.GetValueInt32(7);
                    item.ProjectCode = query.GetValueInt32(8);
                    item.CreditCardPlan = query.GetValueInt32(4);
                    item.Amount = (double)query.GetValueDouble(9);
                    item.OldAmount = item.Amount;

                }
            }


            return item;
        }


        /// <summary>
        /// Reads RDate from the first row SyncDateLog returns, with no ordering applied; null when
        /// the table is empty or that column is NULL.
        /// </summary>
        public DateTime? GetLastSyncDate()
        {
            DateTime? srv;
            srv = null;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery($"select RDate from SyncDateLog"))
            {
                if (query.Read())
                {
                    srv = query.GetValueDateTime(0);
                }
            }

            return srv;
        }

        /// <summary>
        /// Builds an order slip in three levels: the header from EOrderSlip, then its discount
        /// templates, then its transactions, each with its own discount lines. Returns null without
        /// running any child query when the header is missing. The header has no DocumentNo column,
        /// so DueDate sits at ordinal 7 here but at 8 in GetraProductSlip.
        /// </summary>
        public raProductSlip GetraOrderSlip(string OID)
        {
            raProductSlip item = null;
            var company = AppVALVIVIO.Current.Properties["LPRMS"];
            string sql = string.Format("select * from EOrderSlip where OID = '{0}'", OID?.Replace("'", "''"));
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (query.Read())
                {
                    item = new raProductSlip();
                    item.OID = OID;
                    item.RDate = (DateTime)query.GetValueDateTime(1);
                    item.ActivityID = query.GetValueString(2);
                    item.CurrAcc = (int)query.GetValueInt32(4);
                    item.DispatchCurrAcc = (int)query.GetValueInt32(5);
                    item.PaymentMethod = (int)query.GetValueInt32(6);
                    item.DueDate = (DateTime)query.GetValueDateTime(7);
                    item.DueDay = query.GetValueInt32(8);
                    item.IsVATIncluded = (bool)query.GetValueBool(9);
                    item.SpecCode1 = query.GetValueInt32(10);
                    item.SpecCode2 = query.GetValueInt32(11);
                    item.ProjectCode = query.GetValueInt32(12);
                    item.Desc1 = query.GetValueString(13);
                    item.Desc2 = query.GetValueString(14);
                    item.GrossTotal = (double)query.GetValueDouble(15);
                    item.DiscountTotal = (double)query.GetValueDouble(16);
                    item.SubDiscountTotal = (double)query.GetValueDouble(17);
                    item.NetTotal = (double)query.GetValueDouble(18);
                    item.VATTotal = (double)query.GetValueDouble(19);
                    item.GrandTotal = (double)query.GetValueDouble(20);
                    item.IsCanceled = (bool)query.GetValueBool(21);
                    item.CanceledReason = query.GetValueInt32(22);
                    item.Type = (int)query.GetValueInt32(25);
                    item.Signature64 = (string)query.GetValueString(27);
                    item.HasMaturityIssue = (bool)query.GetValueBool(28);
                    item.IssueMaturityMessage = query.GetValueString(29);
                    item.HasRiskIssue = (bool)query.GetValueBool(30);
                    item.IssueRiskMessage = query.GetValueString(31);
                    item.Dis1 = (double)query.GetValueDouble(32);
                    item.Dis1OID = (int)query.GetValueInt32(33);
                    item.VisitID = query.GetValueString(34);
                    item.ShipToDate = (DateTime)query.GetValueDateTime(35);
                    item.EarnedPoints = (double)query.GetValueDouble(36);
                    item.ProposalID = query.GetValueString(37);

                    // Both lists are created before the child queries run, so a slip with no child
                    // rows returns empty lists, not null.
                    item.Items = new List<raProductTransaction>();
                    item.DiscountTemplates = new List<raProductSlipDiscountTemplate>();

                    // The sql variable is reused for each child query, and the header reader is
                    // still open inside its using block while these nested readers run.
                    sql = string.Format("select * from EOrderSlipDiscountTemplate where Slip = '{0}'", OID?.Replace("'", "''"));

                    using (IDbQuery query2 = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        while (query2.Read())
                        {
                            var discountTemplate = new raProductSlipDiscountTemplate();
                            // Ordinal 5 is skipped, so only columns 4 and 6 through 9 reach the
                            // template.
                            discountTemplate.Discount = query2.GetValueInt32(4);
                            discountTemplate.Given = query2.GetValueInt32(6);
                            discountTemplate.Fold = (double)query2.GetValueDouble(7);
                            discountTemplate.IsApplied = (bool)query2.GetValueBool(8);
                            discountTemplate.IsDeferred = (bool)query2.GetValueBool(9);
                            item.DiscountTemplates.Add(discountTemplate);
                        }
                    }

                    sql = string.Format("select * from EOrderSlipTransaction where Slip = '{0}'", OID?.Replace("'", "''"));

                    using (IDbQuery query2 = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        while (query2.Read())
                        {
                            raProductTransaction t = new raProductTransaction();
                            t.Oid = query2.GetValueString(0);
                            t.Product = (int)query2.GetValueInt32(2);
                            t.Quantity = (double)query2.GetValueDouble(4);
                            t.Unit = (int)query2.GetValueInt32(5);
                            t.VAT = (double)query2.GetValueDouble(6);
                            t.LocalUnitPrice = (double)query2.GetValueDouble(7);
                            t.UnitPrice = (double)query2.GetValueDouble(8);
                            t.VATPrice = (double)query2.GetValueDouble(9);
                            t.IsPriceModified = (bool)query2.GetValueBool(11);
                            t.IsVATIncluded = (bool)query2.GetValueBool(12);
                            t.IsFree = (bool)query2.GetValueBool(13);
                            t.FDiscount = query2.GetValueInt32(14);
                            t.FGiven = query2.GetValueInt32(15);
                            t.FFold = query2.GetValueDouble(16);
                            t.Reason = query2.GetValueInt32(17);
                            t.DueDay = (int)query2.GetValueInt32(18);
                            t.Description = query2.GetValueString(19);
                            t.OptionalCampaign = query2.GetValueInt32(28);
                            // SetGuid is set only when column 29 holds a non-empty string, and
                            // that string must parse as a GUID or the constructor throws;
                            // otherwise SetGuid keeps its default.
                            if (!string.IsNullOrEmpty(query2.GetValueString(29)))
                                t.SetGuid = new Guid(query2.GetValueString(29));
                            t.Quantity2 = (double)query2.GetValueDouble(30);
                            t.DiscountLines = new List<raProductDiscountLine>();

                            // Runs one extra query for every transaction row, filtered on both the
                            // slip OID and this transaction's Oid. A slip with 10 lines therefore
                            // issues 12 queries in total: the templates query, the transactions
                            // query and 10 discount-line queries.
                            sql = string.Format("select * from EOrderSlipTransactionDiscountLine where Slip = '{0}' and ItemTr = '{1}'", OID?.Replace("'", "''"), t.Oid?.Replace("'", "''"));

                            using (IDbQuery query3 = AppVALVIVIO.dbService.database.CreateQuery(sql))
                            {
                                while (query3.Read())
                                {
                                    var discount = new raProductDiscountLine();
                                    discount.DiscountType = (int)query3.GetValueInt32(3);
                                    discount.Rate = (double)query3.GetValueDouble(5);
                                    discount.Total = (double)query3.GetValueDouble(6);
                                    discount.IsModified = (bool)query3.GetValueBool(7);
                                    discount.Discount = query3.GetValueInt32(8);
                                    discount.Given = query3.GetValueInt32(9);
                                    t.DiscountLines.Add(discount);
                                }
                            }

                            item.Items.Add(t);
                        }
                    }
                }
            }

            return item;
        }


        /// <summary>
        /// Sets IsSend to true on the order slip with this OID. The parameters are added in the
        /// same order as the ? placeholders they fill, and the OID is sent as a string of size 100.
        /// An OID that matches no row updates nothing, and the affected count is not checked.
        /// </summary>
        public void SetOrderSlipSended(string OID)
        {
            using (IDbCommand cm = AppVALVIVIO.dbService.database.CreateCommand("update EOrderSlip set IsSend = ? where OID = ?"))
            {
                cm.AddParameter("@IsSend", DbType.Boolean, true);
                cm.AddParameter("@OID", DbType.String, OID, 100);
                cm.Execute();
                cm.ClearParamaters();
            }

        }


        /// <summary>
        /// Mirrors GetraOrderSlip against the EProductSlip tables. It also reads DocumentNo, plus
        /// SerialNo and DispatchItem on each transaction, but not EarnedPoints or ProposalID.
        /// Returns null, with no child queries, when no header row matches.
        /// </summary>
        public raProductSlip GetraProductSlip(string OID)
        {
            raProductSlip item = null;
            var company = AppVALVIVIO.Current.Properties["LPRMS"];
            string sql = string.Format("select * from EProductSlip where OID = '{0}'", OID?.Replace("'", "''"));
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (query.Read())
                {
                    item = new raProductSlip();
                    item.OID = OID;
                    item.RDate = (DateTime)query.GetValueDateTime(1);
                    item.ActivityID = query.GetValueString(2);
                    item.CurrAcc = (int)query.GetValueInt32(4);
                    item.DispatchCurrAcc = (int)query.GetValueInt32(5);
                    item.PaymentMethod = (int)query.GetValueInt32(6);
                    item.DocumentNo = query.GetValueString(7);
                    item.DueDate = (DateTime)query.GetValueDateTime(8);
                    item.DueDay = query.GetValueInt32(9);
                    item.IsVATIncluded = (bool)query.GetValueBool(10);
                    item.SpecCode1 = query.GetValueInt32(11);
                    item.SpecCode2 = query.GetValueInt32(12);
                    item.ProjectCode = query.GetValueInt32(13);
                    item.Desc1 = query.GetValueString(14);
                    item.Desc2 = query.GetValueString(15);
                    item.GrossTotal = (double)query.GetValueDouble(16);
                    item.DiscountTotal = (double)query.GetValueDouble(17);
                    item.SubDiscountTotal = (double)query.GetValueDouble(18);
                    item.NetTotal = (double)query.GetValueDouble(19);
                    item.VATTotal = (double)query.GetValueDouble(20);
                    item.GrandTotal = (double)query.GetValueDouble(21);
                    item.IsCanceled = (bool)query.GetValueBool(22);
                    item.CanceledReason = query.GetValueInt32(23);
                    item.Type = (int)query.GetValueInt32(26);
                    item.Signature64 = (string)query.GetValueString(28);
                    item.HasMaturityIssue = (bool)query.GetValueBool(29);
                    item.IssueMaturityMessage = query.GetValueString(30);
                    item.HasRiskIssue = (bool)query.GetValueBool(31);
                    item.IssueRiskMessage = query.GetValueString(32);
                    item.Dis1 = (double)query.GetValueDouble(33);
                    item.Dis1OID = (int)query.GetValueInt32(34);
                    item.VisitID = query.GetValueString(35);
                    // Header columns 24, 25 and 27 are not read, so the next read after column 23
                    // is Type at 26 and then Signature64 at 28.
                    item.ShipToDate = (DateTime)query.GetValueDateTime(36);

                    item.Items = new List<raProductTransaction>();
                    item.DiscountTemplates = new List<raProductSlipDiscountTemplate>();

                    sql = string.Format("select * from EProductSlipDiscountTemplate where Slip = '{0}'", OID?.Replace("'", "''"));

                    using (IDbQuery query2 = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        while (query2.Read())
                        {
                            var discountTemplate = new raProductSlipDiscountTemplate();
                            discountTemplate.Discount = query2.GetValueInt32(4);
                            discountTemplate.Given = query2.GetValueInt32(6);
                            discountTemplate.Fold = (double)query2.GetValueDouble(7);
                            discountTemplate.IsApplied = (bool)query2.GetValueBool(8);
                            discountTemplate.IsDeferred = (bool)query2.GetValueBool(9);
                            item.DiscountTemplates.Add(discountTemplate);
                        }
                    }

                    // As in the order slip reader, this reader stays open while one discount-line
                    // query per transaction runs inside it.
                    sql = string.Format("select * from EProductSlipTransaction where Slip = '{0}'", OID?.Replace("'", "''"));

                    using (IDbQuery query2 = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        while (query2.Read())
                        {
                            raProductTransaction t = new raProductTransaction();
                            t.Oid = query2.GetValueString(0);
                            t.Product = (int)query2.GetValueInt32(2);
                            t.Quantity = (double)query2.GetValueDouble(4);
                            t.Unit = (int)query2.GetValueInt32(5);
                            t.VAT = (double)query2.GetValueDouble(6);
                            t.LocalUnitPrice = (double)query2.GetValueDouble(7);
                            t.UnitPrice = (double)query2.GetValueDouble(8);
                            t.VATPrice = (double)query2.GetValueDouble(9);
                            t.IsPriceModified = (bool)query2.GetValueBool(11);
                            t.IsVATIncluded = (bool)query2.GetValueBool(12);
                            t.IsFree = (bool)query2.GetValueBool(13);
                            t.FDiscount = query2.GetValueInt32(14);
                            t.FGiven = query2.GetValueInt32(15);
                            t.FFold = query2.GetValueDouble(16);
                            t.Reason = query2.GetValueInt32(17);
                            t.DueDay = (int)query2.GetValueInt32(18);
                            t.Description = query2.GetValueString(19);
                            t.OptionalCampaign = query2.GetValueInt32(28);
                            if (!string.IsNullOrEmpty(query2.GetValueString(29)))
                                t.SetGuid = new Guid(query2.GetValueString(29));
                            // In this table columns 30 and 31 hold SerialNo and DispatchItem,
                            // which moves Quantity2 to ordinal 32, compared with 30 in
                            // EOrderSlipTransaction.
                            t.SerialNo = query2.GetValueString(30);
                            t.DispatchItem = query2.GetValueString(31);
                            t.Quantity2 = (double)query2.GetValueDouble(32);
                            // The discount-line list is created before the query, so a transaction
                            // without discount lines carries an empty list.
                            t.DiscountLines = new List<raProductDiscountLine>();

                            sql = string.Format("select * from EProductSlipTransactionDiscountLine where Slip = '{0}' and ItemTr = '{1}'", OID?.Replace("'", "''"), t.Oid?.Replace("'", "''"));

                            using (IDbQuery query3 = AppVALVIVIO.dbService.database.CreateQuery(sql))
                            {
                                while (query3.Read())
                                {
                                    var discount = new raProductDiscountLine();
                                    discount.DiscountType = (int)query3.GetValueInt32(3);
                                    discount.Rate = (double)query3.GetValueDouble(5);
                                    discount.Total = (double)query3.GetValueDouble(6);
                                    discount.IsModified = (bool)query3.GetValueBool(7);
                                    discount.Discount = query3.GetValueInt32(8);
                                    discount.Given = query3.GetValueInt32(9);
                                    t.DiscountLines.Add(discount);
                                }
                            }

                            item.Items.Add(t);
                        }
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Flags the EProductSlip row with this OID as sent. Parameters follow the placeholder
        /// order: IsSend first, then OID.
        /// </summary>
        public void SetProductSlipSended(string OID)
        {
            using (IDbCommand cm = AppVALVIVIO.dbService.database.CreateCommand("update EProductSlip set IsSend = ? where OID = ?"))
            {
                cm.AddParameter("@IsSend", DbType.Boolean, true);
                cm.AddParameter("@OID", DbType.String, OID, 100);
                cm.Execute();
                cm.ClearParamaters();
            }

        }




        /// <summary>
        /// Loads a collection header from ECollection and, only when one is found, the unsent local
        /// rows from ECurrAccTransactionUsage that have it as their source. Returns null when no
        /// header matches.
        /// </summary>
        public raCollection GetraCollection(string OID)
        {
            raCollection item = null;
            var company = AppVALVIVIO.Current.Properties["LPRMS"];
            string sql = string.Format("select * from ECollection where OID = '{0}'", OID?.Replace("'", "''"));
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (query.Read())
                {
                    item = new raCollection();
                    item.OID = OID;
                    item.RDate = (DateTime)query.GetValueDateTime(1);
                    item.ActivityID = query.GetValueString(2);
                    item.Type = (int)query.GetValueInt32(4);
                    item.CurrentAccount = (int)query.GetValueInt32(5);
                    item.Description = query.GetValueString(6);
                    item.ReceiptNumber = query.GetValueString(7);
                    item.SerialNo = query.GetValueString(8);
                    // A NULL due date falls back to the collection's RDate, so a row with no
                    // DueDate reports its record date as its due date.
                    item.DueDate = query.GetValueDateTime(9).HasValue ? (DateTime)query.GetValueDateTime(9) : item.RDate;
                    item.SpecCode = query.GetValueInt32(10);
                    item.ProjectCode = query.GetValueInt32(11);
                    item.CreditCardPlan = query.GetValueInt32(12);
                    item.Debtor = query.GetValueString(14);
                    item.AccountNo = query.GetValueString(15);
                    item.IBANNo = query.GetValueString(16);
                    item.PaymentPlace = query.GetValueString(17);
                    item.BankName = query.GetValueString(18);
                    item.BankBranch = query.GetValueString(19);
                    item.Amount = (double)query.GetValueDouble(20);
                    // A NULL IsEnd column is read as false instead of throwing on the cast.
                    item.IsEnd = query.GetValueBool(21).HasValue ? (bool)query.GetValueBool(21) : false;
                    // Currency is the one nullable column here that is mapped to a sentinel: NULL
                    // becomes -1 and any stored number passes through unchanged.
                    int? currency = query.GetValueInt32(25);
                    if (currency == null)
                    {
                        item.Currency = -1;
                    }
                    else
                    {
                        item.Currency = (int)currency;
                    }
                    // Unlike Currency, a NULL ExRate throws here because of the direct cast.
                    item.ExRate = (double)query.GetValueDouble(26);
                    item.VisitID = query.GetValueString(27);
                }
            }

            if (item != null)
            {
                // Selects only usage rows with IsLocal = 1 and IsSend = 0, which is the same
                // filter SetCollectionSended later uses to flag them.
                sql = string.Format("select TargetOID, Amount from ECurrAccTransactionUsage where SourceOID = '{0}' and IsLocal = 1 and IsSend = 0", OID?.Replace("'", "''"));
                using (IDbQuery clQuery = AppVALVIVIO.dbService.database.CreateQuery(sql))
                {
                    while (clQuery.Read())
                    {
                        // ClosedTransactions is created lazily on the first row, so it stays null
                        // when there are no matching usages, unlike the slip readers, which always
                        // return empty lists.
                        if (item.ClosedTransactions == null)
                            item.ClosedTransactions = new List<raCloseTransaction>();

                        item.ClosedTransactions.Add(new raCloseTransaction()
                        {
                            TargetOID = (string)clQuery.GetValueString(0),
                            Amount = (double)clQuery.GetValueDouble(1),
                        });
                    }
                }
            }

            return item;
        }


        /// <summary>
        /// Marks the collection as sent and then flags its local unsent usage rows. The two updates
        /// run as separate commands, so an exception in the second leaves the first already
        /// applied.
        /// </summary>
        public void SetCollectionSended(string OID)
        {
            using (IDbCommand cm = AppVALVIVIO.dbService.database.CreateCommand("update ECollection set IsSend = ? where OID = ?"))
            {
                cm.AddParameter("@IsSend", DbType.Boolean, true);
                cm.AddParameter("@OID", DbType.String, OID, 100);
                cm.Execute();
                cm.ClearParamaters();
            }

            // The filter repeats GetraCollection's usage query, so the rows flagged here are the
            // ones that query selects for this source OID.
            using (IDbCommand cm = AppVALVIVIO.dbService.database.CreateCommand("update ECurrAccTransactionUsage set IsSend = ? where SourceOID = ? and IsLocal = 1 and IsSend = 0"))
            {
                cm.AddParameter("@IsSend", DbType.Boolean, true);
                cm.AddParameter("@SourceOID", DbType.String, OID, 100);
                cm.Execute();
                cm.ClearParamaters();
            }

        }


        /// <summary>
        /// Expenses are deleted instead of flagged, so afterwards GetExpense and GetraExpense
        /// return null for this OID.
        /// </summary>
        public void SetExpenseSended(string OID)
        {
            using (IDbCommand cm = AppVALVIVIO.dbService.database.CreateCommand("delete from EExpenseTr where OID = ?"))
            {
                cm.AddParameter("@OID", DbType.String, OID, 100);
                cm.Execute();
                cm.ClearParamaters();
            }

        }

        /// <summary>
        /// Counts EMDODataMaster rows with IsSend = 0 and returns true only when the count is above
        /// zero. A NULL count also yields false, because a lifted comparison with null is false.
        /// </summary>
        public bool IsAvailableUnsentMDOData()
        {
            bool srv = false;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as CLN from EMDODataMaster where IsSend = 0 ")))
            {
                if (query.Read())
                {
                    int? count = query.GetValueInt32(0);
                    if (count > 0)
                    {
                        srv = true;
                    }
                }
            }

            return srv;
        }

        /// <summary>
        /// Reads the same EExpenseTr row as GetExpense but returns it as a raCollection. The OID is
        /// kept as a string with no Guid parsing, and ActivityID and VisitID are added. Fields such
        /// as Type and CurrentAccount are left unset. Returns null when no row matches.
        /// </summary>
        public raCollection GetraExpense(string OID)
        {
            raCollection item = null;
            var company = AppVALVIVIO.Current.Properties["LPRMS"];
            string sql = string.Format("select * from EExpenseTr where OID = '{0}'", OID?.Replace("'", "''"));
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                if (query.Read())
                {
                    item = new raCollection();
                    item.OID = OID;
                    item.RDate = (DateTime)query.GetValueDateTime(1);
                    item.ActivityID = query.GetValueString(2);
                    item.Description = query.GetValueString(5);
                    item.ReceiptNumber = query.GetValueString(6);
                    item.SpecCode = query.GetValueInt32(7);
                    item.ProjectCode = query.GetValueInt32(8);
                    item.CreditCardPlan = query.GetValueInt32(4);
                    item.Amount = (double)query.GetValueDouble(9);
                    item.VisitID = query.GetValueString(12);

                }
            }


            return item;
        }
        /// <summary>
        /// Looks for an open visit, one with a NULL EndDate, for the given account in the company
        /// held under the ACMP property. Because the loop reads every row, the last row returned
        /// wins when several are open. When none exists, it returns a new activity with a fresh
        /// Guid, the current time and IsEmpty set to true, and writes nothing to the database.
        /// </summary>
        public npActivityInfo GetExistingVisitID(int currAccID)
        {
            npActivityInfo srv = null;

            // The as cast yields null when the ACMP property is not an NSCompany, which throws
            // when .OID is read. string.Format with no arguments passes the interpolated text
            // through as long as it contains no braces.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format($"select VisitID, StartDate from EVisitInfo where Company = {(AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID} and CurrAcc = {currAccID} and EndDate is null ")))
            {
                while (query.Read())
                {
                    srv = new npActivityInfo();
                    // The VisitID column must hold a GUID string, or the Guid constructor throws.
                    srv.ActivityID = new Guid(query.GetValueString(0));
                    // Convert.ToDateTime on a NULL StartDate returns DateTime.MinValue instead of
                    // throwing.
                    srv.StartDate = Convert.ToDateTime(query.GetValueDateTime(1));
                    srv.IsEmpty = false;
                }
            }

            if (srv == null)
            {
                srv = new npActivityInfo();
                srv.ActivityID = Guid.NewGuid();
                srv.StartDate = DateTime.Now;
                srv.IsEmpty = true;
            }

            return srv;
        }

        /// <summary>
        /// Checks every company and account for a visit that is still open and unsent, returning
        /// true when at least one exists.
        /// </summary>
        public bool IsAvailableVisitExistsForWholeSystem()
        {
            bool srv = false;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select count(*) as CLN from EVisitInfo where EndDate is null and IsSend = 0 ")))
            {
                if (query.Read())
                {
                    int? count = query.GetValueInt32(0);
                    if (count > 0)
                    {
                        srv = true;
                    }
                }
            }

            return srv;
        }

        /// <summary>
        /// Returns true when the active company has an open, unsent visit for any account other
        /// than the one passed in. A null currAcc throws when its OID is read.
        /// </summary>
        public bool IsAvailableVisitExists(NSCurrAcc currAcc)
        {
            bool srv = false;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format($"select count(*) as CLN from EVisitInfo where CurrAcc <> {currAcc.OID} and Company = {(AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID} and EndDate is null and IsSend = 0 ")))
            {
                if (query.Read())
                {
                    int? count = query.GetValueInt32(0);
                    if (count > 0)
                    {
                        srv = true;
                    }
                }
            }

            return srv;
        }

        /// <summary>
        /// Returns the account of the first open, unsent visit in the active company, resolved
        /// through AppVALVIVIO.odService.GetCurrAcc, or null when there is none. A NULL CurrAcc
        /// value throws on the int cast before the lookup.
        /// </summary>
        public NSCurrAcc GetUncompleteVisitCurrAcc()
        {
            NSCurrAcc srv = null;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format($"select CurrAcc as CLN from EVisitInfo where Company = {(AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID} and EndDate is null and IsSend = 0 ")))
            {
                if (query.Read())
                {
                    srv = AppVALVIVIO.odService.GetCurrAcc((int)query.GetValueInt32(0));
                }
            }

            return srv;
        }

        /// <summary>
        /// Returns the stored IsSend flag of the EMDODataMaster row with this key, or false when no
        /// row exists. A NULL IsSend throws on the cast.
        /// </summary>
        public bool IsMDOSended(string masterkey)
        {
            bool srv = false;

            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select IsSend from EMDODataMaster where OID = '{0}'", masterkey?.Replace("'", "''"))))
            {
                if (query.Read())
                {
                    srv = (bool)query.GetValueBool(0);
                }
            }

            return srv;
        }
    }
}
