/*
 * Saves and deletes sales proposals and their item lines in the local database, with each call
 * wrapped in one transaction. SaveProposal checks whether a Proposal row with the object's OID
 * exists. It then inserts the header and items, or updates the header and replaces all of its
 * items. DeleteProposal reads the stored proposal first and uses its IsNew flag to choose between
 * flagging the row as deleted and removing the header and items outright. Both methods need
 * Application.Current.Properties to hold the company and branch entries, and they rethrow any
 * failure after rolling back.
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
        public void SaveProposal(NSProposal proposal)
        {
            // The header row and every item row are written inside this one transaction, so a
            // failure part-way leaves neither the new header nor a partial item list behind.
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();
                try
                {
                    string sql = "";
                    // The OID is the only key checked. Saving the same proposal twice therefore
                    // updates the existing row instead of adding a second one.
                    if (!IsRecordExists("Proposal", " OID = '" + proposal.OID + "'"))
                    {
                        // The 35 columns take 34 placeholders, because IsDeleted is written as the
                        // literal 0 between Branch and CoverageOfDemand. Any column added here
                        // needs a matching placeholder and parameter at the same position.
                        sql = "insert into Proposal (OID, ActivityID, IsSend, IsNew, ActualDate, CompletionDate, Summary, Description, RevisionNumber, SlipNo, Stage, Amount, Currency, ExchangeRate, CurrentAccount, ContactPerson, PhoneNumber, Email, Project, SpecCode1, SpecCode2, PaymentType, PaymentDueDay, WarrantyPeriodDemand, WarrantyPeriod, LostReason, Winner, Dispatched, DispatchDate, CustomerFeedback, Company, Branch, IsDeleted, CoverageOfDemand,LostDescription)" +
                        "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?, 0,?,?)";
                        using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
                        {
                            // The placeholders are plain question marks, so values bind in the
                            // order they are added, not by their names. The AddParameter calls
                            // must follow the column list exactly.
                            dbCmd.AddParameter("@OID", DbType.String, proposal.OID, 100);
                            // ActivityID comes from the application's current ActivityGuid, not
                            // from the proposal object.
                            dbCmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                            // A fresh row always starts with IsSend false and IsNew true.
                            // DeleteProposal later reads IsNew to decide between a hard delete and
                            // a soft delete.
                            dbCmd.AddParameter("@IsSend", DbType.Boolean, false);
                            dbCmd.AddParameter("@IsNew", DbType.Boolean, true);

                            dbCmd.AddParameter("@ActualDate", DbType.DateTime, proposal.ActualDate);
                            dbCmd.AddParameter("@CompletionDate", DbType.DateTime, proposal.CompletionDate);
                            dbCmd.AddParameter("@Summary", DbType.String, proposal.Summary, 255);
                            // The text is turned into bytes by the IDeCompression service's
                            // ToByteArray and then stored as Base64. Base64 writes every 3 bytes
                            // as 4 characters, so the 16000 limit holds at most 12000 bytes.
                            dbCmd.AddParameter("@Description", DbType.String, Convert.ToBase64String(DependencyService.Get<IDeCompression>().ToByteArray(proposal.Description)), 16000);
                            // RevisionNumber is always written as 0 here, whatever the proposal
                            // carries.
                            dbCmd.AddParameter("@RevisionNumber", DbType.Int32, 0);
                            dbCmd.AddParameter("@SlipNo", DbType.String, proposal.SlipNo, 30);
                            // Stage and CurrentAccount are dereferenced without a null check. A
                            // proposal missing either one fails here, and the transaction is
                            // rolled back.
                            dbCmd.AddParameter("@Stage", DbType.String, proposal.Stage.OIDStr, 100);
                            dbCmd.AddParameter("@Amount", DbType.Double, proposal.Amount);
                            // The currency is always the local one from GetLocalCurrencyOID, with
                            // a fixed exchange rate of 1.
                            dbCmd.AddParameter("@Currency", DbType.Int32, GetLocalCurrencyOID());
                            dbCmd.AddParameter("@ExchangeRate", DbType.Double, 1);
                            dbCmd.AddParameter("@CurrentAccount", DbType.Int32, proposal.CurrentAccount.OID);
                            dbCmd.AddParameter("@ContactPerson", DbType.String, proposal.ContactPerson, 255);
                            dbCmd.AddParameter("@PhoneNumber", DbType.String, proposal.PhoneNumber, 20);
                            dbCmd.AddParameter("@Email", DbType.String, proposal.Email, 255);
                            // Project, SpecCode1, SpecCode2, PaymentType and LostReason are
                            // optional and become NULL when unset.
                            dbCmd.AddParameter("@Project", DbType.Int32, proposal.Project == null ? (int?)null : proposal.Project.OID);
                            dbCmd.AddParameter("@SpecCode1", DbType.Int32, proposal.SpecCode1 == null ? (int?)null : proposal.SpecCode1.OID);
                            dbCmd.AddParameter("@SpecCode2", DbType.Int32, proposal.SpecCode2 == null ? (int?)null : proposal.SpecCode2.OID);
                            dbCmd.AddParameter("@PaymentType", DbType.String, proposal.PaymentType == null ? null : proposal.PaymentType.OIDStr, 100);
                            dbCmd.AddParameter("@PaymentDueDay", DbType.Int32, proposal.PaymentDueDay);
                            dbCmd.AddParameter("@WarrantyPeriodDemand", DbType.Boolean, proposal.WarrantyPeriodDemand);
                            dbCmd.AddParameter("@WarrantyPeriod", DbType.Int32, proposal.WarrantyPeriod);
                            dbCmd.AddParameter("@LostReason", DbType.String, proposal.LostReason == null ? null : proposal.LostReason.OIDStr, 100);
                            dbCmd.AddParameter("@Winner", DbType.String, proposal.Winner, 255);
                            dbCmd.AddParameter("@Dispatched", DbType.Boolean, proposal.Dispatched);
                            dbCmd.AddParameter("@DispatchDate", DbType.DateTime, proposal.DispatchDate);
                            dbCmd.AddParameter("@CustomerFeedback", DbType.String, proposal.CustomerFeedback, 255);
                            // Company and Branch come from the application property store, not
                            // from the proposal. If either entry is absent or of another type, the
                            // lookup or cast fails inside the try and the save is rolled back.
                            dbCmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                            dbCmd.AddParameter("@Branch", DbType.Int32, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                            dbCmd.AddParameter("@CoverageOfDemand", DbType.Int32, proposal.CoverageOfDemand);
                            // LostDescription is encoded the same way as Description, with the
                            // same 16000-character limit.
                            dbCmd.AddParameter("@LostDescription", DbType.String, Convert.ToBase64String(DependencyService.Get<IDeCompression>().ToByteArray(proposal.LostDescription)), 16000);
                            dbCmd.Execute();
                            dbCmd.ClearParamaters();
                        }

                        // Each item gets its own command. An empty Items list simply leaves the
                        // proposal without item rows.
                        foreach (NSProductTransaction item in proposal.Items)
                        {
                            sql = "insert into ProposalItem (OID, Proposal, Product, Quantity, Unit, UnitPrice)" +
                            "VALUES(?,?,?,?,?,?)";
                            using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
                            {
                                dbCmd.AddParameter("@OID", DbType.String, item.Oid, 100);
                                dbCmd.AddParameter("@Proposal", DbType.String, proposal.OID, 100);
                                dbCmd.AddParameter("@Product", DbType.Int32, item.Product);
                                dbCmd.AddParameter("@Quantity", DbType.Double, item.Quantity);
                                // Each item's Unit must be set, because its OID is read without a
                                // null check.
                                dbCmd.AddParameter("@Unit", DbType.Int32, item.Unit.OID);
                                dbCmd.AddParameter("@UnitPrice", DbType.Double, item.UnitPrice);
                                dbCmd.Execute();
                                dbCmd.ClearParamaters();
                            }
                        }
                    }
                    else
                    {
                        // The column order matches the insert minus OID and IsDeleted. OID is the
                        // last placeholder because it feeds the WHERE clause, and IsDeleted is
                        // left unchanged.
                        sql = "update Proposal set ActivityID=?, IsSend=?, IsNew=?, ActualDate=?, CompletionDate=?, Summary=?, Description=?, RevisionNumber=?, SlipNo=?, Stage=?, Amount=?, Currency=?, ExchangeRate=?, CurrentAccount=?, ContactPerson=?, PhoneNumber=?, Email=?, Project=?, SpecCode1=?, SpecCode2=?, PaymentType=?, PaymentDueDay=?, WarrantyPeriodDemand=?, WarrantyPeriod=?, LostReason=?, Winner=?, Dispatched=?, DispatchDate=?, CustomerFeedback=?, Company=?, Branch=?, CoverageOfDemand=?, LostDescription=? where OID=?";
                        using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
                        {
                            // ActivityID is overwritten with the current activity on every update.
                            dbCmd.AddParameter("@ActivityID", DbType.String, AppVALVIVIO.ActivityGuid.ToString(), 100);
                            // IsSend is reset to false on every save, while IsNew keeps the value
                            // the proposal object holds.
                            dbCmd.AddParameter("@IsSend", DbType.Boolean, false);
                            dbCmd.AddParameter("@IsNew", DbType.Boolean, proposal.IsNew);

                            dbCmd.AddParameter("@ActualDate", DbType.DateTime, proposal.ActualDate);
                            dbCmd.AddParameter("@CompletionDate", DbType.DateTime, proposal.CompletionDate);
                            dbCmd.AddParameter("@Summary", DbType.String, proposal.Summary, 255);
                            dbCmd.AddParameter("@Description", DbType.String, Convert.ToBase64String(DependencyService.Get<IDeCompression>().ToByteArray(proposal.Description)), 16000);
                            dbCmd.AddParameter("@RevisionNumber", DbType.Int32, 0);
                            dbCmd.AddParameter("@SlipNo", DbType.String, proposal.SlipNo, 30);
                            dbCmd.AddParameter("@Stage", DbType.String, proposal.Stage.OIDStr, 100);
                            dbCmd.AddParameter("@Amount", DbType.Double, proposal.Amount);
                            dbCmd.AddParameter("@Currency", DbType.Int32, GetLocalCurrencyOID());
                            dbCmd.AddParameter("@ExchangeRate", DbType.Double, 1);
                            dbCmd.AddParameter("@CurrentAccount", DbType.Int32, proposal.CurrentAccount.OID);
                            dbCmd.AddParameter("@ContactPerson", DbType.String, proposal.ContactPerson, 255);
                            dbCmd.AddParameter("@PhoneNumber", DbType.String, proposal.PhoneNumber, 20);
                            dbCmd.AddParameter("@Email", DbType.String, proposal.Email, 255);
                            dbCmd.AddParameter("@Project", DbType.Int32, proposal.Project == null ? (int?)null : proposal.Project.OID);
                            dbCmd.AddParameter("@SpecCode1", DbType.Int32, proposal.SpecCode1 == null ? (int?)null : proposal.SpecCode1.OID);
                            dbCmd.AddParameter("@SpecCode2", DbType.Int32, proposal.SpecCode2 == null ? (int?)null : proposal.SpecCode2.OID);
                            dbCmd.AddParameter("@PaymentType", DbType.String, proposal.PaymentType == null ? null : proposal.PaymentType.OIDStr, 100);
                            dbCmd.AddParameter("@PaymentDueDay", DbType.Int32, proposal.PaymentDueDay);
                            dbCmd.AddParameter("@WarrantyPeriodDemand", DbType.Boolean, proposal.WarrantyPeriodDemand);
                            dbCmd.AddParameter("@WarrantyPeriod", DbType.Int32, proposal.WarrantyPeriod);
                            dbCmd.AddParameter("@LostReason", DbType.String, proposal.LostReason == null ? null : proposal.LostReason.OIDStr, 100);
                            dbCmd.AddParameter("@Winner", DbType.String, proposal.Winner, 255);
                            dbCmd.AddParameter("@Dispatched", DbType.Boolean, proposal.Dispatched);
                            dbCmd.AddParameter("@DispatchDate", DbType.DateTime, proposal.DispatchDate);
                            dbCmd.AddParameter("@CustomerFeedback", DbType.String, proposal.CustomerFeedback, 255);
                            dbCmd.AddParameter("@Company", DbType.Int32, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                            dbCmd.AddParameter("@Branch", DbType.Int32, (Application.Current.Properties["ABCH"] as NSBranch).OID);
                            dbCmd.AddParameter("@CoverageOfDemand", DbType.Int32, proposal.CoverageOfDemand);
                            dbCmd.AddParameter("@LostDescription", DbType.String, Convert.ToBase64String(DependencyService.Get<IDeCompression>().ToByteArray(proposal.LostDescription)), 16000);
                            // OID must be added last to line up with the final placeholder in the
                            // WHERE clause.
                            dbCmd.AddParameter("@OID", DbType.String, proposal.OID, 100);
                            dbCmd.Execute();
                            dbCmd.ClearParamaters();
                        }

                        // All stored items for this proposal are removed before reinserting, so
                        // items dropped from the object's list vanish from the table.
                        using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ProposalItem where Proposal = ? "))
                        {
                            dbCmd.AddParameter("@Proposal", DbType.String, proposal.OID, 100);
                            dbCmd.Execute();
                            dbCmd.ClearParamaters();
                        }

                        // The current item list is reinserted with the same statement as a new
                        // proposal, keeping each item's own Oid.
                        foreach (NSProductTransaction item in proposal.Items)
                        {
                            sql = "insert into ProposalItem (OID, Proposal, Product, Quantity, Unit, UnitPrice)" +
                            "VALUES(?,?,?,?,?,?)";
                            using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand(sql))
                            {
                                dbCmd.AddParameter("@OID", DbType.String, item.Oid, 100);
                                dbCmd.AddParameter("@Proposal", DbType.String, proposal.OID, 100);
                                dbCmd.AddParameter("@Product", DbType.Int32, item.Product);
                                dbCmd.AddParameter("@Quantity", DbType.Double, item.Quantity);
                                dbCmd.AddParameter("@Unit", DbType.Int32, item.Unit.OID);
                                dbCmd.AddParameter("@UnitPrice", DbType.Double, item.UnitPrice);
                                dbCmd.Execute();
                                dbCmd.ClearParamaters();
                            }
                        }
                    }

                    // Commit runs only after the header and all item statements succeed.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // Errors from RollBack are swallowed so the original failure's message is
                    // still the one reported.
                    try
                    {
                        trans.RollBack();
                    }
                    catch { }
                    // Callers receive a plain Exception carrying only the original message.
                    throw new Exception(ex.Message);
                }
            }
        }
        /// <summary>
        /// Removes the proposal with this OID. Rows with IsNew false are only flagged as deleted,
        /// and their items are kept. Rows with IsNew true are physically deleted together with
        /// their items.
        /// </summary>
        public void DeleteProposal(string OID)
        {
            // The stored proposal is read before the transaction starts, and only its IsNew flag
            // is used.
            NSProposal proposal = GetProposal(OID);
            using (IDbTransaction trans = AppVALVIVIO.dbService.database.CreateTransaction())
            {
                trans.Begin();
                try
                {
                    // IsNew is read inside the try, so a failure here is rolled back and rethrown
                    // like the statements below.
                    if (!proposal.IsNew)
                    {
                        // Setting IsDeleted to 1 keeps the header row and its item rows in the
                        // tables.
                        using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand("update Proposal set IsDeleted = 1 where OID = ? "))
                        {
                            dbCmd.AddParameter("@OID", DbType.String, OID, 100);
                            dbCmd.Execute();
                            dbCmd.ClearParamaters();
                        }
                    }
                    else
                    {
                        // Both deletes run in the same transaction, so deleting the header before
                        // its items cannot leave orphaned item rows once committed.
                        using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand("delete from Proposal where OID = ? "))
                        {
                            dbCmd.AddParameter("@OID", DbType.String, OID, 100);
                            dbCmd.Execute();
                            dbCmd.ClearParamaters();
                        }

                        using (IDbCommand dbCmd = AppVALVIVIO.dbService.database.CreateCommand("delete from ProposalItem where Proposal = ? "))
                        {
                            dbCmd.AddParameter("@Proposal", DbType.String, OID, 100);
                            dbCmd.Execute();
                            dbCmd.ClearParamaters();
                        }
                    }

                    // The commit makes the soft or hard delete permanent only when every statement
                    // above succeeded.
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failed rollback is ignored so the caller still sees the original error.
                    try
                    {
                        trans.RollBack();
                    }
                    catch { }
                    // As in SaveProposal, only the message of the original exception is passed on.
                    throw new Exception(ex.Message);
                }
            }
        }
    }
}
