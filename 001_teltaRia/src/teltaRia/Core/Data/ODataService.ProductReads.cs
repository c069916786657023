/*
 * Reads survey, activity, product, unit, barcode, discount-type and product-transaction data from
 * the local database through AppVALVIVIO.dbService.database.CreateQuery. Each method builds its
 * SQL by concatenation or String.Format and maps result columns by position into Core.Objects
 * types. Most queries are scoped by the company object stored in Application.Current.Properties
 * under "ACMP". Survey answer lookups also use "CST", and AddProductTransaction also reads
 * "CurrAccInPrdList", "CurrAccOutPrdList" and "IDFS", so those entries must be set before these
 * calls. Compressed text columns are Base64-decoded and passed to the IDeCompression dependency
 * service, and every query sits in a using block so its reader is disposed even when mapping
 * throws.
 */
using System;
using System.Collections.Generic;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.Interface;
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;
using Xamarin.Forms;
using System.Linq;
using System.IO;
using teltaRia.Core.Utils;

namespace teltaRia.Core.Data
{
    public partial class ODataService
    {
        #region Survey (ANKET)
        /// <summary>
        /// Gets the NSSurvey object from the OID specified
        /// </summary>
        /// <param name="OID">The OID.</param>
        /// <returns>Core.Objects.NSSurvey.</returns>
        public teltaRia.Core.Objects.NSSurvey GetSurveyx(int OID)
        {
            // Stays null, and is returned as null, when no FieldSurvey row has this OID. Otherwise
            // the header is filled, then items, pending item text answers, photos, and values with
            // their answers, in that order, because each later step finds its item in sur.Items.
            teltaRia.Core.Objects.NSSurvey sur = null;
            using (IDbQuery dtSurvey = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurvey where OID = " + OID.ToString()))
            {

                if (dtSurvey.Read())
                {
                    sur = new Core.Objects.NSSurvey();
                    sur.OID = OID;
                    // Columns come from "select *" by ordinal, so these indices depend on the
                    // FieldSurvey column order; ordinal 10 is not read.
                    sur.Name = dtSurvey.GetValueString(1);
                    sur.Group = dtSurvey.GetValueString(2);
                    // The column holds Base64 of compressed data; the decompressed object is cast
                    // with "as", so anything that is not a string becomes null.
                    sur.Description = DependencyService.Get<IDeCompression>(DependencyFetchTarget.GlobalInstance).ToObject(Convert.FromBase64String(dtSurvey.GetValueString(3))) as string;
                    sur.ClosureType = (Objects.enumSurveyEntryClosureType)Enum.ToObject(typeof(Core.Objects.enumSurveyEntryClosureType), dtSurvey.GetValueInt32(4));
                    // Calling .Value on a null nullable column throws InvalidOperationException,
                    // so these columns must be filled for the survey to load.
                    sur.StartDate = dtSurvey.GetValueDateTime(5).Value;
                    sur.EndDate = dtSurvey.GetValueDateTime(6).Value;
                    sur.Type = (Core.Objects.enumSurveyType)Enum.ToObject(typeof(Core.Objects.enumSurveyType), dtSurvey.GetValueInt32(7));
                    sur.IsMandatory = dtSurvey.GetValueBool(8).Value;
                    sur.CreatedOn = dtSurvey.GetValueDateTime(9).Value;
                    sur.DoDataSync = dtSurvey.GetValueBool(11).Value;

                    // Ordering by ItemNo makes sur.Items follow item number order, which the later
                    // Find calls do not depend on but the caller's display does.
                    using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurveyItem where FieldSurvey = " + OID.ToString() + " order by ItemNo "))
                    {
                        while (dt.Read())
                        {
                            Core.Objects.NSSurveyItem tmp = new Core.Objects.NSSurveyItem();
                            tmp.Survey = sur;

                            tmp.OID = dt.GetValueInt32(0).Value;
                            tmp.Description = DependencyService.Get<IDeCompression>(DependencyFetchTarget.GlobalInstance).ToObject(Convert.FromBase64String(dt.GetValueString(2))) as string;
                            tmp.ItemNo = dt.GetValueInt32(3).Value;
                            tmp.IsMandatory = dt.GetValueBool(4).Value;
                            tmp.Type = (Core.Objects.enumSurveyItemType)Enum.ToObject(typeof(Core.Objects.enumSurveyItemType), dt.GetValueInt32(5));
                            tmp.IsPhotoRequired = dt.GetValueBool(6).Value;
                            tmp.MinPhotoCount = dt.GetValueInt32(7).Value;
                            tmp.AllowSelectionFromFile = dt.GetValueBool(8).Value;
                            tmp.File1Name = dt.GetValueString(9);
                            tmp.File2Name = dt.GetValueString(10);
                            tmp.MaxPhotoCount = dt.GetValueInt32(13).Value;
                            tmp.IsLoaded = true;

                            sur.Items.Add(tmp);


                        }
                    }

                    // Rows with a null FieldSurveyItemValue are answers attached to the item
                    // itself rather than to one of its values. The CurrAcc clause becomes " is
                    // null " for ForAll surveys or "=" plus the OID of the "CST" customer, e.g.
                    // "CurrAcc =42" for customer 42. Only unsent rows (IsSend = 0) of the "ACMP"
                    // company are read.
                    using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from EFieldSurveyAnswer where FieldSurveyItemValue is null and FieldSurvey = " + OID.ToString() + " and CurrAcc {0} and Company = {1} and IsSend = 0 ", sur.Type == Core.Objects.enumSurveyType.ForAll ? " is null " : "=" + ((Application.Current.Properties["CST"]) as Core.Objects.NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID)))
                    {
                        while (dt.Read())
                        {
                            // Column 0 of the answer row is matched against the item OID; a null
                            // or unmatched value finds nothing and the row is skipped.
                            var itm = sur.Items.Find(x => x.OID == dt.GetValueInt32(0));
                            if (itm != null)
                                itm.TextValue = dt.GetValueString(10);
                        }
                    }


                    // Previously taken photos and per-value selections are restored only when the
                    // closure type is not Multiple; Multiple surveys get only the item text
                    // answers above.
                    if (sur.ClosureType != Objects.enumSurveyEntryClosureType.Multiple)
                    {
                        // Photos are limited to those whose AnswerOID belongs to an unsent answer
                        // of this survey for the same customer filter and company, using the same
                        // "is null" or "=OID" clause in both places.
                        using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select Data, FieldSurveyItem from EFieldSurveyAnswerPhotos where FieldSurvey = " + OID.ToString() + " and CurrAcc {0} and AnswerOID in (select f.AnswerOID from EFieldSurveyAnswer f where f.FieldSurvey = {1} and f.CurrAcc {0} and f.Company = {2} and f.IsSend = 0)", sur.Type == Core.Objects.enumSurveyType.ForAll ? " is null " : "=" + ((Application.Current.Properties["CST"]) as Core.Objects.NSCurrAcc).OID, sur.OID, (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID)))
                        {
                            while (dt.Read())
                            {
                                var itm = sur.Items.Find(x => x.OID == dt.GetValueInt32(1));
                                if (itm != null)
                                {

                                    var ansPt = new Core.Objects.NSEFieldSurveyItemAnswerPhotos();
                                    // Data keeps the full Base64 image, while Source below shows
                                    // only a reduced copy.
                                    ansPt.Data = dt.GetValueString(0);

                                    Core.Utils.IImageResize imageResize = DependencyService.Get<Core.Utils.IImageResize>(); // Get instance of the dependency service
                                    // The Base64 photo is decoded and resized to 128 by 128 for
                                    // display, using the IImageResize dependency service.
                                    byte[] imageAsBytes = imageResize.ResizeImage(Convert.FromBase64String(ansPt.Data), 128, 128); // Need to convert this string to an array of bytes to pass to the ResizeImage method
                                    // The factory lambda captures the byte array and returns a new
                                    // MemoryStream over it each time the image source is read.
                                    ansPt.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(imageAsBytes));


                                    itm.Photos.Add(ansPt);
                                }
                            }
                        }
                    }



                    // The counter runs across the whole survey, not per item, and rises only for
                    // matched values. For example, an item with three values gets "1", "2", "3"
                    // and the next item's first value gets "4".
                    int itmidx = 1;
                    // Sorting by item and then Priority puts each item's Values list in priority
                    // order, since rows are appended as read.
                    using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurveyItemValue where FieldSurvey = " + OID.ToString() + " order by FieldSurveyItem, Priority"))
                    {
                        while (dt.Read())
                        {
                            // Column 2 links the value to its item; values of items not loaded
                            // above are dropped.
                            var itm = sur.Items.Find(x => x.OID == dt.GetValueInt32(2));
                            if (itm != null)
                            {
                                Core.Objects.NSSurveyItemValue tmp = new Core.Objects.NSSurveyItemValue();
                                tmp.Item = itm;
                                tmp.OID = dt.GetValueInt32(0).Value;
                                tmp.Description = DependencyService.Get<IDeCompression>(DependencyFetchTarget.GlobalInstance).ToObject(Convert.FromBase64String(dt.GetValueString(3))) as string;
                                tmp.ItemNo = itmidx.ToString();
                                tmp.IsPhotoRequired = dt.GetValueBool(5).Value;
                                tmp.JumpTo = dt.GetValueInt32(6);
                                tmp.HasTextValue = dt.GetValueBool(7).Value;
                                tmp.TextValueCaption = dt.GetValueString(8);
                                tmp.HasNumericValue = dt.GetValueBool(9).Value;
                                tmp.NumericValueCaption = dt.GetValueString(10);
                                tmp.HasDateValue = dt.GetValueBool(11).Value;
                                tmp.DateValueCaption = dt.GetValueString(12);
                                tmp.FileName = dt.GetValueString(13);
                                itm.Values.Add(tmp);
                                itmidx += 1;
                                if (sur.ClosureType != Objects.enumSurveyEntryClosureType.Multiple)
                                {
                                    // One query runs per value. Every matching unsent answer marks
                                    // the item answered and overwrites the value's fields, so with
                                    // several rows the last one read wins.
                                    using (IDbQuery dt1 = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from EFieldSurveyAnswer where FieldSurveyItemValue = " + tmp.OID.ToString() + " and CurrAcc {0} and Company = {1} and IsSend = 0 ", sur.Type == Core.Objects.enumSurveyType.ForAll ? " is null " : "=" + ((Application.Current.Properties["CST"]) as Core.Objects.NSCurrAcc).OID, (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID)))
                                    {
                                        while (dt1.Read())
                                        {
                                            itm.IsAnswered = true;
                                            tmp.IsSelected = dt1.GetValueBool(9).Value;
                                            tmp.TextValue = dt1.GetValueString(10);
                                            // A null numeric answer becomes 0 and a null date
                                            // answer becomes today's date, so these fields are
                                            // never left unset.
                                            tmp.NumericValue = dt1.GetValueDouble(11) == null ? 0 : dt1.GetValueDouble(11).Value;
                                            tmp.DateValue = dt1.GetValueDateTime(12) != null ? dt1.GetValueDateTime(12).Value : DateTime.Today;
                                        }
                                    }
                                }

                            }

                        }
                    }


                }
            }

            return sur;
        }

        /// <summary>
        /// Gets the stored file of the survey item from the OID specified
        /// </summary>
        /// <param name="OID">The OID.</param>
        /// <returns>System.String.</returns>
        public string GetSurveyItemFile(int OID, int which)
        {
            string val = null;
            // Returns null when no item has this OID.
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery("select * from FieldSurveyItem where OID = " + OID.ToString()))
            {
                if (dt.Read())
                {
                    // which == 1 reads column 11; every other value, including 0 or negative,
                    // reads column 12.
                    if (which == 1)
                    {
                        val = dt.GetValueString(11);
                    }
                    else
                    {
                        val = dt.GetValueString(12);
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// Gets the stored file of the survey item value from the OID specified
        /// </summary>
        /// <param name="OID">The OID.</param>
        /// <returns>System.String.</returns>
        public string GetSurveyItemValueFile(int OID)
        {
            string val = null;
            // Returns null when no FieldSurveyItemValue row has this OID.
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery("select FileData from FieldSurveyItemValue where OID = " + OID.ToString()))
            {
                if (dt.Read())
                {
                    val = dt.GetValueString(0);
                }
            }
            return val;
        }
        #endregion

        #region Activity  
        /// <summary>
        /// Gets the existing activity.
        /// </summary>
        /// <returns>Core.Objects.npActivityInfo.</returns>
        public Core.Objects.npActivityInfo GetExistingActivity()
        {
            Core.Objects.npActivityInfo rr = null;

            // Returns null when the "ACMP" entry holds null; the indexer itself throws if the key
            // is absent.
            if ((Application.Current.Properties)["ACMP"] == null)
                return null;

            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select ActivityID, StartDate, EndDate from EActivity where Company = {0}", (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID)))
            {
                // Each row overwrites the same object, so with several activity rows for the
                // company the last row read is returned; rr stays null when there are none.
                while (dt.Read())
                {
                    if (rr == null)
                        rr = new Core.Objects.npActivityInfo();
                    rr.ActivityID = new Guid(dt.GetValueString(0));
                    // Convert.ToDateTime on a null nullable date yields DateTime.MinValue, while
                    // EndDate keeps its null.
                    rr.StartDate = Convert.ToDateTime(dt.GetValueDateTime(1));
                    rr.EndDate = dt.GetValueDateTime(2);
                }
            }

            if (rr != null)
            {
                var cmp = (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany);
                // Kilometer readings are loaded only when an activity exists. Type 0 sets StartKM
                // and any other type sets EndKM, and a later row of the same type overwrites an
                // earlier one.
                using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Type, KM from EKMInfo", cmp.OID)))
                {
                    while (dt.Read())
                    {
                        if (dt.GetValueInt32(0) == 0)
                        {
                            rr.StartKM = dt.GetValueInt32(1).Value;
                        }
                        else
                        {
                            rr.EndKM = dt.GetValueInt32(1).Value;
                        }
                    }
                }
            }
            return rr;
        }
        #endregion

        #region Product
        /// <summary>
        /// Gets the product.
        /// </summary>
        /// <param name="OID">The OID.</param>
        /// <returns>Core.Objects.npIDName.</returns>
        public Core.Objects.npIDName GetProduct(int OID)
        {
            Core.Objects.npIDName rr = null;


            // Format argument {1} is the product OID and {0} the company; products with no company
            // are shared and match too. Returns null when nothing matches.
            using (IDbQuery dtAct = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select OID, Code, Name, Company from Product where OID = {1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID, OID)))
            {
                if (dtAct.Read())
                {
                    rr = new Core.Objects.npIDName();
                    rr.OID = dtAct.GetValueInt32(0).Value;
                    rr.Code = dtAct.GetValueString(1);
                    rr.Name = dtAct.GetValueString(2);
                    // Company stays nullable so a shared product keeps a null company.
                    rr.Company = dtAct.GetValueInt32(3);
                }
            }

            return rr;
        }



        /// <summary>
        /// Gets the product giving code
        /// </summary>
        /// <param name="code">The code.</param>
        /// <returns>Core.Objects.npIDName.</returns>
        public Core.Objects.npIDName GetProductbyCode(string code)
        {
            Core.Objects.npIDName rr = null;


            // Single quotes in the code are doubled so it stays inside the SQL literal; a null
            // code formats as an empty string, giving Code = ''.
            using (IDbQuery dtAct = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select OID, Code, Name from Product where Code = '{1}' and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID, code?.Replace("'", "''"))))
            {
                if (dtAct.Read())
                {
                    rr = new Core.Objects.npIDName();
                    rr.OID = dtAct.GetValueInt32(0).Value;
                    rr.Code = dtAct.GetValueString(1);
                    rr.Name = dtAct.GetValueString(2);
                }
            }

            return rr;
        }

