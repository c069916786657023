/*
 * Runs read-only lookups against the local database that sits behind AppVALVIVIO.dbService. Each
 * method builds one SQL string by interpolation, opens a query in a using block and maps the rows
 * to booleans, npIDName items or NS* objects. The CONTROL group turns a count(*) or a single-row
 * probe into a yes/no answer, and the other methods fetch single records or whole lists. There is
 * no state in this class beyond what the queries read. Most methods read the active company from
 * Application.Current.Properties["ACMP"], and some also read "ABCH", "LPRMS" or "ADDFDTYPE", so
 * those entries must be set before the methods are called.
 */
using Acr.UserDialogs;
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        #region CONTROL

        /// <summary>
        /// Returns true when at least one FieldNotification row has Area 20. The row is not
        /// filtered by company, so a row from any company counts.
        /// </summary>
        public bool IsFieldNotificationforRouteList()
        {
            bool isExists = false;

            // count(*) always yields exactly one non-null row, so the Read and the .Value below do
            // not hit a missing value on an empty table; an empty table just gives 0.
            using (var queryPr = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from FieldNotification where Area = 20 "))
            {
                if (queryPr.Read())
                {
                    var LN = queryPr.GetValueInt32(0).Value;
                    if (LN > 0)
                    {
                        isExists = true;
                    }
                }
            }
            return isExists;
        }

        /// <summary>
        /// Generic existence check that returns true when the named table has any rows. tableName
        /// is placed into the SQL text exactly as given, so it must be a literal table name.
        /// </summary>
        public bool IsRecordExists(string tableName)
        {
            bool isExists = false;

            using (var queryPr = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from {tableName} "))
            {
                if (queryPr.Read())
                {
                    var LN = queryPr.GetValueInt32(0).Value;
                    if (LN > 0)
                    {
                        isExists = true;
                    }
                }
            }
            return isExists;
        }

        /// <summary>
        /// Same as the single-argument overload, but criteria is added word for word after WHERE.
        /// The caller must therefore pass a complete SQL condition, with any quoting already done,
        /// for example "CurrAcc = 12 and Company = 3".
        /// </summary>
        public bool IsRecordExists(string tableName, string criteria)
        {
            bool isExists = false;

            using (var queryPr = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) as ln from {tableName} where {criteria}"))
            {
                if (queryPr.Read())
                {
                    var LN = queryPr.GetValueInt32(0).Value;
                    if (LN > 0)
                    {
                        isExists = true;
                    }
                }
            }
            return isExists;
        }

        /// <summary>
        /// Returns true when any PrLP row belongs to a PrdList of Type 0 that is either shared
        /// (Company null) or owned by the active company. The join pl.PrdList = pld.OID links each
        /// PrLP row to its list header.
        /// </summary>
        public bool IsPLPExists()
        {
            bool isExists = false;

            // The cast of ACMP to NSCompany needs a company to be selected already. The same
            // lookup is repeated in most methods below.
            using (var queryBC = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) and pld.Type = 0 and pl.PrdList = pld.OID "))
            {
                if (queryBC.Read())
                {
                    int BCC = queryBC.GetValueInt32(0).Value;
                    if (BCC > 0)
                    {
                        isExists = true;
                    }
                }
            }

            return isExists;
        }

        /// <summary>
        /// A stricter form of IsPLPExists. It counts only Type 0 lists that have no PrdListCurrAccs
        /// row at all, meaning lists with no account assignment.
        /// </summary>
        public bool IsNoCurrAccPLPInExists()
        {
            bool isExists = false;

            using (var queryBC = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) and pld.Type = 0 and pl.PrdList = pld.OID " +
                $" and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pld.OID )"))
            {
                if (queryBC.Read())
                {
                    int BCC = queryBC.GetValueInt32(0).Value;
                    if (BCC > 0)
                    {
                        isExists = true;
                    }
                }
            }

            return isExists;
        }

        /// <summary>
        /// Mirrors IsNoCurrAccPLPInExists with Type 1 in place of Type 0. Everything else,
        /// including the NOT EXISTS on PrdListCurrAccs, is the same.
        /// </summary>
        public bool IsNoCurrAccPLPOutExists()
        {
            bool isExists = false;

            using (var queryBC = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) and pld.Type = 1 and pl.PrdList = pld.OID" +
                $" and NOT EXISTS(select * from PrdListCurrAccs pbcc where pbcc.PrdList = pld.OID )"))
            {
                if (queryBC.Read())
                {
                    int BCC = queryBC.GetValueInt32(0).Value;
                    if (BCC > 0)
                    {
                        isExists = true;
                    }
                }
            }

            return isExists;
        }

        /// <summary>
        /// Returns true when the active company has a PendingDisp row where the given account is
        /// either the CurrAcc or the ShipTo. Unlike most lookups here, Company must match exactly,
        /// so rows with a null Company are not counted.
        /// </summary>
        public bool HasLoadingSlips(int currAcc)
        {
            bool hasOne = false;

            using (var queryBC = AppVALVIVIO.dbService.database.CreateQuery($"select count(*) from PendingDisp where Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID} and (CurrAcc={currAcc} or ShipTo = {currAcc}) "))
            {
                if (queryBC.Read())
                {
                    int BCC = queryBC.GetValueInt32(0).Value;
                    if (BCC > 0)
                    {
                        hasOne = true;
                    }
                }
            }

            return hasOne;
        }

        /// <summary>
        /// Returns true once the local Company table holds any row, whatever the active company.
        /// </summary>
        public bool IsDataExists()
        {
            bool isExists = false;

            using (var queryBC = AppVALVIVIO.dbService.database.CreateQuery($"select Count(*) as LN from Company "))
            {
                if (queryBC.Read())
                {
                    int BCC = queryBC.GetValueInt32(0).Value;
                    if (BCC > 0)
                    {
                        isExists = true;
                    }
                }
            }

            return isExists;
        }

        /// <summary>
        /// Company-scoped existence probe. It asks for at most one CCRule row with LIMIT 1 and
        /// reports whether Read found one, so no count is computed.
        /// </summary>
        public bool HasCurrAccEditTemplate()
        {
            bool isExists = false;

            using (var queryBC = AppVALVIVIO.dbService.database.CreateQuery($"select * from CCRule where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) LIMIT 1  "))
            {
                if (queryBC.Read())
                {                  
                    isExists = true;
                }
            }

            return isExists;
        }
        #endregion

        /// <summary>
        /// Returns the signed-in user. It prefers the first SecurityUser row and falls back to the
        /// login parameters, so it never returns null.
        /// </summary>
        public NSUser GetUser()
        {
            NSUser resp = null;
            // Columns are read by position, so SecurityUser must keep OId, UserName, FirstName,
            // LastName, Phone and EMail as its first six columns. Only the first row is used.
            using (var query = AppVALVIVIO.dbService.database.CreateQuery("select * from SecurityUser"))
            {
                if (query.Read())
                {
                    // The GUID text in column 0 must parse, or new Guid throws. FullName joins
                    // first and last name and upper-cases the last name, so "ann" and "lee" give
                    // "ann LEE".
                    resp = new NSUser()
                    {
                        OId = new Guid(query.GetValueString(0)),
                        UserName = query.GetValueString(1),
                        FirstName = query.GetValueString(2),
                        LastName = query.GetValueString(3),
                        Phone = query.GetValueString(4),
                        EMail = query.GetValueString(5),
                        FullName = query.GetValueString(2) + " " + query.GetValueString(3).ToUpper()
                    };
                }
            }

            // Used when SecurityUser is empty. It builds a minimal user from the LoginParams
            // stored under "LPRMS", with UserName doubling as FullName, and leaves Phone, EMail
            // and the name parts unset.
            if (resp == null)
            {
                resp = new NSUser() { 
                    UserName = (Xamarin.Forms.Application.Current.Properties["LPRMS"] as LoginParams).UserName
                    , OId = (Xamarin.Forms.Application.Current.Properties["LPRMS"] as LoginParams).UserId
                    , FullName = (Xamarin.Forms.Application.Current.Properties["LPRMS"] as LoginParams).UserName
                };
            }
            return resp;
        }

        /// <summary>
        /// Looks up a company by OID with no company scoping and returns null when no row matches.
        /// Columns are read by name.
        /// </summary>
        public NSCompany GetCompany(int OID)
        {
            NSCompany resp = null;
            using (var query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from Company where OID = {0}", OID)))
            {
                if (query.Read())
                {
                    resp = new NSCompany()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Code = query.GetValueString("Code"),
                        Name = query.GetValueString("Name"),
                        
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Branch counterpart of GetCompany. It returns null when no Branch row has the given OID.
        /// </summary>
        public NSBranch GetBranch(int OID)
        {
            NSBranch resp = null;
            using (var query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID, Code, Name from Branch where OID = {0}", OID)))
            {
                if (query.Read())
                {
                    resp = new NSBranch()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Code = query.GetValueString("Code"),
                        Name = query.GetValueString("Name"),

                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the code of the active company's LocalCurrency. It returns an empty string when
        /// no company is selected or when the subquery finds no matching currency.
        /// </summary>
        public string GetLocalCurrencyCode()
        {
            string result = "";
            // This guard means the method can run before a company is chosen; most other methods
            // here cast ACMP without checking it first.
            if ((Xamarin.Forms.Application.Current.Properties["ACMP"] != null))
            {
                using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select cr.Code from Currency cr where cr.OID in (select cm.LocalCurrency from Company cm where cm.OID = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) "))
                {
                    if (query.Read())
                    {
                        result = query.GetValueString(0);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same lookup as GetLocalCurrencyCode but returns the currency OID. The value -1 marks
        /// both "no company selected" and "no currency found".
        /// </summary>
        public int GetLocalCurrencyOID()
        {
            int result = -1;
            if ((Xamarin.Forms.Application.Current.Properties["ACMP"] != null))
            {
                using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select cr.OID from Currency cr where cr.OID in (select cm.LocalCurrency from Company cm where cm.OID = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) "))
                {
                    if (query.Read())
                    {
                        result = query.GetValueInt32(0).Value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the currencies visible to the active company: rows with a null Company are shared
        /// and included alongside the company's own. Code is filled as well as OID and Name.
        /// </summary>
        public List<npIDName> GetCurrencies()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name, Code from Currency where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name"),
                        Code = query.GetValueString("Code"),

                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the ProjectCode with this OID only if it is shared or belongs to the active
        /// company. Otherwise it returns null, even when the OID exists for another company.
        /// </summary>
        public npIDName GetProjectCode(int OID)
        {
            npIDName resp = null;
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from ProjectCode where OID = {OID} and (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                if (query.Read())
                {
                    resp = new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name")
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns every ProjectCode that is shared or owned by the active company, with OID and
        /// Name only.
        /// </summary>
        public List<npIDName> GetProjectCodes()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from ProjectCode where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name"),

                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Single SpecCode lookup with the same company scoping as GetProjectCode. It returns null
        /// when nothing matches and also fills Code.
        /// </summary>
        public npIDName GetSpecCode(int OID)
        {
            npIDName resp = null;
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name, Code from SpecCode where OID = {OID} and (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                if (query.Read())
                {
                    resp = new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name"),
                        Code = query.GetValueString("Code"),
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Filters SpecCode by the enum's integer value and by company scope. Code is not selected,
        /// so it stays unset on the returned items.
        /// </summary>
        public List<npIDName> GetSpecCodes(enumSpecCodeType type)
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from SpecCode where Type = {(int)type} and (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name")
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the CurrAccAddGrp rows of the given integer type that are shared or owned by the
        /// active company.
        /// </summary>
        public List<npIDName> GetCurrAccAddGroups(int type)
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from CurrAccAddGrp where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) and Type = {type}"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name")
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns null when no row matches. Because the loop reassigns resp, the last row wins if
        /// several rows share the OID.
        /// </summary>
        public npIDName GetCurrAccAddGroup(int OID)
        {
            npIDName resp = null;
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from CurrAccAddGrp where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) and OID = {OID}"))
            {
                while (query.Read())
                {
                    resp = new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name")
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Picks one of two disjoint sets of skip reasons. hasLocation true keeps names containing
        /// '#', and false keeps names without '#'.
        /// </summary>
        public List<npIDName> GetSkipReasons(bool hasLocation)
        {
            List<npIDName> resp = new List<npIDName>();
            // The Company filter and the '#' condition are joined with AND, so the result is the
            // scoped rows of that one set.
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from SkipReason where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) {(hasLocation ? " and Name like '%#%' " : " and Not Name like '%#%'") }"))
            {
                while (query.Read())
                {
                    // '@' is a marker inside Name. It is removed from the displayed Name and
                    // turned into ExName "1", with "0" when it is absent. For example, "Closed@
                    // #2" gives Name "Closed #2" and ExName "1"; the '#' is kept.
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name").Replace("@", ""),
                        ExName = (query.GetValueString("Name").Contains("@") ? "1" : "0"),
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the ExpenseDef rows that are shared or owned by the active company.
        /// </summary>
        public List<npIDName> GetExpanseDefs()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from ExpenseDef where  (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name")
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns every region in company scope, using the same '@'-to-ExName convention as
        /// GetSkipReasons.
        /// </summary>
        public List<npIDName> GetRegions()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from RegionDef where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Name = query.GetValueString("Name").Replace("@", ""),
                        ExName = (query.GetValueString("Name").Contains("@") ? "1" : "0"),
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the regions whose Code starts with the district code and a dash. With
        /// districtCode "34", "34-01" matches but "340-1" and "34" do not.
        /// </summary>
        public List<npIDName> GetRegions(string districtCode)
        {
            List<npIDName> resp = new List<npIDName>();
            // Single quotes in districtCode are doubled so they stay inside the SQL literal. A
            // null districtCode becomes an empty string, which leaves the pattern '-%'.
            string qry = $"select OID, Name, Code from RegionDef where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) and Code like '{districtCode?.Replace("'", "''")}-%'";
            using (var query = AppVALVIVIO.dbService.database.CreateQuery(qry))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32("OID").Value,
                        Code = query.GetValueString("Code"),
                        Name = query.GetValueString("Name").Replace("@", ""),
                        ExName = (query.GetValueString("Name").Contains("@") ? "1" : "0"),
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the return reasons in company scope and reads the columns by position in the
        /// order of the SELECT. IsSalable must be non-null for .Value to succeed.
        /// </summary>
        public List<NSReturnReason> GetReturnReasons()
        {
            List<NSReturnReason> resp = new List<NSReturnReason>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Code, Name, IsSalable from ReturnReason where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                while (query.Read())
                {
                    resp.Add(new NSReturnReason()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Code = query.GetValueString(1),
                        Name = query.GetValueString(2),
                        IsSalable = query.GetValueBool(3).Value
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Looks up a reason by OID without company scoping. When nothing matches it returns an
        /// empty NSReturnReason rather than null, so callers should check the fields, not null.
        /// </summary>
        public NSReturnReason GetReturnReason(int OID)
        {
            NSReturnReason resp = new NSReturnReason();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Code, Name, IsSalable from ReturnReason where OID = {OID} "))
            {
                while (query.Read())
                {
                    resp = new NSReturnReason()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Code = query.GetValueString(1),
                        Name = query.GetValueString(2),
                        IsSalable = query.GetValueBool(3).Value
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Same as the OID overload but matches on Code, with single quotes doubled. It also
        /// returns an empty object when no row is found, and the last row wins when Code is
        /// duplicated.
        /// </summary>
        public NSReturnReason GetReturnReason(string code)
        {
            NSReturnReason resp = new NSReturnReason();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Code, Name, IsSalable from ReturnReason where Code = '{code?.Replace("'", "''")}' "))
            {
                while (query.Read())
                {
                    resp = new NSReturnReason()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Code = query.GetValueString(1),
                        Name = query.GetValueString(2),
                        IsSalable = query.GetValueBool(3).Value
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Uses the cached NSAdditionalField list under "ADDFDTYPE" instead of querying the
        /// database. The OID must be in that list; otherwise Find yields null and reading
        /// DataTypeInt fails.
        /// </summary>
        public int GetAddGrpDataType(int OID)
        {
            return (Xamarin.Forms.Application.Current.Properties["ADDFDTYPE"] as List<NSAdditionalField>).Find(x => x.OID == OID).DataTypeInt;
        }

        /// <summary>
        /// Loads every AddFields row as an OID/DataType pair, with no company scoping. This is the
        /// list shape that GetAddGrpDataType expects to find under "ADDFDTYPE".
        /// </summary>
        public List<NSAdditionalField> GetAddGrpDataTypes()
        {
            List<NSAdditionalField> resp = new List<NSAdditionalField>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, DataType from AddFields"))
            {
                while (query.Read())
                {
                    resp.Add(new NSAdditionalField()
                    {
                        OID = query.GetValueInt32(0).Value,
                        DataTypeInt = query.GetValueInt32(1).Value
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the CancelReason rows that are shared or owned by the active company.
        /// </summary>
        public List<npIDName> GetCancelReasons()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from CancelReason where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID})"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Name = query.GetValueString(1),
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the skip reason recorded for this account in the active company. The Reason
        /// column goes into OID and Description into Name. It returns null when none is recorded,
        /// and the last row wins if there are several.
        /// </summary>
        public npIDName GetVisitSkipReason(int currAcc)
        {
            npIDName resp = null;
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select Reason, Description from ESkipReason where CurrAcc = {currAcc} and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID} "))
            {
                while (query.Read())
                {
                    resp = new npIDName()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Name = query.GetValueString(1),
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Unlike the company-scoped lists above, Company must match exactly, so banks with a null
        /// Company are left out.
        /// </summary>
        public List<npIDName> GetBanks()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from Bank where Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}"))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Name = query.GetValueString(1),
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Keeps only plans whose name does not start with '@'; GetCreditCardPlansForBank returns
        /// the complementary set. Company must match exactly.
        /// </summary>
        public List<npIDName> GetCreditCardPlans()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from CreditCardPlan where Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID} and not Name Like '@%'  "))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Name = query.GetValueString(1),
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Returns the plans whose name starts with '@'. The names are returned unchanged, so the
        /// '@' prefix is still in Name.
        /// </summary>
        public List<npIDName> GetCreditCardPlansForBank()
        {
            List<npIDName> resp = new List<npIDName>();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from CreditCardPlan where Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID} and  Name Like '@%'  "))
            {
                while (query.Read())
                {
                    resp.Add(new npIDName()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Name = query.GetValueString(1),
                    });
                }
            }
            return resp;
        }

        /// <summary>
        /// Matches a plan by Code within the active company, with quotes doubled. It returns null
        /// when there is no match, and unlike the two list methods it does not filter on '@'.
        /// </summary>
        public npIDName GetCreditCardPlanByCode(string code)
        {
            npIDName resp = null;
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Name from CreditCardPlan where Code = '{code?.Replace("'", "''")}' and Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}"))
            {
                while (query.Read())
                {
                    resp = new npIDName()
                    {
                        OID = query.GetValueInt32(0).Value,
                        Name = query.GetValueString(1),
                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Builds a comma-separated list of PrdList OIDs of the given type that are assigned to the
        /// account and enabled for the active branch ("ABCH"). The result is meant for splicing
        /// into another SQL text.
        /// </summary>
        public string GetCurrAccListingOIDs(NSCurrAcc currAcc, int type)
        {
            string result = "";
            int distributorMainCust = -1;
            // -1 marks "no distributor main customer". The fallback query below runs only when
            // this value has been replaced by a real account OID.
            if (currAcc.DistributorMainCustomer.HasValue)
            {
                distributorMainCust = currAcc.DistributorMainCustomer.Value;
            }

            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select DISTINCT PrdList from PrdListCurrAccs pc, PrdList pl " +
            $" where pc.CurrAcc = {currAcc.OID}" +
            $"    and pl.OID = pc.PrdList" +
            $"    and pl.Type = {type}" +
            $"   and EXISTS(select * from PrdListBranches pb where pb.PrdList = pc.PrdList and pb.Branch = {(Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID}) "))
            {
                // Each OID is followed by a comma, so after lists 5 and 8 the string reads "5,8,".
                while (query.Read())
                {
                    result += query.GetValueInt32(0).ToString() + ",";
                }
            }

            // The distributor's main customer is used only when the account itself produced no
            // lists. If the account has any, the main customer's lists are not added.
            if (distributorMainCust != -1 && result == "")
            {
                using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select DISTINCT PrdList from PrdListCurrAccs pc, PrdList pl " +
                $" where pc.CurrAcc = {distributorMainCust}" +
                $"    and pl.OID = pc.PrdList" +
                $"    and pl.Type = {type}" +
                $"   and EXISTS(select * from PrdListBranches pb where pb.PrdList = pc.PrdList and pb.Branch = {(Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID}) "))
                {
                    while (query.Read())
                    {
                        result += query.GetValueInt32(0).ToString() + ",";
                    }
                }
            }

            // Appending "-1" removes the trailing comma, so "5,8," becomes "5,8,-1". An empty
            // result stays "", so callers must handle an empty list separately.
            if (result != "")
            {
                result += "-1";
            }
            return result;
        }


        /// <summary>
        /// Country keys are strings, so the OID is quoted with single quotes doubled and returned
        /// in OIDStr. It returns an empty npIDName rather than null when no row is found.
        /// </summary>
        public npIDName GetCountry(string OID)
        {
            npIDName resp = new npIDName();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Code, Name from Country where OID = '{OID?.Replace("'", "''")}'"))
            {
                while (query.Read())
                {
                    resp = new npIDName()
                    {
                        OIDStr = query.GetValueString(0),
                        Code = query.GetValueString(1),
                        Name = query.GetValueString(2),

                    };
                }
            }
            return resp;
        }

        /// <summary>
        /// Same as GetCountry but reads the Province table. It also returns an empty npIDName on no
        /// match, and the last row wins if the OID repeats.
        /// </summary>
        public npIDName GetProvince(string OID)
        {
            npIDName resp = new npIDName();
            using (var query = AppVALVIVIO.dbService.database.CreateQuery($"select OID, Code, Name from Province where OID = '{OID?.Replace("'", "''")}'"))
            {
                while (query.Read())
                {
                    resp = new npIDName()
                    {
                        OIDStr = query.GetValueString(0),
                        Code = query.GetValueString(1),
                        Name = query.GetValueString(2),

                    };
                }
            }
            return resp;
        }
    }
}
