/*
 * Reads the active company's parameters from the local Parameters table and keeps document number
 * counters in local settings. GetParameterList loads all rows for the company stored under ACMP,
 * and GetParameterValue caches that list in Application.Current.Properties under PRMS before
 * returning a code's typed value. The typed Get*ParameterValue wrappers turn missing or mistyped
 * values into defaults. GetDecimalParameters and IsParameterValueExists query the table directly,
 * bypassing the cache. GetLastDocumentNo and ProcessDocumentNo pick the local serial field that
 * matches a slip type, and ProcessDocumentNo advances its numeric part and saves it.
 */
using teltaRia.Core.Objects;
using teltaRia.Core.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace teltaRia.Core.Helpers
{
    /// <summary>
    /// Decimal place counts read from parameters P0010 to P0014. A field stays 0 when its row is
    /// absent or its value is null.
    /// </summary>
    public class DecimalParameters
    {
        public int QuantityDecimals { get; set; }
        public int AmountDecimals { get; set; }
        public int PriceDecimals { get; set; }
        public int CurrRateDecimals { get; set; }
        public int RateDecimals { get; set; }
    }

    /// <summary>
    /// Screen size in pixels chosen from parameter P0820.
    /// </summary>
    public class ScreenRes
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class ParamHelper
    {
        #region Default Param List
        /// <summary>
        /// Codes as stored in the Parameters Code column. Some codes are shared: P0535 to P0538
        /// back both the PRM_AUT...COLL names and the PRM_...COLLECTION names.
        /// </summary>
        public static string PRM_DEFWH = "P0100";
        public static string PRM_DEFCREDITCARDPLAN = "P0312";
        public static string PRM_PRJCODEMATURITY = "P0051";
        public static string PRM_SPECODE1MATURITY = "P0061";
        public static string PRM_SPECODE2MATURITY = "P0062";
        public static string PRM_INVWYBILLDUEDAY = "P0111";
        public static string PRM_ORDERSLIPDUEDAY = "P0112";
        public static string PRM_INVWYBILLEDITPRICE = "P0113";
        public static string PRM_ORDERSLIPEDITPRICE = "P0114";
        public static string PRM_INVWYBILLVATTYPE = "P0115";
        public static string PRM_INVWYBILLVATTYPEEDIT = "P0116";
        public static string PRM_ORDERSLIPVATTYPE = "P0117";
        public static string PRM_ORDERSLIPVATTYPEEDIT = "P0118";
        public static string PRM_INVWYBILLUNITEDIT = "P0503";
        public static string PRM_RETURNUNITEDIT = "P0504";
        public static string PRM_ORDERSLIPUNITEDIT = "P0502";
        public static string PRM_ISK1STATE = "P0320";
        public static string PRM_ISK2STATE = "P0321";
        public static string PRM_ISK3STATE = "P0322";
        public static string PRM_ISK4STATE = "P0323";
        public static string PRM_ISK5STATE = "P0324";
        public static string PRM_ISK6STATE = "P0325";
        public static string PRM_ISK7STATE = "P0326";
        public static string PRM_ISK8STATE = "P0327";
        public static string PRM_ISK9STATE = "P0328";
        public static string PRM_ISK10STATE = "P0329";
        public static string PRM_PRICEZERO = "P0505";
        public static string PRM_MATURITYZERO = "P0506";
        public static string PRM_SALESORDERSIGN = "P0507";
        public static string PRM_INVOICESIGN = "P0508";
        public static string PRM_NEWPOINT = "P0521";
        public static string PRM_AUTSALESORDER = "P0530";
        public static string PRM_AUTSALESINV = "P0531";
        public static string PRM_AUTSALESWYBILL = "P0532";
        public static string PRM_AUTCUSTOMERRETURN = "P0533";
        public static string PRM_AUTCOLLECTION = "P0534";
        public static string PRM_AUTCASHCOLL = "P0535";
        public static string PRM_AUTCCCOLL = "P0536";
        public static string PRM_AUTCHECKCOLL = "P0537";
        public static string PRM_AUTPNOTECOLL = "P0538";
        public static string PRM_AUTVISITNOTE = "P0539";
        public static string PRM_AUTLOCATION = "P0540";
        public static string PRM_CASHCOLLECTION = "P0535";
        public static string PRM_CCCOLLECTION = "P0536";
        public static string PRM_CHECKCOLLECTION = "P0537";
        public static string PRM_PNOTECOLLECTION = "P0538";
        public static string PRM_SALESORDERITEMCOUNT = "P0510";
        public static string PRM_INVOICEITEMCOUNT = "P0511";
        public static string PRM_GPSISMANDATORYFORVISITEND = "P0660";
        public static string PRM_OGDASYONU = "P0665";
        public static string PRM_SPECODE1MATURITYFORORDER = "P0910";
        public static string PRM_SPECODE1MATURITYFORRETURN = "P0911";
        public static string PRM_SPECODE1MATURITYFORSALES = "P0912";
        public static string PRM_SHIPTOINSPECCODE = "P0920";

        #endregion

        /// <summary>
        /// Starts at 1024x768. P0820 values "01", "02", "04" and "05" override that size; an empty
        /// value or any other value, including "03", keeps it. "05" yields -1 by -1.
        /// </summary>
        public static ScreenRes GetScreenResolution()
        {
            ScreenRes ret = new ScreenRes()
            {
                Width = 1024,
                Height = 768
            };

            string p0820 = GetStringParameterValue("P0820");
            if (!string.IsNullOrEmpty(p0820))
            {
                if (p0820 == "01")
                {
                    ret.Width = 640;
                    ret.Height = 480;
                }
                if (p0820 == "02")
                {
                    ret.Width = 720;
                    ret.Height = 576;
                }
                if (p0820 == "04")
                {
                    ret.Width = 1920;
                    ret.Height = 1080;
                }
                if (p0820 == "05")
                {
                    ret.Width = -1;
                    ret.Height = -1;
                }
            }

            return ret;
        }
        public static DecimalParameters GetDecimalParameters(int company)
        {
            DecimalParameters ret = new DecimalParameters();
            // The code list is written as a literal, and the integer company goes straight into
            // the SQL.
            string query = string.Format("select Code, ValueInt from Parameters where Code in {0} and Company = {1} ", "('P0010','P0011','P0012','P0013','P0014')", company);

            using (mobileNSCoreLib.Db.IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(query))
            {
                while (dbQ.Read())
                {
                    // Rows with a null ValueInt are skipped. Because the codes are matched one by
                    // one, duplicate rows leave the last value read, and unknown codes have no
                    // effect.
                    if (dbQ.GetValueInt32(1).HasValue)
                    {
                        if (dbQ.GetValueString(0) == "P0010")
                        {
                            ret.QuantityDecimals = dbQ.GetValueInt32(1).Value;
                        }
                        else if (dbQ.GetValueString(0) == "P0011")
                        {
                            ret.AmountDecimals = dbQ.GetValueInt32(1).Value;
                        }
                        else if (dbQ.GetValueString(0) == "P0012")
                        {
                            ret.PriceDecimals = dbQ.GetValueInt32(1).Value;
                        }
                        else if (dbQ.GetValueString(0) == "P0013")
                        {
                            ret.CurrRateDecimals = dbQ.GetValueInt32(1).Value;
                        }
                        else if (dbQ.GetValueString(0) == "P0014")
                        {
                            ret.RateDecimals = dbQ.GetValueInt32(1).Value;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// True when any row exists for the code in the active company, whatever its type or value.
        /// Single quotes are doubled so the code stays one SQL literal, and a null code becomes
        /// empty. ACMP must hold an NSCompany, or reading OID throws.
        /// </summary>
        public static bool IsParameterValueExists(string code)
        {
            bool ret = false;
            string query = string.Format("select ValueType, ValueBit, ValueStr, ValueInt, ValueDbl, ValueDatetime from Parameters where Code = '{0}' and Company = {1} ",
                (code ?? string.Empty).Replace("'", "''"), (Application.Current.Properties["ACMP"] as NSCompany).OID);

            using (mobileNSCoreLib.Db.IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(query))
            {
                if (dbQ.Read())
                {
                    ret = true;
                }
            }

            return ret;
        }
        /// <summary>
        /// Loads every parameter of the active company. ValueType decides which column is read: 0,
        /// 1 and 6 are text, 2 integer, 3 double, 4 date/time and 5 boolean; any other type leaves
        /// all values null. Any exception, such as ACMP not holding a company or a null ValueType,
        /// is discarded, and the rows read so far are returned, possibly none.
        /// </summary>
        public static List<ParamData> GetParameterList()
        {
            List<ParamData> ret = new List<ParamData>();
            try
            {
                string query = string.Format("select ValueType, ValueBit, ValueStr, ValueInt, ValueDbl, ValueDatetime, Code from Parameters where Company = {0} ",
                    (Application.Current.Properties["ACMP"] as NSCompany).OID);

                using (mobileNSCoreLib.Db.IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(query))
                {
                    while (dbQ.Read())
                    {
                        ParamData prm = new ParamData();
                        prm.ValueType = dbQ.GetValueInt32(0).Value;
                        if (prm.ValueType == 0 || prm.ValueType == 1 || prm.ValueType == 6)
                        {
                            prm.ValueStr = dbQ.GetValueString(2);
                        }
                        else if (prm.ValueType == 2)
                        {
                            prm.ValueInt = dbQ.GetValueInt32(3);
                        }
                        else if (prm.ValueType == 3)
                        {
                            prm.ValueDbl = dbQ.GetValueDouble(4);
                        }
                        else if (prm.ValueType == 4)
                        {
                            prm.ValueDatetime = dbQ.GetValueDateTime(5);
                        }
                        else if (prm.ValueType == 5)
                        {
                            prm.ValueBit = dbQ.GetValueBool(1);
                        }
                        prm.Code = dbQ.GetValueString(6);
                        ret.Add(prm);
                    }
                }
            }
            catch
            {

            }

            return ret;
        }

        /// <summary>
        /// Returns the value for code from the cached list. It returns null when the code is
        /// unknown, its ValueType is outside 0 to 6, or anything throws. Nullable values box to
        /// null when empty, and otherwise to a plain int, double, DateTime or bool.
        /// </summary>
        public static object GetParameterValue(string code)
        {
            object ret = null;
            try
            {
                // The list is loaded only while PRMS holds null, so later changes to the table are
                // not seen until PRMS is reset to null.
                if (Application.Current.Properties["PRMS"] == null)
                {
                    Application.Current.Properties["PRMS"] = GetParameterList();
                }

                // Codes are compared with exact, case-sensitive string equality, and with
                // duplicates Find returns the first row.
                var prm = (Application.Current.Properties["PRMS"] as List<ParamData>).Find(x => x.Code == code);
                if (prm != null)
                {
                    if (prm.ValueType == 0 || prm.ValueType == 1 || prm.ValueType == 6)
                    {
                        ret = prm.ValueStr;
                    }
                    else if (prm.ValueType == 2)
                    {
                        ret = prm.ValueInt;
                    }
                    else if (prm.ValueType == 3)
                    {
                        ret = prm.ValueDbl;
                    }
                    else if (prm.ValueType == 4)
                    {
                        ret = prm.ValueDatetime;
                    }
                    else if (prm.ValueType == 5)
                    {
                        ret = prm.ValueBit;
                    }
                }
            }
            catch
            {

            }

            return ret;
        }

        /// <summary>
        /// True only for a stored boolean true. A missing, null or non-boolean value gives false.
        /// </summary>
        public static bool GetBoolParameterValue(string code)
        {
            var ret = GetParameterValue(code);
            if (ret != null && ret is bool && (bool)ret == true) return true;
            return false;
        }

        /// <summary>
        /// Unlike GetBoolParameterValue, a missing or null value counts as true. Only a stored
        /// false, or a value of another type, gives false.
        /// </summary>
        public static bool GetBoolParameterValueNull(string code)
        {
            var ret = GetParameterValue(code);
            if (ret == null || (ret is bool && (bool)ret == true)) return true;
            return false;
        }
        /// <summary>
        /// A missing or non-string value gives "".
        /// </summary>
        public static string GetStringParameterValue(string code)
        {
            var ret = GetParameterValue(code);
            if (ret != null && ret is string) return (string)ret;
            return "";
        }

        /// <summary>
        /// A missing, null or non-int value gives 0, so a stored 0 cannot be told apart from an
        /// absent one.
        /// </summary>
        public static int GetIntParameterValue(string code)
        {
            var ret = GetParameterValue(code);
            if (ret != null && ret is int) return (int)ret;
            return 0;
        }

        /// <summary>
        /// A missing, null or non-double value gives 0.
        /// </summary>
        public static double GetDblParameterValue(string code)
        {
            var ret = GetParameterValue(code);
            if (ret != null && ret is double) return (double)ret;
            return 0;
        }

        /// <summary>
        /// Chooses the local serial used as the last document number. Return slips use Param2,
        /// sales invoices use Param1 for e-invoice users and InvSerial otherwise, and every other
        /// slip type uses WaybSerial. ProcessDocumentNo writes to the same field for the same
        /// inputs.
        /// </summary>
        public static string GetLastDocumentNo(enumSlipType slipType, bool isEInvoiceUser)
        {
            NSLocalParam localP = AppVALVIVIO.odService.GetLocalParam();
            if (slipType == enumSlipType.PurchaseReturnInvoice ||
                slipType == enumSlipType.PurchaseReturnWaybill ||
                slipType == enumSlipType.SalesReturnDispatch ||
                slipType == enumSlipType.SalesReturnInvoice)
            {
                return localP.Param2;
            }
            if (slipType == enumSlipType.SalesInvoice)
            {
                if (isEInvoiceUser)
                {
                    return localP.Param1;
                }
                else
                {
                    return localP.InvSerial;
                }
            }
            else
                return localP.WaybSerial;

        }

        /// <summary>
        /// Adds counter to the numeric part of pDocumentNo and stores the result in the serial
        /// field chosen by GetLastDocumentNo's rules, then saves the local params. A null or empty
        /// number changes nothing. Example: "ABC000123" with counter 1 becomes prefix "ABC", number
        /// 124 and padding "000", giving "ABC000124".
        /// </summary>
        public static void ProcessDocumentNo(enumSlipType slipType, bool isEInvoiceUser, string pDocumentNo, int counter)
        {
            NSLocalParam localP = AppVALVIVIO.odService.GetLocalParam();
            var documentNo = pDocumentNo;
            if (!string.IsNullOrEmpty(documentNo))
            {
                // The copy starts as all "0". The loop below copies only digit characters, so
                // every non-digit stays "0" and the whole string parses as one number.
                string[] arr = new string[documentNo.Length];
                int j = documentNo.Length - 1;
                for (int i = 0; i < documentNo.Length; i++)
                {
                    arr[i] = "0";
                }

                for (int i = documentNo.Length - 1; i >= 0; i--)
                {
                    if (j < 0)
                    {
                        break;
                    }

                    if (documentNo[i] == '0' || documentNo[i] == '1' || documentNo[i] == '2' || documentNo[i] == '3' || documentNo[i] == '4' ||
                        documentNo[i] == '5' || documentNo[i] == '6' || documentNo[i] == '7' || documentNo[i] == '8' || documentNo[i] == '9')
                    {
                        arr[i] = documentNo[i].ToString();
                    }

                    j--;
                }
                var numberStr = string.Join("", arr);
                double number = Convert.ToDouble(numberStr);
                number += counter;


                // The prefix is every character before the first digit, kept as written.
                string non = "";
                for (int i = 0; i < documentNo.Length; i++)
                {
                    if (documentNo[i] == '0' || documentNo[i] == '1' || documentNo[i] == '2' || documentNo[i] == '3' || documentNo[i] == '4' ||
                        documentNo[i] == '5' || documentNo[i] == '6' || documentNo[i] == '7' || documentNo[i] == '8' || documentNo[i] == '9')
                    {
                        break;
                    }
                    non += documentNo[i].ToString();
                }

                // Zeros pad the result back to the original length. When the incremented number
                // gains a digit the loop does not run, and the result grows by one: "A999" plus 1
                // gives "A1000".
                string zer = "";
                for (int i = 0; i < documentNo.Length - (non.Length + number.ToString().Length); i++)
                {
                    zer += "0";
                }

                if (slipType == enumSlipType.SalesInvoice)
                {
                    if (isEInvoiceUser)
                        localP.Param1 = non + zer + number.ToString();
                    else
                        localP.InvSerial = non + zer + number.ToString();
                }
                else if (slipType == enumSlipType.PurchaseReturnInvoice ||
                          slipType == enumSlipType.PurchaseReturnWaybill ||
                          slipType == enumSlipType.SalesReturnDispatch ||
                          slipType == enumSlipType.SalesReturnInvoice)
                {
                    localP.Param2 = non + zer + number.ToString();
                }
                else
                    localP.WaybSerial = non + zer + number.ToString();

                AppVALVIVIO.odService.SaveLocalParams(localP);
            }
        }


    }

    /// <summary>
    /// One parameter row. Only the Value* property that matches ValueType is filled; the others
    /// stay null.
    /// </summary>
    public class ParamData
    {
        public string Code { get; set; }
        public int ValueType { get; set; }
        public bool? ValueBit { get; set; }
        public string ValueStr { get; set; }
        public int? ValueInt { get; set; }
        public double? ValueDbl { get; set; }
        public DateTime? ValueDatetime { get; set; }
    }
}