        /// <summary>
        /// Gets the product custom code5.
        /// </summary>
        /// <param name="OID">The OID.</param>
        /// <returns>Core.Objects.npIDName.</returns>
        public Core.Objects.npIDName GetProductCustomCode5(int OID)
        {
            Core.Objects.npIDName rr = null;


            // The CustomCode5 text is wrapped as the Name of an npIDName; the result is null when
            // the product has no matching ProductExtra row.
            using (IDbQuery dtAct = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select CustomCode5 from ProductExtra where Product = {1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID, OID)))
            {
                if (dtAct.Read())
                {
                    rr = new npIDName() { Name = dtAct.GetValueString(0) };
                }
            }

            return rr;
        }


        /// <summary>
        /// Gets the product custom code6.
        /// </summary>
        /// <param name="OID">The OID.</param>
        /// <returns>Core.Objects.npIDName.</returns>
        public Core.Objects.npIDName GetProductCustomCode6(int OID)
        {
            Core.Objects.npIDName rr = null;


            // Same lookup as GetProductCustomCode6's sibling for CustomCode5, reading the
            // CustomCode6 column instead.
            using (IDbQuery dtAct = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select CustomCode6 from ProductExtra where Product = {1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID, OID)))
            {
                if (dtAct.Read())
                {
                    rr = new npIDName() { Name = dtAct.GetValueString(0) };
                }
            }

