/*
 * Turns a scanned barcode into a product, unit, quantity and serial number. It matches the barcode
 * against the bar type templates stored in Application.Current.Properties["BARTYPES"] and then
 * queries the local database. A template's Criteria fixes literal characters, and its BTypeStr
 * mask assigns each barcode position to a field. The extracted values are looked up as product
 * code, then product barcode, then serial, and the first hit returns. If no template resolves, the
 * whole barcode is tried as a product code. ProcessBarcodeEx first checks multi-line serial
 * formats and returns a result instead of null when nothing is found.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Data;
using mobileNSCoreLib.Db;
using teltaRia.Core.Objects;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace teltaRia.Core.Helpers {
    public class BarcodeHelperResult {
        public int Product { get; set; }        
        public int ProductUnit { get; set; }
        public double Qty { get; set; }
        public string SerialNo { get; set; }
        public string IdNo { get; set; }
    }

    public  class BarcodeHelper {
        /// <summary>
        /// Returns null when neither a template nor the whole-barcode fallback finds a product, so
        /// callers must check for null.
        /// </summary>
        public static BarcodeHelperResult ProcessBarcode(string barcodex) {
            // Apostrophes become backticks before the barcode is placed inside quoted SQL
            // literals. The swapped text is also what gets matched against templates and returned
            // as a serial number.
            string barcode = barcodex.Replace("'", "`");
            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            BarcodeHelperResult result = new BarcodeHelperResult();
            result.Product = -1;
            result.ProductUnit = -1;
            result.Qty = 0;
            // One result object is shared by all bar types. Qty and SerialNo taken from a template
            // whose lookups all miss stay on it, and a later template or the fallback can return
            // them.
            foreach (npBarType barType in (Application.Current.Properties["BARTYPES"] as List<npBarType>)) {

                // Only templates exactly as long as the barcode are considered, so each mask
                // position maps to exactly one barcode character.
                if (barType.BTypeStr.Length == barcode.Length) {
                    string criteriaString;
                    string productStr = "";
                    string productBarStr = "";
                    string serialStr = "";
                    string wholeStr = "";
                    string decimalStr = "";
                    string locationStr = "";
                    string matchStr = null;
                    // Criteria is a pattern where '?' accepts any character and every other
                    // character must appear literally. With Criteria "27??????", the barcode
                    // "27123456" rebuilds to itself and matches. The barcode "28123456" rebuilds
                    // to "27123456" and does not match. An empty Criteria accepts every barcode of
                    // the right length.
                    if (!string.IsNullOrEmpty(barType.Criteria)) {
                        criteriaString = "";
                        for (int k = 0; k < barcode.Length && k < barType.Criteria.Length; k++) {
                            if (barType.Criteria[k] != '?') {
                                criteriaString += barType.Criteria[k].ToString();
                            }
                            else {
                                criteriaString += barcode[k].ToString();
                            }
                        }
                        // A Criteria shorter than the barcode rebuilds a shorter string and never
                        // matches. Criteria characters beyond the barcode's length are ignored.
                        if (criteriaString == barcode) {
                            matchStr = barType.BTypeStr;
                        }
                    }
                    else {
                        matchStr = barType.BTypeStr;
                    }
                    if (!string.IsNullOrEmpty(matchStr)) {
                        // Mask letters copy the barcode character at that position into a field.
                        // For example, P builds the product code, B the product barcode, S the
                        // serial, W the whole quantity and D its decimal part.
                        for (int k = 0; k < matchStr.Length; k++) {                                
                            if (matchStr[k] == 'P') {
                                productStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'B') {
                                productBarStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'L') {
                                locationStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'S') {
                                serialStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'W') {
                                wholeStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'D') {
                                decimalStr += barcode[k].ToString();
                            }
                        }
                        // With mask "PPPPWWDD" and barcode "ABCD0725", the product code is "ABCD"
                        // and Qty becomes 7 + 0.25 = 7.25. Convert.ToInt32 throws a
                        // FormatException if a W position holds a non-digit.
                        if (!string.IsNullOrEmpty(wholeStr)) {
                            result.Qty = Convert.ToInt32(wholeStr);
                        }
                        if (!string.IsNullOrEmpty(decimalStr)) {
                            // The fraction is parsed by prefixing "0" and the current culture's
                            // decimal separator. So "25" becomes "0.25" or "0,25" and converts
                            // correctly under either culture.
                            result.Qty += Convert.ToDouble("0" + cultureInfo.NumberFormat.NumberDecimalSeparator + decimalStr);
                        }
                        if (!string.IsNullOrEmpty(serialStr)) {
                            result.SerialNo = serialStr;
                        }
                        if (!string.IsNullOrEmpty(productStr)) {
                            // Products with no Company, or with the active company from
                            // Properties["ACMP"], qualify. A code hit returns immediately and
                            // leaves ProductUnit at -1.
                            using(IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID from Product where (Company is null or Company = {0}) and Code = '{1}' ", (Application.Current.Properties["ACMP"] as NSCompany).OID,productStr))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    return result;
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(productBarStr)) {
                            // The first two ProductBar columns are read as product and unit, so
                            // this relies on the table's column order.
                            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from ProductBar where Barcode = '{0}' ", productBarStr))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    result.ProductUnit = dbQ.GetValueInt32(1).Value;
                                    return result;
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(serialStr)) {
                            // The serial lookup is limited to the active company and also takes
                            // product and unit from the first two columns. If it misses too, the
                            // loop goes on to the next bar type.
                            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from SRBalance where Company = {0} and SerialNo = '{1}' ", (Application.Current.Properties["ACMP"] as NSCompany).OID,serialStr))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    result.ProductUnit = dbQ.GetValueInt32(1).Value;
                                    return result;
                                }
                            }
                        }                           
                    }
                }              
            }   
            // When no template resolved, the whole barcode is tried as a product code. An empty
            // barcode skips this step.
            if(!string.IsNullOrEmpty(barcode)) {
                using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID from Product where (Company is null or Company = {0}) and Code = '{1}' ",(Application.Current.Properties["ACMP"] as NSCompany).OID, barcode))) {
                    if (dbQ.Read()) {
                        result.Product = dbQ.GetValueInt32(0).Value;
                        return result;
                    }
                }
            }
            // Reached only when every lookup failed. Any Qty or SerialNo gathered above is
            // discarded along with the result.
            return null;
        }
        /// <summary>
        /// Checks multi-line serial formats first. It defaults Qty to 1 on a product or barcode hit
        /// and sets Qty to 1 on a serial hit. When nothing matches, it returns the result with
        /// Product -1 instead of null.
        /// </summary>
        public static BarcodeHelperResult ProcessBarcodeEx(string barcodex) {
            string barcode = barcodex.Replace("'", "`");
            CultureInfo cultureInfo = CultureInfo.CurrentCulture;
            BarcodeHelperResult result = new BarcodeHelperResult();
            result.Product = -1;
            result.ProductUnit = -1;
            result.Qty = 0;
            List<npBarType> barTypes = (Application.Current.Properties["BARTYPES"] as List<npBarType>);
            foreach (npBarType barType in barTypes) {
                // A bar type whose Criteria is "@S1" treats the first line of the scan as a serial
                // number, ignoring the bar type's mask. On an SRBalance hit it returns Qty 1 and
                // ProductUnit -1.
                if (barType.Criteria == "@S1") {
                    // "\r\n" is listed before "\r" and "\n", so a CR LF pair counts as one
                    // separator and does not produce an empty line between the parts.
                    string[] lines=barcode.Split(new string[]{ "\r\n", "\r", "\n" },StringSplitOptions.None);
                    if (lines.Length>0){
                        {
                            result.SerialNo = lines[0];
                            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from SRBalance where Company = {0} and SerialNo = '{1}' ", (Application.Current.Properties["ACMP"] as NSCompany).OID, lines[0]))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    result.ProductUnit = -1;
                                    result.Qty = 1;
                                    return result;
                                }
                            }
                        }
                    }
                }
                else if (barType.Criteria == "@S2") {
                    // "@S2" needs at least two lines: the first is kept as IdNo and the second is
                    // the serial that is looked up. SerialNo and IdNo remain set on the result
                    // even when the lookup misses.
                    string[] lines=barcode.Split(new string[]{ "\r\n", "\r", "\n" },StringSplitOptions.None);
                    if (lines.Length>1){
                        {
                            result.IdNo = lines[0];
                            result.SerialNo = lines[1];
                            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from SRBalance where Company = {0} and SerialNo = '{1}' ", (Application.Current.Properties["ACMP"] as NSCompany).OID, lines[1]))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    result.ProductUnit = -1;
                                    result.Qty = 1;
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            // This second pass repeats the template matching of ProcessBarcode. It runs only after
            // no serial format has returned.
            foreach (npBarType barType in barTypes) {
                if (barType.BTypeStr.Length == barcode.Length) {
                    string criteriaString;
                    string productStr = "";
                    string productBarStr = "";
                    string serialStr = "";
                    string wholeStr = "";
                    string decimalStr = "";
                    string locationStr = "";
                    string matchStr = null;                    
                    if (!string.IsNullOrEmpty(barType.Criteria)) {
                        criteriaString = "";
                        for (int k = 0; k < barcode.Length && k < barType.Criteria.Length; k++) {
                            if (barType.Criteria[k] != '?') {
                                criteriaString += barType.Criteria[k].ToString();
                            }
                            else {
                                criteriaString += barcode[k].ToString();
                            }
                        }
                        if (criteriaString == barcode) {
                            matchStr = barType.BTypeStr;
                        }
                    }
                    else {
                        matchStr = barType.BTypeStr;
                    }
                    if (!string.IsNullOrEmpty(matchStr)) {
                        for (int k = 0; k < matchStr.Length; k++) {
                            if (matchStr[k] == 'P') {
                                productStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'B') {
                                productBarStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'L') {
                                locationStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'S') {
                                serialStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'W') {
                                wholeStr += barcode[k].ToString();
                            }
                            else if (matchStr[k] == 'D') {
                                decimalStr += barcode[k].ToString();
                            }
                        }
                        if (!string.IsNullOrEmpty(wholeStr))
                        {
                            result.Qty = Convert.ToInt32(wholeStr);
                        }
                        if (!string.IsNullOrEmpty(decimalStr))
                        {
                            result.Qty += Convert.ToDouble("0" + cultureInfo.NumberFormat.NumberDecimalSeparator + decimalStr);
                        }
                        
                        if (!string.IsNullOrEmpty(serialStr)) {
                            result.SerialNo = serialStr;
                        }
                        if (!string.IsNullOrEmpty(productStr)) {
                            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID from Product where (Company is null or Company = {0}) and Code = '{1}' ", (Application.Current.Properties["ACMP"] as NSCompany).OID, productStr))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    // A code or barcode with no W or D positions leaves Qty at 0,
                                    // so it is raised to 1 here.
                                    if (result.Qty == 0) {
                                        result.Qty = 1;
                                    }
                                    return result;
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(productBarStr)) {
                            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from ProductBar where Barcode = '{0}' ", productBarStr))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    result.ProductUnit = dbQ.GetValueInt32(1).Value;
                                    if (result.Qty == 0) {
                                        result.Qty = 1;
                                    }
                                    return result;
                                }
                            }
                        }
                        // A serial hit always reports Qty 1, overriding any quantity taken from W
                        // or D positions.
                        if (!string.IsNullOrEmpty(serialStr)) {
                            result.SerialNo = serialStr;
                            using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select * from SRBalance where Company = {0} and SerialNo = '{1}' ", (Application.Current.Properties["ACMP"] as NSCompany).OID, serialStr))) {
                                if (dbQ.Read()) {
                                    result.Product = dbQ.GetValueInt32(0).Value;
                                    result.ProductUnit = dbQ.GetValueInt32(1).Value;
                                    result.Qty = 1;
                                    return result;
                                }
                            }
                        }
                    }
                }
            }
            // This fallback by product code leaves Qty unchanged, so it can still be 0.
            if (!string.IsNullOrEmpty(barcode)) {
                using (IDbQuery dbQ = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select OID from Product where (Company is null or Company = {0}) and Code = '{1}' ", (Application.Current.Properties["ACMP"] as NSCompany).OID, barcode))) {
                    if (dbQ.Read()) {
                        result.Product = dbQ.GetValueInt32(0).Value;
                        return result;
                    }
                }
            }
            // Returns the result with Product -1 rather than null, so callers test Product instead
            // of the reference.
            return result;
        }
    }
}
