// Server stand-in for mobileVALVIVIOServiceApi (the back office): the NSPush/* data the app sends, stored and copied where the app reads it back.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceApi
{
    // Who sent a push: the user and the company/branch headers.
    public class PushContext
    {
        public string UserOId;
        public string UserName;
        public int Company;
        public int Branch;
    }

    public static class Push
    {
        // Each received body goes whole into the group's table Push<Group> (Id, UserName, Company, Branch, Received, Json);
        // the handler then copies it into the master tables the app reads after its next sync, and gives the answer.
        private delegate IResult Handler(SqliteConnection conn, PushContext who, JToken body);

        public static void Map(WebApplication app, Store store)
        {
            Route(app, store, "NSPush/PostActivity", "Activity", Stored);
            Route(app, store, "NSPush/PostKMInfo", "KMInfo", Stored);
            Route(app, store, "NSPush/PostProductSlip", "ProductSlip", ProductSlip);
            Route(app, store, "WMS/PostProductSlip", "WMSProductSlip", ProductSlip);
            Route(app, store, "NSPush/PostCollection", "Collection", Collection);
            Route(app, store, "NSPush/PostClosedTransactions", "ClosedTransactions", ClosedTransactions);
            Route(app, store, "NSPush/PostVisitHistory", "VisitHistory", Stored);
            Route(app, store, "NSPush/PostSkipReasons", "SkipReasons", Stored);
            Route(app, store, "NSPush/PostVisitNotes", "VisitNotes", VisitNotes);
            Route(app, store, "NSPush/PostDutyAnswers", "DutyAnswers", DutyAnswers);
            Route(app, store, "NSPush/PostFieldSurveyAnswers", "FieldSurveyAnswers", FieldSurveyAnswers);
            Route(app, store, "NSPush/PostCurrAccLocatons", "CurrAccLocations", CurrAccLocations);
            Route(app, store, "NSPush/PostUserLocationHistory", "UserLocationHistory", Stored);
            Route(app, store, "NSPush/PostFieldLogs", "FieldLogs", Stored);
            Route(app, store, "NSPush/PostNewPoint", "NewPoint", (c, w, b) => Server.Json(NewCurrAcc(c, w, b).ToString()));
            Route(app, store, "NSPush/PostUpdateCurrAcc", "UpdateCurrAcc", (c, w, b) => Server.Json(UpdateCurrAcc(c, w, b).ToString()));
            Route(app, store, "NSPush/PostFieldMDOData", "FieldMDOData", FieldMDOData);
            Route(app, store, "NSPush/PostWorkOrderTransaction", "WorkOrderTransaction", WorkOrderTransaction);
            Route(app, store, "NSPush/PostProposal", "Proposal", Proposal);
            Route(app, store, "NSPush/PostExpense", "Expense", Stored);
            // The online new-customer flow: no SMS check here, every point may be saved.
            Route(app, store, "NSNewCurrAcc/CheckNewCurrAcc", "CheckNewCurrAcc", (c, w, b) => Server.Json(new { OID = (int?)null, ResultCode = "x0", ResultString = "" }));
            Route(app, store, "NSNewCurrAcc/PostNewCurrAcc", "NewCurrAcc", (c, w, b) => CheckResult(c, NewCurrAcc(c, w, b)));
            Route(app, store, "NSNewCurrAcc/PostUpdateCurrAcc", "NewUpdateCurrAcc", (c, w, b) => CheckResult(c, UpdateCurrAcc(c, w, b)));
        }

        private static void Route(WebApplication app, Store store, string path, string group, Handler handler)
        {
            app.MapPost(Server.ApiRoot + path, async (HttpContext http) =>
            {
                JToken body = await Server.ReadJson(http);
                return Server.Authorized(http, store, user =>
                {
                    var who = new PushContext { UserOId = user, UserName = Caller.Log(http)[0], Company = Caller.Company(http), Branch = Caller.Branch(http) };
                    lock (store.Gate)
                    {
                        using (var conn = store.Open())
                        using (var tr = conn.BeginTransaction())
                        {
                            Store.Execute(conn, "create table if not exists Push" + group + " (Id INTEGER PRIMARY KEY, UserName TEXT, Company INTEGER, Branch INTEGER, Received TEXT, Json TEXT)");
                            Store.Execute(conn, "insert into Push" + group + " (UserName, Company, Branch, Received, Json) values ($1, $2, $3, $4, $5)",
                                who.UserName, who.Company, who.Branch, Store.Date(DateTime.Now), body?.ToString(Formatting.None));
                            IResult result = handler(conn, who, body);
                            tr.Commit();
                            return result;
                        }
                    }
                });
            });
        }

        private static IResult Stored(SqliteConnection conn, PushContext who, JToken body)
        {
            return Results.Ok();
        }

        // A JSON value as a store value: dates as the app's ISO text, bools as 0/1.
        private static object V(JToken token, string name)
        {
            var value = token?[name] as JValue;
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }
            switch (value.Type)
            {
                case JTokenType.Date:
                    return Store.Date((DateTime)value);
                case JTokenType.Boolean:
                    return (bool)value ? 1 : 0;
                default:
                    return value.Value;
            }
        }

        private static IEnumerable<JToken> Items(JToken body)
        {
            if (body is JArray array)
            {
                return array;
            }
            return body == null ? Enumerable.Empty<JToken>() : new[] { body };
        }

        private static long NextOid(SqliteConnection conn, string table, long first)
        {
            object max = Store.Scalar(conn, "select max(cast(OID as integer)) from " + table);
            return Math.Max(first, max == null ? 0 : Convert.ToInt64(max) + 1);
        }

        // raNewPoint -> CurrAcc columns.
        private static Dictionary<string, object> CurrAccValues(JToken p)
        {
            return new Dictionary<string, object>
            {
                ["Name"] = V(p, "Name"), ["ShortName"] = V(p, "AlternativeName"), ["ContactPerson"] = V(p, "ContactPerson"),
                ["TaxType"] = V(p, "TaxType"), ["TaxOffice"] = V(p, "TaxOffice"), ["TaxOfficeID"] = V(p, "TaxOfficeID"),
                ["TaxNumber"] = V(p, "TaxNumber"), ["IdentificationNo"] = V(p, "IdentificationNo"), ["TAPDKNo"] = V(p, "TAPDKNo"),
                ["Address1"] = V(p, "Address1"), ["Address2"] = V(p, "Address2"), ["ZipCode"] = V(p, "PostalCode"),
                ["Country"] = V(p, "Country"), ["Province"] = V(p, "Province"), ["District"] = V(p, "District") ?? V(p, "DistrictName"),
                ["PhoneNumber"] = V(p, "Phone"), ["FaxNumber"] = V(p, "Fax"), ["MobilePhoneNumber"] = V(p, "MobilePhone"), ["Email"] = V(p, "EMail"),
                ["DistributorMainCustomer"] = V(p, "DistributorMainCustomer"), ["Category"] = V(p, "Category"),
                ["AddGrp1"] = V(p, "AdditionalGroup1"), ["AddGrp2"] = V(p, "AdditionalGroup2"),
                ["Latitude"] = V(p, "Latitude"), ["Longitude"] = V(p, "Longitude"),
                ["CustomCode1"] = V(p, "CustomCode1"), ["CustomCode2"] = V(p, "CustomCode2"), ["CustomCode3"] = V(p, "CustomCode3"),
                ["CustomCode4"] = V(p, "CustomCode4"), ["CustomCode5"] = V(p, "CustomCode5"), ["CustomCode6"] = V(p, "CustomCode6"),
                ["DefaultPaymentMethod"] = V(p, "DefaultPaymentMethod"), ["Type"] = V(p, "Type"),
                ["CMAccount"] = V(p, "IsCMAccount"), ["IsEInvoiceUser"] = V(p, "IsEInvoiceUser")
            };
        }

        // A new point becomes a CurrAcc with the next server id (given back to the app, which re-keys its rows).
        private static int NewCurrAcc(SqliteConnection conn, PushContext who, JToken p)
        {
            int oid = (int)NextOid(conn, "CurrAcc", 1001);
            var values = CurrAccValues(p);
            values["OID"] = oid;
            values["Code"] = "N" + oid;
            values["Company"] = who.Company;
            // the back office's defaults for what a new point does not carry
            foreach (string column in new[] { "LockType", "DistributorDiscountMethod", "AccountSettlementType", "RiskActionOnSalesOrder", "RiskActionOnSalesWayBill", "RiskActionOnSalesInvoice", "Type", "TaxType", "DefaultPaymentMethod", "IsEInvoiceUser", "CMAccount" })
            {
                values[column] = values.ContainsKey(column) && values[column] != null ? values[column] : 0;
            }
            Store.Insert(conn, "CurrAcc", values);
            AddFields(conn, oid, p);
            return oid;
        }

        private static int UpdateCurrAcc(SqliteConnection conn, PushContext who, JToken p)
        {
            int oid = Convert.ToInt32(V(p, "OID") ?? -1);
            if (Convert.ToInt64(Store.Scalar(conn, "select count(*) from CurrAcc where OID = $1", oid)) == 0)
            {
                return -1;
            }
            var values = CurrAccValues(p).Where(v => v.Value != null).ToDictionary(v => v.Key, v => v.Value);
            Store.Update(conn, "CurrAcc", values, "OID = $w", oid);
            Store.Execute(conn, "delete from CurrAccAddFieldValues where CurrAcc = $1", oid);
            Store.Execute(conn, "delete from CurrAccAddFieldMValues where CurrAcc = $1", oid);
            AddFields(conn, oid, p);
            return oid;
        }

        private static void AddFields(SqliteConnection conn, int oid, JToken p)
        {
            foreach (JToken f in Items(p["AdditionalFields"] as JArray))
            {
                Store.Insert(conn, "CurrAccAddFieldValues", new Dictionary<string, object>
                {
                    ["CurrAcc"] = oid, ["AdditionalField"] = V(f, "AdditionalField"), ["BoolValue"] = V(f, "BoolValue"),
                    ["IntegerValue"] = V(f, "IntegerValue"), ["DoubleValue"] = V(f, "DoubleValue"), ["DateTimeValue"] = V(f, "DateTimeValue"),
                    ["StringValue"] = V(f, "StringValue"), ["ItemValue"] = V(f, "ItemValue")
                });
                foreach (JToken item in Items(f["SelectedItems"] as JArray))
                {
                    Store.Insert(conn, "CurrAccAddFieldMValues", new Dictionary<string, object>
                    {
                        ["CurrAcc"] = oid, ["AdditionalField"] = V(f, "AdditionalField"), ["ItemValue"] = ((JValue)item).Value
                    });
                }
            }
        }

        private static IResult CheckResult(SqliteConnection conn, int oid)
        {
            if (oid < 0)
            {
                return Server.Json(new { OID = (int?)null, ResultCode = "x1", ResultString = "Customer not found" });
            }
            var row = Store.Rows(conn, "select * from CurrAcc where OID = $1", oid).First();
            return Server.Json(new { OID = (int?)oid, Code = row["Code"], ResultCode = "OK", ResultString = "", Name = row["Name"] });
        }

        private static IResult CurrAccLocations(SqliteConnection conn, PushContext who, JToken body)
        {
            foreach (JToken l in Items(body))
            {
                Store.Update(conn, "CurrAcc", new Dictionary<string, object> { ["Latitude"] = V(l, "Latitude"), ["Longitude"] = V(l, "Longitude") }, "OID = $w", V(l, "CurrAcc"));
            }
            return Results.Ok();
        }

        // A slip becomes an Invoice with its items and moves the warehouse stock (in base units); a sales order becomes a pending dispatch
        // and open order items (POrderItem, what the app reads back as the customer's open orders), not an invoice;
        // invoices and waybills go on the customer's statement, sales ones as open items to be settled; a cancelled slip does nothing.
        private static IResult ProductSlip(SqliteConnection conn, PushContext who, JToken s)
        {
            if (Convert.ToBoolean(V(s, "IsCanceled") ?? false))
            {
                return Results.Ok();
            }
            int type = Convert.ToInt32(V(s, "Type") ?? 0);
            long invoice = NextOid(conn, "Invoice", 1);
            object currAcc = V(s, "CurrAcc");
            if (type != 110)
            {
                Store.Insert(conn, "Invoice", new Dictionary<string, object>
                {
                    ["OID"] = invoice, ["ActualDate"] = V(s, "RDate"), ["CurrAcc"] = currAcc, ["Type"] = type, ["SlipNo"] = V(s, "DocumentNo"),
                    ["DocumentNo"] = V(s, "DocumentNo"), ["GrandTotal"] = V(s, "GrandTotal"), ["NetTotal"] = V(s, "NetTotal"),
                    ["VATTotal"] = V(s, "VATTotal"), ["Company"] = who.Company, ["Branch"] = who.Branch
                });
            }
            // stock moves per slip type: sales and issues out, returns and receipts in, a transfer from Warehouse to Warehouse2
            int direction = type == 10 || type == 30 || type == 0 || type == 2 || type == 22 || type == 33 ? -1
                : type == 12 || type == 31 || type == 1 || type == 20 || type == 32 ? 1 : 0;
            foreach (JToken t in Items(s["Items"] as JArray))
            {
                if (type != 110)
                {
                    Store.Insert(conn, "InvoiceItem", new Dictionary<string, object>
                    {
                        ["InvoiceID"] = invoice, ["Product"] = V(t, "Product"), ["Quantity"] = V(t, "Quantity"), ["Unit"] = V(t, "Unit"),
                        ["UnitPrice"] = V(t, "UnitPrice"), ["VAT"] = V(t, "VAT"), ["SerialNo"] = V(t, "SerialNo")
                    });
                }
                var unit = Store.Rows(conn, "select Numerator, Denominator from ProductUnit where OID = $1", V(t, "Unit")).FirstOrDefault();
                double quantity = Convert.ToDouble(V(t, "Quantity") ?? 0.0);
                if (unit != null && unit["Numerator"] != null && unit["Denominator"] != null && Convert.ToDouble(unit["Numerator"]) != 0)
                {
                    quantity = quantity * Convert.ToDouble(unit["Denominator"]) / Convert.ToDouble(unit["Numerator"]);
                }
                if (direction != 0)
                {
                    Move(conn, who, V(t, "Product"), V(s, "Warehouse"), direction * quantity);
                }
                if (type == 2 && V(s, "Warehouse2") != null)
                {
                    Move(conn, who, V(t, "Product"), V(s, "Warehouse2"), quantity);
                }
                // a sales order waits in the back office as a pending dispatch
                if (type == 110)
                {
                    Store.Insert(conn, "PendingDispItem", new Dictionary<string, object>
                    {
                        ["OID"] = NextOid(conn, "PendingDispItem", 1), ["SlipOID"] = V(s, "OID"), ["Product"] = V(t, "Product"), ["Quantity"] = V(t, "Quantity"), ["Unit"] = V(t, "Unit"),
                        ["UnitPrice"] = V(t, "UnitPrice"), ["IsFree"] = V(t, "IsFree") ?? 0
                    });
                    // the open quantity in base units as the app counts them (Quantity x Denominator / Numerator), for the ship-to customer
                    double remain = Convert.ToDouble(V(t, "Quantity") ?? 0.0);
                    if (unit != null && unit["Numerator"] != null && unit["Denominator"] != null && Convert.ToDouble(unit["Numerator"]) != 0)
                    {
                        remain = remain * Convert.ToDouble(unit["Denominator"]) / Convert.ToDouble(unit["Numerator"]);
                    }
                    Store.Insert(conn, "POrderItem", new Dictionary<string, object> { ["CurrAcc"] = V(s, "DispatchCurrAcc") ?? currAcc, ["Product"] = V(t, "Product"), ["RemainQty"] = remain });
                }
            }
            if (type == 110)
            {
                Store.Execute(conn, "update CurrAccRiskValues set OrderRisk = ifnull(OrderRisk, 0) + $1, TotalRisk = ifnull(TotalRisk, 0) + $1 where CurrAcc = $2",
                    Convert.ToDouble(V(s, "GrandTotal") ?? 0.0), currAcc);
                Store.Insert(conn, "PendingDisp", new Dictionary<string, object>
                {
                    ["OID"] = V(s, "OID"), ["ActualDate"] = V(s, "RDate"), ["Company"] = who.Company, ["CurrAcc"] = currAcc, ["DocumentNo"] = V(s, "DocumentNo"),
                    ["GrandTotal"] = V(s, "GrandTotal"), ["ShipTo"] = V(s, "DispatchCurrAcc") ?? currAcc, ["SlipNo"] = V(s, "DocumentNo")
                });
            }
            // sales invoice/waybill debit the customer, returns credit him (the app's statement types 50, 51, 60, 61; IO 1 debit, -1 credit)
            int trType = type == 10 ? 50 : type == 12 ? 51 : type == 30 ? 60 : type == 31 ? 61 : 0;
            if (trType != 0)
            {
                int io = type == 12 || type == 31 ? -1 : 1;
                double total = Convert.ToDouble(V(s, "GrandTotal") ?? 0.0);
                Statement(conn, who, currAcc, trType, io, total, V(s, "RDate"), V(s, "DueDate"), V(s, "DocumentNo"), V(s, "DocumentNo"));
                if (io == 1)
                {
                    Store.Insert(conn, "CurrAccTrUnC", new Dictionary<string, object>
                    {
                        ["OID"] = V(s, "OID") ?? Guid.NewGuid().ToString(), ["ActualDate"] = V(s, "RDate"), ["Amount"] = total, ["CurrAcc"] = currAcc,
                        ["Description"] = V(s, "Desc1"), ["DueDate"] = V(s, "DueDate"), ["IO"] = 1, ["ProjectCode"] = V(s, "ProjectCode"), ["SettAmount"] = total,
                        ["SlipNo"] = V(s, "DocumentNo"), ["Staff"] = who.UserName, ["StaffOID"] = who.UserOId, ["Type"] = trType
                    });
                }
            }
            return Results.Ok();
        }

        // Stock of a product in a warehouse (the slip's, else the company's first holding it).
        private static void Move(SqliteConnection conn, PushContext who, object product, object warehouse, double quantity)
        {
            warehouse = warehouse ?? Store.Scalar(conn, "select Warehouse from WHBalance where Product = $1 and Company = $2 order by Warehouse", product, who.Company)
                ?? Store.Scalar(conn, "select OID from Warehouse where Company = $1 order by OID", who.Company);
            if (Store.Execute(conn, "update WHBalance set Amount = Amount + $1 where Product = $2 and Warehouse = $3", quantity, product, warehouse) == 0)
            {
                Store.Insert(conn, "WHBalance", new Dictionary<string, object> { ["Amount"] = quantity, ["Company"] = who.Company, ["Product"] = product, ["Warehouse"] = warehouse });
            }
        }

        // A collection is a credit line of the customer's statement (types 150 cash, 2 card, 181 check, 161 note, 202 bank)
        // and settles the open items it names.
        private static IResult Collection(SqliteConnection conn, PushContext who, JToken c)
        {
            int ctype = Convert.ToInt32(V(c, "Type") ?? 0);
            int trType = ctype == 1 ? 2 : ctype == 2 ? 181 : ctype == 3 ? 161 : ctype == 4 ? 202 : 150;
            Statement(conn, who, V(c, "CurrentAccount"), trType, -1, Convert.ToDouble(V(c, "Amount") ?? 0.0), V(c, "RDate"), V(c, "DueDate") ?? V(c, "RDate"), V(c, "SerialNo"), V(c, "ReceiptNumber"));
            Settle(conn, Items(c["ClosedTransactions"] as JArray));
            return Results.Ok();
        }

        private static IResult ClosedTransactions(SqliteConnection conn, PushContext who, JToken body)
        {
            Settle(conn, Items(body));
            return Results.Ok();
        }

        // An open item's SettAmount is what is still open (as the app reads it); a settled item leaves the list.
        private static void Settle(SqliteConnection conn, IEnumerable<JToken> closings)
        {
            foreach (JToken t in closings)
            {
                Store.Execute(conn, "update CurrAccTrUnC set SettAmount = ifnull(SettAmount, Amount) - $1 where OID = $2", V(t, "Amount") ?? 0.0, V(t, "TargetOID"));
            }
            Store.Execute(conn, "delete from CurrAccTrUnC where SettAmount < 0.005");
        }

        // A line of the customer's account statement (CurrAccTr), his balance (CurrAccBalance) and risk (CurrAccRiskValues).
        private static void Statement(SqliteConnection conn, PushContext who, object currAcc, int type, int io, double amount, object date, object dueDate, object slipNo, object receiptNo)
        {
            Store.Insert(conn, "CurrAccTr", new Dictionary<string, object>
            {
                ["CurrAcc"] = currAcc, ["ActualDate"] = date, ["DueDate"] = dueDate, ["Type"] = type, ["SlipNo"] = slipNo, ["ReceiptNo"] = receiptNo,
                ["IO"] = io, ["LocalAmount"] = amount, ["Staff"] = who.UserName, ["Company"] = who.Company
            });
            Store.Execute(conn, "update CurrAccRiskValues set Balance = ifnull(Balance, 0) + $1, TotalRisk = ifnull(TotalRisk, 0) + $1 where CurrAcc = $2", io * amount, currAcc);
            if (Store.Execute(conn, "update CurrAccBalance set Debit = Debit + $1, Credit = Credit + $2 where CurrAcc = $3", io == 1 ? amount : 0, io == 1 ? 0 : amount, currAcc) == 0)
            {
                Store.Insert(conn, "CurrAccBalance", new Dictionary<string, object> { ["CurrAcc"] = currAcc, ["Debit"] = io == 1 ? amount : 0, ["Credit"] = io == 1 ? 0 : amount, ["Company"] = who.Company });
            }
        }

        // Visit notes come back as the customer's old notes.
        private static IResult VisitNotes(SqliteConnection conn, PushContext who, JToken body)
        {
            foreach (JToken n in Items(body))
            {
                Store.Insert(conn, "VisitOldNotes", new Dictionary<string, object>
                {
                    ["OID"] = Guid.NewGuid().ToString(), ["Company"] = who.Company, ["CurrAcc"] = V(n, "CurrentAccount"),
                    ["Description"] = V(n, "Description"), ["RDate"] = V(n, "RDate"), ["Type"] = V(n, "Type")
                });
            }
            return Results.Ok();
        }

        // An answered task is done: a customer's task leaves that customer, a personal one ends.
        private static IResult DutyAnswers(SqliteConnection conn, PushContext who, JToken body)
        {
            foreach (JToken a in Items(body))
            {
                object duty = Store.Scalar(conn, "select Duty from DutyAnswer where OID = $1", V(a, "DutyAnswer"));
                CloseTask(conn, "Duty", "DutyCurrAcc", duty, V(a, "CurrentAccount"));
            }
            return Results.Ok();
        }

        private static void CloseTask(SqliteConnection conn, string table, string perCustomerTable, object oid, object currAcc)
        {
            if (oid == null)
            {
                return;
            }
            if (currAcc != null)
            {
                Store.Execute(conn, "delete from " + perCustomerTable + " where " + table + " = $1 and CurrAcc = $2", oid, currAcc);
            }
            else
            {
                Store.Execute(conn, "update " + table + " set EndDate = $1 where OID = $2", Store.Date(DateTime.Today.AddDays(-1)), oid);
            }
        }

        // Survey answers are kept as the previous answers the app shows (EFieldSurveyAnswerTemp, their photos EFieldSurveyAnswerPhotosTemp) and close the survey.
        private static IResult FieldSurveyAnswers(SqliteConnection conn, PushContext who, JToken body)
        {
            var closed = new HashSet<string>();
            foreach (JToken a in Items(body))
            {
                object survey = V(a, "FieldSurvey");
                object currAcc = V(a, "CurrentAccount");
                Store.Execute(conn, "delete from EFieldSurveyAnswerTemp where FieldSurvey = $1 and FieldSurveyItem = $2 and ifnull(FieldSurveyItemValue, -1) = $3 and ifnull(CurrAcc, 0) = ifnull($4, 0)",
                    survey, V(a, "FieldSurveyItem"), V(a, "FieldSurveyItemValue") ?? -1, currAcc);
                Store.Insert(conn, "EFieldSurveyAnswerTemp", new Dictionary<string, object>
                {
                    ["OID"] = Guid.NewGuid().ToString(), ["AnswerOID"] = V(a, "AnswerOID"), ["RDate"] = V(a, "RDate"), ["CurrAcc"] = currAcc,
                    ["FieldSurvey"] = survey, ["FieldSurveyItem"] = V(a, "FieldSurveyItem"), ["FieldSurveyItemValue"] = V(a, "FieldSurveyItemValue"),
                    ["IsSelected"] = V(a, "IsSelected"), ["TextValue"] = V(a, "TextValue"), ["NumericValue"] = V(a, "NumericValue"),
                    ["DateValue"] = V(a, "DateValue"), ["DateTimeValue"] = V(a, "DateValue"), ["Company"] = who.Company
                });
                foreach (JToken photo in Items(a["Photos"] as JArray))
                {
                    Store.Insert(conn, "EFieldSurveyAnswerPhotosTemp", new Dictionary<string, object>
                    {
                        ["OID"] = Guid.NewGuid().ToString(), ["AnswerOID"] = V(a, "AnswerOID"), ["FieldSurvey"] = survey, ["FieldSurveyItem"] = V(a, "FieldSurveyItem"),
                        ["CurrAcc"] = currAcc, ["Data"] = ((JValue)photo).Value, ["Company"] = who.Company
                    });
                }
                if (closed.Add(survey + "/" + currAcc))
                {
                    CloseTask(conn, "FieldSurvey", "FieldSurveyCurrAcc", survey, currAcc);
                }
            }
            return Results.Ok();
        }

        // A filled data form comes back as a sent form (EMDODataMaster/EMDOData/...Photos/...Signs, IsSend = 1).
        private static IResult FieldMDOData(SqliteConnection conn, PushContext who, JToken m)
        {
            object master = V(m, "OID");
            foreach (string table in new[] { "EMDODataPhotos", "EMDODataSigns", "EMDOData" })
            {
                if (Store.Columns(conn, table).Contains("Master", StringComparer.OrdinalIgnoreCase))
                {
                    Store.Execute(conn, "delete from " + table + " where Master = $1", master);
                }
            }
            Store.Execute(conn, "delete from EMDODataMaster where OID = $1", master);
            Store.Insert(conn, "EMDODataMaster", new Dictionary<string, object>
            {
                ["OID"] = master, ["RDate"] = V(m, "RDate"), ["ActivityID"] = V(m, "ActivityID"), ["IsSend"] = 1, ["CurrAcc"] = V(m, "CurrAcc"),
                ["MDO"] = V(m, "MobileDataObject"), ["Latitude"] = V(m, "Latitude"), ["Longitude"] = V(m, "Longitude"),
                ["Company"] = who.Company, ["VisitID"] = V(m, "VisitID"), ["WorkOrderPlanID"] = V(m, "WorkOrderPlanID")
            });
            foreach (JToken r in Items(m["Records"] as JArray))
            {
                string oid = Guid.NewGuid().ToString();
                var values = new Dictionary<string, object> { ["OID"] = oid, ["Master"] = master, ["MDOLayoutTab"] = V(r, "TabLayoutViewItem"), ["KeyOID"] = V(r, "KeyOID"), ["Company"] = who.Company };
                foreach (var p in ((JObject)r).Properties())
                {
                    if (p.Value is JValue && !values.ContainsKey(p.Name))
                    {
                        values[p.Name] = V(r, p.Name);
                    }
                }
                Store.Insert(conn, "EMDOData", values);
                foreach (JToken photo in Items(r["Photos"] as JArray))
                {
                    Store.Insert(conn, "EMDODataPhotos", new Dictionary<string, object>
                    {
                        ["OID"] = Guid.NewGuid().ToString(), ["Master"] = master, ["MDOData"] = oid, ["Data"] = V(photo, "Data"), ["MemberID"] = V(photo, "MemberID"), ["Company"] = who.Company
                    });
                }
                foreach (JToken sign in Items(r["Signs"] as JArray))
                {
                    Store.Insert(conn, "EMDODataSigns", new Dictionary<string, object>
                    {
                        ["OID"] = Guid.NewGuid().ToString(), ["Master"] = master, ["MDOData"] = oid, ["DataBase64"] = V(sign, "Data"), ["SignControlID"] = V(sign, "ControlID"), ["Company"] = who.Company
                    });
                }
            }
            return Results.Ok();
        }

        // A work-order step sets the order's status (and appointment), as the back office would.
        private static IResult WorkOrderTransaction(SqliteConnection conn, PushContext who, JToken t)
        {
            var values = new Dictionary<string, object> { ["Status"] = V(t, "Status") };
            if (V(t, "AppointmentDate") != null)
            {
                values["AppointmentDate"] = V(t, "AppointmentDate");
            }
            Store.Update(conn, "WorkOrder", values, "OID = $w", V(t, "WorkOrder"));
            return Results.Ok();
        }

        // A proposal is kept (sent) with its items; a later revision with the same OID replaces it.
        private static IResult Proposal(SqliteConnection conn, PushContext who, JToken p)
        {
            object oid = V(p, "OID");
            Store.Execute(conn, "delete from ProposalItem where Proposal = $1", oid);
            Store.Execute(conn, "delete from Proposal where OID = $1", oid);
            if (Convert.ToInt32(V(p, "IsDeleted") ?? 0) == 1)
            {
                return Results.Ok();
            }
            var values = new Dictionary<string, object> { ["IsSend"] = 1, ["IsNew"] = 0, ["Company"] = who.Company, ["Branch"] = who.Branch };
            foreach (var prop in ((JObject)p).Properties())
            {
                if (prop.Value is JValue && !values.ContainsKey(prop.Name))
                {
                    values[prop.Name] = V(p, prop.Name);
                }
            }
            Store.Insert(conn, "Proposal", values);
            foreach (JToken i in Items(p["Items"] as JArray))
            {
                Store.Insert(conn, "ProposalItem", new Dictionary<string, object>
                {
                    ["OID"] = Guid.NewGuid().ToString(), ["Proposal"] = oid, ["Product"] = V(i, "Product"), ["Quantity"] = V(i, "Quantity"),
                    ["Unit"] = V(i, "Unit"), ["UnitPrice"] = V(i, "UnitPrice")
                });
            }
            return Results.Ok();
        }
    }
}