            return rr;
        }

        /// <summary>
        /// Gets the product custom code8.
        /// </summary>
        /// <param name="OID">The OID.</param>
        /// <returns>System.Int32.</returns>
        public int GetProductCustomCode8(int OID)
        {
            using (IDbQuery dtAct = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select CustomCode8 from ProductExtra where Product = {1} and (Company is null or Company = {0})", (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID, OID)))
            {
                if (dtAct.Read())
                {
                    // Returns -1 both when the column is null and, below, when no ProductExtra row
                    // exists, so callers cannot tell the two apart.
                    return dtAct.GetValueInt32(0) == null ? -1 : dtAct.GetValueInt32(0).Value;
                }
            }

            return -1;
        }

        /// <summary>
        /// Gets the product unit.
        /// </summary>
        /// <param name="unit">The unit.</param>
        /// <returns>Core.Objects.NSProductUnit.</returns>
        public Core.Objects.NSProductUnit GetProductUnit(int unit)
        {
            // Defaults of 1/1 mean an unknown unit OID converts quantities unchanged; a found row
            // with a null ratio column throws on .Value.
            var prodUnit = new Core.Objects.NSProductUnit { Denominator = 1, Numerator = 1 };
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Numerator, Denominator from ProductUnit where OID = {0}", unit)))
            {
                if (dt.Read())
                {
                    prodUnit.Numerator = dt.GetValueDouble(0).Value;
                    prodUnit.Denominator = dt.GetValueDouble(1).Value;
                }
            }
            return prodUnit;
        }

        /// <summary>
        /// Gets the product unit barcode.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="unit">The unit.</param>
        /// <returns>System.String.</returns>
        public string GetProductUnitBarcode(int product, int unit)
        {
            // Returns an empty string, not null, when no barcode exists; with several matches the
            // first row read is used.
            string barcode = "";
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Barcode from ProductBar where Product = {0} and ProductUnit = {1}", product, unit)))
            {
                if (dt.Read())
                {
                    barcode = dt.GetValueString(0);
                }
            }

            return barcode;
        }
        /// <summary>
        /// Gets the product unit barcode at leas one.
        /// </summary>
        /// <param name="product">The product.</param>
        /// <param name="unit">The unit.</param>
        /// <returns>System.String.</returns>
        public string GetProductUnitBarcodeAtleasOne(int product, int unit)
        {
            string barcode = "";
            // Takes one barcode for the given unit and, if that is missing or empty, falls back to
            // any barcode of the product; returns "" when the product has none.
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Barcode from ProductBar where Product = {0} and ProductUnit = {1} limit 1", product, unit)))
            {
                if (dt.Read())
                {
                    barcode = dt.GetValueString(0);
                }
            }
            if (string.IsNullOrEmpty(barcode))
            {
                using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select Barcode from ProductBar where Product = {0} limit 1", product, unit)))
                {
                    if (dt.Read())
                    {
                        barcode = dt.GetValueString(0);
                    }
                }
            }

            return barcode;
        }

        /// <summary>
        /// Return whether a product is blocked as transactional
        /// </summary>
        /// <param name="product"></param>
        /// <returns></returns>
        public bool GetProductRecordStatus(int product)
        {
            bool blocked = false;
            // The where clause joins the two tables, so a product without a ProductExtra row
            // returns no row and the result stays false.
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(String.Format(@"select p.RecordStatus, e.RecordStatus 
                                                                                          from Product p, ProductExtra e 
                                                                                         where p.OID = {0}
                                                                                           and e.Product = p.OID ", product)))
            {
                if (dt.Read())
                {
                    // True only when both RecordStatus flags are true; .Value throws if either
                    // column is null.
                    blocked = dt.GetValueBool(0).Value && dt.GetValueBool(1).Value;
                }
            }
            return blocked;
        }
        #endregion

        #region Discount
        /// <summary>
        /// Gets the item discount types.
        /// </summary>
        /// <returns>List&lt;Core.Objects.npDiscountType&gt;.</returns>
        public List<Core.Objects.npDiscountType> GetItemDiscountTypes()
        {
            List<Core.Objects.npDiscountType> rr = new List<Core.Objects.npDiscountType>();

            // Only Type 0 discount types are read, in Priority order; an empty list is returned
            // when there are none.
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery("select OID, Code, Name, Priority, IsEditable from DiscountType where Type = 0 order by Priority"))
            {
                while (dt.Read())
                {
                    rr.Add(new Core.Objects.npDiscountType() { OID = dt.GetValueInt32(0).Value, Code = dt.GetValueString(1), Name = dt.GetValueString(2), Priority = dt.GetValueInt32(3).Value, IsEditable = dt.GetValueBool(4).Value });
                }
            }

            return rr;
        }

        /// <summary>
        /// Finds a product by code or barcode for the "ACMP" company, applies the customer's
        /// product list filters, and builds an NSProductTransaction with units, balance and price.
        /// Returns null when no product matches.
        /// </summary>
        public NSProductTransaction AddProductTransaction(string productCode)
        {

            string condition = "";
            // The "CurrAccInPrdList" text is inserted inside "in (...)", so it must already be SQL
            // list text. When non-empty, the product must belong to one of those Type 0 lists. The
            // {0} placeholders in condition are filled by the outer string.Format, because
            // condition is appended to its format string.
            if ((Application.Current.Properties)["CurrAccInPrdList"].ToString() != "")
                condition += " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + (Application.Current.Properties)["CurrAccInPrdList"].ToString() + ") ) ";
            // When non-empty, products found in any of these Type 1 lists are excluded.
            if ((Application.Current.Properties)["CurrAccOutPrdList"].ToString() != "")
                condition += " and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + (Application.Current.Properties)["CurrAccOutPrdList"].ToString() + ") ) ";

            // The discount types stored under "IDFS" are handed to the new transaction; "as" gives
            // null if the entry is not that list type.
            List<Core.Objects.npDiscountType> discountTypes = (Application.Current.Properties)["IDFS"] as List<Core.Objects.npDiscountType>;
            NSProductTransaction ret = null;
            // The left joins keep the product even when it has no ProductExtra row, the default
            // warehouse from ParamHelper.PRM_DEFWH is missing, or no balance exists; those columns
            // then read null. The input matches either a product code or, through the subquery, a
            // barcode.
            string th = string.Format(@"select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit,p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2 
                                        from Product p 
                                        left join ProductExtra e on (e.Product = p.OID and e.Company = {0} ) 
                                        left join Warehouse w on (w.Code = '{1}' and w.Company = {0})
                                        left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0})
                                        where (p.Company = {0} or p.Company is null) and (p.Code = '{2}' or p.OID = (select br.Product from ProductBar br where br.Barcode = '{2}' )) " + condition, (Application.Current.Properties["ACMP"] as Core.Objects.NSCompany).OID, Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH)).Replace("'", "''"), productCode?.Replace("'", "''"));
            using (IDbQuery dt = AppVALVIVIO.dbService.database.CreateQuery(th))
            {
                if (dt.Read())
                {
                    ret = new NSProductTransaction(discountTypes);
                    ret.Product = dt.GetValueInt32(0).Value;
                    ret.Code = dt.GetValueString(1);
                    // Name is upper-cased here, so a null Name throws.
                    ret.Name = dt.GetValueString(2).ToUpper();
                    ret.VAT = dt.GetValueDouble(3).Value;
                    ret.sSalesUnit = dt.GetValueInt32(4).Value;
                    ret.sPriceUnit = dt.GetValueInt32(5).Value;
                    ret.eSalesUnit = dt.GetValueInt32(6);
                    ret.ePriceUnit = dt.GetValueInt32(7);
                    ret.TotalBalance = dt.GetValueDouble(8);
                    ret.AddGrp1 = dt.GetValueInt32(9);
                    ret.AddGrp2 = dt.GetValueInt32(10);

                    // When the product has no ProductExtra row, the sales and price units fall
                    // back to the Product's own units.
                    if (ret.eSalesUnit == null)
                        ret.eSalesUnit = ret.sSalesUnit;
                    if (ret.ePriceUnit == null)
                        ret.ePriceUnit = ret.sPriceUnit;

                    // FillUnits must run before the next line, because the Unit lookup searches
                    // the Units list it fills; Unit is null when no entry has the chosen OID.
                    ret.FillUnits();

                    ret.Unit = ret.Units.Find(v => v.OID == (ret.eSalesUnit == null ? ret.sSalesUnit : ret.eSalesUnit));

                    // When no price is found, UnitPrice and VATPrice keep their defaults.
                    Core.Helpers.ProductPriceAndVAT prc = Core.Helpers.ConditionHelper.GetProductPrice(ret, null);
                    if (prc != null)
                    {
                        // With VAT 18 the factor is 1.18: a VAT-inclusive price of 118 gives
                        // UnitPrice 100, and an exclusive price of 100 gives VATPrice 118.
                        if (prc.IsVATInc)
                        {
                            ret.VATPrice = prc.Price;
                            ret.UnitPrice = prc.Price / ((ret.VAT + 100) / 100);
                        }
                        else
                        {
                            ret.UnitPrice = prc.Price;
                            ret.VATPrice = prc.Price * ((ret.VAT + 100) / 100);
                        }
                    }


                }
            }

            return ret;
        }

        #endregion
    }
}
