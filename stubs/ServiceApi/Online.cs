// Server stand-in for mobileVALVIVIOServiceApi (the back office): the online calls (route requests, WMS, ToGO, work orders, Excel import, notifications).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceApi
{
    public static class Online
    {
        public static void Map(WebApplication app, Store store)
        {
            MapRoutePlan(app, store);
            MapWms(app, store);
            MapToGo(app, store);
            Reports.Map(app, store);

            Get(app, store, "NSWorkOrder/GetComments", (http, conn, who) =>
                Comments(conn, http.Request.Query["OID"], null));
            Get(app, store, "NSWorkOrder/GetNewComments", (http, conn, who) =>
                Comments(conn, http.Request.Query["OID"], http.Request.Query["actualDate"]));
            Post(app, store, "NSWorkOrder/PostComment", (conn, who, c) =>
            {
                Store.Execute(conn, "insert into SrvWorkOrderComment (OID, Comment, ActualDate, UserName) values ($1, $2, $3, $4)",
                    (string)c?["OID"], (string)c?["Comment"], DateValue(c?["ActualDate"]) ?? Store.Date(DateTime.Now), who.UserName);
                return Results.Ok();
            });
            Post(app, store, "ExcelImport/GetExcelItems", (conn, who, r) => Server.Json(ExcelItems(Convert.FromBase64String((string)r?["Base64String"] ?? ""))));
            // No notification is waiting in this back office.
            Get(app, store, "NSNotification/GetNotification", (http, conn, who) => null);
        }

        // GET route answered with Newtonsoft JSON for the user of the reqLog header.
        public static void Get(WebApplication app, Store store, string path, Func<HttpContext, SqliteConnection, PushContext, object> call)
        {
            app.MapGet(Server.ApiRoot + path, (HttpContext http) => Server.Authorized(http, store, user =>
            {
                using (var conn = store.Open())
                {
                    return Server.Json(call(http, conn, Who(http, user)));
                }
            }));
        }

        // POST route with a JSON body, run in one transaction.
        public static void Post(WebApplication app, Store store, string path, Func<SqliteConnection, PushContext, JToken, IResult> call)
        {
            app.MapPost(Server.ApiRoot + path, async (HttpContext http) =>
            {
                JToken body = await Server.ReadJson(http);
                return Server.Authorized(http, store, user =>
                {
                    lock (store.Gate)
                    {
                        using (var conn = store.Open())
                        using (var tr = conn.BeginTransaction())
                        {
                            IResult result = call(conn, Who(http, user), body);
                            tr.Commit();
                            return result;
                        }
                    }
                });
            });
        }

        private static PushContext Who(HttpContext http, string user)
        {
            return new PushContext { UserOId = user, UserName = Caller.Log(http)[0], Company = Caller.Company(http), Branch = Caller.Branch(http) };
        }

        // The WMS calls answer a refusal with NSApiError{Message}, which the app shows.
        private static IResult Refuse(string message)
        {
            return Results.Text(JsonConvert.SerializeObject(new { Message = message }), "application/json", System.Text.Encoding.UTF8, 400);
        }

        private static string DateValue(JToken token)
        {
            return token == null || token.Type == JTokenType.Null ? null : token.Type == JTokenType.Date ? Store.Date((DateTime)token) : (string)token;
        }

        private static int Int(HttpContext http, string name)
        {
            int value;
            return int.TryParse(http.Request.Query[name], out value) ? value : -1;
        }

        // The app's generic list item.
        private static Dictionary<string, object> CodeName(object oid, object code, object name, int rOid = 0, params object[] a)
        {
            var item = new Dictionary<string, object> { ["OID"] = Convert.ToString(oid, CultureInfo.InvariantCulture), ["Code"] = code, ["Name"] = name, ["ROid"] = rOid };
            for (int i = 0; i < 15; i++)
            {
                item["A" + (i + 1)] = i < a.Length && a[i] != null ? Convert.ToString(a[i], CultureInfo.InvariantCulture) : null;
            }
            return item;
        }

        private static object CurrAccItem(Dictionary<string, object> c)
        {
            return CodeName(c["OID"], c["Code"], c["Name"], 0, c["ShortName"], c["TaxNumber"], c["TaxOffice"], c["PhoneNumber"], c["MobilePhoneNumber"],
                c["FaxNumber"], c["TaxOfficeID"], c["Address1"], c["Address2"], c["ContactPerson"], c["CustomCode1"], c["CustomCode2"], c["CustomCode3"], c["CustomCode4"], c["CustomCode5"]);
        }

        private static string Like(string criteria)
        {
            return "%" + (criteria ?? "").Trim() + "%";
        }

        private static object Comments(SqliteConnection conn, string oid, string since)
        {
            return Store.Rows(conn, "select * from SrvWorkOrderComment where OID = $1 and ActualDate >= ifnull($2, '') order by ActualDate", oid, since)
                .Select(r => new { OID = r["OID"], Comment = r["Comment"], ActualDate = DateTime.Parse((string)r["ActualDate"], CultureInfo.InvariantCulture) }).ToList();
        }

        // Route plans are the days of the RouteDef table (OID yyyyMMdd); requests ask to add a customer to one.
        private static void MapRoutePlan(WebApplication app, Store store)
        {
            Get(app, store, "RoutePlanRequest/GetUserActiveRouteDefs", (http, conn, who) =>
                Store.Rows(conn, "select distinct RDate from RouteDef where RDate >= date('now', 'localtime') and (Company = $1 or $1 = 0) order by RDate", who.Company)
                    .Select(r => CodeName(((string)r["RDate"]).Replace("-", ""), r["RDate"], "Route " + r["RDate"])).ToList());
            Get(app, store, "RoutePlanRequest/GetUserActiveRoutePlanRequests", (http, conn, who) =>
                Store.Rows(conn, "select q.*, c.Name as CurrAccName from SrvRouteRequest q left join CurrAcc c on c.OID = q.CurrAcc where q.UserOId = $1 order by q.RequestTime", who.UserOId)
                    .Select(r =>
                    {
                        DateTime time = DateTime.Parse((string)r["RequestTime"], CultureInfo.InvariantCulture);
                        string day = Convert.ToString(r["RouteDef"], CultureInfo.InvariantCulture);
                        return new
                        {
                            OID = r["OID"], CurrentAccount = r["CurrAcc"], CurrAccName = r["CurrAccName"], RouteDef = r["RouteDef"],
                            RouteDefName = day.Length == 8 ? day.Substring(0, 4) + "-" + day.Substring(4, 2) + "-" + day.Substring(6, 2) : day,
                            RequestType = r["RequestType"], Priority = r["Priority"], Status = r["Status"], IsMandatory = Convert.ToInt32(r["Priority"] ?? 0) > 0,
                            StatusImage = Convert.ToInt32(r["Status"] ?? 0) == 0 ? "ic_request_waiting.png" : "ic_request_done.png",
                            RequestTime = time, FormattedRequestTime = time.ToString("dd.MM.yyyy HH:mm"), FormattedDuration = (int)(DateTime.Now - time).TotalMinutes + " min"
                        };
                    }).ToList());
            Post(app, store, "RoutePlanRequest/SetUserActiveRoutePlanRequests", (conn, who, r) =>
            {
                Store.Execute(conn, "insert into SrvRouteRequest (UserOId, CurrAcc, RouteDef, RequestType, Priority, RequestTime, Status) values ($1, $2, $3, $4, $5, $6, 0)",
                    who.UserOId, (int?)r?["CurrentAccount"], (int?)r?["RouteDef"], (int?)r?["RequestType"], (int?)r?["Priority"], Store.Date(DateTime.Now));
                return Results.Ok();
            });
            Func<HttpContext, SqliteConnection, PushContext, bool, object> routeList = (http, conn, who, all) =>
            {
                string day = Convert.ToString(Int(http, "RouteDefID"), CultureInfo.InvariantCulture);
                day = day.Length == 8 ? day.Substring(0, 4) + "-" + day.Substring(4, 2) + "-" + day.Substring(6, 2) : "";
                string sql = "select * from CurrAcc c where (c.Company = $1 or $1 = 0) and (c.Code like $2 or c.Name like $2)" +
                    (all ? "" : " and c.OID in (select cast(r.CurrAcc as integer) from RouteDef r where r.RDate = $3)") + " order by c.Name";
                return Store.Rows(conn, sql, who.Company, Like(http.Request.Query["Criteria"]), day).Select(CurrAccItem).ToList();
            };
            Get(app, store, "RoutePlanRequest/GetCurrAccRouteList", (http, conn, who) => routeList(http, conn, who, false));
            Get(app, store, "RoutePlanRequest/GetCurrAccRouteAllList", (http, conn, who) => routeList(http, conn, who, true));
        }

        private static object Transaction(Dictionary<string, object> r, double quantity, double quantity2)
        {
            return new
            {
                Oid = r["Oid"], Product = Convert.ToInt32(r["Product"]), ProductCode = r["ProductCode"], PCode = r["ProductCode"], ProductName = r["ProductName"],
                Description = r["ProductName"], Quantity = quantity, Quantity2 = quantity2, Remain = quantity - quantity2, Qty = quantity,
                Unit = r.ContainsKey("Unit") && r["Unit"] != null ? Convert.ToInt32(r["Unit"]) : 0, UnitPrice = r.ContainsKey("UnitPrice") && r["UnitPrice"] != null ? Convert.ToDouble(r["UnitPrice"]) : 0,
                DispatchItem = r.ContainsKey("DispatchItem") ? Convert.ToString(r["DispatchItem"], CultureInfo.InvariantCulture) : null,
                SerialNo = r.ContainsKey("SerialNo") ? r["SerialNo"] : null, WhBalance = r.ContainsKey("WhBalance") ? r["WhBalance"] : null
            };
        }

        // WMS: sales orders are the pending dispatches (PendingDisp), loadings and serials are kept in Srv* tables.
        private static void MapWms(WebApplication app, Store store)
        {
            Get(app, store, "WMS/GetCurrAccList", (http, conn, who) =>
                Store.Rows(conn, "select * from CurrAcc where (Company = $1 or $1 = 0) and (Code like $2 or Name like $2) order by Name", who.Company, Like(http.Request.Query["criteria"]))
                    .Select(CurrAccItem).ToList());
            Get(app, store, "WMS/GetProductManufacturesAndSerialStates", (http, conn, who) =>
                Store.Rows(conn, "select * from SrvLookup where Kind in ('SerialState', 'Manufacturer') order by Kind, OID")
                    .Select(r => CodeName(r["OID"], r["Code"], r["Name"], 0, (string)r["Kind"] == "SerialState" ? "S" : "M")).ToList());
            Get(app, store, "WMS/GetIncompleteReasons", (http, conn, who) =>
                Store.Rows(conn, "select * from SrvLookup where Kind = 'IncompleteReason' order by OID").Select(r => CodeName(r["OID"], r["Code"], r["Name"])).ToList());
            // A product's units as the master data relates them (its own units, barcodes and prices); rows are NSProductUnit.
            Get(app, store, "WMS/GetProductUnits", (http, conn, who) =>
                Store.Rows(conn, "select u.OID, u.Name as Code, u.Name, u.Numerator, u.Denominator from ProductUnit u where u.OID in " +
                    "(select BaseUnit from Product where OID = $1 union select SalesUnit from Product where OID = $1 union select PriceUnit from Product where OID = $1 " +
                    "union select ProductUnit from ProductBar where Product = $1 union select Unit from ProductPrice where Product = $1) order by u.OID", Int(http, "product")));
            Get(app, store, "WMS/GetOrderSlipList", (http, conn, who) =>
                Store.Rows(conn, "select d.*, c.Name as CurrAccName from PendingDisp d left join CurrAcc c on c.OID = d.CurrAcc where (d.CurrAcc = $1 or $1 <= 0) and (d.Company = $2 or $2 = 0) order by d.ActualDate",
                    Int(http, "currAccOID"), who.Company)
                    .Select(r => CodeName(r["OID"], r["SlipNo"], r["DocumentNo"], Convert.ToInt32(r["CurrAcc"] ?? 0), r["ActualDate"], r["GrandTotal"], r["CurrAccName"])).ToList());
            Get(app, store, "WMS/GetShippingOrderSlipList", (http, conn, who) =>
                Store.Rows(conn, "select * from PendingDisp where OID = $1", (string)http.Request.Query["oid"])
                    .Select(r => CodeName(r["OID"], r["SlipNo"], r["DocumentNo"], Convert.ToInt32(r["CurrAcc"] ?? 0), r["ActualDate"], r["GrandTotal"])).ToList());
            Get(app, store, "WMS/GetOrderSlipItemList", (http, conn, who) =>
            {
                // the app sends the orders as an SQL list: ('oid1','oid2')
                var oids = ((string)http.Request.Query["oids"] ?? "").Trim('(', ')').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(oid => oid.Trim('\''));
                // a document's line keeps the order line it fills as its DispatchItem, matched against the order line's Oid
                return oids.SelectMany(oid => OrderItems(conn, oid)).Select(r =>
                {
                    JObject line = JObject.FromObject(Transaction(r, Convert.ToDouble(r["Quantity"]), Loaded(conn, (string)r["Oid"], r["Product"])));
                    line["Oid"] = Convert.ToString(r["DispatchItem"], CultureInfo.InvariantCulture);
                    return line;
                }).ToList();
            });
            // the shipping list shows a line's Oid as the product's code
            Get(app, store, "WMS/GetShippingItems", (http, conn, who) =>
                OrderItems(conn, http.Request.Query["oid"]).Select(r =>
                {
                    JObject line = JObject.FromObject(Transaction(r, Convert.ToDouble(r["Quantity"]), Loaded(conn, (string)r["Oid"], r["Product"])));
                    line["Oid"] = (string)r["ProductCode"];
                    return line;
                }).ToList());
            Get(app, store, "WMS/GetShippingOrderItemInfo", (http, conn, who) =>
            {
                string order = http.Request.Query["shippingOrderOID"];
                int product = Int(http, "product");
                var item = OrderItems(conn, order).Where(r => Convert.ToInt32(r["Product"]) == product).ToList();
                return new { Product = item.Count == 0 ? -1 : product, Quantity = item.Sum(r => Convert.ToDouble(r["Quantity"])), Quantity2 = Loaded(conn, order, product) };
            });
            Post(app, store, "WMS/PostShippingOrderItemLoad", (conn, who, t) =>
            {
                string order = (string)t?["Oid"];
                int product = (int?)t?["Product"] ?? -1;
                double ordered = OrderItems(conn, order).Where(r => Convert.ToInt32(r["Product"]) == product).Sum(r => Convert.ToDouble(r["Quantity"]));
                if (Loaded(conn, order, product) + ((double?)t?["Quantity"] ?? 0) > ordered)
                {
                    return Refuse("More than ordered");
                }
                Store.Execute(conn, "insert into SrvShippingLoad (SalesOrder, Product, Quantity, SerialNo, UserName, RDate) values ($1, $2, $3, $4, $5, $6)",
                    order, product, (double?)t?["Quantity"] ?? 0, (string)t?["SerialNo"], who.UserName, Store.Date(DateTime.Now));
                return Results.Ok();
            });
            Get(app, store, "WMS/GetProposalSlipList", (http, conn, who) =>
                Store.Rows(conn, "select * from Proposal where (CurrentAccount = $1 or $1 <= 0) and ifnull(IsDeleted, 0) = 0 order by ActualDate", Int(http, "currAccOID"))
                    .Select(r => CodeName(r["OID"], r["SlipNo"], r["Summary"], Convert.ToInt32(r["CurrentAccount"] ?? 0), r["ActualDate"], r["Amount"], r["Stage"])).ToList());
            Get(app, store, "WMS/GetProposalSlipItems", (http, conn, who) =>
                Store.Rows(conn, "select i.OID as Oid, i.Product, i.Quantity, i.Unit, i.UnitPrice, p.Code as ProductCode, p.Name as ProductName from ProposalItem i left join Product p on p.OID = i.Product where i.Proposal = $1",
                    (string)http.Request.Query["oid"]).Select(r => Transaction(r, Convert.ToDouble(r["Quantity"] ?? 0), 0)).ToList());

            Get(app, store, "WMS/GetProductSerial", (http, conn, who) =>
            {
                var r = Store.Rows(conn, "select * from SrvSerial where SerialNo = $1", (string)http.Request.Query["serialNo"]).FirstOrDefault();
                if (r == null)
                {
                    return null;
                }
                return new
                {
                    SerialNo = r["SerialNo"], Product = Convert.ToInt32(r["Product"] ?? 0), CurrAcc = Convert.ToInt32(r["CurrAcc"] ?? 0), IDNo = r["IDNo"],
                    ManDate = DateTime.Parse((string)r["ManDate"] ?? "1900-01-01", CultureInfo.InvariantCulture), Manufacturer = Convert.ToInt32(r["Manufacturer"] ?? 0),
                    SerialState = r["SerialState"], TestDate = DateTime.Parse((string)r["TestDate"] ?? "1900-01-01", CultureInfo.InvariantCulture)
                };
            });
            Post(app, store, "WMS/PostProductSerial", (conn, who, s) =>
            {
                string serialNo = (string)s?["SerialNo"];
                if (string.IsNullOrEmpty(serialNo))
                {
                    return Refuse("Serial number is empty");
                }
                Store.Execute(conn, "delete from SrvSerial where SerialNo = $1", serialNo);
                Store.Execute(conn, "insert into SrvSerial (SerialNo, Product, CurrAcc, IDNo, ManDate, Manufacturer, SerialState, TestDate) values ($1, $2, $3, $4, $5, $6, $7, $8)",
                    serialNo, (int?)s["Product"], (int?)s["CurrAcc"], (string)s["IDNo"], DateValue(s["ManDate"]), (int?)s["Manufacturer"], (int?)s["SerialState"], DateValue(s["TestDate"]));
                return Results.Ok();
            });
            Post(app, store, "WMS/PostProductSerialState", (conn, who, s) =>
                Store.Execute(conn, "update SrvSerial set SerialState = $1 where SerialNo = $2", (int?)s?["SerialState"], (string)s?["SerialNo"]) == 0
                    ? Refuse("Unknown serial number") : Results.Ok());

            // e-commerce picking: orders assigned to the user, read item by item, then delivered.
            Get(app, store, "WMS/GetECOrders", (http, conn, who) =>
                Store.Rows(conn, "select *, " + ECQty + " from SrvECOrder where Status = 0 and (Company = $1 or $1 = 0) order by Oid", who.Company).Select(ECSlip).ToList());
            Get(app, store, "WMS/GetECAssignedOrderList", (http, conn, who) =>
                Store.Rows(conn, "select *, " + ECQty + " from SrvECOrder where Status = 1 and AssignedTo = $1 and (Company = $2 or $2 = 0) order by Oid", who.UserOId, who.Company).Select(ECSlip).ToList());
            Get(app, store, "WMS/GetECAssignedOrderItems", (http, conn, who) =>
            {
                string oid = http.Request.Query["Oid"];
                Store.Execute(conn, "update SrvECOrder set Status = 1, AssignedTo = $1 where Oid = $2 and Status = 0", who.UserOId, oid);
                // the app takes a line's unit from Currency (its OID) and Oid (its name)
                return ECItems(conn, oid).Select(r =>
                {
                    JObject line = JObject.FromObject(Transaction(r, Convert.ToDouble(r["Quantity"]), Convert.ToDouble(r["ReadQuantity"] ?? 0.0)));
                    line["Oid"] = (string)r["UnitName"];
                    line["Currency"] = Convert.ToInt32(r["Unit"] ?? 0);
                    return line;
                }).ToList();
            });
            Post(app, store, "WMS/PostECAssingOrderItem", (conn, who, t) => ECRead(conn, who, t, 1));
            Post(app, store, "WMS/PostECAssingOrderItemRemove", (conn, who, t) => ECRead(conn, who, t, -1));
            Post(app, store, "WMS/PostECSlipSetDelivered", (conn, who, s) =>
                Store.Execute(conn, "update SrvECOrder set Status = 2 where Oid = $1", (string)s?["IDNo"]) == 0 ? Refuse("Unknown order") : Results.Ok());
        }

        private static List<Dictionary<string, object>> OrderItems(SqliteConnection conn, string order)
        {
            // quantities in the product's base unit, as the app reads an order's lines (a unit holds Denominator / Numerator base units)
            return Store.Rows(conn, "select i.SlipOID as Oid, i.OID as DispatchItem, i.Product, i.Quantity * ifnull(u.Denominator / u.Numerator, 1) as Quantity, i.Unit, i.UnitPrice, " +
                "p.Code as ProductCode, p.Name as ProductName from PendingDispItem i left join Product p on p.OID = i.Product left join ProductUnit u on u.OID = i.Unit where i.SlipOID = $1 order by i.OID", order);
        }

        private static double Loaded(SqliteConnection conn, string order, object product)
        {
            return Convert.ToDouble(Store.Scalar(conn, "select ifnull(sum(Quantity), 0) from SrvShippingLoad where SalesOrder = $1 and Product = $2", order, product));
        }

        // an e-commerce order's quantity, all its lines together
        private const string ECQty = "(select sum(i.Quantity) from SrvECOrderItem i where i.ECOrder = SrvECOrder.Oid) as Qty";

        private static object ECSlip(Dictionary<string, object> r)
        {
            return new
            {
                Oid = r["Oid"], SlipNo = r["SlipNo"], Name = r["Name"], Address = r["Address"], Neighbourhood = r["Neighbourhood"], Region = r["Region"],
                TelNo = r["TelNo"], GrandTotal = r["GrandTotal"], Note = r["Note"], Qty = r["Qty"]
            };
        }

        private static List<Dictionary<string, object>> ECItems(SqliteConnection conn, string order)
        {
            return Store.Rows(conn, "select i.ECOrder as Oid, i.Product, i.Quantity, i.ReadQuantity, i.SerialNo, p.Code as ProductCode, p.Name as ProductName, p.BaseUnit as Unit, u.Name as UnitName, " +
                "(select sum(w.Amount) from WHBalance w where w.Product = i.Product) as WhBalance from SrvECOrderItem i left join Product p on p.OID = i.Product left join ProductUnit u on u.OID = p.BaseUnit " +
                "where i.ECOrder = $1", order);
        }

        // A read (or an undone read) of the user's assigned e-commerce order, which the body does not name.
        private static IResult ECRead(SqliteConnection conn, PushContext who, JToken t, int sign)
        {
            string order = Store.Scalar(conn, "select Oid from SrvECOrder where Status = 1 and AssignedTo = $1 order by Oid", who.UserOId) as string;
            int product = (int?)t?["Product"] ?? -1;
            var item = ECItems(conn, order).FirstOrDefault(r => Convert.ToInt32(r["Product"]) == product);
            if (item == null)
            {
                return Refuse("The product is not in the order");
            }
            double read = Convert.ToDouble(item["ReadQuantity"] ?? 0.0) + sign * ((double?)t?["Quantity"] ?? 1);
            if (read < 0 || read > Convert.ToDouble(item["Quantity"]))
            {
                return Refuse(read < 0 ? "Nothing read" : "More than ordered");
            }
            Store.Execute(conn, "update SrvECOrderItem set ReadQuantity = $1, SerialNo = ifnull($2, SerialNo) where ECOrder = $3 and Product = $4", read, (string)t?["SerialNo"], order, product);
            return Results.Ok();
        }

        // ToGO: customers near a point as map markers (type 1, a point; 2 would be a person), duties given to the user.
        private static void MapToGo(WebApplication app, Store store)
        {
            Get(app, store, "ToGo/GetMapMarkers", (http, conn, who) =>
            {
                double lat = double.Parse(http.Request.Query["latitude"], CultureInfo.InvariantCulture);
                double lon = double.Parse(http.Request.Query["longitude"], CultureInfo.InvariantCulture);
                double km = double.Parse(http.Request.Query["distanceKM"], CultureInfo.InvariantCulture);
                return Store.Rows(conn, "select c.*, k.Name as CategoryName from CurrAcc c left join CurrAccCategory k on k.OID = c.Category where c.Latitude is not null and (c.Company = $1 or $1 = 0)", who.Company)
                    .Where(c => Distance(lat, lon, Convert.ToDouble(c["Latitude"]), Convert.ToDouble(c["Longitude"])) <= km)
                    .Select(c => new
                    {
                        Oid = Convert.ToString(c["OID"], CultureInfo.InvariantCulture), Title = c["Name"], ShortTitle = c["Code"], Latitude = c["Latitude"], Longitude = c["Longitude"],
                        MarkerType = 1, ImageName = "pin_brd", Cat1 = c["Province"], Cat2 = c["District"], Cat3 = c["CategoryName"], Cat4 = (string)null, Cat5 = (string)null
                    }).ToList();
            });
            Get(app, store, "ToGo/GetPoiReports", (http, conn, who) => Reports.List("Visit"));
            Get(app, store, "ToGo/GetStaffReports", (http, conn, who) => Reports.List("General"));
            Get(app, store, "ToGo/GetPoiCardInfo", (http, conn, who) =>
                Store.Rows(conn, "select OID, Code, Name, Address1, PhoneNumber from CurrAcc where OID = $1", Int(http, "Oid")).FirstOrDefault());
            Get(app, store, "ToGo/GetToGoStaffPoiResponsibles", (http, conn, who) =>
                Store.Rows(conn, "select OId, UserName, FirstName, LastName from SrvUser order by UserName")
                    .Select(u => CodeName(u["OId"], u["UserName"], ((string)u["FirstName"] + " " + (string)u["LastName"]).Trim())).ToList());
            Get(app, store, "ToGo/GetMyDuties", (http, conn, who) =>
                Store.Rows(conn, "select * from SrvToGoDuty where lower(StaffOid) = lower($1) order by OID", who.UserOId).Select(r =>
                {
                    var duty = JObject.Parse((string)r["Json"]);
                    return new
                    {
                        OID = Convert.ToInt32(r["OID"]), Description = (string)duty["Description"], TargetName = (string)duty["TargetName"],
                        CreatedOn = DateTime.Parse((string)r["CreatedOn"], CultureInfo.InvariantCulture), Status = string.IsNullOrEmpty((string)duty["Answer"]) ? 0 : 1
                    };
                }).ToList());
            Get(app, store, "ToGo/GetMyDuty", (http, conn, who) =>
            {
                var json = Store.Scalar(conn, "select Json from SrvToGoDuty where OID = $1", Int(http, "Oid")) as string;
                return json == null ? null : JObject.Parse(json);
            });
            Post(app, store, "ToGO/PostMyDuty", (conn, who, d) =>
            {
                int oid = (int?)d?["OID"] ?? 0;
                if (oid > 0 && Store.Execute(conn, "update SrvToGoDuty set Json = $1 where OID = $2", d.ToString(Formatting.None), oid) > 0)
                {
                    return Results.Ok();
                }
                Store.Execute(conn, "insert into SrvToGoDuty (StaffOid, CreatedOn, Json) values ($1, $2, $3)", (string)d?["StaffOid"] ?? who.UserOId, Store.Date(DateTime.Now), "{}");
                long id = Convert.ToInt64(Store.Scalar(conn, "select last_insert_rowid()"));
                d["OID"] = id;
                Store.Execute(conn, "update SrvToGoDuty set Json = $1 where OID = $2", d.ToString(Formatting.None), id);
                return Results.Ok();
            });
        }

        // Rows of the first sheet of an .xlsx (or lines of a CSV): product code, unit name, quantity, unit price; a header row is skipped.
        private static List<object> ExcelItems(byte[] file)
        {
            var rows = new List<string[]>();
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(file)))
                {
                    XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                    var shared = zip.GetEntry("xl/sharedStrings.xml") == null ? new List<string>()
                        : XDocument.Load(zip.GetEntry("xl/sharedStrings.xml").Open()).Descendants(x + "si").Select(si => string.Concat(si.Descendants(x + "t").Select(t => t.Value))).ToList();
                    var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml").Open());
                    foreach (var row in sheet.Descendants(x + "row"))
                    {
                        var cells = new string[4];
                        foreach (var c in row.Elements(x + "c"))
                        {
                            int column = ((string)c.Attribute("r") ?? "A")[0] - 'A';
                            string value = (string)c.Element(x + "v") ?? string.Concat(c.Descendants(x + "t").Select(t => t.Value));
                            if ((string)c.Attribute("t") == "s")
                            {
                                value = shared[int.Parse(value, CultureInfo.InvariantCulture)];
                            }
                            if (column >= 0 && column < 4)
                            {
                                cells[column] = value;
                            }
                        }
                        rows.Add(cells);
                    }
                }
            }
            catch (InvalidDataException)
            {
                rows = System.Text.Encoding.UTF8.GetString(file).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim().Split(l.Contains(';') ? ';' : ',')).ToList();
            }
            var items = new List<object>();
            foreach (string[] r in rows)
            {
                double quantity, price;
                if (r.Length < 3 || !double.TryParse(r[2], NumberStyles.Float, CultureInfo.InvariantCulture, out quantity))
                {
                    continue;
                }
                bool hasPrice = r.Length > 3 && double.TryParse(r[3], NumberStyles.Float, CultureInfo.InvariantCulture, out price);
                items.Add(new { ProductCode = r[0], UnitName = r[1], Quantity = quantity, UnitPrice = hasPrice ? double.Parse(r[3], CultureInfo.InvariantCulture) : (double?)null });
            }
            return items;
        }

        private static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * Math.PI / 180, dLon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
