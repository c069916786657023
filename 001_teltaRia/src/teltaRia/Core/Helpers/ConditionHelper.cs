/*
 * Static helpers that read pricing, discount, optional-campaign and slip-parsing rules from the
 * local database through AppVALVIVIO.dbService and test them against a product slip and its lines.
 * Most methods build one SQL query with string.Format, read it with an IDbQuery inside a using
 * block, and map each row into SlipCriteria, DiscountLevel, DiscountLevelGiven, CustomGroupItem or
 * similar objects. Several first look for lists held in Application.Current.Properties (PCUSG, DL,
 * DLC, DLG, PRDPRC) and filter those instead of querying. Company and branch filters read the
 * NSCompany under ACMP and the NSBranch under ABCH from the same dictionary, so those entries must
 * be set before such queries run. The evaluation methods chain: GetProductCriteriaAmount sums the
 * slip lines matching a product criterion, CheckAmountCriteria compares that sum with a threshold,
 * the custom-group checks call back into both, and IsSlipFit gates price groups and slip-parsing
 * rules on slip-level criteria.
 */
using Acr.UserDialogs;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using teltaRia.Core.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using mobileNSCoreLib.Utils.Helpers;

namespace teltaRia.Core.Helpers {
    /// <summary>
    /// Holds no state of its own; every member is static, and the only things shared between calls
    /// are the database service and the entries in Application.Current.Properties.
    /// </summary>
    public class ConditionHelper {
        /// <summary>
        /// Depth-first search of a category tree. The source node is tested first, then each child
        /// in order, descending into a child's whole subtree before moving on to the next sibling.
        /// Returns the first node whose OID matches, or null when the subtree has none. Children is
        /// enumerated without a null check, so every node reached must carry a non-null Children
        /// list, even an empty one.
        /// </summary>
        public static npCategory FindnpCategory(npCategory source, int OID) {
            if (source.OID == OID) return source;
            foreach (npCategory child in source.Children) {
                if (child.OID == OID) return child;
                npCategory ret = FindnpCategory(child, OID);
                if (ret != null) return ret;
            }
            // Null tells the caller one level up that this subtree has no match, so its loop goes
            // on to the next sibling.
            return null;
        }

        /// <summary>
        /// Loads every ProductCGI row in one pass. Unlike GetProductCustomGroupItems it fills GOID
        /// from the CustomGroup column, which is the field the PCUSG lookup filters on, so this
        /// list can be split per group without further queries. Type is converted with
        /// Enum.ToObject. ObjectOID, CustomGroup and Amount are unwrapped with .Value, so those
        /// columns are expected to hold values on every row.
        /// </summary>
        public static List<CustomGroupItem> GetProductCustomGroupItemsMem() {
            List<CustomGroupItem> ret = new List<CustomGroupItem>();

            string sql = string.Format(@"select Type, ObjectOID, BoolVal, IntegerVal, DoubleVal, DateTimeVal, StringVal, ObjVal, Amount,CustomGroup " +
                                          "from ProductCGI");
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    ret.Add(new CustomGroupItem() {
                        GOID = dr.GetValueInt32(9).Value,
                        Type = (enumDiscountMasterType)Enum.ToObject(typeof(enumDiscountMasterType), dr.GetValueInt32(0)),
                        ObjectOID = dr.GetValueInt32(1).Value,
                        BoolValue = dr.GetValueBool(2),
                        IntegerValue = dr.GetValueInt32(3),
                        DoubleValue = dr.GetValueDouble(4),
                        DateTimeValue = null,
                        StringValue = dr.GetValueString(6),
                        ItemValue = dr.GetValueInt32(7),
                        Amount = (double)dr.GetValueDouble(8).Value
                    });
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the items of one custom group. When a list is stored under PCUSG it is filtered
        /// by GOID and returned without touching the database; otherwise only that group's rows are
        /// queried. Items built on the query path leave GOID at its default, and none of the
        /// methods in this class that call this one read GOID.
        /// </summary>
        public static List<CustomGroupItem> GetProductCustomGroupItems(int OID) {
            List<CustomGroupItem> ret = new List<CustomGroupItem>();
            // The stored list must hold the items of every group: a group missing from it yields
            // an empty list here rather than a database read.
            if (Application.Current.Properties["PCUSG"] != null)
                return (Application.Current.Properties["PCUSG"] as List<CustomGroupItem>).FindAll(o => o.GOID == OID);
            string sql = string.Format(@"select Type, ObjectOID, BoolVal, IntegerVal, DoubleVal, DateTimeVal, StringVal, ObjVal, Amount " +
                                          "from ProductCGI where CustomGroup = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    ret.Add(new CustomGroupItem() {
                        Type = (enumDiscountMasterType)Enum.ToObject(typeof(enumDiscountMasterType), dr.GetValueInt32(0)),
                        ObjectOID = dr.GetValueInt32(1).Value,
                        BoolValue = dr.GetValueBool(2),
                        IntegerValue = dr.GetValueInt32(3),
                        DoubleValue = dr.GetValueDouble(4),
                        DateTimeValue = null,
                        StringValue = dr.GetValueString(6),
                        ItemValue = dr.GetValueInt32(7),
                        Amount = (double)dr.GetValueDouble(8).Value
                    });
                }
            }
            return ret;
        }
        /// <summary>
        /// True when ProductAttachedSpecs links the product to the specification. count(*) always
        /// produces one row, so Read succeeds even when nothing matches and the counted value
        /// decides the result.
        /// </summary>
        public static bool IsProductHasSpecification(int product, int productSpec) {
            bool result = false;
            string sql = string.Format("select count(*) from ProductAttachedSpecs where Product = {0} and ProductSpec = {1}", product, productSpec);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                if (dr.Read()) {
                    if (dr.GetValueInt32(0).Value > 0)
                        result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Compares one product's stored additional-field value with the candidate matching dtype.
        /// Only the first PrdAFV row for the product and field is read. dtype picks which parameter
        /// and which column are compared; the other parameters are ignored. The comparisons are on
        /// nullable values, so a null candidate equals a null read from the column. No row, or a
        /// dtype outside the six handled enumDataType values, gives false. Example: dtype
        /// IntegerValue, integerValue 3 and a stored IntegerValue of 3 give true even when
        /// boolValue or stringValue differ from what is stored.
        /// </summary>
        public static bool IsProductHasAddFieldValue(int product, int additionalField, bool? boolValue, int? integerValue, double? doubleValue, DateTime? dateTimeValue, string stringValue, int? itemValue, int dtype) {
            bool result = false;
            string sql = string.Format("select BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue from PrdAFV where Product = {0} and AdditionalField = {1}", product, additionalField);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                if (dr.Read()) {
                    if (dtype == enumDataType.BoolValue) {
                        if (boolValue == dr.GetValueBool(0)) {
                            result = true;
                        }
                    }
                    else {
                        if (dtype == enumDataType.IntegerValue) {
                            if (integerValue == dr.GetValueInt32(1)) {
                                result = true;
                            }
                        }
                        else {
                            if (dtype == enumDataType.DoubleValue) {
                                if (doubleValue == dr.GetValueDouble(2)) {
                                    result = true;
                                }
                            }
                            else {
                                if (dtype == enumDataType.StringValue) {
                                    if (stringValue == dr.GetValueString(4)) {
                                        result = true;
                                    }
                                }
                                else {
                                    if (dtype == enumDataType.DateTimeValue) {
                                        // DateTime equality is exact, time part included, so a
                                        // value that differs only in its time does not match.
                                        if (dateTimeValue == dr.GetValueDateTime(3)) {
                                            result = true;
                                        }
                                    }
                                    else {
                                        if (dtype == enumDataType.ItemValue) {
                                            if (itemValue == dr.GetValueInt32(5)) {
                                                result = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Same test as the database overload, but against the values already attached to the slip
        /// line. The entry for additionalField is found in pTransaction.AddFieldValues, and that
        /// entry's own DataType decides how both sides are cast. value must be boxed as that type
        /// or be null; a boxed value of another type makes the unboxing cast throw, the catch
        /// absorbs it, and the method returns false. A line with no entry for the field also
        /// returns false.
        /// </summary>
        public static bool IsProductHasAddFieldValue(NSProductTransaction pTransaction, int additionalField, object value) {
            bool result = false;
            NSProductItemAddFieldValues addFRow = pTransaction.AddFieldValues.Find(x => x.AdditionalField == additionalField);
            try
            {
                if (addFRow != null)
                {
                    if (addFRow.DataType == enumDataType.BoolValue)
                    {
                        // Both sides are nullable, so a null value equals an entry whose Value is
                        // null.
                        if ((bool?)value == (addFRow.Value != null ? (bool?)addFRow.Value : null))
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        if (addFRow.DataType == enumDataType.IntegerValue)
                        {
                            if ((int?)value == (addFRow.Value != null ? (int?)addFRow.Value : null))
                            {
                                result = true;
                            }
                        }
                        else
                        {
                            if (addFRow.DataType == enumDataType.DoubleValue)
                            {
                                if ((double?)value == (addFRow.Value != null ? (double?)addFRow.Value : null))
                                {
                                    result = true;
                                }

                            }
                            else
                            {
                                if (addFRow.DataType == enumDataType.StringValue)
                                {
                                    if ((string)value == (string)addFRow.Value)
                                    {
                                        result = true;
                                    }
                                }
                                else
                                {
                                    // The DateTime and ItemValue tests are two separate ifs rather
                                    // than an else chain, but they test different DataType values,
                                    // so at most one of them can set result.
                                    if (addFRow.DataType == enumDataType.DateTimeValue && (DateTime?)value == (addFRow.Value != null ? (DateTime?)addFRow.Value : null))
                                    {
                                        result = true;
                                    }
                                    if (addFRow.DataType == enumDataType.ItemValue)
                                    {
                                        if ((int?)value == (addFRow.Value != null ? (int?)addFRow.Value : null))
                                        {
                                            result = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string perr = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// True when ProdCatList has a row linking the product to that category; LIMIT 1 keeps the
        /// query to an existence check. Only rows whose Category equals the argument are tested.
        /// </summary>
        public static bool IsProductCategoryIn(int product, int category) {
            bool result = false;
            string sql = string.Format("select Product from ProdCatList where Product = {0} and Category = {1} LIMIT 1", product, category);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                if (dr.Read()) {
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Same existence check as IsProductCategoryIn, against the alternative-category table
        /// ProdAltCatList.
        /// </summary>
        public static bool IsProductAltCategoryIn(int product, int category) {
            bool result = false;
            string sql = string.Format("select Product from ProdAltCatList where Product = {0} and Category = {1} LIMIT 1", product, category);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                if (dr.Read()) {
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Product OIDs linked to a category, limited to products with no company or with the OID
        /// of the NSCompany stored under ACMP. DISTINCT removes duplicates that repeated
        /// ProdCatList rows would produce through the join. An empty list comes back when nothing
        /// matches; a missing ACMP entry throws on .OID before any query runs.
        /// </summary>
        public static List<int> GetCategoryProducts(int category) {
            List<int> result = new List<int>();

            string sql = string.Format("select DISTINCT d.Product from ProdCatList d, Product p where p.OID = d.Product and d.Category = {0} and (p.Company is null or p.Company = {1})", category, (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(dr.GetValueInt32(0).Value);
                }
            }
            return result;
        }
        /// <summary>
        /// Same listing and company filter as GetCategoryProducts, driven by ProdAltCatList.
        /// </summary>
        public static List<int> GetAltCategoryProducts(int category) {
            List<int> result = new List<int>();

            string sql = string.Format("select DISTINCT d.Product from ProdAltCatList d, Product p where p.OID = d.Product and d.Category = {0} and (p.Company is null or p.Company = {1})", category, (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(dr.GetValueInt32(0).Value);
                }
            }
            return result;
        }
        /// <summary>
        /// Same listing and company filter, driven by the specification links in
        /// ProductAttachedSpecs.
        /// </summary>
        public static List<int> GetSpecificationProducts(int spec) {
            List<int> result = new List<int>();
            string sql = string.Format("select DISTINCT d.Product from ProductAttachedSpecs d, Product p where p.OID = d.Product and  d.ProductSpec = {0} and (p.Company is null or p.Company = {1})", spec, (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(dr.GetValueInt32(0).Value);
                }
            }
            return result;
        }
        /// <summary>
        /// Selects from Product alone, comparing its AddGrp1 column, with the same company filter
        /// as the category variants.
        /// </summary>
        public static List<int> GetAddGroup1Products(int addGrp1) {
            List<int> result = new List<int>();
            string sql = string.Format("select p.OID from Product p where p.AddGrp1 = {0} and (p.Company is null or p.Company = {1})", addGrp1, (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(dr.GetValueInt32(0).Value);
                }
            }
            return result;
        }
        /// <summary>
        /// Same as GetAddGroup1Products but comparing the AddGrp2 column.
        /// </summary>
        public static List<int> GetAddGroup2Products(int addGrp2) {
            List<int> result = new List<int>();
            string sql = string.Format("select p.OID from Product p where p.AddGrp2 = {0} and (p.Company is null or p.Company = {1})", addGrp2, (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(dr.GetValueInt32(0).Value);
                }
            }
            return result;
        }
        /// <summary>
        /// Lists products whose stored value for additionalField equals value. The field's data
        /// type comes from odService.GetAddGrpDataType and chooses which PrdAFV column is compared.
        /// value must be boxed as that type, because the as operator turns a mismatched type into
        /// null, and null then equals rows whose column is null. A null value returns an empty list
        /// without any query. Example: a field of type StringValue with value "A" keeps only rows
        /// whose StringValue is "A".
        /// </summary>
        public static List<int> GetAddFieldProducts(int additionalField, object value) {
            List<int> result = new List<int>();

            if (value != null) {
                int dataType = AppVALVIVIO.odService.GetAddGrpDataType(additionalField);

                string sql = string.Format("select DISTINCT d.Product, d.BoolValue, d.IntegerValue, d.DoubleValue, d.DateTimeValue, d.StringValue, d.ItemValue from PrdAFV d, Product p where p.OID = d.Product and d.AdditionalField = {0} and (p.Company is null or p.Company = {1})", additionalField, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                    while (dr.Read()) {
                        bool add = false;
                        if (dataType == enumDataType.BoolValue) {
                            if (value as bool? == dr.GetValueBool(1)) {
                                add = true;
                            }
                        }
                        else {
                            if (dataType == enumDataType.IntegerValue) {
                                if (value as int? == dr.GetValueInt32(2)) {
                                    add = true;
                                }
                            }
                            else {
                                if (dataType == enumDataType.DoubleValue) {
                                    if (value as double? == dr.GetValueDouble(3)) {
                                        add = true;
                                    }
                                }
                                else {
                                    if (dataType == enumDataType.StringValue) {
                                        if (value as string == dr.GetValueString(5)) {
                                            add = true;
                                        }
                                    }
                                    else {
                                        if (dataType == enumDataType.DateTimeValue) {
                                            if (value as DateTime? == dr.GetValueDateTime(4)) {
                                                add = true;
                                            }
                                        }
                                        else {
                                            if (dataType == enumDataType.ItemValue) {
                                                if (value as int? == dr.GetValueInt32(6)) {
                                                    add = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Rows whose column did not match leave add false and contribute nothing;
                        // the product OID is read only for matching rows.
                        if (add) {
                            result.Add(dr.GetValueInt32(0).Value);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Tests a slip against slip-level criteria. Criteria of one type are alternatives, so any
        /// single match passes that type, and every type present must pass, checked in the order
        /// project code, special code 1, special code 2, due day, slip type. Types with no criteria
        /// are not checked and an empty list passes. Example: criteria Project 5, Project 7 and
        /// SlipType 2 on a slip with project 7 and type 3: the project group passes, the slip-type
        /// group finds no match, so the result is false.
        /// </summary>
        public static bool IsSlipFit(List<SlipCriteria> slipCriterias, NSProductSlip slip) {
            if (slipCriterias.Count == 0) return true;
            bool projectLine = false, specCode1Line = false, specCode2Line = false, dueDayLine = false, slipTypeLine = false;

            // criteriasResult carries over from group to group. It is reset to false only when the
            // first criterion of a group is met, so a type with no criteria leaves the true from
            // the previous group in place.
            bool criteriasResult = true;

            foreach (SlipCriteria crit in slipCriterias) {
                if (crit.Type == enumDiscountSlipType.ProjectCode) {
                    // The first criterion of this type marks the group as failing until some
                    // criterion of the same type matches and breaks out.
                    if (projectLine == false) {
                        criteriasResult = false;
                    }
                    projectLine = true;
                    int slipPrj = -1;
                    // A slip without a project code is compared as -1, so it matches only a
                    // criterion whose ObjectOID is -1; the special codes below follow the same
                    // rule.
                    if (slip.ProjectCode.HasValue) slipPrj = slip.ProjectCode.Value;
                    if (slipPrj == crit.ObjectOID) {
                        criteriasResult = true;
                        break;
                    }
                }
            }
            // A failed group ends the check at once, without looking at the later types.
            if (projectLine && criteriasResult == false) {
                return false;
            }

            foreach (SlipCriteria crit in slipCriterias) {
                if (crit.Type == enumDiscountSlipType.SpecialCode1) {
                    if (specCode1Line == false) {
                        criteriasResult = false;
                    }
                    specCode1Line = true;
                    int spc1 = -1;
                    if (slip.SpecCode1.HasValue) spc1 = slip.SpecCode1.Value;
                    if (spc1 == crit.ObjectOID) {
                        criteriasResult = true;
                        break;
                    }
                }
            }
            if (specCode1Line && criteriasResult == false) {
                return false;
            }

            foreach (SlipCriteria crit in slipCriterias) {
                if (crit.Type == enumDiscountSlipType.SpecialCode2) {
                    if (specCode2Line == false) {
                        criteriasResult = false;
                    }
                    specCode2Line = true;
                    int spc2 = -1;
                    if (slip.SpecCode2.HasValue) spc2 = slip.SpecCode2.Value;
                    if (spc2 == crit.ObjectOID) {
                        criteriasResult = true;
                        break;
                    }
                }
            }
            if (specCode2Line && criteriasResult == false) {
                return false;
            }

            foreach (SlipCriteria crit in slipCriterias) {
                if (crit.Type == enumDiscountSlipType.DueDay) {
                    if (dueDayLine == false) {
                        criteriasResult = false;
                    }
                    dueDayLine = true;
                    // Due-day criteria pass when the slip's DueDay is at least the criterion's
                    // ObjectOID; a criterion of 30 passes a slip with DueDay 45 and fails one with
                    // 15.
                    if (crit.ObjectOID <= slip.DueDay) {
                        criteriasResult = true;
                        break;
                    }
                }
            }
            if (dueDayLine && criteriasResult == false) {
                return false;
            }
            foreach (SlipCriteria crit in slipCriterias) {
                if (crit.Type == enumDiscountSlipType.SlipType) {
                    if (slipTypeLine == false) {
                        criteriasResult = false;
                    }
                    slipTypeLine = true;
                    if ((int)slip.Type == crit.ObjectOID) {
                        criteriasResult = true;
                        break;
                    }
                }
            }
            // The slip-type group is tested last, so its outcome, or the true left by the earlier
            // groups when there is no slip-type criterion, is the result. Criteria of types not
            // handled here, such as Discountless, never affect it.
            return criteriasResult;
        }

        /// <summary>
        /// True when any criterion has the Discountless type; an empty list gives false. IsSlipFit
        /// never tests this type, so such a criterion marks a price entry without restricting which
        /// slips it fits.
        /// </summary>
        public static bool IsDiscountless(List<SlipCriteria> slipCriterias) {
            if (slipCriterias.Count == 0) return false;
          
            foreach (SlipCriteria crit in slipCriterias) {
                if (crit.Type == enumDiscountSlipType.Discountless) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Slip criteria of one PriceGroupEntry. When hasCriteria is false no query runs, and the
        /// empty list makes IsSlipFit pass; GetProductPrice passes the negation of the entry's
        /// IsAllSlips flag here.
        /// </summary>
        public static List<SlipCriteria> GetPriceSlipCriterias(int OID, bool hasCriteria) {
            List<SlipCriteria> result = new List<SlipCriteria>();
            if (hasCriteria == false) return result;

            string sql = string.Format("select Type, ObjectOID from PGESlips where Entry = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new SlipCriteria() { Type = (enumDiscountSlipType)Enum.ToObject(typeof(enumDiscountSlipType), dr.GetValueInt32(0)), ObjectOID = dr.GetValueInt32(1).Value });
                }
            }

            return result;
        }

        /// <summary>
        /// Loads every ProductPrice row. All seven columns are unwrapped with .Value, so rows are
        /// expected to have them filled. The entries carry the Product and Unit fields that
        /// GetProductPrice searches when it finds a list under PRDPRC; VAT, ConQty and the other
        /// fields stay at their defaults.
        /// </summary>
        public static List<ProductPriceAndVAT> GetProductPrices() {
            List<ProductPriceAndVAT> result = new List<ProductPriceAndVAT>();

            string sql = string.Format("select Price, IsVATInc, Unit, Product, OptPrice1, OptPrice2, OptPrice3 from ProductPrice ");
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new ProductPriceAndVAT() {
                        Price = dr.GetValueDouble(0).Value,
                        IsVATInc = dr.GetValueBool(1).Value,
                        Unit = dr.GetValueInt32(2).Value,
                        Product = dr.GetValueInt32(3).Value,
                        OptPrice1 = dr.GetValueDouble(4).Value,
                        OptPrice2 = dr.GetValueDouble(5).Value,
                        OptPrice3 = dr.GetValueDouble(6).Value
                    });
                }
            }
            return result;
        }
        /// <summary>
        /// True when PriceGroupEntry holds at least one row; no filter is applied.
        /// </summary>
        public static bool HasPriceEntry() {
            bool result = false;
            string sql = string.Format("select * from PriceGroupEntry LIMIT 1 ");
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                if (dr.Read()) {
                    result = true;
                }
            }
            return result;
        }
        /// <summary>
        /// Finds a unit price for a slip line by falling through sources until one gives a non-zero
        /// price: price-group entries in the line's unit, then in the price unit ePriceUnit; the
        /// PRDPRC list in both units; then ProductPrice rows in both units. A price found in the
        /// price unit sets ret.Unit, and the last step converts it to the line's unit. A price of 0
        /// means nothing found, so a stored 0 counts as missing and lets the next source answer.
        /// VAT always comes from the line, and IsVATInc stays false when no source answers.
        /// </summary>
        public static ProductPriceAndVAT GetProductPrice(NSProductTransaction tr, NSProductSlip slip) {
            ProductPriceAndVAT ret = new ProductPriceAndVAT();
            ret.Price = 0;
            ret.VAT = tr.VAT;
            ret.IsVATInc = false;

            string sql;

            // Price groups are consulted only when there is a slip; with a null slip the method
            // goes straight to the PRDPRC and ProductPrice fallbacks.
            if (slip != null) {
                // cnvQty converts the line quantity through the line unit (Quantity * Denominator
                // / Numerator) and, when the line has a sales unit, back through it (/ Denominator
                // * Numerator); it is then compared with each entry's MinQty. Example: Quantity 2
                // in a unit with Numerator 1 and Denominator 12 gives 24, and a sales unit with
                // Numerator 1 and Denominator 6 turns that into 4.
                double cnvQty = tr.Quantity * tr.Unit.Denominator / tr.Unit.Numerator;
                if (tr.eSalesUnit.HasValue) {
                    NSProductUnit su = tr.GetUnitByOID(tr.eSalesUnit.Value);
                    cnvQty = cnvQty / su.Denominator * su.Numerator;
                }
                else {
                    cnvQty = cnvQty / 1.0f * 1;
                }
                // A quantity of 0 is treated as 1, so entries with a MinQty of 1 or less can still
                // apply to a line whose quantity is 0.
                if (cnvQty == 0) cnvQty = 1;

                int? productPriceCompany = null;
                // Price groups need a current account on the slip and a true HASPRCENTRY entry;
                // Convert.ToBoolean turns a null entry into false, which skips this whole block.
                if (slip.CurrAcc != null && Convert.ToBoolean(Application.Current.Properties["HASPRCENTRY"])) {
                    // Entries qualify when they belong to no company or the ACMP company, are
                    // listed for the ABCH branch, and either apply to all current accounts or list
                    // the slip's account. The ordering makes the loop try higher ObjectRecordType
                    // first, then higher Priority, then larger MinQty, so the first row that fits
                    // wins.
                    sql = string.Format(@"select it.Price, it.IsVATInc, pg.OID, pg.IsAllSlips, it.MinQty, pg.Company 
                            from PGEItems it, PriceGroupEntry pg  
                            where it.Product = {0} and it.Unit = {1} 
                              and pg.OID = it.Entry 
                              and (pg.Company is null or pg.Company = {2}) 
                            
                              and pg.OID in (select b.Entry from PGEBranches b where b.Entry = pg.OID and b.Branch = {3} ) 
                              and (pg.IsAllCurrAccs = 1 or pg.OID in (select Entry from PGECurrAccs c where c.Entry = pg.OID and c.CurrAcc = {4} ))
                            order by pg.ObjectRecordType desc, pg.Priority desc, it.MinQty desc ",
                                tr.Product, tr.Unit.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID,
                                (Application.Current.Properties["ABCH"] as NSBranch).OID,
                                slip.CurrAcc.OID);
                    using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                        while (dr.Read()) {
                            double minQty = dr.GetValueDouble(4).Value;

                            // ConQty and ConPrice are overwritten by every row with a positive
                            // MinQty read before the loop stops, so they end up holding the last
                            // such row reached, whether or not the quantity met its MinQty.
                            if (minQty > 0) {
                                ret.ConQty = minQty;
                                ret.ConPrice = dr.GetValueDouble(0).Value;
                            }
                            // A row applies only when the converted quantity reaches its MinQty
                            // and the slip passes the entry's slip criteria; entries flagged
                            // IsAllSlips skip the criteria query. Example: rows with MinQty 10 and
                            // 0 in that order and cnvQty 4: the first is skipped, the second is
                            // taken if its criteria fit.
                            if (cnvQty >= minQty) {
                                int OID = dr.GetValueInt32(2).Value;
                                List<SlipCriteria> priceSlipCriterias = ConditionHelper.GetPriceSlipCriterias(OID, !dr.GetValueBool(3).Value);
                                if (ConditionHelper.IsSlipFit(priceSlipCriterias, slip)) {
                                    ret.Price = dr.GetValueDouble(0).Value;
                                    ret.IsVATInc = dr.GetValueBool(1).Value;
                                    ret.Discountless = ConditionHelper.IsDiscountless(priceSlipCriterias);
                                    // The winning entry's company is kept for the company check
                                    // that follows.
                                    productPriceCompany = dr.GetValueInt32(5);
                                    break;
                                }
                            }
                        }
                    }

                    // Return slip types keep whatever price was found. For all other types, a
                    // price from a company-bound entry is dropped, along with Unit and
                    // Discountless, when the product itself has no company, unless parameter P0402
                    // is set; the next sources then get their turn.
                    if (slip.Type != enumSlipType.PurchaseReturnInvoice
                        && slip.Type != enumSlipType.PurchaseReturnWaybill
                        && slip.Type != enumSlipType.SalesReturnDispatch
                        && slip.Type != enumSlipType.SalesReturnInvoice)
                    {
                        if (ret.Price > 0 && AppVALVIVIO.odService.GetProduct(tr.Product).Company == null && productPriceCompany != null && ! ParamHelper.GetBoolParameterValue("P0402")) {
                            ret.Price = 0;
                            ret.Unit = null;
                            ret.Discountless = false;
                        }
                    }

                    // Second price-group search in the price unit, only when the first found
                    // nothing and that unit differs from the line's. productPriceCompany is
                    // cleared first so the company check below sees only an entry from this
                    // search.
                    if (ret.Price == 0) {
                        if (tr.Unit.OID != tr.ePriceUnit) {
                            productPriceCompany = null;
                            sql = string.Format(@"select it.Price, it.IsVATInc, pg.OID, pg.IsAllSlips, it.MinQty, pg.Company 
                            from PGEItems it, PriceGroupEntry pg  
                            where it.Product = {0} and it.Unit = {1} 
                              and pg.OID = it.Entry 
                              and (pg.Company is null or pg.Company = {2}) 
                            
                              and pg.OID in (select b.Entry from PGEBranches b where b.Entry = pg.OID and b.Branch = {3} ) 
                              and (pg.IsAllCurrAccs = 1 or pg.OID in (select Entry from PGECurrAccs c where c.Entry = pg.OID and c.CurrAcc = {4} ))
                            order by pg.ObjectRecordType desc, pg.Priority desc, it.MinQty desc ",
                                    tr.Product, tr.ePriceUnit, (Application.Current.Properties["ACMP"] as NSCompany).OID,
                                    (Application.Current.Properties["ABCH"] as NSBranch).OID,
                                    slip.CurrAcc.OID);
                            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                                while (dr.Read()) {
                                    double minQty = dr.GetValueDouble(4).Value;

                                    if (minQty > 0) {
                                        ret.ConQty = minQty;
                                        ret.ConPrice = dr.GetValueDouble(0).Value;
                                    }
                                    if (cnvQty >= minQty) {
                                        int OID = dr.GetValueInt32(2).Value;
                                        List<SlipCriteria> priceSlipCriterias = ConditionHelper.GetPriceSlipCriterias(OID, !dr.GetValueBool(3).Value);
                                        if (ConditionHelper.IsSlipFit(priceSlipCriterias, slip)) {
                                            ret.Price = dr.GetValueDouble(0).Value;
                                            ret.IsVATInc = dr.GetValueBool(1).Value;
                                            ret.Discountless = ConditionHelper.IsDiscountless(priceSlipCriterias);
                                            // ret.Unit records that this price is per ePriceUnit;
                                            // the conversion at the end of the method depends on
                                            // it being set.
                                            ret.Unit = tr.ePriceUnit;
                                            productPriceCompany = dr.GetValueInt32(5);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Same company check as before, now also covering a price found in the price
                    // unit.
                    if (slip.Type != enumSlipType.PurchaseReturnInvoice
                        && slip.Type != enumSlipType.PurchaseReturnWaybill
                        && slip.Type != enumSlipType.SalesReturnDispatch
                        && slip.Type != enumSlipType.SalesReturnInvoice)
                    {
                        if (ret.Price > 0 && AppVALVIVIO.odService.GetProduct(tr.Product).Company == null && productPriceCompany != null && !ParamHelper.GetBoolParameterValue("P0402")) {
                            ret.Price = 0;
                            ret.Unit = null;
                            ret.Discountless = false;
                        }
                    }

                }
            }

            // When a list is stored under PRDPRC it is searched in the line's unit and then in the
            // price unit, the same order as the database fallbacks below; a hit also copies the
            // three optional prices. This step runs with or without a slip.
            if (Application.Current.Properties["PRDPRC"] != null)
            {
                if (ret.Price == 0) {
                    ProductPriceAndVAT prdPrice = (Application.Current.Properties["PRDPRC"] as List<ProductPriceAndVAT>).Find(o => o.Product == tr.Product && o.Unit == tr.Unit.OID);
                    if (prdPrice != null) {
                        ret.Price = prdPrice.Price;
                        ret.IsVATInc = prdPrice.IsVATInc;
                        ret.OptPrice1 = prdPrice.OptPrice1;
                        ret.OptPrice2 = prdPrice.OptPrice2;
                        ret.OptPrice3 = prdPrice.OptPrice3;
                    }
                }
                if (ret.Price == 0) {
                    ProductPriceAndVAT prdPrice = (Application.Current.Properties["PRDPRC"] as List<ProductPriceAndVAT>).Find(o => o.Product == tr.Product && o.Unit == tr.ePriceUnit);
                    if (prdPrice != null) {
                        ret.Price = prdPrice.Price;
                        ret.IsVATInc = prdPrice.IsVATInc;
                        ret.Unit = tr.ePriceUnit;
                        ret.OptPrice1 = prdPrice.OptPrice1;
                        ret.OptPrice2 = prdPrice.OptPrice2;
                        ret.OptPrice3 = prdPrice.OptPrice3;
                    }
                }
            }

            // Database fallback in the line's unit, reached when nothing above gave a price,
            // including when PRDPRC is set but has no entry for the product; only the first
            // matching row is read.
            if (ret.Price == 0) {
                sql = string.Format("select Price, IsVATInc, OptPrice1, OptPrice2, OptPrice3 from ProductPrice where Product = {0} and Unit = {1}",
                                    tr.Product, tr.Unit.OID);
                using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                    if (dr.Read()) {
                        ret.Price = dr.GetValueDouble(0).Value;
                        ret.IsVATInc = dr.GetValueBool(1).Value;
                        ret.OptPrice1 = dr.GetValueDouble(2).Value;
                        ret.OptPrice2 = dr.GetValueDouble(3).Value;
                        ret.OptPrice3 = dr.GetValueDouble(4).Value;
                    }
                }
            }

            // Last fallback in the price unit; like the other price-unit searches it sets ret.Unit
            // so the price is converted below.
            if (ret.Price == 0) {
                if (tr.Unit.OID != tr.ePriceUnit) {
                    sql = string.Format("select Price, IsVATInc, OptPrice1, OptPrice2, OptPrice3 from ProductPrice where Product = {0} and Unit = {1}",
                                        tr.Product, tr.ePriceUnit);
                    using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                        if (dr.Read()) {
                            ret.Price = dr.GetValueDouble(0).Value;
                            ret.IsVATInc = dr.GetValueBool(1).Value;
                            ret.Unit = tr.ePriceUnit;
                            ret.OptPrice1 = dr.GetValueDouble(2).Value;
                            ret.OptPrice2 = dr.GetValueDouble(3).Value;
                            ret.OptPrice3 = dr.GetValueDouble(4).Value;
                        }
                    }
                }
            }
            
            // Converts a price found in another unit into the line's unit and rounds it to
            // PriceDecimals of the DecimalParameters under DPRM. Example: 120 per a price unit
            // with Numerator 1 and Denominator 12 becomes 120 / 12 * 1 = 10, and for a line unit
            // with Numerator 1 and Denominator 1 it stays 10. ret.Unit must name a unit present in
            // tr.Units, and it keeps that unit's OID after the conversion.
            if (ret.Price > 0 && ret.Unit.HasValue && ret.Unit != tr.Unit.OID) {
                NSProductUnit pu = tr.Units.Find(o => o.OID == ret.Unit);
                double price = ret.Price / pu.Denominator * pu.Numerator;
                ret.Price = global::mobileNSCoreLib.Utils.Helpers.FunctionHelper.Round((float)price * (float)tr.Unit.Denominator / (float)tr.Unit.Numerator, (Application.Current.Properties["DPRM"] as DecimalParameters).PriceDecimals);
            }
            
            return ret;
        }

        /// <summary>
        /// Company of one OC row, or null when the row is missing or its Company is null. Any error
        /// is rethrown as a new Exception carrying only the original message.
        /// </summary>
        public static int? GetOptionalCampaignCompany(int OID) {
            int? ret = null;
            try {
                string sql = string.Format("select d.Company " +
                                                   " from OC d " +
                                                " where OID = {0} ", OID);
                using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                    if (dr.Read()) {
                        ret = dr.GetValueInt32(0);
                    }
                }
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }

            return ret;
        }
        /// <summary>
        /// Reads one optional campaign row by OID into npOptionalCampaign. A missing row leaves the
        /// default-constructed object, so the caller receives an object even for an unknown OID; if
        /// several rows matched, the last one read wins. Style, MaxRepForSlip and MaxRepForCurrAcc
        /// are unwrapped with .Value, so those columns must be filled. Errors are rethrown as a new
        /// Exception with the message only.
        /// </summary>
        public static npOptionalCampaign GetOptionalCampaign(int OID) {
            npOptionalCampaign ret = new npOptionalCampaign();
            try {
                string sql = string.Format("select d.OID, d.ObjectRecordType, d.DiscountType, d.Style, d.Code, d.Name, d.HasSlipCriteria, d.MaxRepForSlip, d.MaxRepForCurrAcc " +
                                                   " from OC d " +
                                                " where OID = {0} ", OID);
                using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                    while (dr.Read()) {
                        ret = new npOptionalCampaign() {
                            Code = Convert.ToString(dr.GetValueString(4)),
                            Name = Convert.ToString(dr.GetValueString(5)),
                            OID = dr.GetValueInt32(0).Value,
                            DiscountType = dr.GetValueInt32(2),
                            Style = dr.GetValueInt32(3).Value,
                            MaxRepForSlip = dr.GetValueInt32(7).Value,
                            MaxrepForCurrAcc = dr.GetValueInt32(8).Value
                        };
                    }
                }
            }
            catch (Exception ex) {
                throw new Exception(ex.Message);
            }
            return ret;
        }
        /// <summary>
        /// Slip criteria of an optional campaign, read from OCSlips in the same shape as
        /// GetPriceSlipCriterias; hasCriteria false returns an empty list without a query, which
        /// IsSlipFit treats as a pass.
        /// </summary>
        public static List<SlipCriteria> GetOCSlipCriterias(int OID, bool hasCriteria) {
            List<SlipCriteria> result = new List<SlipCriteria>();
            if (hasCriteria == false) return result;

            string sql = string.Format("select Type, ObjectOID from OCSlips where OC = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new SlipCriteria() { Type = (enumDiscountSlipType)Enum.ToObject(typeof(enumDiscountSlipType), dr.GetValueInt32(0)), ObjectOID = dr.GetValueInt32(1).Value });
                }
            }
            return result;
        }
        /// <summary>
        /// Builds a slip line for each product listed in OCPr for the campaign. A line is kept only
        /// when odService returns one and reports the product's record status as true. Unit is
        /// picked from the line's own units by the stored unit OID, Quantity and FFold both take
        /// MinQty, UnitPrice takes Price, OCDisRate takes DisRate, and FDiscount is cleared to
        /// null.
        /// </summary>
        public static List<NSProductTransaction> GetOCConditionProductList(int oc, enumSlipType type) {
            List<NSProductTransaction> result = new List<NSProductTransaction>();

            string sql = string.Format("select Product, Unit, Price, DisRate, MinQty from OCPr where OC = {0}", oc);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    NSProductTransaction pTr = AppVALVIVIO.odService.AddProductTransaction(dr.GetValueInt32(0).Value, true, type);
                    if (pTr != null && AppVALVIVIO.odService.GetProductRecordStatus(pTr.Product)) {
                        pTr.FDiscount = null;
                        pTr.Unit = pTr.GetUnitByOID(dr.GetValueInt32(1).Value);
                        pTr.Quantity = (double)dr.GetValueDouble(4).Value;
                        pTr.FFold = pTr.Quantity;
                        pTr.UnitPrice = (double)dr.GetValueDouble(2).Value;
                        pTr.OCDisRate = (double)dr.GetValueDouble(3).Value;
                        result.Add(pTr);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Same construction for the OCGiven rows of the campaign. These rows carry no discount
        /// rate, so OCDisRate keeps whatever AddProductTransaction gave the line.
        /// </summary>
        public static List<NSProductTransaction> GetOCGivenProductList(int oc, enumSlipType type) {
            List<NSProductTransaction> result = new List<NSProductTransaction>();

            string sql = string.Format("select Product, Unit, Price, MinQty from OCGiven where OC = {0}", oc);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    NSProductTransaction pTr = AppVALVIVIO.odService.AddProductTransaction(dr.GetValueInt32(0).Value, true, type);
                    if (pTr != null && AppVALVIVIO.odService.GetProductRecordStatus(pTr.Product)) {
                        pTr.FDiscount = null;
                        pTr.Unit = pTr.GetUnitByOID(dr.GetValueInt32(1).Value);
                        pTr.Quantity = (double)dr.GetValueDouble(3).Value;
                        pTr.FFold = pTr.Quantity;
                        pTr.UnitPrice = (double)dr.GetValueDouble(2).Value;
                        result.Add(pTr);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Levels of a campaign in ascending MinQty. MinQty goes into MinValue and GivenQty into
        /// MaxValue of DiscountLevel, so here MaxValue carries the given quantity.
        /// </summary>
        public static List<DiscountLevel> GetOCLevels(int OID) {
            List<DiscountLevel> result = new List<DiscountLevel>();

            string sql = string.Format("select MinQty, GivenQty from OCLevel where OC = {0} order by MinQty", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new DiscountLevel() { MinValue = (double)dr.GetValueDouble(0).Value, MaxValue = (double)dr.GetValueDouble(1).Value });
                }
            }

            return result;
        }
        /// <summary>
        /// DiscountType values listed in OCPd for the campaign, in the order the query returns
        /// them.
        /// </summary>
        public static List<int> GetOCPassiveDiscounts(int OID) {
            List<int> result = new List<int>();

            string sql = string.Format("select DiscountType from OCPd where OC = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add((int)dr.GetValueInt32(0).Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Counts uses of a campaign for a current account: distinct SetGuid values on EOrderSlip
        /// lines with IsSend = 0, plus the same on EProductSlip lines, plus the summed OCCount in
        /// OCUS. The slip named by slipOID is left out of both slip counts. Example: 2 sets on
        /// order slips, 1 on product slips and OCCount rows summing to 3 give 6.
        /// </summary>
        public static int GetCountOCCurrAccUsage(int OID, int currAcc, string slipOID) {
            int result = 0;
            // Single quotes in slipOID are doubled because the value is placed inside a quoted SQL
            // literal.
            string safeSlipOID = slipOID?.Replace("'", "''");
            string sql = string.Format(@"select COUNT(distinct ot.SetGuid) from EOrderSlipTransaction ot, EOrderSlip o 
                where ot.Slip = o.OID 
                  and o.CurrAcc = {0}
                  and ot.OC = {1} 
                  and o.IsSend = 0
                  and o.OID <> '{2}'                  
                ", currAcc, OID, safeSlipOID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result = dr.GetValueInt32(0).Value;
                }
            }
            sql = string.Format(@"select COUNT(distinct ot.SetGuid) from EProductSlipTransaction ot, EProductSlip o 
                where ot.Slip = o.OID 
                  and o.CurrAcc = {0}
                  and ot.OC = {1} 
                  and o.IsSend = 0
                  and o.OID <> '{2}'                  
                ", currAcc, OID, safeSlipOID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result = result + dr.GetValueInt32(0).Value;
                }
            }

            sql = string.Format(@"select SUM(OCCount) from OCUS
                where CurrAcc = {0}
                  and OC = {1} 
                ", currAcc, OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    // SUM returns a single null row when OCUS has no matching row; HasValue skips
                    // it and the count stays as it was.
                    if (dr.GetValueInt32(0).HasValue) {
                        result = result + dr.GetValueInt32(0).Value;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Maps stored given-type codes 0 to 8 and 20 to enumGivenType; any other code becomes
        /// DiscountLimit, the same as code 3.
        /// </summary>
        public static enumGivenType GetenumGivenType(int type) {
            if (type == 0)  return enumGivenType.DiscountRate;
            if (type == 1)  return enumGivenType.FreeProduct;          
            if (type == 2)  return enumGivenType.Price;          
            if (type == 3)  return enumGivenType.DiscountLimit;          
            if (type == 4)  return enumGivenType.PassiveDiscount;          
            if (type == 5)  return enumGivenType.PriceLimit;       
            if (type == 6)  return enumGivenType.VAT;       
            if (type == 7)  return enumGivenType.Maturity;       
            if (type == 8)  return enumGivenType.PriceAdjustment;       
            if (type == 20) return enumGivenType.ProductToProduct;

            return enumGivenType.DiscountLimit;
        }
        /// <summary>
        /// Maps product-type codes 0 to 7; any other code falls back to Account, the same as code
        /// 0.
        /// </summary>
        public static enumDiscountMasterType GetenumDiscountMasterType(int type) {
            if (type == 0)  return enumDiscountMasterType.Account;
            if (type == 1)  return enumDiscountMasterType.Category;          
            if (type == 2)  return enumDiscountMasterType.AlternativeCategory;          
            if (type == 3)  return enumDiscountMasterType.Specification;          
            if (type == 4)  return enumDiscountMasterType.CustomGroup;          
            if (type == 5)  return enumDiscountMasterType.AdditionalField;       
            if (type == 6)  return enumDiscountMasterType.AddGroup1;       
            if (type == 7)  return enumDiscountMasterType.AddGroup2;       

            return enumDiscountMasterType.Account;
        }
        /// <summary>
        /// Maps unit codes 0 to 6; any other code falls back to SalesUnit, the same as code 2.
        /// </summary>
        public static enumConditionUnit GetenumConditionUnit(int type) {
            if (type == 0)  return enumConditionUnit.UsedUnit;
            if (type == 1)  return enumConditionUnit.BaseUnit;          
            if (type == 2)  return enumConditionUnit.SalesUnit;          
            if (type == 3)  return enumConditionUnit.PriceUnit;          
            if (type == 4)  return enumConditionUnit.Unit1;          
            if (type == 5)  return enumConditionUnit.Unit2;       
            if (type == 6)  return enumConditionUnit.Unit3;       

            return enumConditionUnit.SalesUnit;
        }

        /// <summary>
        /// Slip criteria of a discount from DiscountSlips, with the same empty-list rule as
        /// GetPriceSlipCriterias when hasCriteria is false.
        /// </summary>
        public static List<SlipCriteria> GetDiscountSlipCriterias(int OID, bool hasCriteria) {
            List<SlipCriteria> result = new List<SlipCriteria>();
            if (hasCriteria == false) return result;

            string sql = string.Format("select Type, ObjectOID from DiscountSlips where Discount = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new SlipCriteria() { Type = (enumDiscountSlipType)Enum.ToObject(typeof(enumDiscountSlipType), dr.GetValueInt32(0)), ObjectOID = dr.GetValueInt32(1).Value });
                }
            }
            return result;
        }
        /// <summary>
        /// Product criteria of a discount from DisPr. With isOnlyProduct, rows of Type 0 are kept
        /// only when their ObjectOID is a product on the slip, rows of other types are all kept,
        /// and the value fields come back null. Without it every row is returned with its values.
        /// </summary>
        public static List<ProductCriteria> GetDiscountProductCriterias(int OID, NSProductSlip slip, bool isOnlyProduct) {
            List<ProductCriteria> result = new List<ProductCriteria>();

            string sql;
            if (isOnlyProduct) {
                // Each product OID is followed by a comma and the SQL appends -1, so the IN list
                // is never empty and never ends with a comma. Example: lines for products 10 and
                // 20 give in (10,20,-1); a slip with no lines gives in (-1).
                string pcodes = "";
                foreach (NSProductTransaction tr in slip.Items) {
                    pcodes = pcodes + tr.Product + ",";
                }
                sql = string.Format(@"select Type, ObjectOID, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue 
                      from DisPr where Discount = {0} and (Type <> 0 or (Type = 0 and ObjectOID in ({1}-1) )) ", OID, pcodes);
            }
            else {
                sql = string.Format(@"select Type, ObjectOID, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue 
                      from DisPr where Discount = {0} ", OID);
            }

            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new ProductCriteria() {
                        Type = (enumDiscountMasterType)Enum.ToObject(typeof(enumDiscountMasterType), dr.GetValueInt32(0)),
                        ObjectOID = dr.GetValueInt32(1).Value,
                        BoolValue = isOnlyProduct? null : dr.GetValueBool(2),
                        IntegerValue = isOnlyProduct ? null : dr.GetValueInt32(3),
                        DoubleValue = isOnlyProduct ? null : dr.GetValueDouble(4),
                        DateTimeValue = isOnlyProduct ? null : (dr.GetValueDateTime(5)),
                        StringValue = isOnlyProduct ? null : dr.GetValueString(6),
                        ItemValue = isOnlyProduct ? null : dr.GetValueInt32(7)
                    });
                }
            }

            // An empty result is replaced by one placeholder criterion with ObjectOID -1, so with
            // isOnlyProduct the caller always receives at least one entry.
            if (isOnlyProduct && result.Count == 0) {
                result.Add(new ProductCriteria() { Type = enumDiscountMasterType.Account, ObjectOID = -1, BoolValue = null, IntegerValue = null });
            }
            
            return result;
        }
        /// <summary>
        /// Levels of one discount ordered by MinValue. When a list is stored under DL it is
        /// filtered by Discount instead and keeps that list's own order. The parameterless overload
        /// below returns levels ordered by Discount and then MinValue with Discount filled in,
        /// which is the shape this filter needs.
        /// </summary>
        public static List<DiscountLevel> GetDiscountLevels(int OID) {
            List<DiscountLevel> result = new List<DiscountLevel>();

            if (Application.Current.Properties["DL"] != null)
                return (Application.Current.Properties["DL"] as List<DiscountLevel>).FindAll(o => o.Discount == OID).ToList<DiscountLevel>();

            string sql = string.Format("select OID, MinValue, MaxValue, Multiplier, ConditionOp, GivenOp from DiscountLevels where Discount = {0} order by MinValue", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new DiscountLevel() {
                        Discount = OID,
                        OID = dr.GetValueInt32(0).Value,
                        MinValue = (double)dr.GetValueDouble(1).Value,
                        MaxValue = (double)dr.GetValueDouble(2).Value,
                        Multiplier = (double)dr.GetValueDouble(3).Value,
                        ConditionOp = (enumConditionOperandType)((Convert.ToInt32(dr.GetValueInt32(4)) == 0) ? enumConditionOperandType.Or : enumConditionOperandType.And),
                        GivenOp = (enumConditionOperandType)((Convert.ToInt32(dr.GetValueInt32(5)) == 0) ? enumConditionOperandType.Or : enumConditionOperandType.And),
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Reads one level by its own OID. An unknown OID returns a default DiscountLevel rather
        /// than null, so callers cannot use null to detect a missing level.
        /// </summary>
        public static DiscountLevel GetDiscountLevel(int OID) {
            DiscountLevel result = new DiscountLevel();

            string sql = string.Format("select OID, MinValue, MaxValue, Multiplier, ConditionOp, GivenOp from DiscountLevels where OID = {0} ", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result = new DiscountLevel() {
                        Discount = OID,
                        OID = dr.GetValueInt32(0).Value,
                        MinValue = (double)dr.GetValueDouble(1).Value,
                        MaxValue = (double)dr.GetValueDouble(2).Value,
                        Multiplier = (double)dr.GetValueDouble(3).Value,
                        ConditionOp = (enumConditionOperandType)((Convert.ToInt32(dr.GetValueInt32(4)) == 0) ? enumConditionOperandType.Or : enumConditionOperandType.And),
                        GivenOp = (enumConditionOperandType)((Convert.ToInt32(dr.GetValueInt32(5)) == 0) ? enumConditionOperandType.Or : enumConditionOperandType.And),
                    };
                }
            }

            return result;
        }
        /// <summary>
        /// All levels of all discounts, ordered by Discount and then MinValue, with Discount read
        /// from each row.
        /// </summary>
        public static List<DiscountLevel> GetDiscountLevels() {
            List<DiscountLevel> result = new List<DiscountLevel>();

            string sql = string.Format("select OID, MinValue, MaxValue, Multiplier, ConditionOp, GivenOp, Discount from DiscountLevels order by Discount, MinValue");
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new DiscountLevel() {
                        OID = dr.GetValueInt32(0).Value,
                        MinValue = (double)dr.GetValueDouble(1).Value,
                        MaxValue = (double)dr.GetValueDouble(2).Value,
                        Multiplier = (double)dr.GetValueDouble(3).Value,
                        ConditionOp = (enumConditionOperandType)((Convert.ToInt32(dr.GetValueInt32(4)) == 0) ? enumConditionOperandType.Or : enumConditionOperandType.And),
                        GivenOp = (enumConditionOperandType)((Convert.ToInt32(dr.GetValueInt32(5)) == 0) ? enumConditionOperandType.Or : enumConditionOperandType.And),
                        Discount = dr.GetValueInt32(6).Value
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Every DiscountLevelCrits row with LevelOID filled, the field the DLC filter in the
        /// overload below selects on; the Amount column is read into CriteriaValue.
        /// </summary>
        public static List<DiscountLevelProductCriteria> GetDiscountLevelCriterias() {
            List<DiscountLevelProductCriteria> result = new List<DiscountLevelProductCriteria>();

            string sql = string.Format("select Type, ObjectOID, RangeType, RangeUnit, Amount, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue, LevelOID " +
                                         " from DiscountLevelCrits ");
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new DiscountLevelProductCriteria() {
                        Type = (enumDiscountMasterType)Enum.ToObject(typeof(enumDiscountMasterType), dr.GetValueInt32(0)),
                        ObjectOID = dr.GetValueInt32(1).Value,
                        RangeType = (enumConditionRangeType)Enum.ToObject(typeof(enumConditionRangeType), dr.GetValueInt32(2)),
                        RangeUnit = (enumConditionUnit)Enum.ToObject(typeof(enumConditionUnit), dr.GetValueInt32(3)),
                        CriteriaValue = (double)dr.GetValueDouble(4).Value,
                        BoolValue = dr.GetValueBool(5),
                        IntegerValue = dr.GetValueInt32(6),
                        DoubleValue = dr.GetValueDouble(7),
                        DateTimeValue = dr.GetValueDateTime(8),
                        StringValue = dr.GetValueString(9),
                        ItemValue = dr.GetValueInt32(10),
                        LevelOID = dr.GetValueInt32(11).Value,
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Criteria of one level. The DLC list is used when present unless OID is -1; -1 always
        /// goes to the database, where it matches only rows whose LevelOID is -1. Rows read from
        /// the database leave LevelOID unset.
        /// </summary>
        public static List<DiscountLevelProductCriteria> GetDiscountLevelCriterias(int OID) {
            List<DiscountLevelProductCriteria> result = new List<DiscountLevelProductCriteria>();

            if (OID != -1 && Application.Current.Properties["DLC"] != null)
                return (Application.Current.Properties["DLC"] as List<DiscountLevelProductCriteria>).FindAll(o => o.LevelOID == OID).ToList<DiscountLevelProductCriteria>();

            string sql = string.Format("select Type, ObjectOID, RangeType, RangeUnit, Amount, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue " +
                                         " from DiscountLevelCrits where LevelOID = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new DiscountLevelProductCriteria() {
                        Type = (enumDiscountMasterType)Enum.ToObject(typeof(enumDiscountMasterType), dr.GetValueInt32(0)),
                        ObjectOID = dr.GetValueInt32(1).Value,
                        RangeType = (enumConditionRangeType)Enum.ToObject(typeof(enumConditionRangeType), dr.GetValueInt32(2)),
                        RangeUnit = (enumConditionUnit)Enum.ToObject(typeof(enumConditionUnit), dr.GetValueInt32(3)),
                        CriteriaValue = (double)dr.GetValueDouble(4).Value,
                        BoolValue = dr.GetValueBool(5),
                        IntegerValue = dr.GetValueInt32(6),
                        DoubleValue = dr.GetValueDouble(7),
                        DateTimeValue = dr.GetValueDateTime(8),
                        StringValue = dr.GetValueString(9),
                        ItemValue = dr.GetValueInt32(10),
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Every DiscountLevelGiven row with its LevelOID. The codes go through the GetenumX
        /// mappers, so unknown codes take their fallbacks rather than becoming raw enum values.
        /// </summary>
        public static List<DiscountLevelGiven> GetDiscountLevelGivens() {
            List<DiscountLevelGiven> result = new List<DiscountLevelGiven>();

            string sql = string.Format("select GivenType, ProductType, Unit, ObjectOID, DiscountType, MaturityGroup, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue, " +
                                       "GivenValue, MaxMultiplier, GivenMinValue, GivenMaxValue, GivenDate, OID, LevelOID from DiscountLevelGiven ");
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new DiscountLevelGiven() {
                        GivenType = GetenumGivenType(dr.GetValueInt32(0).Value),
                        ProductType = GetenumDiscountMasterType(dr.GetValueInt32(1).Value),
                        Unit = GetenumConditionUnit(dr.GetValueInt32(2).Value),
                        ObjectOID = dr.GetValueInt32(3).Value,
                        DiscountType = dr.GetValueInt32(4),
                        MaturityGroup = dr.GetValueInt32(5),
                        BoolValue = dr.GetValueBool(6),
                        IntegerValue = dr.GetValueInt32(7),
                        DoubleValue = dr.GetValueDouble(8),
                        DateTimeValue = dr.GetValueDateTime(9),
                        StringValue = dr.GetValueString(10),
                        ItemValue = dr.GetValueInt32(11),
                        GivenValue = (double)dr.GetValueDouble(12).Value,
                        MaxMultiplier = (double)dr.GetValueDouble(13).Value,
                        GivenMinValue = (double)dr.GetValueDouble(14).Value,
                        GivenMaxValue = (double)dr.GetValueDouble(15).Value,
                        GivenDate = dr.GetValueDateTime(16),
                        OID = dr.GetValueInt32(17).Value,
                        LevelOID = dr.GetValueInt32(18).Value
                    });
                }
            }

            return result;
        }
        /// <summary>
        /// Three lookups share this signature. LevelOID -99 reads the given of a discount (Discount
        /// = OID) and returns at most its first row. LevelOID -1 reads a single given by its OID.
        /// Any other LevelOID returns the DLG list filtered by LevelOID when present, otherwise all
        /// givens of that level from the database. Rows read from the database get the LevelOID
        /// argument, so it is -1 or -99 in those modes.
        /// </summary>
        public static List<DiscountLevelGiven> GetDiscountLevelGiven(int LevelOID, int OID) {
            List<DiscountLevelGiven> result = new List<DiscountLevelGiven>();
            if (LevelOID == -99) {
                string sql = string.Format("select GivenType, ProductType, Unit, ObjectOID, DiscountType, MaturityGroup, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue, " +
                                           "GivenValue, MaxMultiplier, GivenMinValue, GivenMaxValue, GivenDate, OID from DiscountLevelGiven where Discount = {0}", OID);
                using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                    if (dr.Read()) {
                        result.Add(new DiscountLevelGiven() {
                            GivenType = GetenumGivenType(dr.GetValueInt32(0).Value),
                            ProductType = GetenumDiscountMasterType(dr.GetValueInt32(1).Value),
                            Unit = GetenumConditionUnit(dr.GetValueInt32(2).Value),
                            ObjectOID = dr.GetValueInt32(3).Value,
                            DiscountType = dr.GetValueInt32(4),
                            MaturityGroup = dr.GetValueInt32(5),
                            BoolValue = dr.GetValueBool(6),
                            IntegerValue = dr.GetValueInt32(7),
                            DoubleValue = dr.GetValueDouble(8),
                            DateTimeValue = dr.GetValueDateTime(9),
                            StringValue = dr.GetValueString(10),
                            ItemValue = dr.GetValueInt32(11),
                            GivenValue = (double)dr.GetValueDouble(12).Value,
                            MaxMultiplier = (double)dr.GetValueDouble(13).Value,
                            GivenMinValue = (double)dr.GetValueDouble(14).Value,
                            GivenMaxValue = (double)dr.GetValueDouble(15).Value,
                            GivenDate = dr.GetValueDateTime(16),
                            OID = dr.GetValueInt32(17).Value,
                            LevelOID = LevelOID
                        });
                    }
                }
            } else {
                if (LevelOID != -1 && Application.Current.Properties["DLG"] != null)
                    return (Application.Current.Properties["DLG"] as List<DiscountLevelGiven>).FindAll(o => o.LevelOID == LevelOID).ToList<DiscountLevelGiven>();

                string sql = string.Format("select GivenType, ProductType, Unit, ObjectOID, DiscountType, MaturityGroup, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue, " +
                                       "GivenValue, MaxMultiplier, GivenMinValue, GivenMaxValue, GivenDate, OID from DiscountLevelGiven where OID = {0}", OID);
                // A real level OID replaces the by-OID query with one that returns every given of
                // that level.
                if (LevelOID != -1) {
                    sql = string.Format("select GivenType, ProductType, Unit, ObjectOID, DiscountType, MaturityGroup, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue, " +
                                       "GivenValue, MaxMultiplier, GivenMinValue, GivenMaxValue, GivenDate, OID from DiscountLevelGiven where LevelOID = {0}", LevelOID);
                }
                  
                using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                    while (dr.Read()) {
                        result.Add(new DiscountLevelGiven() {
                            GivenType = GetenumGivenType(dr.GetValueInt32(0).Value),
                            ProductType = GetenumDiscountMasterType(dr.GetValueInt32(1).Value),
                            Unit = GetenumConditionUnit(dr.GetValueInt32(2).Value),
                            ObjectOID = dr.GetValueInt32(3).Value,
                            DiscountType = dr.GetValueInt32(4),
                            MaturityGroup = dr.GetValueInt32(5),
                            BoolValue = dr.GetValueBool(6),
                            IntegerValue = dr.GetValueInt32(7),
                            DoubleValue = dr.GetValueDouble(8),
                            DateTimeValue = dr.GetValueDateTime(9),
                            StringValue = dr.GetValueString(10),
                            ItemValue = dr.GetValueInt32(11),
                            GivenValue = (double)dr.GetValueDouble(12).Value,
                            MaxMultiplier = (double)dr.GetValueDouble(13).Value,
                            GivenMinValue = (double)dr.GetValueDouble(14).Value,
                            GivenMaxValue = (double)dr.GetValueDouble(15).Value,
                            GivenDate = dr.GetValueDateTime(16),
                            OID = dr.GetValueInt32(17).Value,
                            LevelOID = LevelOID
                        });
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// One given by OID with its stored LevelOID; an unknown OID yields a default
        /// DiscountLevelGiven, not null.
        /// </summary>
        public static DiscountLevelGiven GetDiscountLevelGiven(int OID) {
            DiscountLevelGiven result = new DiscountLevelGiven();

            string sql = string.Format("select GivenType, ProductType, Unit, ObjectOID, DiscountType, MaturityGroup, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue, " +
                                       "GivenValue, MaxMultiplier, GivenMinValue, GivenMaxValue, GivenDate, OID, LevelOID from DiscountLevelGiven where OID = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                if (dr.Read()) {
                    result = new DiscountLevelGiven() {
                        GivenType = GetenumGivenType(dr.GetValueInt32(0).Value),
                        ProductType = GetenumDiscountMasterType(dr.GetValueInt32(1).Value),
                        Unit = GetenumConditionUnit(dr.GetValueInt32(2).Value),
                        ObjectOID = dr.GetValueInt32(3).Value,
                        DiscountType = dr.GetValueInt32(4),
                        MaturityGroup = dr.GetValueInt32(5),
                        BoolValue = dr.GetValueBool(6),
                        IntegerValue = dr.GetValueInt32(7),
                        DoubleValue = dr.GetValueDouble(8),
                        DateTimeValue = dr.GetValueDateTime(9),
                        StringValue = dr.GetValueString(10),
                        ItemValue = dr.GetValueInt32(11),
                        GivenValue = (double)dr.GetValueDouble(12).Value,
                        MaxMultiplier = (double)dr.GetValueDouble(13).Value,
                        GivenMinValue = (double)dr.GetValueDouble(14).Value,
                        GivenMaxValue = (double)dr.GetValueDouble(15).Value,
                        GivenDate = dr.GetValueDateTime(16),
                        OID = dr.GetValueInt32(17).Value,
                        LevelOID = dr.GetValueInt32(18).Value
                    };
                }
            }

            return result;
        }
        /// <summary>
        /// Produces the display name of a given's target: the name of the product, additional
        /// group, category, alternative category or specification it points to, or a fixed label
        /// for additional-field and custom-group targets. An empty string comes back when the given
        /// or the named row is missing. Codes are converted with Enum.ToObject here, not with the
        /// GetenumX mappers, so unknown codes get no fallback.
        /// </summary>
        public static string GetDiscountLevelGivenCriteriaString(int OID) {
            string result = "";

            DiscountLevelGiven giv = null;
            string sql = string.Format("select GivenType, ProductType, Unit, ObjectOID, DiscountType, MaturityGroup, BoolValue, IntegerValue, DoubleValue, DateTimeValue, StringValue, ItemValue, " +
                                       "GivenValue, MaxMultiplier, GivenMinValue, GivenMaxValue, GivenDate, OID " +
                                       " from DiscountLevelGiven where OID = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                if (dr.Read()) {
                    giv = new DiscountLevelGiven() {
                        GivenType = (enumGivenType)Enum.ToObject(typeof(enumGivenType), dr.GetValueInt32(0)),
                        ProductType = (enumDiscountMasterType)Enum.ToObject(typeof(enumDiscountMasterType), dr.GetValueInt32(1)),
                        Unit = (enumConditionUnit)Enum.ToObject(typeof(enumConditionUnit), dr.GetValueInt32(2)),
                        ObjectOID = dr.GetValueInt32(3).Value,
                        DiscountType = dr.GetValueInt32(4),
                        MaturityGroup = dr.GetValueInt32(5),
                        BoolValue = dr.GetValueBool(6),
                        IntegerValue = dr.GetValueInt32(7),
                        DoubleValue = dr.GetValueDouble(8),
                        DateTimeValue = dr.GetValueDateTime(9),
                        StringValue = dr.GetValueString(10),
                        ItemValue = dr.GetValueInt32(11),
                        GivenValue = (double)dr.GetValueDouble(12).Value,
                        MaxMultiplier = (double)dr.GetValueDouble(13).Value,
                        GivenMinValue = (double)dr.GetValueDouble(14).Value,
                        GivenMaxValue = (double)dr.GetValueDouble(15).Value,
                        GivenDate = dr.GetValueDateTime(16),
                        OID = dr.GetValueInt32(17).Value,
                    };
                }
            }
            if (giv != null) {
                // sql starts empty; each branch that needs a name lookup sets a query with one
                // placeholder, and the label branches leave it empty so no query runs.
                sql = "";
                // PRODUCT, PRODUCTCATEGORY, PRODUCTALTCATEGORY, PRODUCTSPEC, CUSTOMGROUP, ADDITIONALFIELD, ADDGRP1, ADDGRP2
                if (giv.ProductType == enumDiscountMasterType.Account) {
                    sql = "select Name from Product where OID = {0}";
                }
                else {
                    if (giv.ProductType == enumDiscountMasterType.AddGroup1) {
                        // AddGroup1 and AddGroup2 names both come from ProductAddGrp and are told
                        // apart by its Type column, 2 and 3 respectively.
                        sql = "select Name from ProductAddGrp where OID = {0} and Type = 2";
                    }
                    else {
                        if (giv.ProductType == enumDiscountMasterType.AddGroup2) {
                            sql = "select Name  from ProductAddGrp where OID = {0} and Type = 3";
                        }
                        else {
                            if (giv.ProductType == enumDiscountMasterType.AdditionalField) {
                                result = "EK ALAN";
                            }
                            else {
                                if (giv.ProductType == enumDiscountMasterType.AlternativeCategory) {
                                    sql = "select Name from ProductAltCategory where OID = {0} ";
                                }
                                else {
                                    if (giv.ProductType == enumDiscountMasterType.Category) {
                                        sql = "select Name from ProductCategory where OID = {0} ";
                                    }
                                    else {
                                        if (giv.ProductType == enumDiscountMasterType.CustomGroup) {
                                            result = "ÖZEL GRUP";
                                        }
                                        else {
                                            if (giv.ProductType == enumDiscountMasterType.Specification) {
                                                sql = "select Name  from ProductSpec where OID = {0}";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (sql != "") {
                    // The placeholder is filled with the given's ObjectOID only here, after the
                    // query text has been chosen.
                    using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(string.Format(sql, giv.ObjectOID))) {
                        if (dr.Read()) {
                            result = dr.GetValueString(0);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// True when the slip lines matching the criterion add up, in rangeType and rangeUnit, to
        /// at least amount; GetProductCriteriaAmount does the matching and summing. Example: a
        /// threshold of 10 and matching lines summing to 12 give true, a sum of 9.5 gives false.
        /// </summary>
        private static bool CheckAmountCriteria(enumObjectRecordType recordType, enumDiscountMasterType productType, int? product, int? category, int? altCategory, int? specification, int? customGroup, int? addGrp1, int? addGrp2, int? addField, object addValue,
                                                enumConditionRangeType rangeType, enumConditionUnit rangeUnit, NSProductSlip slip, double amount) {
            bool result = false;
            if (GetProductCriteriaAmount(recordType, productType, product, category, altCategory, specification, customGroup, addGrp1, addGrp2, addField, addValue, rangeType, rangeUnit, slip).Amount >= amount) {
                result = true;
            }
            return result;
        }
        /// <summary>
        /// Decides whether one product belongs to a custom group and, when the matching item has a
        /// positive Amount, whether the slip meets that amount for the item's target.
        /// custoGroupItems can be passed in to avoid reloading; null loads the group. Add-group
        /// items compare with pAddGrp1 and pAddGrp2, the product's own groups, not the addGrp1 and
        /// addGrp2 arguments. A product that no item matches gives false.
        /// </summary>
        public static bool IsProductInCustomGroup(enumObjectRecordType recordType, int customGroup, int product, int? addGrp1, int? addGrp2, int? addField, object addValue, enumConditionRangeType rangeType, enumConditionUnit rangeUnit, NSProductSlip slip,
                                                  List<CustomGroupItem> custoGroupItems, int? pAddGrp1, int? pAddGrp2) {
            bool result = false;
            List<CustomGroupItem> custoGroupItemList;
            if (custoGroupItems == null) {
                custoGroupItemList = GetProductCustomGroupItems(customGroup);
            }
            else {
                custoGroupItemList = custoGroupItems;
            }
            // Fast path when every item is a product item: the product is looked up directly. An
            // empty list also takes this path and returns false.
            if (custoGroupItemList.FindIndex(o => o.Type != enumDiscountMasterType.Account) == -1) {
                CustomGroupItem cGroup = custoGroupItemList.Find(o => o.ObjectOID == product);
                if (cGroup != null) {
                    if (cGroup.Amount > 0) {
                        // The amount check counts every line on the slip with this product, not
                        // only the line being tested.
                        return CheckAmountCriteria(recordType, enumDiscountMasterType.Account, product, null, null, null, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                    }
                    else return true;
                }
                else return false;
            }
            else {
                // General path: items are tried in list order, and the first whose target contains
                // the product ends the loop with its result; non-matching items move on with
                // continue.
                foreach (CustomGroupItem cGroup in custoGroupItemList) {
                    if (cGroup.Type == enumDiscountMasterType.Account) {
                        if (cGroup.ObjectOID != product) continue;
                        result = true;
                        if (cGroup.Amount > 0) {
                            result = CheckAmountCriteria(recordType, enumDiscountMasterType.Account, product, null, null, null, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                            break;
                        }
                        else result = true;
                        break;
                    }
                    else {
                        if (cGroup.Type == enumDiscountMasterType.Category) {
                            // A category item whose ObjectOID is -1 never matches a product.
                            if (cGroup.ObjectOID != -1 && ConditionHelper.IsProductCategoryIn(product, cGroup.ObjectOID)) {
                                result = true;
                                if (cGroup.Amount > 0) {
                                    result = CheckAmountCriteria(recordType, enumDiscountMasterType.Category, null, cGroup.ObjectOID, null, null, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                    break;
                                }
                                else break;
                            }
                            else continue;
                        }
                        else {
                            if (cGroup.Type == enumDiscountMasterType.AlternativeCategory) {
                                if (ConditionHelper.IsProductAltCategoryIn(product, cGroup.ObjectOID)) {
                                    result = true;
                                    if (cGroup.Amount > 0) {
                                        result = CheckAmountCriteria(recordType, enumDiscountMasterType.AlternativeCategory, null, null, cGroup.ObjectOID, null, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                        break;
                                    }
                                    else break;
                                }
                                else continue;
                            }
                            else {
                                if (cGroup.Type == enumDiscountMasterType.Specification) {
                                    if (ConditionHelper.IsProductHasSpecification(product, cGroup.ObjectOID)) {
                                        result = true;
                                        if (cGroup.Amount > 0) {
                                            result = CheckAmountCriteria(recordType, enumDiscountMasterType.Specification, null, null, null, cGroup.ObjectOID, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                            break;
                                        }
                                        else break;
                                    }
                                    else continue;
                                }
                                else {
                                    if (cGroup.Type == enumDiscountMasterType.AddGroup1) {
                                        if (pAddGrp1 == cGroup.ObjectOID) {
                                            result = true;
                                            if (cGroup.Amount > 0) {
                                                result = CheckAmountCriteria(recordType, enumDiscountMasterType.AddGroup1, null, null, null, null, null, cGroup.ObjectOID, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                                break;
                                            }
                                            else break;
                                        }
                                        else continue;
                                    }
                                    else {
                                        if (cGroup.Type == enumDiscountMasterType.AddGroup2) {
                                            if (pAddGrp2 == cGroup.ObjectOID) {
                                                result = true;
                                                if (cGroup.Amount > 0) {
                                                    result = CheckAmountCriteria(recordType, enumDiscountMasterType.AddGroup2, null, null, null, null, null, null, cGroup.ObjectOID, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                                    break;
                                                }
                                                else break;
                                            }
                                            else continue;
                                        }
                                        else {
                                            // For additional-field items the stored value is
                                            // compared by the field's data type, and the value of
                                            // that type is passed on so the amount check matches
                                            // lines on the same value.
                                            if (cGroup.Type == enumDiscountMasterType.AdditionalField) {
                                                int dataType = AppVALVIVIO.odService.GetAddGrpDataType(cGroup.ObjectOID);
                                                result = ConditionHelper.IsProductHasAddFieldValue(product, cGroup.ObjectOID, cGroup.BoolValue, cGroup.IntegerValue, cGroup.DoubleValue, cGroup.DateTimeValue, cGroup.StringValue, cGroup.ItemValue, dataType);
                                                if (result) {
                                                    object val = null;
                                                    if (dataType == enumDataType.BoolValue) {
                                                        val = cGroup.BoolValue;
                                                    }
                                                    else {
                                                        if (dataType == enumDataType.IntegerValue) {
                                                            val = cGroup.IntegerValue;
                                                        }
                                                        else {
                                                            if (dataType == enumDataType.DoubleValue) {
                                                                val = cGroup.DoubleValue;
                                                            }
                                                            else {
                                                                if (dataType == enumDataType.StringValue) {
                                                                    val = cGroup.StringValue;
                                                                }
                                                                else {
                                                                    if (dataType == enumDataType.DateTimeValue) {
                                                                        val = cGroup.DateTimeValue;
                                                                    }
                                                                    else {
                                                                        if (dataType == enumDataType.ItemValue) {
                                                                            val = cGroup.ItemValue;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    if (cGroup.Amount > 0) {
                                                        result = CheckAmountCriteria(recordType, enumDiscountMasterType.AdditionalField, null, null, null, null, null, null, null, cGroup.ObjectOID, val,
                                                                                     rangeType, rangeUnit, slip, cGroup.Amount);
                                                        break;
                                                    }
                                                    else break;
                                                }
                                                else continue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Checks a custom group's amount thresholds against the whole slip. A group with no item
        /// of positive Amount passes at once. For product, category, alternative category,
        /// specification and add-group items with a positive Amount, at least one non-free line
        /// must match the item's target and all lines matching it must total at least Amount;
        /// otherwise false. Example: items Category 4 with Amount 10 and Product 9 with Amount 0:
        /// only the category item is tested, and a slip whose category-4 lines total 8 fails.
        /// </summary>
        public static bool IsCustomGroupAmountFitForProduct(enumObjectRecordType recordType, int customGroup, int? addGrp1, int? addGrp2, int? addField, object addValue, enumConditionRangeType rangeType, enumConditionUnit rangeUnit, NSProductSlip slip, List<CustomGroupItem> customGroupItems) {
            bool result = true;
            List<CustomGroupItem> custoGroupItemList = customGroupItems;
            if (custoGroupItemList.FindIndex(o => o.Amount > 0) == -1) {
                return true;
            }
            foreach (CustomGroupItem cGroup in custoGroupItemList) {
                if (cGroup.Type == enumDiscountMasterType.Account) {
                    if (cGroup.Amount == 0) {
                        result = true;
                        continue;
                    }
                    // result starts false for each item with a threshold, so an item that no line
                    // matches fails the whole group.
                    result = false;
                    foreach (NSProductTransaction ptr in slip.Items) {
                        // Free lines neither trigger the amount check nor count as a match.
                        if (ptr.IsFree) continue;
                        if (ptr.Product == cGroup.ObjectOID) {
                            result = CheckAmountCriteria(recordType, cGroup.Type, ptr.Product, null, null, null, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                            if (result == false) {
                                return false;
                            }
                        }
                    }
                    if (result) {
                        continue;
                    }
                    else return false;
                }
                else {
                    if (cGroup.Type == enumDiscountMasterType.Category) {
                        if (cGroup.Amount == 0) {
                            result = true;
                            continue;
                        }
                        result = false;
                        foreach (NSProductTransaction ptr in slip.Items) {
                            if (ptr.IsFree) continue;
                            if (ConditionHelper.IsProductCategoryIn(ptr.Product, cGroup.ObjectOID)) {
                                result = CheckAmountCriteria(recordType, cGroup.Type, null, cGroup.ObjectOID, null, null, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                if (result == false) {
                                    return false;
                                }
                            }
                        }
                        if (result) {
                            continue;
                        }
                        else return false;
                    }
                    else {
                        if (cGroup.Type == enumDiscountMasterType.AlternativeCategory) {
                            if (cGroup.Amount == 0) {
                                result = true;
                                continue;
                            }
                            result = false;
                            foreach (NSProductTransaction ptr in slip.Items) {
                                if (ptr.IsFree) continue;
                                if (ConditionHelper.IsProductAltCategoryIn(ptr.Product, cGroup.ObjectOID)) {
                                    result = CheckAmountCriteria(recordType, cGroup.Type, null, null, cGroup.ObjectOID, null, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                    if (result == false) {
                                        return false;
                                    }
                                }
                            }
                            if (result) {
                                continue;
                            }
                            else return false;
                        }
                        else {
                            if (cGroup.Type == enumDiscountMasterType.Specification) {
                                if (cGroup.Amount == 0) {
                                    result = true;
                                    continue;
                                }
                                result = false;
                                foreach (NSProductTransaction ptr in slip.Items) {
                                    if (ptr.IsFree) continue;
                                    if (ConditionHelper.IsProductHasSpecification(ptr.Product, cGroup.ObjectOID)) {
                                        result = CheckAmountCriteria(recordType, cGroup.Type, null, null, null, cGroup.ObjectOID, null, null, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                        if (result == false) {
                                            return false;
                                        }
                                    }
                                }
                                if (result) {
                                    continue;
                                }
                                else return false;
                            }
                            else {
                                if (cGroup.Type == enumDiscountMasterType.AddGroup1) {
                                    if (cGroup.Amount == 0) {
                                        result = true;
                                        continue;
                                    }
                                    result = false;
                                    foreach (NSProductTransaction ptr in slip.Items) {
                                        if (ptr.IsFree) continue;
                                        if (ptr.AddGrp1 == cGroup.ObjectOID) {
                                            result = CheckAmountCriteria(recordType, cGroup.Type, null, null, null, null, null, cGroup.ObjectOID, null, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                            if (result == false) {
                                                return false;
                                            }
                                        }
                                    }
                                    if (result) {
                                        continue;
                                    }
                                    else return false;
                                }
                                else {
                                    if (cGroup.Type == enumDiscountMasterType.AddGroup2) {
                                        if (cGroup.Amount == 0) {
                                            result = true;
                                            continue;
                                        }
                                        result = false;
                                        foreach (NSProductTransaction ptr in slip.Items) {
                                            if (ptr.IsFree) continue;
                                            if (ptr.AddGrp2 == cGroup.ObjectOID) {
                                                result = CheckAmountCriteria(recordType, cGroup.Type, null, null, null, null, null, null, cGroup.ObjectOID, null, null, rangeType, rangeUnit, slip, cGroup.Amount);
                                                if (result == false) {
                                                    return false;
                                                }
                                            }
                                        }
                                        if (result) {
                                            continue;
                                        }
                                        else return false;
                                    }
                                    else {
                                        if (cGroup.Type == enumDiscountMasterType.AdditionalField) {
                                            if (cGroup.Amount == 0) {
                                                result = true;
                                            } else {
                                                result = false;
                                                foreach (NSProductTransaction ptr in slip.Items) {
                                                    if (ptr.IsFree) continue;

                                                    // The field's data type decides both how the line's
                                                    // stored value is compared and which of the item's
                                                    // values is passed to the amount check.
                                                    int dataType = AppVALVIVIO.odService.GetAddGrpDataType(cGroup.ObjectOID);
                                                    if (ConditionHelper.IsProductHasAddFieldValue(ptr.Product, cGroup.ObjectOID, cGroup.BoolValue, cGroup.IntegerValue, cGroup.DoubleValue, cGroup.DateTimeValue, cGroup.StringValue, cGroup.ItemValue, dataType)) {
                                                        object val = dataType == enumDataType.BoolValue ? (object)cGroup.BoolValue
                                                                   : dataType == enumDataType.IntegerValue ? (object)cGroup.IntegerValue
                                                                   : dataType == enumDataType.DoubleValue ? (object)cGroup.DoubleValue
                                                                   : dataType == enumDataType.StringValue ? (object)cGroup.StringValue
                                                                   : dataType == enumDataType.DateTimeValue ? (object)cGroup.DateTimeValue
                                                                   : dataType == enumDataType.ItemValue ? (object)cGroup.ItemValue : null;
                                                        result = CheckAmountCriteria(recordType, cGroup.Type, null, null, null, null, null, null, null, cGroup.ObjectOID, val,
                                                                                    rangeType, rangeUnit, slip, cGroup.Amount);
                                                    }
                                                    if (result == false) {
                                                        return false;
                                                    }

                                                }
                                            }
                                            if (!result)
                                                return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // After each item any failure ends the whole check, so later items are not tested.
                if (!result) return false;
            }
            return result;
        }
        /// <summary>
        /// Expands one given into slip lines for the products it targets. The given is read by OID
        /// through GetDiscountLevelGiven(-1, given). A product target adds one line; category,
        /// alternative category, specification, add-group and additional-field targets add one line
        /// per listed product; a custom-group target expands each of its items by item type. Direct
        /// targets set FDiscount to 0, while custom-group lines carry the item's Amount in FFold
        /// and a per-type constant plus the group OID in FDiscount. Each line's Unit is then set
        /// from the given's Unit.
        /// </summary>
        public static List<NSProductTransaction> GetGivenProductList(int given, enumObjectRecordType discountObjectRecordType, enumSlipType type) {
            List<NSProductTransaction> result = new List<NSProductTransaction>();

            List<DiscountLevelGiven> levelGivens = ConditionHelper.GetDiscountLevelGiven(-1, given);
            // An unknown given yields an empty list.
            if (levelGivens.Count == 0) return result;

            foreach (DiscountLevelGiven levelGiven in levelGivens) {
                if (levelGiven.ProductType == enumDiscountMasterType.Account) {
                    // ObjectOID is unwrapped with .Value, so every given that reaches this method
                    // must have a target OID.
                    NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(levelGiven.ObjectOID.Value, true, type);
                    if (_itm != null) {
                        _itm.FDiscount = 0;
                        result.Add(_itm);
                    }
                }
                else {
                    if (levelGiven.ProductType == enumDiscountMasterType.Category) {
                        List<int> pprds = ConditionHelper.GetCategoryProducts(levelGiven.ObjectOID.Value);
                        for (int prdi = 0; prdi < pprds.Count; prdi++) {
                            NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                            if (_itm != null) {
                                _itm.FDiscount = 0;
                                result.Add(_itm);
                            }
                        }
                    }
                    else {
                        if (levelGiven.ProductType == enumDiscountMasterType.AlternativeCategory) {
                            List<int> pprds = ConditionHelper.GetAltCategoryProducts(levelGiven.ObjectOID.Value);
                            for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                if (_itm != null) {
                                    _itm.FDiscount = 0;
                                    result.Add(_itm);
                                }
                            }
                        }
                        else {
                            if (levelGiven.ProductType == enumDiscountMasterType.Specification) {
                                List<int> pprds = ConditionHelper.GetSpecificationProducts(levelGiven.ObjectOID.Value);
                                for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                    NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                    if (_itm != null) {
                                        _itm.FDiscount = 0;
                                        result.Add(_itm);
                                    }
                                }
                            }
                            else {
                                if (levelGiven.ProductType == enumDiscountMasterType.AddGroup1) {
                                    List<int> pprds = ConditionHelper.GetAddGroup1Products(levelGiven.ObjectOID.Value);
                                    for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                        NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                        if (_itm != null) {
                                            _itm.FDiscount = 0;
                                            result.Add(_itm);
                                        }
                                    }
                                }
                                else {
                                    if (levelGiven.ProductType == enumDiscountMasterType.AddGroup2) {
                                        List<int> pprds = ConditionHelper.GetAddGroup2Products(levelGiven.ObjectOID.Value);
                                        for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                            NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                            if (_itm != null) {
                                                _itm.FDiscount = 0;
                                                result.Add(_itm);
                                            }
                                        }
                                    }
                                    else {
                                        if (levelGiven.ProductType == enumDiscountMasterType.AdditionalField) {
                                            // For an additional-field target, the given's value is
                                            // chosen by the field's data type before products are
                                            // listed; a null value lists no products.
                                            object val = null;
                                            int dataType = AppVALVIVIO.odService.GetAddGrpDataType(levelGiven.ObjectOID.Value);
                                            if (dataType == enumDataType.BoolValue) {
                                                val = levelGiven.BoolValue;
                                            }
                                            else {
                                                if (dataType == enumDataType.IntegerValue) {
                                                    val = levelGiven.IntegerValue;
                                                }
                                                else {
                                                    if (dataType == enumDataType.DoubleValue) {
                                                        val = levelGiven.DoubleValue;
                                                    }
                                                    else {
                                                        if (dataType == enumDataType.StringValue) {
                                                            val = levelGiven.StringValue;
                                                        }
                                                        else {
                                                            if (dataType == enumDataType.DateTimeValue) {
                                                                val = levelGiven.DateTimeValue;
                                                            }
                                                            else {
                                                                if (dataType == enumDataType.ItemValue) {
                                                                    val = levelGiven.ItemValue;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            List<int> pprds = ConditionHelper.GetAddFieldProducts(levelGiven.ObjectOID.Value, val);
                                            for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                                NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                                if (_itm != null) {
                                                    _itm.FDiscount = 0;
                                                    result.Add(_itm);
                                                }
                                            }
                                        }
                                        else {
                                            if (levelGiven.ProductType == enumDiscountMasterType.CustomGroup) {
                                                int customGroupOID = levelGiven.ObjectOID.Value;
                                                List<CustomGroupItem> custoGroupItemList = ConditionHelper.GetProductCustomGroupItems(customGroupOID);
                                                foreach (CustomGroupItem _i in custoGroupItemList) {
                                                    if (_i.Type == enumDiscountMasterType.Account) {
                                                        // Product items of a custom group skip products
                                                        // already present in the result.
                                                        if (result.FindIndex(x => x.Product == _i.ObjectOID) != -1) {
                                                            continue;
                                                        }
                                                        NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(_i.ObjectOID, true, type);
                                                        if (_itm != null) {
                                                            _itm.FFold = _i.Amount;
                                                            // FDiscount is 8100000 plus the custom group OID for
                                                            // product items; each item type below uses its own
                                                            // constant, 8200000 for categories up to 8700000 for
                                                            // additional fields, so lines from different item
                                                            // types get different values.
                                                            _itm.FDiscount = 8100000 + levelGiven.ObjectOID.Value;
                                                            result.Add(_itm);
                                                        }
                                                    }
                                                    else {
                                                        if (_i.Type == enumDiscountMasterType.Category) {
                                                            List<int> pprds = ConditionHelper.GetCategoryProducts(_i.ObjectOID);
                                                            for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                                                NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                                                if (_itm != null) {
                                                                    _itm.FFold = _i.Amount;
                                                                    _itm.FDiscount = 8200000 + levelGiven.ObjectOID.Value;
                                                                    result.Add(_itm);

                                                                }
                                                            }
                                                        }
                                                        else {
                                                            if (_i.Type == enumDiscountMasterType.AlternativeCategory) {
                                                                List<int> pprds = ConditionHelper.GetAltCategoryProducts(_i.ObjectOID);
                                                                for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                                                    NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                                                    if (_itm != null) {
                                                                        _itm.FFold = _i.Amount;
                                                                        _itm.FDiscount = 8300000 + levelGiven.ObjectOID.Value;
                                                                        result.Add(_itm);

                                                                    }
                                                                }
                                                            }
                                                            else {
                                                                if (_i.Type == enumDiscountMasterType.Specification) {
                                                                    List<int> pprds = ConditionHelper.GetSpecificationProducts(_i.ObjectOID);
                                                                    for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                                                        NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                                                        if (_itm != null) {
                                                                            _itm.FFold = _i.Amount;
                                                                            _itm.FDiscount = 8400000 + levelGiven.ObjectOID.Value;
                                                                            result.Add(_itm);

                                                                        }
                                                                    }
                                                                }
                                                                else {
                                                                    if (_i.Type == enumDiscountMasterType.AddGroup1) {
                                                                        List<int> pprds = ConditionHelper.GetAddGroup1Products(_i.ObjectOID);
                                                                        for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                                                            NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                                                            if (_itm != null) {
                                                                                _itm.FFold = _i.Amount;
                                                                                _itm.FDiscount = 8500000 + levelGiven.ObjectOID.Value;
                                                                                result.Add(_itm);

                                                                            }
                                                                        }
                                                                    }
                                                                    else {
                                                                        if (_i.Type == enumDiscountMasterType.AddGroup2) {
                                                                            List<int> pprds = ConditionHelper.GetAddGroup2Products(_i.ObjectOID);
                                                                            for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                                                                NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                                                                if (_itm != null) {
                                                                                    _itm.FFold = _i.Amount;
                                                                                    _itm.FDiscount = 8600000 + levelGiven.ObjectOID.Value;
                                                                                    result.Add(_itm);

                                                                                }
                                                                            }
                                                                        }
                                                                        else {
                                                                            if (_i.Type == enumDiscountMasterType.AdditionalField) {
                                                                                object val = null;
                                                                                // The value passed on is the last non-null one in
                                                                                // the order bool, integer, double, date, item,
                                                                                // string, so a string value wins over all others;
                                                                                // this path does not consult the field's data type.
                                                                                if (_i.BoolValue != null) {
                                                                                    val = _i.BoolValue;
                                                                                }
                                                                                if (_i.IntegerValue != null) {
                                                                                    val = _i.IntegerValue;
                                                                                }
                                                                                if (_i.DoubleValue != null) {
                                                                                    val = _i.DoubleValue;
                                                                                }
                                                                                if (_i.DateTimeValue != null) {
                                                                                    val = _i.DateTimeValue;
                                                                                }
                                                                                if (_i.ItemValue != null) {
                                                                                    val = _i.ItemValue;
                                                                                }
                                                                                if (_i.StringValue != null) {
                                                                                    val = _i.StringValue;
                                                                                }
                                                                                List<int> pprds = ConditionHelper.GetAddFieldProducts(_i.ObjectOID, val);
                                                                                for (int prdi = 0; prdi < pprds.Count; prdi++) {
                                                                                    NSProductTransaction _itm = AppVALVIVIO.odService.AddProductTransaction(pprds[prdi], true, type);
                                                                                    if (_itm != null) {
                                                                                        _itm.FFold = _i.Amount;
                                                                                        _itm.FDiscount = 8700000 + levelGiven.ObjectOID.Value;
                                                                                        result.Add(_itm);

                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // This loop sits inside the loop over givens and walks every line collected so
                // far, so with several givens the last one's Unit applies to all lines. When
                // discountObjectRecordType is CM the s-prefixed price and sales units are used,
                // otherwise the e-prefixed ones. BaseUnit and Unit1 both take the first unit, and
                // UsedUnit leaves Unit unchanged.
                foreach (NSProductTransaction _itm in result) {
                    if (discountObjectRecordType == enumObjectRecordType.CM) {
                        if (levelGiven.Unit == enumConditionUnit.BaseUnit) _itm.Unit = _itm.Units[0];
                        else if (levelGiven.Unit == enumConditionUnit.PriceUnit) _itm.Unit = _itm.Units.Find(x => x.OID == _itm.sPriceUnit);
                        else if (levelGiven.Unit == enumConditionUnit.SalesUnit) _itm.Unit = _itm.Units.Find(x => x.OID == _itm.sSalesUnit);
                        else if (levelGiven.Unit == enumConditionUnit.Unit1) _itm.Unit = _itm.Units[0];
                        else if (levelGiven.Unit == enumConditionUnit.Unit2) {
                            // Products with fewer than two units fall back to the sales unit; Find
                            // returns null when the sales unit is not among the units. Unit3 below
                            // does the same for fewer than three units.
                            if (_itm.Units.Count > 1)
                                _itm.Unit = _itm.Units[1];
                            else
                                _itm.Unit = _itm.Units.Find(x => x.OID == _itm.sSalesUnit);
                        }
                        else if (levelGiven.Unit == enumConditionUnit.Unit3) {
                            if (_itm.Units.Count > 2)
                                _itm.Unit = _itm.Units[2];
                            else
                                _itm.Unit = _itm.Units.Find(x => x.OID == _itm.sSalesUnit);
                        }

                    } else {
                        if (levelGiven.Unit == enumConditionUnit.BaseUnit) _itm.Unit = _itm.Units[0];
                        else if (levelGiven.Unit == enumConditionUnit.PriceUnit) _itm.Unit = _itm.Units.Find(x => x.OID == _itm.ePriceUnit);
                        else if (levelGiven.Unit == enumConditionUnit.SalesUnit) _itm.Unit = _itm.Units.Find(x => x.OID == _itm.eSalesUnit);
                        else if (levelGiven.Unit == enumConditionUnit.Unit1) _itm.Unit = _itm.Units[0];
                        else if (levelGiven.Unit == enumConditionUnit.Unit2) {
                            if (_itm.Units.Count > 1)
                                _itm.Unit = _itm.Units[1];
                            else
                                _itm.Unit = _itm.Units.Find(x => x.OID == _itm.eSalesUnit);
                        }
                        else if (levelGiven.Unit == enumConditionUnit.Unit3) {
                            if (_itm.Units.Count > 2)
                                _itm.Unit = _itm.Units[2];
                            else
                                _itm.Unit = _itm.Units.Find(x => x.OID == _itm.eSalesUnit);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Collects the slip lines matching one product criterion and sums them as rangeType asks:
        /// quantity converted by rangeUnit, gross, net or grand total, or the number of distinct
        /// products. Only the OID argument matching productType is read. Matching free lines are
        /// returned in Lines but never add to Amount. For a custom group rejected by
        /// IsCustomGroupAmountFitForProduct the result has no lines and Amount 0.
        /// </summary>
        public static ProductCriteriaLinesAndAmount GetProductCriteriaAmount(enumObjectRecordType recordType,enumDiscountMasterType productType, int? product, int? category, int? altCategory, int? specification, int? customGroup, int? addGrp1, int? addGrp2, int? addField, object addValue,
                                                  enumConditionRangeType rangeType, enumConditionUnit rangeUnit, NSProductSlip slip) {

            ProductCriteriaLinesAndAmount result = new ProductCriteriaLinesAndAmount();
            // Products already counted for the Kind range type.
            List<int> kindcount = new List<int>();
            // Amount is accumulated in float, so totals carry float precision before being stored
            // in the result.
            float amount = 0;
            List<CustomGroupItem> custoGroupItemList = null;
            if (productType == enumDiscountMasterType.CustomGroup && customGroup.HasValue) {
                // The group's items are loaded once, inside the argument itself, so the per-line
                // IsProductInCustomGroup calls below reuse the same list. The nested amount checks
                // always pass a product type other than CustomGroup, so the recursion through
                // CheckAmountCriteria stops after one level.
                if (!IsCustomGroupAmountFitForProduct(recordType, customGroup.Value, addGrp1, addGrp2, addField, addValue, rangeType, rangeUnit, slip, custoGroupItemList = GetProductCustomGroupItems(customGroup.Value))) {
                    return result;
                }
            }
            // Total-based range types read line totals, so the slip recalculates them first;
            // quantity ranges skip this.
            if (rangeType != enumConditionRangeType.Amount) {
                slip.CalculateSlipTotals(true);
            }

            foreach (NSProductTransaction ptr in slip.Items) {
                bool isFit = false;

                if (productType == enumDiscountMasterType.Account) {
                    if (product == ptr.Product) isFit = true;
                }
                else {
                    if (productType == enumDiscountMasterType.Category) {
                        if (category.HasValue && ConditionHelper.IsProductCategoryIn(ptr.Product, category.Value)) isFit = true;
                    }
                    else {
                        if (productType == enumDiscountMasterType.AlternativeCategory) {
                            if (altCategory.HasValue && ConditionHelper.IsProductAltCategoryIn(ptr.Product, altCategory.Value)) isFit = true;
                        }
                        else {
                            if (productType == enumDiscountMasterType.Specification) {
                                if (specification.HasValue && ConditionHelper.IsProductHasSpecification(ptr.Product, specification.Value)) isFit = true;
                            }
                            else {
                                if (productType == enumDiscountMasterType.CustomGroup) {
                                    if (customGroup.HasValue && ConditionHelper.IsProductInCustomGroup(recordType, customGroup.Value, ptr.Product, addGrp1, addGrp2, addField, addValue, rangeType, rangeUnit, slip,
                                                                                                       custoGroupItemList, ptr.AddGrp1, ptr.AddGrp2)) isFit = true;
                                }
                                else {
                                    if (productType == enumDiscountMasterType.AddGroup1) {
                                        if (addGrp1.HasValue && ptr.AddGrp1 == addGrp1.Value) isFit = true;
                                    }
                                    else {
                                        if (productType == enumDiscountMasterType.AddGroup2) {
                                            if (addGrp2.HasValue && ptr.AddGrp2 == addGrp2.Value) isFit = true;
                                        }
                                        else {
                                            if (productType == enumDiscountMasterType.AdditionalField) {
                                                if (addField.HasValue) {
                                                    isFit = ConditionHelper.IsProductHasAddFieldValue(ptr, addField.Value, addValue);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (isFit) {
                    if (ptr.IsFree) {
                        result.Lines.Add(ptr);
                        continue;
                    } else {
                        result.Lines.Add(ptr);

                        if (rangeType == enumConditionRangeType.Amount) {
                            // cnvQty is the line's BaseQuantity, with 0 replaced by 1, so a line
                            // with no base quantity still counts as one base unit in the
                            // conversions below.
                            double cnvQty = ptr.BaseQuantity == 0 ? 1 : ptr.BaseQuantity;
                            if (recordType == enumObjectRecordType.CM) {
                                if (rangeUnit == enumConditionUnit.BaseUnit) {
                                    // BaseUnit converts the entered quantity through the line's
                                    // own unit, Quantity * Denominator / Numerator; 3 in a unit
                                    // with Numerator 1 and Denominator 12 adds 36.
                                    amount = amount + (float)((ptr.Quantity * ptr.Unit.Denominator / ptr.Unit.Numerator));
                                }
                                else {
                                    if (rangeUnit == enumConditionUnit.PriceUnit) {
                                        NSProductUnit pu = ptr.GetUnitByOID(ptr.sPriceUnit);
                                        double factor = pu.Numerator;
                                        double factor1 = pu.Denominator;
                                        // Other units convert the base quantity into that unit,
                                        // cnvQty * Numerator / Denominator; BaseQuantity 24 and a
                                        // unit with Numerator 1 and Denominator 12 add 2.
                                        amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                    }
                                    else {
                                        if (rangeUnit == enumConditionUnit.SalesUnit) {
                                            NSProductUnit su = ptr.GetUnitByOID(ptr.sSalesUnit);
                                            double factor = su.Numerator;
                                            double factor1 = su.Denominator;
                                            amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                        }
                                        else {
                                            if (rangeUnit == enumConditionUnit.Unit1) {
                                                double factor = ptr.Units[0].Numerator;
                                                double factor1 = ptr.Units[0].Denominator;
                                                amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                            }
                                            else {
                                                if (rangeUnit == enumConditionUnit.Unit2) {
                                                    NSProductUnit su = ptr.GetUnitByOID(ptr.sSalesUnit);
                                                    // Unit2 adds nothing for products with fewer than
                                                    // two units, and Unit3 below adds nothing for fewer
                                                    // than three.
                                                    if (ptr.Units.Count > 1) {
                                                        double factor = ptr.Units[1].Numerator;
                                                        double factor1 = ptr.Units[1].Denominator;
                                                        amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                                    }
                                                }
                                                else {
                                                    if (rangeUnit == enumConditionUnit.Unit3) {
                                                        NSProductUnit su = ptr.GetUnitByOID(ptr.sSalesUnit);
                                                        if (ptr.Units.Count > 2) {
                                                            double factor = ptr.Units[2].Numerator;
                                                            double factor1 = ptr.Units[2].Denominator;
                                                            amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                                        }
                                                    } else {
                                                        if (rangeUnit == enumConditionUnit.UsedUnit) {
                                                            // UsedUnit adds the quantity as entered, with no
                                                            // conversion.
                                                            amount = amount + (float)(ptr.Quantity);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            } else {
                                // For other record types the same conversions apply, except that
                                // the price and sales units use ePriceUnit and eSalesUnit when
                                // those are set and fall back to sPriceUnit and sSalesUnit
                                // otherwise.
                                if (rangeUnit == enumConditionUnit.BaseUnit) {
                                    amount = amount + (float)((ptr.Quantity * ptr.Unit.Denominator / ptr.Unit.Numerator));
                                }
                                else {
                                    if (rangeUnit == enumConditionUnit.PriceUnit) {
                                        NSProductUnit pu = ptr.GetUnitByOID(ptr.sPriceUnit);
                                        double factor = pu.Numerator;
                                        double factor1 = pu.Denominator;

                                        if(ptr.ePriceUnit.HasValue) {
                                            pu = ptr.GetUnitByOID(ptr.ePriceUnit.Value);
                                            factor = pu.Numerator;
                                            factor1 = pu.Denominator;
                                        }

                                        amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                    }
                                    else {
                                        if (rangeUnit == enumConditionUnit.SalesUnit) {
                                            NSProductUnit su = ptr.GetUnitByOID(ptr.sSalesUnit);
                                            double factor = su.Numerator;
                                            double factor1 = su.Denominator;
                                            
                                            if (ptr.eSalesUnit.HasValue) {
                                                su = ptr.GetUnitByOID(ptr.eSalesUnit.Value);
                                                factor = su.Numerator;
                                                factor1 = su.Denominator;
                                            }

                                            amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                        }
                                        else {
                                            if (rangeUnit == enumConditionUnit.Unit1) {
                                                double factor = ptr.Units[0].Numerator;
                                                double factor1 = ptr.Units[0].Denominator;
                                                amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                            }
                                            else {
                                                if (rangeUnit == enumConditionUnit.Unit2) {
                                                    NSProductUnit su = ptr.GetUnitByOID(ptr.sSalesUnit);
                                                    if (ptr.Units.Count > 1) {
                                                        double factor = ptr.Units[1].Numerator;
                                                        double factor1 = ptr.Units[1].Denominator;
                                                        amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                                    }
                                                }
                                                else {
                                                    if (rangeUnit == enumConditionUnit.Unit3) {
                                                        NSProductUnit su = ptr.GetUnitByOID(ptr.sSalesUnit);
                                                        if (ptr.Units.Count > 2) {
                                                            double factor = ptr.Units[2].Numerator;
                                                            double factor1 = ptr.Units[2].Denominator;
                                                            amount = amount + (float)(cnvQty * factor) / (float)factor1;
                                                        }
                                                    } else {
                                                        if (rangeUnit == enumConditionUnit.UsedUnit) {
                                                            amount = amount + (float)(ptr.Quantity);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            if (rangeType == enumConditionRangeType.GrossTotal) {
                                if (ptr.IsFree == false)
                                    amount = amount + (float)ptr.GrossTotal;
                            }
                            else {
                                if (rangeType == enumConditionRangeType.NetTotal) {
                                    if (ptr.IsFree == false)
                                        amount = amount + (float)ptr.NetTotal;
                                }
                                else {
                                    if (rangeType == enumConditionRangeType.GrandTotal) {
                                        if (ptr.IsFree == false)
                                            amount = amount + (float)ptr.GrandTotal;
                                    }
                                    else {
                                        // Kind counts each product once however many lines it has;
                                        // lines for products 5, 5 and 8 give 2. A range type
                                        // matching none of these branches adds nothing.
                                        if (rangeType == enumConditionRangeType.Kind) {
                                            if (kindcount.IndexOf(ptr.Product) == -1) {
                                                amount++;
                                                kindcount.Add(ptr.Product);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            result.Amount = amount;
            return result;
        }

        /// <summary>
        /// Slip criteria of one slip-parsing rule; unlike the other criteria loaders it has no
        /// hasCriteria flag and always queries.
        /// </summary>
        public static List<SlipCriteria> GetSlipParsingSlipCriterias(int OID) {
            List<SlipCriteria> result = new List<SlipCriteria>();

            string sql = string.Format("select Type, ObjectOID from SlipParsingSlips where SlipParsing = {0}", OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    result.Add(new SlipCriteria() { Type = (enumDiscountSlipType)Enum.ToObject(typeof(enumDiscountSlipType), dr.GetValueInt32(0)), ObjectOID = dr.GetValueInt32(1).Value });
                }
            }
            return result;
        }
        /// <summary>
        /// Assigns a slip-parsing rule OID to slip lines. A rule must list the slip's current
        /// account and the ABCH branch, belong to no company or the ACMP company, and pass
        /// IsSlipFit. A rule with no SlipParsingPrd rows applies to every line, otherwise only to
        /// lines whose product it lists. Rules are processed in query order and a later applicable
        /// rule overwrites an earlier one on the same line. Returns true when any line was
        /// assigned; a slip without a current account returns false untouched.
        /// </summary>
        public static bool SetSlipItemsParsing(NSProductSlip slip) {
            bool result = false;
            if (slip.CurrAcc == null) return false;
            string sql = string.Format(@"select pr.OID, 
                 (select count(*) from SlipParsingPrd prd where prd.SlipParsing = pr.OID) as PCnt
                     from SlipParsing pr
                where EXISTS(select * from SlipParsingCurrAccs pc where pc.SlipParsing = pr.OID and pc.CurrAcc = {0})
                  and EXISTS(select * from SlipParsingBranches pc where pc.SlipParsing = pr.OID and pc.Branch = {1}) 
                  and (pr.Company is null or pr.Company = {2})", slip.CurrAcc.OID, (Application.Current.Properties["ABCH"] as NSBranch).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    int OID = dr.GetValueInt32(0).Value;
                    if (IsSlipFit(GetSlipParsingSlipCriterias(OID), slip)) {
                        foreach (NSProductTransaction ptrItem in slip.Items) {
                            // PCnt is the number of product rows of the rule; the code treats 0 as
                            // applying the rule to every line.
                            if (dr.GetValueInt32(1).Value == 0) {
                                ptrItem.SlipParsing = dr.GetValueInt32(0).Value;
                                result = true;
                            }
                            else {
                                // A separate query per line tests whether the rule lists this
                                // line's product.
                                using (mobileNSCoreLib.Db.IDbQuery dr1 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Product from SlipParsingPrd " +
                                                                                                                                "where SlipParsing = {0} and Product = {1}",
                                                                                                                                dr.GetValueInt32(0).Value, ptrItem.Product))) {
                                    if (dr1.Read()) {
                                        ptrItem.SlipParsing = dr.GetValueInt32(0).Value;
                                        result = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Lines tied to another line through FreeProductAllowedLine copy that line's rule
            // after all rules are applied, overriding any rule set on them directly; this runs
            // whether or not any rule matched.
            foreach (NSProductTransaction ptrItem in slip.Items) {
                if (ptrItem.FreeProductAllowedLine != null) {
                    ptrItem.SlipParsing = ptrItem.FreeProductAllowedLine.SlipParsing;
                }
            }
            return result;
        }

        /// <summary>
        /// Reports whether any slip-parsing rule applies to one line, without assigning anything;
        /// rules are selected as in SetSlipItemsParsing. A rule with SlipCurrAccAddGrp1 set counts
        /// only when odService.GetMainCustomerShipToFromAddGrp1 finds an entry for it and the
        /// slip's account, and then ends the search with true. A rule without it sets the result
        /// but the scan continues.
        /// </summary>
        public static bool SetSlipItemParsing(NSProductSlip slip, NSProductTransaction item) {
            bool result = false;
            if (slip.CurrAcc == null) return false;
            string sql = string.Format(@"select pr.OID, 
                 (select count(*) from SlipParsingPrd prd where prd.SlipParsing = pr.OID) as PCnt, pr.SlipCurrAccAddGrp1
                     from SlipParsing pr
                where EXISTS(select * from SlipParsingCurrAccs pc where pc.SlipParsing = pr.OID and pc.CurrAcc = {0})
                  and EXISTS(select * from SlipParsingBranches pc where pc.SlipParsing = pr.OID and pc.Branch = {1}) 
                  and (pr.Company is null or pr.Company = {2})", 
                   slip.CurrAcc.OID, (Application.Current.Properties["ABCH"] as NSBranch).OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);
            using (mobileNSCoreLib.Db.IDbQuery dr = AppVALVIVIO.dbService.database.CreateQuery(sql)) {
                while (dr.Read()) {
                    if (IsSlipFit(GetSlipParsingSlipCriterias(dr.GetValueInt32(0).Value), slip)) {
                        if (dr.GetValueInt32(1).Value == 0) {
                            if(dr.GetValueInt32(2).HasValue) {
                                if(AppVALVIVIO.odService.GetMainCustomerShipToFromAddGrp1(dr.GetValueInt32(2).Value, slip.CurrAcc) != null) {
                                    return true;
                                }
                            }
                            else
                                result = true;
                        } else {
                            // Product-limited rules apply only when this line's product is listed,
                            // and the same SlipCurrAccAddGrp1 condition then decides.
                            using (mobileNSCoreLib.Db.IDbQuery dr1 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Product from SlipParsingPrd " +
                                                                                                                            "where SlipParsing = {0} and Product = {1}",
                                                                                                                            dr.GetValueInt32(0).Value, item.Product))) {
                                if (dr1.Read()) {
                                    if (dr.GetValueInt32(2).HasValue) {
                                        if (AppVALVIVIO.odService.GetMainCustomerShipToFromAddGrp1(dr.GetValueInt32(2).Value, slip.CurrAcc) != null) {
                                            return true;
                                        }
                                    } else
                                        result = true;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
