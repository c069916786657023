using System;
using System.Collections.Generic;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using teltaRia.Resx;
using System.Threading.Tasks;
using System.Linq;
using QRCoder;
using teltaRia.Core.Utils;
using mobileNSCoreLib.Db;

namespace teltaRia.Core.Helpers
{
    /// <summary>
    /// Keeps per-print state in fields, so one instance prints one document at a time. The public
    /// page fields are read by design codes 1015, 1016 and 1017 and by the print-type rules, and
    /// the private indexes are read by the row loops. The prepare methods never reset any of them;
    /// only the print methods do, at the start or end of each copy.
    /// </summary>
    public class PrintHelper
    {
        /// <summary>
        /// Running sum of the NetTotal of every item line the 1400 block writes. It is not cleared
        /// between pages of one copy, only by the print methods once per copy, so after the item
        /// block of page 3 has run it holds the total of pages 1 to 3. Code 1015 prints it, so the
        /// printed value depends on whether the 1015 item is scanned before or after the item block
        /// on the same page.
        /// </summary>
        public double pageAmount;
        /// <summary>
        /// Copied from pageAmount just before each page is prepared, so it holds the total carried
        /// over from earlier pages and is 0 on page 1. Example: pages whose item lines total 100
        /// and 40 print 0 on page 1 and 100 on page 2 for code 1017.
        /// </summary>
        public double carryForwardAmount;
        /// <summary>
        /// 1-based number of the page being prepared, set by the print methods before each prepare
        /// call. Code 1016 prints it, and the ExceptFirstPage and OnlyFirstPage print types compare
        /// it with 1.
        /// </summary>
        public int pageNo;
        /// <summary>
        /// Index in slip.Items where the next page's item loop starts; the 2400 block's return-item
        /// loop also starts from it. The loop stores the index of every item it reaches, including
        /// the one that stops a full page, so the next page begins with the item that did not fit.
        /// </summary>
        int _lastitemrow = 0;
        /// <summary>
        /// Resume index for the 2400 block's price table and collection rows; both loops start from
        /// the value it held when the block began. PrepareCollection sets it back to 0.
        /// </summary>
        int _lastcollrow = 0;

        /// <summary>
        /// Printer service used by PrepareSlip and PrepareCollection to size, fill and print the
        /// page. The print methods assign and connect it before a prepare call and dispose and
        /// clear it afterwards, so a prepare method called outside a print finds it null.
        /// </summary>
        IPrintDesign prnter;

        /// <summary>
        /// Replaces each Turkish-specific letter named in the branch comments (dotted capital I,
        /// dotless i, and U, S, G, O, C with their marks, in both cases) with the nearest ASCII
        /// letter and copies every other character unchanged, so every printed row passes through
        /// here before reaching the printer. Example: "Şişli Çarşı" becomes "Sisli Carsi". An empty
        /// string returns empty; a null val throws on val.Length.
        /// </summary>
        public string ConverTC(string val)
        {
            string result = "";

            for (int i = 0; i < val.Length; i++)
            {
                // The tests compare UTF-16 code units with the precomposed letters, so a letter
                // stored as a base letter followed by a combining mark is not matched and passes
                // through as two characters.
                if (val[i] == 304) //İ
                {
                    result = result + 'I';
                }
                else if (val[i] == 305) // ı
                {
                    result = result + 'i';
                }
                else if (val[i] == 220) //Ü 
                {
                    result = result + 'U';
                }
                else if (val[i] == 252) // ü
                {
                    result = result + 'u';
                }
                else if (val[i] == 350) // Ş
                {
                    result = result + 'S';
                }
                else if (val[i] == 351) // ş
                {
                    result = result + 's';
                }
                else if (val[i] == 286) // Ğ
                {
                    result = result + 'G';
                }
                else if (val[i] == 287) // ğ
                {
                    result = result + 'g';
                }
                else if (val[i] == 214) //Ö 
                {
                    result = result + 'O';
                }
                else if (val[i] == 246) // ö
                {
                    result = result + 'o';
                }
                else if (val[i] == 199) // Ç
                {
                    result = result + 'C';
                }
                else if (val[i] == 231) // ç
                {
                    result = result + 'c';
                }
                else
                {
                    // Every character not listed, ASCII included, is appended as it is; the result
                    // is rebuilt by concatenation, one new string per character.
                    result = result + val[i].ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a blank grid row of pCount cells, each a one-character string holding a space.
        /// PrepareSlip and PrepareCollection build every page line from it, and Add_Str uses it as
        /// a scratch field buffer. pCount 0 gives an empty array; a negative count makes the array
        /// allocation throw.
        /// </summary>
        public static string[] Fill_Str(int pCount)
        {
            string[] ret = new string[pCount];
            for (var i = 0; i < pCount; i++)
            {
                if (i == 0)
                {
                    ret[i] = " ";
                }
                else
                {
                    ret[i] = " ";
                }
            }
            return ret;
        }
        /// <summary>
        /// Repeats pVal pCount times and returns the joined text; a count of zero or less gives an
        /// empty string. Example: ("-", 3) gives "---".
        /// </summary>
        public static string Fill_Str(string pVal, int pCount)
        {
            string ret = "";
            for (var i = 0; i < pCount; i++)
            {
                ret = ret + pVal;
            }
            return ret;
        }
        /// <summary>
        /// Applies the item's DisplayFormat as a composite format string, with the value as
        /// argument {0}; without a format the value comes back unchanged. Example: format "[{0}]"
        /// and value "A1" give "[A1]". With a format, a null value formats as empty; without one,
        /// null is returned, and Add_Str reads str.Length, so a null value from a code without a
        /// format throws there.
        /// </summary>
        public string UseDisplayFormat(string value, NSPrintDesignItem item)
        {
            if (!string.IsNullOrEmpty(item.DisplayFormat))
                return string.Format(item.DisplayFormat, value);
            else
                return value;
        }
        /// <summary>
        /// Without a format, DateTime.ToString() uses the current culture's general pattern, which
        /// includes the time; a format such as "{0:dd.MM.yyyy}" fixes the layout. Codes 1012, 1013,
        /// 1079, 1179, 1202 and 1203 use this overload.
        /// </summary>
        public string UseDisplayFormat(DateTime value, NSPrintDesignItem item)
        {
            if (!string.IsNullOrEmpty(item.DisplayFormat))
                return string.Format(item.DisplayFormat, value);
            else
                return value.ToString();
        }
        /// <summary>
        /// Also receives int values, such as pageNo and the 100/0 free-line flag of code 1490,
        /// which C# converts to double implicitly. Without a format the current culture picks the
        /// decimal separator and digit count, so 12.5 can print as "12,5"; a format like "{0:N2}"
        /// fixes two decimals.
        /// </summary>
        public string UseDisplayFormat(double value, NSPrintDesignItem item)
        {
            if (!string.IsNullOrEmpty(item.DisplayFormat))
                return string.Format(item.DisplayFormat, value);
            else
                return value.ToString();
        }
        /// <summary>
        /// Writes str into cells column to column+width-1 of the row, one character per cell, after
        /// laying it out by alignment in a blank buffer of width cells; text longer than the field
        /// is cut. The source array itself is changed and returned, so callers that assign the
        /// result to slippage[i] store the same array back. Example with width 6 and "abc": left
        /// gives "abc   ", right "   abc", center " abc  ".
        /// </summary>
        public static string[] Add_Str(string[] source, string str, int column, int width, enumFieldPrintDesignItemAlignment alignment)
        {
            int i = 0;
            int j = 0;
            string[] ret = source;
            string[] tmp = Fill_Str(width);
            // column is the design item's 0-based X and the limit is the row length, which equals
            // the design's PageWidth. Example: PageWidth 40, X 35 and width 10 give 45 > 40, so
            // the field is dropped without an error and the row keeps its previous content.
            if (column + width > source.Length)
                return source;
            if (alignment == enumFieldPrintDesignItemAlignment.Right)
            {
                // Right alignment copies str from its last character backwards into the buffer's
                // last cells and stops when str runs out, so a long text keeps its end rather than
                // its start.
                j = str.Length - 1;
                for (i = width - 1; i > 0; i--)
                {
                    if (j < 0)
                        break;
                    tmp[i] = str[j].ToString();
                    j--;
                }
            }
            else if (alignment == enumFieldPrintDesignItemAlignment.Center)
            {
                // Integer division puts the extra space on the right when width minus length is
                // odd: width 6 and "abc" give offset 1. For text wider than the field the
                // difference is negative, Math.Max holds the offset at 0, and the text is cut at
                // the right as in left alignment.
                j = Math.Max(0, (int)Convert.ToInt32((width - str.Length) / 2));
                for (i = 0; i + j < width; i++)
                {
                    if (i > (str.Length - 1))
                        break;
                    tmp[i + j] = str[i].ToString();
                }
            }
            else
            {
                // Left alignment is also what any alignment value other than Right and Center
                // gets; characters beyond width are not copied.
                for (i = 0; i < width; i++)
                {
                    if (i > (str.Length - 1))
                        break;
                    tmp[i] = str[i].ToString();
                }
            }
            j = 0;

            // Copies the whole buffer over the target cells, so blank buffer cells overwrite
            // whatever an earlier item wrote in that span; when two design items overlap, the one
            // processed later wins for the full width, even where its own text is shorter.
            for (i = column; i < column + width; i++)
            {
                ret[i] = tmp[j];
                j++;
            }
            return ret;
        }
        /// <summary>
        /// Takes the column, width and alignment from the design item's X, CharLength and
        /// Alignment; every grid write in this class goes through this overload.
        /// </summary>
        public static string[] Add_Str(string[] source, string text, NSPrintDesignItem item)
        {
            return Add_Str(source, text, item.X, item.CharLength, item.Alignment);
        }
        /// <summary>
        /// Spells an integer in Turkish number words joined without spaces, working on the decimal
        /// digits in groups of three from the right. Each group's hundreds, tens and units words
        /// are joined, followed by the scale word for that group index, and the result is put in
        /// front of the text built so far. Example: 1234 splits into "234" and "1", giving
        /// "İkiYüzOtuzDört", then "BirBinİkiYüzOtuzDört", then the leading "Bir" is dropped:
        /// "BinİkiYüzOtuzDört". Negative values get "Eksi " in front and 0 gives "Sıfır".
        /// </summary>
        public static string NumberToText(long nTextOlarakCevirilecekSayi)
        {
            // Scale words for groups 0 to 6; index 0 is empty because the lowest group has none.
            // Seven entries cover the most digits a long can have, 19, which split into seven
            // groups.
            string[] rakam3lerBasamagi = { "", "Bin", "Milyon", "Milyar", "Trilyon", "Katrilyon", "Kenttrilyon" };
            // Index d-1 holds the word for digit d, so digit 0 is never looked up; zero digits are
            // skipped in the loop below. onlarBasamagi uses the same indexing for tens.
            string[] birlerBasamagi = { "Bir", "İki", "Üç", "Dört", "Beş", "Altı", "Yedi", "Sekiz", "Dokuz" };
            string[] onlarBasamagi = { "On", "Yirmi", "Otuz", "Kırk", "Elli", "Altmış", "Yetmiş", "Seksen", "Doksan" };

            long SayininKusuratsizKismi = 0;
            int SayininUzunlugu, UcerliHaneSayisi;
            int basamakKontroluUcunKati, kacinciBasamaktaOldugumuzu;
            int OAnkiBasamaktakiSayi;
            int UcluGrupSirasi = 0;

            string SayininKalani = "";
            string UcBasamakluAlinanSayi = "";
            string BirlerdekiHane = "";
            string YuzlerdekiHane = "";
            string OnlardakiHane = "";
            string YazininTamami = "";
            string UcerliHaneler = "";
            string HanelerinOkunusu = "";

            // The sign is recorded first and the rest of the method works on the absolute value;
            // the prefix is added at the very end.
            HanelerinOkunusu = (nTextOlarakCevirilecekSayi < 0) ? "Eksi " : "";
            if (nTextOlarakCevirilecekSayi != 0)
                SayininKusuratsizKismi = Math.Abs(nTextOlarakCevirilecekSayi);
            // SayininKalani holds the digits not yet spelled; each round takes its last three
            // digits and then cuts them off, and SayininUzunlugu tracks its remaining length.
            SayininKalani = SayininKusuratsizKismi.ToString();
            SayininUzunlugu = SayininKalani.Length;
            // 0 and exactly 1000 are answered directly; 1000 spelled by the loop would also come
            // out as "BirBin" and be shortened to the same "Bin" below.
            if (SayininKusuratsizKismi == 0)
                YazininTamami = "Sıfır";
            else if (SayininKusuratsizKismi == 1000)
                YazininTamami = "Bin";
            else
            {
                do
                {
                    // The leftmost group may be shorter than three digits: 12345 splits into "345"
                    // first and then "12".
                    if (SayininUzunlugu >= 3)
                        UcerliHaneSayisi = 3;
                    else
                        UcerliHaneSayisi = SayininUzunlugu;
                    SayininUzunlugu = SayininUzunlugu - UcerliHaneSayisi;

                    // Substring from the reduced length takes the rightmost UcerliHaneSayisi
                    // digits of what remains. Example: "12345" with length reduced to 2 gives
                    // "345".
                    UcBasamakluAlinanSayi = SayininKalani.Substring(SayininUzunlugu);

                    if (UcBasamakluAlinanSayi != "000" || UcBasamakluAlinanSayi != "00" || UcBasamakluAlinanSayi != "0")
                    {
                        basamakKontroluUcunKati = 0;
                        for (; basamakKontroluUcunKati <= UcBasamakluAlinanSayi.Length - 1; basamakKontroluUcunKati++)
                        {
                            // kacinciBasamaktaOldugumuzu is the digit's place counted from the
                            // group's right end: 2 for hundreds, 1 for tens, 0 for units. Counting
                            // from the right keeps short groups correct; in "12" the "1" is place
                            // 1, the tens.
                            OAnkiBasamaktakiSayi = int.Parse(UcBasamakluAlinanSayi.Substring(basamakKontroluUcunKati, 1));
                            kacinciBasamaktaOldugumuzu = UcBasamakluAlinanSayi.Length - basamakKontroluUcunKati - 1;

                            // Zero digits add no word, so "405" gives "DörtYüzBeş" with nothing
                            // for the tens.
                            if (OAnkiBasamaktakiSayi != 0)
                            {
                                switch (kacinciBasamaktaOldugumuzu)
                                {
                                    case 0: //Basamak birler basamağı ise
                                        BirlerdekiHane = birlerBasamagi[OAnkiBasamaktakiSayi - 1];
                                        break;

                                    case 1: //Basamak onlar basamağı ise
                                        OnlardakiHane = onlarBasamagi[OAnkiBasamaktakiSayi - 1];
                                        break;

                                    case 2: //Basamak yüzler basamağı ise
                                        // A hundreds digit of 1 gives only "Yüz"; any other digit
                                        // puts its word in front, so 3 gives "ÜçYüz".
                                        if (OAnkiBasamaktakiSayi == 1)
                                            YuzlerdekiHane = "Yüz";
                                        else
                                            YuzlerdekiHane = birlerBasamagi[OAnkiBasamaktakiSayi - 1] + "Yüz";
                                        break;
                                }
                                // The scale word is set only when the group has a nonzero digit
                                // and is not cleared at the end of a round, unlike the three digit
                                // words, which are reset after each round.
                                UcerliHaneler = rakam3lerBasamagi[UcluGrupSirasi];
                            }
                        }
                    }

                    // Putting each group in front of the text built so far means higher groups end
                    // up first, even though the loop walks from the lowest group up.
                    YazininTamami = YuzlerdekiHane + OnlardakiHane + BirlerdekiHane + UcerliHaneler + YazininTamami;
                    BirlerdekiHane = OnlardakiHane = YuzlerdekiHane = "";
                    // Drops the digits just spelled; the loop ends when no digits remain.
                    SayininKalani = SayininKalani.Substring(0, SayininUzunlugu);

                    UcluGrupSirasi++;
                } while (SayininUzunlugu > 0);

                // Only a "BirBin" at the very start is shortened to "Bin", for values whose
                // thousands group is 1 and the highest. Example: 1500 gives "BirBinBeşYüz" and
                // then "BinBeşYüz"; the length check keeps Substring from reading past a shorter
                // text.
                if (YazininTamami.Length >= 6)
                {
                    if (YazininTamami.Substring(0, 6) == "BirBin")
                    {
                        YazininTamami = YazininTamami.Substring(3);
                    }
                }
            }
            YazininTamami = HanelerinOkunusu + YazininTamami;
            return YazininTamami;
        }

        /// <summary>
        /// Builds one page of a product slip in a PageHeight by PageWidth grid, prints it through
        /// prnter, starts a new printer page and returns the grid. It reads pageNo, pageAmount and
        /// carryForwardAmount and advances _lastitemrow, _lastcollrow and pageAmount, so PrintSlip
        /// and PrintVisit call it once per page in order, with isLastPage true only on the final
        /// page. Items with Y up to 8900 are laid out in a first pass; footer items from 8900 up
        /// are handled in a second pass, which places those above 8999 below the last filled body
        /// row and can shrink the printed page to the rows in use.
        /// </summary>
        List<string[]> PrepareSlip(NSProductSlip slip, NSPrintDesign design, bool isLastPage)
        {
            // Local parameters supply code 1014, and the application property "USR" supplies the
            // user for codes 1010 and 1011. The property must hold an NSUser: the as cast gives
            // null for any other type, and those codes then throw when they read from user.
            NSLocalParam _localparam = AppVALVIVIO.odService.GetLocalParam();
            NSUser user = Xamarin.Forms.Application.Current.Properties["USR"] as NSUser;

            // headerstart records whether the design has a 2400 block at all, and footerstart
            // turns true once that block has run in this call. Together they decide whether footer
            // items above 8999 are moved below the body or left unmatched.
            bool footerstart = false, headerstart = false;
            // 0-based grid index of the last row written by the item, price, collection or return
            // loops. It stays 0 when none of them wrote anything, and the second pass runs only
            // when it is above 0.
            int lastrow = 0;

            // Set when footer items are seen in the second pass or when a 2400 block with Data
            // "FIT" runs; it makes the printed page use the rows actually filled instead of the
            // full PageHeight.
            bool extralinereturn = false;
            // Set when the second pass meets a footer item above 8999; it enables the search for
            // the last row that holds text.
            bool footerrows = false;

            // Cursor shared by the 1400 and 2400 blocks, holding the next free grid row. Because
            // it lives for the whole call, a 2400 block with Data "FIT" continues from where the
            // item block stopped instead of from its own row.
            int last_y = 0;

            List<string[]> slippage = new List<string[]>();
            // Every row starts as PageWidth single-space cells, so each line keeps its full width
            // in the grid until trailing spaces are trimmed when the page is written.
            for (int i = 0; i < design.PageHeight; i++)
            {
                slippage.Add(Fill_Str(design.PageWidth));
            }
            headerstart = false;
            footerstart = false;
            // Only the presence of code 2400 matters; the loop stops at the first one.
            foreach (NSPrintDesignItem item in design.Items)
            {
                if (item.Code == 2400)
                {
                    headerstart = true;
                    break;
                }
            }
            bool extraline = false;
            // Runs at most twice. Pass one (extraline false) handles items with Y up to 8900 and
            // pass two (extraline true) items with Y from 8900 up. The decision to run the second
            // pass is taken at the end of the loop body.
            while (true)
            {
                // Rows are scanned top to bottom and, for each row, the items in design order. So
                // the order of design.Items decides which write wins when two fields overlap, and
                // whether a total such as pageAmount is read before or after the item block
                // changes it.
                for (int i = 0; i < slippage.Count; i++)
                {
                    foreach (NSPrintDesignItem item in design.Items)
                    {
                        // row is taken again for each item, so it reflects writes by earlier items
                        // on the same row; the block cases below point it at whichever row they
                        // write.
                        string[] row = slippage[i];


                        // row_y starts as the item's design Y and may be replaced by a relocated
                        // row below; item.Y itself is never changed, so the next page starts from
                        // the original value.
                        int row_y = item.Y;


                        // Pass two skips all ordinary items and pass one skips the footer band, so
                        // ordinary items, including the 1400 and 2400 blocks, run once per call.
                        // An item with Y exactly 8900 passes both filters.
                        if (extraline == true)
                        {
                            if (row_y < 8900)
                                continue;
                        }
                        else
                        {
                            if (row_y > 8900)
                                continue;
                        }

                        // Relocation happens only in pass two, which runs only when lastrow is
                        // above 0.
                        if (extraline == true && lastrow > 0  && lastrow > 0)
                        {
                            // Y minus 9000 is the footer item's offset below the last body row.
                            // Example: lastrow 14 and Y 9002 give row_y 17, which matches grid
                            // index 16, two rows below the last body row; Y 9001 lands directly
                            // below it.
                            if (item.Y > 8999)
                            {
                                bool tthead = false;
                                // Footer items are moved only when the design has no 2400 block or
                                // that block has already run on this page. Otherwise row_y keeps
                                // the raw Y above 9000, which no grid row matches, and the item
                                // does not print.
                                if (headerstart == false)
                                {
                                    tthead = true;

                                }
                                else if (footerstart == true)
                                {
                                    tthead = true;
                                }

                                extralinereturn = true;

                                if (tthead == true)
                                {
                                    row_y = item.Y - 9000 + lastrow + 1;
                                }

                                footerrows = true;
                            }
                        }

                        // Y is 1-based while i is 0-based. Y 0 never matches, so block sub-items
                        // that use Y as an offset of 0 are not printed here; sub-items with other
                        // Y values match but have no case in the switch.
                        if (row_y == (i + 1))
                        {
                            // PrintType filters by page: ExceptFirstPage and OnlyFirstPage test
                            // pageNo against 1, ExceptLastPage and OnlyLastPage test isLastPage,
                            // and any other value prints on every page.
                            bool printable = true;
                            if (item.PrintType == enumFieldPrintDesignItemPrintType.ExceptFirstPage)
                            {
                                printable = (this.pageNo == 1 ? false : true);
                            }
                            else if (item.PrintType == enumFieldPrintDesignItemPrintType.ExceptLastPage)
                            {
                                printable = (isLastPage == true ? false : true);
                            }
                            else if (item.PrintType == enumFieldPrintDesignItemPrintType.OnlyFirstPage)
                            {
                                printable = (this.pageNo == 1 ? true : false);
                            }
                            else if (item.PrintType == enumFieldPrintDesignItemPrintType.OnlyLastPage)
                            {
                                printable = (isLastPage == true ? true : false);
                            }
                            // A filtered item is skipped entirely, including the fixed-text check
                            // for codes 2000 to 2029 after the switch.
                            if (printable == false)
                                continue;

                            // Each case writes the value for one code into the matched row. Codes
                            // without a case do nothing here, except the 2000 to 2029 text codes
                            // handled after the switch; block sub-item codes only print through
                            // their 1300, 1400 or 2400 parent.
                            switch (item.Code)
                            {
                                case 1010:
                                    // UserName and FullName are written without DisplayFormat.
                                    slippage[i] = Add_Str(row, user.UserName, item);
                                    break;
                                case 1011:
                                    slippage[i] = Add_Str(row, user.FullName, item);
                                    break;
                                case 1012:
                                    // 1012 formats today's date with the time at midnight and 1013
                                    // the current date and time; both honour DisplayFormat.
                                    slippage[i] = Add_Str(row, UseDisplayFormat(DateTime.Today, item), item);
                                    break;
                                case 1013:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(DateTime.Now, item), item);
                                    break;
                                case 1014:
                                    // DispatchNos is written only when it has text; otherwise the
                                    // field keeps its blanks.
                                    if (!string.IsNullOrEmpty(_localparam.DispatchNos))
                                        slippage[i] = Add_Str(row, UseDisplayFormat(_localparam.DispatchNos, item), item);
                                    break;
                                case 1015:
                                    // Prints the running total of item lines; on page 2 and later
                                    // it already includes earlier pages.
                                    slippage[i] = Add_Str(row, UseDisplayFormat(pageAmount, item), item);
                                    break;
                                case 1016:
                                    // pageNo is an int and goes through the double overload of
                                    // UseDisplayFormat.
                                    slippage[i] = Add_Str(row, UseDisplayFormat(pageNo, item), item);
                                    break;
                                case 1017:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(carryForwardAmount, item), item);
                                    break;

                                // Codes 1025 to 1030 run the SQL text held in item.Data after
                                // filling placeholders: #CURRID# becomes the slip account's OID
                                // and #SLIPID# the slip's OID, and backticks become single quotes
                                // before the query runs. Only the first column of the first result
                                // row is printed; a query with no rows leaves the field as it was.
                                case 1025: //'Toplayan Giriş
                                case 1026: //'Toplayan Çıkış
                                case 1027: //'Rezerv Giriş
                                case 1028: //'Rezerv Çıkış
                                case 1029: //'Sipariş Giriş
                                case 1030: //'Sipariş Çıkış
                                    try
                                    {
                                        if (!string.IsNullOrEmpty(item.Data))
                                        {
                                            string sqlt = item.Data;
                                            sqlt = sqlt.Replace("#CURRID#", slip.CurrAcc.OID.ToString());
                                            sqlt = sqlt.Replace("#SLIPID#", slip.OID);
                                            // The using block disposes the query object even when
                                            // reading throws; the catch below then swallows the
                                            // error.
                                            using (var qcur = AppVALVIVIO.dbService.database.CreateQuery(sqlt.Replace("`", "'")))
                                            {
                                                if (qcur.Read())
                                                {
                                                    string valt = qcur.GetValueString(0);
                                                    // A null column value is printed as an empty string,
                                                    // which still overwrites the field's cells with
                                                    // blanks.
                                                    if (valt == null)
                                                        valt = "";
                                                    slippage[i] = Add_Str(row, valt, item);
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    { }
                                    // The empty catch means a malformed query or a database error
                                    // prints nothing for this item, and the page continues with
                                    // the next item.
                                    break;
                                case 1050:
                                    // Codes 1050 to 1079 read fields of slip.CurrAcc, which must
                                    // be set when the design uses them.
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.Code, item), item);
                                    break;
                                case 1051:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.Name, item), item);
                                    break;
                                case 1052:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.Address1, item), item);
                                    break;
                                case 1053:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.Address2, item), item);
                                    break;
                                case 1054:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.Province, item), item);
                                    break;
                                case 1055:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.District, item), item);
                                    break;
                                case 1056:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.ZipCode, item), item);
                                    break;
                                case 1057:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.PhoneNumber, item), item);
                                    break;
                                case 1058:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.PhoneNumber2, item), item);
                                    break;
                                case 1059:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.FaxNumber, item), item);
                                    break;
                                case 1060:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.MobilePhoneNumber, item), item);
                                    break;
                                case 1062:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.TaxNumber, item), item);
                                    break;
                                case 1063:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.TaxOffice, item), item);
                                    break;
                                case 1064:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.IdentificationNo, item), item);
                                    break;
                                case 1065:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.TAPDKNo, item), item);
                                    break;
                                case 1066:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.Barcode, item), item);
                                    break;
                                case 1067:
                                    // 1067 prints Debit minus Credit as stored on the account
                                    // object. Example: Debit 500 and Credit 120 print 380.
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.Debit - slip.CurrAcc.Credit, item), item);
                                    break;
                                case 1068://Devir Bakiye
                                    // GetCurrAccBalance returns an array, and element 2 is
                                    // printed; the service is called again every time one of these
                                    // codes is met.
                                    double[] devir = AppVALVIVIO.odService.GetCurrAccBalance(slip.CurrAcc);
                                    slippage[i] = Add_Str(row, UseDisplayFormat(devir[2], item), item);
                                    break;
                                case 1069://Net Bakiye
                                    // 1069 subtracts the slip's GrandTotal from element 2 unless
                                    // the slip is paid in cash. Example: element 2 of 1000 and
                                    // GrandTotal 250 print 750 for a non-cash slip and 1000 for a
                                    // cash slip.
                                    double[] bakiye = AppVALVIVIO.odService.GetCurrAccBalance(slip.CurrAcc);

                                    if (slip.PaymentMethod != enumProductSlipPaymentMethod.Cash)
                                        slippage[i] = Add_Str(row, UseDisplayFormat(bakiye[2] - slip.GrandTotal, item), item);
                                    else
                                        slippage[i] = Add_Str(row, UseDisplayFormat(bakiye[2], item), item);
                                    break;
                                case 1070:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.CustomCode1, item), item);
                                    break;
                                case 1071:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.CustomCode2, item), item);
                                    break;
                                case 1072:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.CustomCode3, item), item);
                                    break;
                                case 1073:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.CustomCode4, item), item);
                                    break;
                                case 1074:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.CustomCode5, item), item);
                                    break;
                                case 1075:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.CurrAcc.CustomCode6, item), item);
                                    break;
                                case 1076:
                                    // CustomCode7 to CustomCode9 are nullable values cast to
                                    // double and CustomCode10 is cast to DateTime; a null value
                                    // leaves the field blank instead of failing the cast.
                                    if (slip.CurrAcc.CustomCode7 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((double)slip.CurrAcc.CustomCode7, item), item);
                                    break;
                                case 1077:
                                    if (slip.CurrAcc.CustomCode8 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((double)slip.CurrAcc.CustomCode8, item), item);
                                    break;
                                case 1078:
                                    if (slip.CurrAcc.CustomCode9 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((double)slip.CurrAcc.CustomCode9, item), item);
                                    break;
                                case 1079:
                                    if (slip.CurrAcc.CustomCode10 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((DateTime)slip.CurrAcc.CustomCode10, item), item);
                                    break;

                                case 1150:
                                    // Codes 1150 to 1179 repeat the 1050 to 1079 set for
                                    // slip.DispatchCurrAcc, which must be set when the design uses
                                    // them.
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.Code, item), item);
                                    break;
                                case 1151:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.Name, item), item);
                                    break;
                                case 1152:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.Address1, item), item);
                                    break;
                                case 1153:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.Address2, item), item);
                                    break;
                                case 1154:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.Province, item), item);
                                    break;
                                case 1155:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.District, item), item);
                                    break;
                                case 1156:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.ZipCode, item), item);
                                    break;
                                case 1157:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.PhoneNumber, item), item);
                                    break;
                                case 1158:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.PhoneNumber2, item), item);
                                    break;
                                case 1159:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.FaxNumber, item), item);
                                    break;
                                case 1160:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.MobilePhoneNumber, item), item);
                                    break;
                                case 1162:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.TaxNumber, item), item);
                                    break;
                                case 1163:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.TaxOffice, item), item);
                                    break;
                                case 1164:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.IdentificationNo, item), item);
                                    break;
                                case 1165:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.TAPDKNo, item), item);
                                    break;
                                case 1166:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.Barcode, item), item);
                                    break;
                                case 1167:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.Debit - slip.DispatchCurrAcc.Credit, item), item);
                                    break;
                                case 1168://Devir Bakiye
                                    // 1168 and 1169 query the balance of DispatchCurrAcc, and 1169
                                    // applies the same cash rule as 1069, subtracting the slip's
                                    // GrandTotal for non-cash slips.
                                    double[] ddevir = AppVALVIVIO.odService.GetCurrAccBalance(slip.DispatchCurrAcc);
                                    slippage[i] = Add_Str(row, UseDisplayFormat(ddevir[2], item), item);
                                    break;
                                case 1169://Net Bakiye
                                    double[] dbakiye = AppVALVIVIO.odService.GetCurrAccBalance(slip.DispatchCurrAcc);

                                    if (slip.PaymentMethod != enumProductSlipPaymentMethod.Cash)
                                        slippage[i] = Add_Str(row, UseDisplayFormat(dbakiye[2] - slip.GrandTotal, item), item);
                                    else
                                        slippage[i] = Add_Str(row, UseDisplayFormat(dbakiye[2], item), item);
                                    break;
                                case 1170:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.CustomCode1, item), item);
                                    break;
                                case 1171:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.CustomCode2, item), item);
                                    break;
                                case 1172:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.CustomCode3, item), item);
                                    break;
                                case 1173:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.CustomCode4, item), item);
                                    break;
                                case 1174:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.CustomCode5, item), item);
                                    break;
                                case 1175:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DispatchCurrAcc.CustomCode6, item), item);
                                    break;
                                case 1176:
                                    if (slip.DispatchCurrAcc.CustomCode7 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((double)slip.DispatchCurrAcc.CustomCode7, item), item);
                                    break;
                                case 1177:
                                    if (slip.DispatchCurrAcc.CustomCode8 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((double)slip.DispatchCurrAcc.CustomCode8, item), item);
                                    break;
                                case 1178:
                                    if (slip.DispatchCurrAcc.CustomCode9 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((double)slip.DispatchCurrAcc.CustomCode9, item), item);
                                    break;
                                case 1179:
                                    if (slip.DispatchCurrAcc.CustomCode10 != null)
                                        slippage[i] = Add_Str(row, UseDisplayFormat((DateTime)slip.DispatchCurrAcc.CustomCode10, item), item);
                                    break;

                                case 1201:
                                    // Codes 1201 to 1258 print slip header fields and slip totals.
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DocumentNo, item), item);
                                    break;
                                case 1202:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.RDate, item), item);
                                    break;
                                case 1203:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DueDate, item), item);
                                    break;
                                case 1205:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.Desc1, item), item);
                                    break;
                                case 1206:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.Desc2, item), item);
                                    break;
                                case 1207:
                                    // Spec and project codes are stored as nullable ids; a null id
                                    // leaves the field blank, otherwise the id is resolved through
                                    // odService and the returned Name is printed.
                                    if (slip.SpecCode1 != null)
                                    {
                                        npIDName ret = AppVALVIVIO.odService.GetSpecCode((int)slip.SpecCode1);
                                        slippage[i] = Add_Str(row, UseDisplayFormat(ret.Name, item), item);
                                    }
                                    break;
                                case 1208:
                                    if (slip.SpecCode2 != null)
                                    {
                                        npIDName ret2 = AppVALVIVIO.odService.GetSpecCode((int)slip.SpecCode2);
                                        slippage[i] = Add_Str(row, UseDisplayFormat(ret2.Name, item), item);
                                    }
                                    break;
                                case 1209:
                                    if (slip.ProjectCode != null)
                                    {
                                        npIDName ret3 = AppVALVIVIO.odService.GetProjectCode((int)slip.ProjectCode);
                                        slippage[i] = Add_Str(row, UseDisplayFormat(ret3.Name, item), item);
                                    }
                                    break;
                                case 1210:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.GrossTotal, item), item);
                                    break;
                                case 1211:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.NetTotal, item), item);
                                    break;
                                case 1212:
                                    // 1212 prints _totalhas when it is above zero and VATTotal
                                    // otherwise; a zero or negative _totalhas falls back to
                                    // VATTotal.
                                    if (slip._totalhas > 0)
                                        slippage[i] = Add_Str(row, UseDisplayFormat(slip._totalhas, item), item);
                                    else
                                        slippage[i] = Add_Str(row, UseDisplayFormat(slip.VATTotal, item), item);

                                    break;
                                case 1213:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.DiscountTotal, item), item);
                                    break;
                                case 1214:
                                    {
                                        // 1214 adds up every discount line of every item line on
                                        // the slip. Example: lines with discounts [5, 3] and [2]
                                        // print 10.
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            foreach (NSProductDiscountLine disl in tr.DiscountLines)
                                            {
                                                total = total + disl.Total;
                                            }
                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1215:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.SubDiscountTotal, item), item);
                                    break;
                                case 1216:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.GrandTotal, item), item);

                                    break;
                                case 1217:
                                    {
                                        // 1217 sums only the first discount line (position 0) of
                                        // each item line; 1218 to 1226 do the same for positions 1
                                        // to 9. Lines with fewer discount lines add nothing.
                                        // Example: [5, 3] and [2] give 7 for 1217 and 3 for 1218.
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            // The loop visits every position but adds only the one
                                            // equal to this case's index, so each line adds at
                                            // most one value.
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 0)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1218:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 1)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1219:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 2)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1220:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 3)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1221:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 4)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1222:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 5)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1223:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 6)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1224:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 7)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1225:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 8)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1226:
                                    {
                                        double total = 0;
                                        foreach (NSProductTransaction tr in slip.Items)
                                        {
                                            for (int di = 0; di < tr.DiscountLines.Count; di++)
                                            {
                                                if (di == 9)
                                                {
                                                    total = total + tr.DiscountLines[di].Total;
                                                }
                                            }

                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1250:
                                    {
                                        // 1250 spells GrandTotal in words. The amount is rounded
                                        // to two decimals and split at the culture's separator,
                                        // comma or dot, into the whole part and a fraction string
                                        // that begins with a "0". Example: 12.50 gives tlVal "12"
                                        // and krVal "050", which converts to 50, so the text is
                                        // "#Onİki TL Elli Kr#".
                                        string formatted = string.Format("{0:###0.00}", slip.GrandTotal);
                                        string tlVal = "";
                                        // krVal starts as "0" and collects the digits after the
                                        // separator, so it equals "0" only when the formatted text
                                        // has no separator.
                                        string krVal = "0";
                                        string yazininTamami = "0";
                                        bool krStart = false;

                                        for (int k = 0; k < formatted.Length; k++)
                                        {
                                            if (formatted[k] == ',' || formatted[k] == '.')
                                            {
                                                krStart = true;
                                            }
                                            else
                                            {
                                                if (krStart == true)
                                                    krVal = krVal + formatted[k].ToString();
                                                else
                                                    tlVal = tlVal + formatted[k].ToString();
                                            }
                                        }
                                        string[] names;
                                        // item.Data can give the two unit names as
                                        // "whole,fraction"; without Data the defaults "TL" and
                                        // "Kr" are used. When the fraction is printed, names[1] is
                                        // read, so Data must then contain a comma.
                                        if (string.IsNullOrEmpty(item.Data))
                                            names = new string[] { "TL", "Kr" };
                                        else
                                            names = item.Data.Split(',');
                                        if (krVal == "0")
                                        {
                                            // Convert.ToInt32 limits the whole part to the int
                                            // range, although NumberToText accepts a long.
                                            yazininTamami = "#" + NumberToText(Convert.ToInt32(tlVal)) + " " + names[0] + "#";
                                        }
                                        else
                                        {
                                            if (krVal.Length == 1)
                                            {
                                                krVal = krVal + "0";
                                            }
                                            yazininTamami = "#" + NumberToText(Convert.ToInt32(tlVal)) + " " + names[0] + " " + NumberToText(Convert.ToInt32(krVal)) + " " + names[1] + "#";
                                        }
                                        // The "#" marks around the text are part of the printed
                                        // value, and DisplayFormat can wrap the text further.
                                        slippage[i] = Add_Str(row, UseDisplayFormat(yazininTamami, item), item);
                                    }

                                    break;
                                case 1251: //Brüt Miktar Toplamı
                                    {
                                        // 1251 sums Quantity over all item lines, whatever their
                                        // units.
                                        double total = 0;
                                        foreach (NSProductTransaction prd in slip.Items)
                                        {
                                            total = total + prd.Quantity;
                                        }
                                        slippage[i] = Add_Str(row, UseDisplayFormat(total, item), item);
                                    }
                                    break;
                                case 1258:
                                    slippage[i] = Add_Str(row, UseDisplayFormat(slip.OID, item), item);
                                    break;
                                case 1300:
                                    {
                                        // 1300 writes one row per VAT group, starting at this
                                        // item's row: group k goes to grid row i + k, and codes
                                        // 1301 (Rate), 1302 (Amount) and 1303 (VATBase) are placed
                                        // by their X column only, ignoring their own Y. Example:
                                        // three groups starting at row index 20 fill rows 20, 21
                                        // and 22. The grid needs VATGroupList.Count rows from here
                                        // down.
                                        int kp = i;

                                        for (int k = 0; k < slip.VATGroupList.Count; k++)
                                        {
                                            // row is read again for each group, so each group
                                            // writes on its own grid row.
                                            row = slippage[kp];
                                            foreach (NSPrintDesignItem item2 in design.Items)
                                            {
                                                switch (item2.Code)
                                                {
                                                    case 1301:
                                                        slippage[kp] = Add_Str(row, UseDisplayFormat(slip.VATGroupList[k].Rate, item2), item2);
                                                        break;
                                                    case 1302:
                                                        slippage[kp] = Add_Str(row, UseDisplayFormat(slip.VATGroupList[k].Amount, item2), item2);
                                                        break;
                                                    case 1303:
                                                        slippage[kp] = Add_Str(row, UseDisplayFormat(slip.VATGroupList[k].VATBase, item2), item2);
                                                        break;

                                                }
                                            }

                                            kp++;
                                        }
                                    }
                                    break;
                                case 1400:
                                    {
                                        // 1400 lays out item lines starting at this item's row.
                                        // liner counts item lines on this page from 1, so with
                                        // CarryForward at most MaxItemOnPage items print before
                                        // the loop breaks; itemnumber numbers the lines printed on
                                        // this page for code 1497.
                                        int liner = 1;
                                        int itemnumber = 0;
                                        // last_y is set to this block's row, replacing any cursor
                                        // an earlier block left.
                                        last_y = i;
                                        int lastitemrow = _lastitemrow;
                                        // With no items, lastrow points at the block's row, so the
                                        // footer pass still runs below it unless that row is grid
                                        // index 0.
                                        if (slip.Items.Count == 0)
                                            lastrow = last_y;
                                        // Starts at _lastitemrow, so a continuation page picks up
                                        // at the first item the previous page did not print.
                                        for (int itemrow = lastitemrow; itemrow < slip.Items.Count; itemrow++)
                                        {
                                            itemnumber++;
                                            // The step restarts at 1 for each item, so a line
                                            // whose sub-items all have Y 0 takes one row.
                                            int incrementor_item = 1;
                                            NSProductTransaction _itm = slip.Items[itemrow];
                                            // Saved before the page-full check, so when the loop
                                            // breaks _lastitemrow names the first item of the next
                                            // page. Example: with MaxItemOnPage 10, page 1 prints
                                            // items 0 to 9, reaches item 10, saves 10 and breaks;
                                            // page 2 starts at 10.
                                            _lastitemrow = itemrow;
                                            if (design.CarryForward)
                                            {
                                                // Without CarryForward no limit applies and all
                                                // remaining items are laid out on this page.
                                                if (liner > design.MaxItemOnPage)
                                                    break;
                                            }
                                            liner++;
                                            // Added once per printed item before its fields are
                                            // written; the sum keeps growing across pages until
                                            // the print method clears it after the copy.
                                            pageAmount = pageAmount + _itm.NetTotal;

                                            foreach (NSPrintDesignItem item2 in design.Items)
                                            {
                                                // Sub-items with codes 1401 to 1599 describe the
                                                // columns of one item line; their Y is an offset
                                                // from the line's first row, not a page row.
                                                if (item2.Code > 1400 && item2.Code < 1600)
                                                {

                                                    int yinner = last_y;

                                                    // Y 0 writes on the line's first row; Y n writes n
                                                    // rows lower and sets the line's height to 1 + n
                                                    // rows. The last sub-item with a nonzero Y in design
                                                    // order sets the step. Example: sub-items at Y 0 and
                                                    // Y 1 give two rows per item; Y 2 followed by Y 1
                                                    // gives a step of 2.
                                                    if (item2.Y == 0)
                                                    {
                                                        row = slippage[last_y];
                                                    }
                                                    else
                                                    {
                                                        row = slippage[last_y + item2.Y];
                                                        incrementor_item = 1 + item2.Y;
                                                        yinner = last_y + item2.Y;
                                                    }
                                                    // lastrow follows every sub-item write, so after the
                                                    // block it holds the row of the last sub-item of the
                                                    // last item printed, which the footer pass uses as
                                                    // its anchor.
                                                    lastrow = yinner;


                                                    switch (item2.Code)
                                                    {
                                                        case 1401:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Unit.Name, item2), item2);
                                                            break;
                                                        case 1402:
                                                            // The barcode is looked up for the line's product
                                                            // and unit; an empty result leaves the column blank.
                                                            string barcode = AppVALVIVIO.odService.GetProductUnitBarcode(_itm.Product, _itm.Unit.OID);
                                                            if (!string.IsNullOrEmpty(barcode))
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(barcode, item2), item2);
                                                            break;
                                                        case 1403:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Quantity, item2), item2);
                                                            break;
                                                        case 1404:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.BaseQuantity, item2), item2);
                                                            break;
                                                        case 1405:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.UnitPrice, item2), item2);
                                                            break;
                                                        case 1406:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.VATPrice, item2), item2);
                                                            break;
                                                        case 1407:
                                                            // 1407 is the VAT-inclusive line amount built from
                                                            // UnitPrice, the VAT percentage and Quantity.
                                                            // Example: price 10, VAT 18 and quantity 3 give (10
                                                            // + 1.8) × 3 = 35.4.
                                                            double tlam = (_itm.UnitPrice + (_itm.UnitPrice * _itm.VAT / 100)) * _itm.Quantity;
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(tlam, item2), item2);
                                                            break;
                                                        case 1408:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.VAT, item2), item2);
                                                            break;
                                                        case 1420:
                                                            // 1420 to 1429 print the line's Dis1 to Dis10 fields
                                                            // as stored, unlike 1430 to 1439, which read the
                                                            // discount lines.
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis1, item2), item2);
                                                            break;
                                                        case 1421:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis2, item2), item2);
                                                            break;
                                                        case 1422:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis3, item2), item2);
                                                            break;
                                                        case 1423:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis4, item2), item2);
                                                            break;
                                                        case 1424:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis5, item2), item2);
                                                            break;
                                                        case 1425:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis6, item2), item2);
                                                            break;
                                                        case 1426:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis7, item2), item2);
                                                            break;
                                                        case 1427:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis8, item2), item2);
                                                            break;
                                                        case 1428:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis9, item2), item2);
                                                            break;
                                                        case 1429:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis10, item2), item2);
                                                            break;
                                                        case 1430: //Indirim Total1
                                                            {
                                                                // 1430 to 1439 print the total of the discount line
                                                                // at positions 0 to 9 of this item, or 0 when the
                                                                // item has fewer discount lines. Example: lines [5,
                                                                // 3] print 5 for 1430, 3 for 1431 and 0 for 1432.
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 0)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1431://Indirim Total2
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 1)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1432://Indirim Total3
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 2)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1433://Indirim Total4
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 3)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1434://Indirim Total5
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 4)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1435://Indirim Total6
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 5)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1436://Indirim Total7
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 6)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1437://Indirim Total8
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 7)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1438://Indirim Total9
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 8)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1439://Indirim Total10
                                                            {
                                                                double total = 0;
                                                                for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                {
                                                                    if (di == 9)
                                                                    {
                                                                        total = _itm.DiscountLines[di].Total;
                                                                        break;
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                            }
                                                            break;
                                                        case 1450:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.GrossTotal, item2), item2);
                                                            break;
                                                        case 1451:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.NetTotal, item2), item2);
                                                            break;
                                                        case 1452:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.DiscountTotal, item2), item2);
                                                            break;
                                                        case 1453:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.VATTotal, item2), item2);
                                                            break;
                                                        case 1454:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.GrandTotal, item2), item2);
                                                            break;
                                                        case 1455:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.SerialNo, item2), item2);
                                                            break;
                                                        case 1460: //Birim Adı
                                                            // 1460 and 1462 print a unit name and 1461 and 1463
                                                            // a converted quantity, with the unit chosen by
                                                            // item2.Data: "S" finds the unit whose OID equals
                                                            // eSalesUnit, and "1", "2" and "3" take Units[0],
                                                            // Units[1] and Units[2]. Empty Data prints nothing;
                                                            // any other value prints an empty name.
                                                            if (!string.IsNullOrEmpty(item2.Data))
                                                            {
                                                                string _unit_name = "";

                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    // Units[0] is read without a count check, so Data
                                                                    // "1" requires at least one unit on the line; "2"
                                                                    // and "3" print an empty name when the list is
                                                                    // shorter.
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_unit_name, item2), item2);
                                                            }
                                                            break;
                                                        case 1461: //Birim Miktar
                                                            if (!string.IsNullOrEmpty(item2.Data))
                                                            {
                                                                // Numerator and denominator default to 1, so when no
                                                                // unit is matched BaseQuantity is printed as it is.
                                                                double _numerator = 1;
                                                                double _denominator = 1;
                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _numerator = _unit.Numerator;
                                                                        _denominator = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _numerator = _unit.Numerator;
                                                                        _denominator = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _numerator = _unit.Numerator;
                                                                            _denominator = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _numerator = _unit.Numerator;
                                                                            _denominator = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                // Converted quantity = BaseQuantity × Numerator ÷
                                                                // Denominator. Example: BaseQuantity 24 with
                                                                // numerator 1 and denominator 12 prints 2; in double
                                                                // arithmetic a zero denominator gives infinity
                                                                // instead of an exception.
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.BaseQuantity * _numerator / _denominator, item2), item2);
                                                            }
                                                            break;
                                                        case 1462: //Çevrim Birim Adı
                                                            // Uses the same unit selection as 1460, under its
                                                            // own code.
                                                            if (!string.IsNullOrEmpty(item2.Data))
                                                            {
                                                                string _unit_name = "";

                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_unit_name, item2), item2);
                                                            }
                                                            break;
                                                        case 1463: //Çevrim Birim Miktar
                                                            // Uses the same unit selection and arithmetic as
                                                            // 1461, under its own code.
                                                            if (!string.IsNullOrEmpty(item2.Data))
                                                            {
                                                                double _numerator = 1;
                                                                double _denominator = 1;
                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _numerator = _unit.Numerator;
                                                                        _denominator = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _numerator = _unit.Numerator;
                                                                        _denominator = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _numerator = _unit.Numerator;
                                                                            _denominator = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _numerator = _unit.Numerator;
                                                                            _denominator = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.BaseQuantity * _numerator / _denominator, item2), item2);
                                                            }
                                                            break;
                                                        case 1490:
                                                            // 1490 prints 100 for a free line and 0 otherwise;
                                                            // 1491 and 1492 print Quantity or GrossTotal for
                                                            // free lines only, and 0 for others.
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.IsFree == true ? 100 : 0, item2), item2);
                                                            break;
                                                        case 1491:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.IsFree == true ? _itm.Quantity : 0, item2), item2);
                                                            break;
                                                        case 1492:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.IsFree == true ? _itm.GrossTotal : 0, item2), item2);
                                                            break;
                                                        case 1495:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm._totalhas, item2), item2);
                                                            break;
                                                        case 1496:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm._totalham, item2), item2);
                                                            break;
                                                        case 1497: //Toplam dönüşümlü kalem sayısı.
                                                            // 1497 prints the line's number on this page through
                                                            // the string overload; itemnumber is local to the
                                                            // call, so numbering restarts at 1 on each page.
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(itemnumber.ToString(), item2), item2);
                                                            break;
                                                        case 1498:
                                                            // 1498 is the net unit price, (GrossTotal −
                                                            // DiscountTotal) ÷ Quantity, computed only when
                                                            // NetTotal is above zero and 0 otherwise. Example:
                                                            // gross 100, discount 10 and quantity 3 give 30.
                                                            if (_itm.NetTotal > 0)
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat((_itm.GrossTotal - _itm.DiscountTotal) / (_itm.Quantity), item2), item2);
                                                            else
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat((0.00), item2), item2);
                                                            break;
                                                        case 1510:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Code, item2), item2);
                                                            break;
                                                        case 1511:
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Name, item2), item2);
                                                            break;
                                                        case 1531: //Gram Altın Milyem
                                                            {
                                                                // 1531 and 1532 query the product's mil and carat
                                                                // values once per code and line; a null result
                                                                // leaves the column blank.
                                                                NSMilAndCarat _mil_carat = AppVALVIVIO.odService.GetProductExtraMilAndCarat(_itm.Product);
                                                                if (_mil_carat != null)
                                                                {
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_mil_carat.Millienes, item2), item2);
                                                                }
                                                            }
                                                            break;
                                                        case 1532: //Gram Altın Ayar 
                                                            {
                                                                NSMilAndCarat _mil_carat = AppVALVIVIO.odService.GetProductExtraMilAndCarat(_itm.Product);
                                                                if (_mil_carat != null)
                                                                {
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_mil_carat.Carat, item2), item2);
                                                                }
                                                            }
                                                            break;
                                                        case 1536:
                                                            // 1536 prints the line's Quantity2 field.
                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Quantity2, item2), item2);
                                                            break;
                                                        case 1540: //Ek Alan 1
                                                        case 1541: //Ek Alan 2
                                                        case 1542: //Ek Alan 3
                                                        case 1543: //Ek Alan 4
                                                        case 1544: //Ek Alan 5
                                                        case 1545: //Ek Alan 6
                                                            // 1540 to 1545 run item2.Data as SQL after filling
                                                            // the line placeholders: product code, product id,
                                                            // dispatch item (empty when null), unit id and name,
                                                            // slip OID and line Oid. As with 1025 to 1030, only
                                                            // the first value of the first row is printed, and
                                                            // any failure is swallowed, leaving the column as it
                                                            // was.
                                                            if (!string.IsNullOrEmpty(item2.Data))
                                                            {
                                                                try
                                                                {
                                                                    string sqlt = item2.Data;
                                                                    sqlt = sqlt.Replace("#PCODE#", _itm.Code);
                                                                    sqlt = sqlt.Replace("#PID#", _itm.Product.ToString());
                                                                    sqlt = sqlt.Replace("#DISPATCHITEM#", _itm.DispatchItem != null ? Convert.ToString(_itm.DispatchItem) : "");
                                                                    sqlt = sqlt.Replace("#UNITID#", _itm.Unit.OID.ToString());
                                                                    sqlt = sqlt.Replace("#UNITNM#", _itm.Unit.Name.ToString());
                                                                    sqlt = sqlt.Replace("#SLIPID#", slip.OID.ToString());
                                                                    sqlt = sqlt.Replace("#TRID#", _itm.Oid.ToString());
                                                                    using (var qcur = AppVALVIVIO.dbService.database.CreateQuery(sqlt.Replace("`", "'")))
                                                                    {
                                                                        if (qcur.Read())
                                                                        {
                                                                            string valt = qcur.GetValueString(0);
                                                                            if (valt == null)
                                                                                valt = "";
                                                                            slippage[yinner] = Add_Str(row, UseDisplayFormat(valt, item2), item2);
                                                                        }
                                                                    }
                                                                }
                                                                catch
                                                                {

                                                                }
                                                            }
                                                            break;
                                                    }
                                                }
                                            }
                                            // Moves the cursor to the first row of the next item
                                            // line.
                                            last_y = last_y + incrementor_item;
                                        }
                                    }
                                    break;
                                    #region IADE FISI
                                // 2400 lays out, in order, a price table of the slip's item lines,
                                // the slip's collections and its return items, starting at this
                                // item's row. With Data "FIT" it continues from last_y instead,
                                // one row lower, leaving a blank row after the previous block and
                                // marking the page for height trimming.
                                case 2400:
                                    {
                                        footerstart = true;
                                        int liner = 1;
                                        if (item.Data != "FIT")
                                        {
                                            last_y = i;

                                        }
                                        else
                                        {
                                            last_y++;
                                            extralinereturn = true;
                                        }
                                        // collrow is read once, so the price table and the
                                        // collections both start at the same saved index.
                                        int collrow = _lastcollrow;

                                        if (slip != null)
                                        {
                                            // Groups item lines by UnitPrice, using VATGroup as a
                                            // holder: Rate keeps the price and Amount the summed
                                            // Quantity. Prices are compared with exact double
                                            // equality. Example: lines (price 5, qty 2), (5, 1)
                                            // and (8, 4) give groups (5, 3) and (8, 4).
                                            List<VATGroup> _vatgroup = new List<VATGroup>();
                                            foreach (NSProductTransaction _itm in slip.Items)
                                            {
                                                bool _exist = false;
                                                foreach (VATGroup _i in _vatgroup)
                                                {
                                                    if (_i.Rate == _itm.UnitPrice)
                                                    {
                                                        _exist = true;
                                                        _i.Amount = _i.Amount + _itm.Quantity;
                                                        break;
                                                    }
                                                }
                                                if (_exist == false)
                                                {
                                                    _vatgroup.Add(new VATGroup() { Rate = _itm.UnitPrice, Amount = _itm.Quantity });
                                                }
                                            }
                                            // items counts rows the table has written so far; 0
                                            // means the header row is still to come.
                                            int items = 0;
                                            // The first round prints fixed header texts in the
                                            // 2492 and 2493 columns, and then di-- makes the loop
                                            // revisit the same group with values, so the rows are
                                            // the header, then group collrow, then the following
                                            // groups. The header also counts toward MaxItemOnPage.
                                            for (int di = collrow; di < _vatgroup.Count; di++)
                                            {
                                                int incrementor_dt = 1;

                                                VATGroup _itm = _vatgroup[di];
                                                _lastcollrow = di;
                                                // liner is shared by the price table, collections
                                                // and return items, so with CarryForward they are
                                                // limited together.
                                                if (design.CarryForward)
                                                {
                                                    if (liner > design.MaxItemOnPage)
                                                        break;
                                                }
                                                liner++;


                                                foreach (NSPrintDesignItem item2 in design.Items)
                                                {
                                                    // Only codes 2492 and 2493 belong to this table.
                                                    if (item2.Code > 2491 && item2.Code < 2494)
                                                    {

                                                        int yinner = last_y;

                                                        // In the 2400 block Y 0 and Y 1 both mean the
                                                        // current row; Y n above 1 writes n rows lower and
                                                        // sets the step to n, not 1 + n as in the 1400
                                                        // block.
                                                        if (item2.Y == 0 || item2.Y == 1)
                                                        {
                                                            row = slippage[last_y];

                                                        }
                                                        else
                                                        {
                                                            row = slippage[last_y + item2.Y];
                                                            incrementor_dt = item2.Y;
                                                            yinner = last_y + item2.Y;
                                                        }
                                                        lastrow = yinner;

                                                        switch (item2.Code)
                                                        {

                                                            case 2492:
                                                                if (items == 0)
                                                                    slippage[yinner] = Add_Str(row, "İŞÇİLİK", item2);
                                                                else
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Rate, item2), item2);
                                                                break;

                                                            case 2493:
                                                                if (items == 0)
                                                                    slippage[yinner] = Add_Str(row, "MİKTAR", item2);
                                                                else
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Amount, item2), item2);
                                                                break;

                                                        }
                                                    }
                                                }
                                                last_y = last_y + incrementor_dt;
                                                if (items == 0)
                                                    di--;
                                                items++;
                                            }
                                        }
                                        // Collections use codes 2401 to 2489 for one row per
                                        // collection, with the same Y rules as the price table.
                                        if (slip.Collections != null)
                                        {

                                            // Starts at collrow again, not at the index where the
                                            // price table stopped.
                                            for (int di = collrow; di < slip.Collections.Count; di++)
                                            {

                                                int incrementor_dt = 1;

                                                NSCollection _itm = slip.Collections[di];
                                                _lastcollrow = di;
                                                if (design.CarryForward)
                                                { 
                                                    if (liner > design.MaxItemOnPage)
                                                        break;
                                                }
                                                liner++;


                                                foreach (NSPrintDesignItem item2 in design.Items)
                                                {
                                                    if (item2.Code > 2400 && item2.Code < 2490)
                                                    {

                                                        int yinner = last_y;

                                                        if (item2.Y == 0 || item2.Y == 1)
                                                        {
                                                            row = slippage[last_y];

                                                        }
                                                        else
                                                        {
                                                            row = slippage[last_y + item2.Y];
                                                            incrementor_dt = item2.Y;
                                                            yinner = last_y + item2.Y;
                                                        }
                                                        lastrow = yinner;

                                                        switch (item2.Code)
                                                        {
                                                            case 2401:
                                                                // A null Currency skips to the next sub-item; inside
                                                                // the switch, continue applies to the enclosing
                                                                // foreach over design items.
                                                                if (_itm.Currency == null)
                                                                    continue;
                                                                // Fetches the currency list on each row and prints
                                                                // the Code of the entry whose OID matches; no match
                                                                // prints an empty string.
                                                                List<npIDName> cur = AppVALVIVIO.odService.GetCurrencies();
                                                                string curval = "";
                                                                npIDName cur1 = cur.Find(x => x.OID == _itm.Currency);
                                                                if (cur1 != null)
                                                                {
                                                                    curval = cur1.Code;
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(curval, item2), item2);
                                                                break;
                                                            case 2402:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.ExRate, item2), item2);
                                                                break;
                                                            case 2403:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Amount, item2), item2);
                                                                break;
                                                            case 2404:
                                                                // 2404 converts the collection amount with its
                                                                // exchange rate. Example: 100 at ExRate 32.5 prints
                                                                // 3250.
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Amount * _itm.ExRate, item2), item2);
                                                                break;
                                                            case 2405:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.ReceiptNumber, item2), item2);
                                                                break;
                                                            case 2406:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Description, item2), item2);
                                                                break;
                                                        }
                                                    }
                                                }
                                                last_y = last_y + incrementor_dt;
                                            }
                                          
                                        }
                                        // Return items follow after one blank row and use the 1401
                                        // to 1599 sub-items with the 2400 block's Y rules. They
                                        // start at _lastitemrow, the index the 1400 block has
                                        // advanced on this page, and they share liner with the
                                        // price table and collections.
                                        if (slip.ReturnItems != null)
                                        {
                                            last_y++;

                                            for (int itemrow = _lastitemrow; itemrow < slip.ReturnItems.Count; itemrow++)
                                            {
                                                int incrementor_item = 1;
                                             
                                                NSProductTransaction _itm = slip.ReturnItems[itemrow];
                                                _lastitemrow = itemrow;
                                                if (design.CarryForward)
                                                {
                                                    if (liner > design.MaxItemOnPage)
                                                        break;
                                                }
                                                liner++;
                                                foreach (NSPrintDesignItem item2 in design.Items)
                                                {
                                                    // Codes 1497, 1498, 1536 and 1540 to 1545 have no
                                                    // case here, so those columns stay blank on return
                                                    // lines.
                                                    if (item2.Code > 1400 && item2.Code < 1600)
                                                    {
                                                        int yinner = last_y;

                                                        if (item2.Y == 0 || item2.Y == 1)
                                                        {
                                                            row = slippage[last_y];

                                                        }
                                                        else
                                                        {
                                                            row = slippage[last_y + item2.Y];
                                                            // A sub-item at Y n above 1 sets the step to n; Y 0
                                                            // and Y 1 keep the step at 1.
                                                            incrementor_item = item2.Y;
                                                            yinner = last_y + item2.Y;
                                                        }
                                                        lastrow = yinner;

                                                        switch (item2.Code)
                                                        {
                                                            case 1401:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Unit.Name, item2), item2);
                                                                break;
                                                            case 1402:
                                                                string barcode = AppVALVIVIO.odService.GetProductUnitBarcode(_itm.Product, _itm.Unit.OID);
                                                                if (!string.IsNullOrEmpty(barcode))
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(barcode, item2), item2);
                                                                break;
                                                            case 1403:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Quantity, item2), item2);
                                                                break;
                                                            case 1404:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.BaseQuantity, item2), item2);
                                                                break;
                                                            case 1405:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.UnitPrice, item2), item2);
                                                                break;
                                                            case 1406:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.VATPrice, item2), item2);
                                                                break;
                                                            case 1407:
                                                                double tlam = (_itm.UnitPrice + (_itm.UnitPrice * _itm.VAT / 100)) * _itm.Quantity;
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(tlam, item2), item2);
                                                                break;
                                                            case 1408:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.VAT, item2), item2);
                                                                break;
                                                            case 1420:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis1, item2), item2);
                                                                break;
                                                            case 1421:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis2, item2), item2);
                                                                break;
                                                            case 1422:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis3, item2), item2);
                                                                break;
                                                            case 1423:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis4, item2), item2);
                                                                break;
                                                            case 1424:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis5, item2), item2);
                                                                break;
                                                            case 1425:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis6, item2), item2);
                                                                break;
                                                            case 1426:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis7, item2), item2);
                                                                break;
                                                            case 1427:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis8, item2), item2);
                                                                break;
                                                            case 1428:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis9, item2), item2);
                                                                break;
                                                            case 1429:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Dis10, item2), item2);
                                                                break;
                                                            case 1430: //Indirim Total1
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 0)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1431://Indirim Total2
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 1)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1432://Indirim Total3
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 2)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1433://Indirim Total4
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 3)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1434://Indirim Total5
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 4)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1435://Indirim Total6
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 5)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1436://Indirim Total7
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 6)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1437://Indirim Total8
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 7)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1438://Indirim Total9
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 8)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1439://Indirim Total10
                                                                {
                                                                    double total = 0;
                                                                    for (int di = 0; di < _itm.DiscountLines.Count; di++)
                                                                    {
                                                                        if (di == 9)
                                                                        {
                                                                            total = _itm.DiscountLines[di].Total;
                                                                            break;
                                                                        }
                                                                    }
                                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(total, item2), item2);
                                                                }
                                                                break;
                                                            case 1450:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.GrossTotal, item2), item2);
                                                                break;
                                                            case 1451:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.NetTotal, item2), item2);
                                                                break;
                                                            case 1452:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.DiscountTotal, item2), item2);
                                                                break;
                                                            case 1453:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.VATTotal, item2), item2);
                                                                break;
                                                            case 1454:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.GrandTotal, item2), item2);
                                                                break;
                                                            case 1455:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.SerialNo, item2), item2);
                                                                break;
                                                            case 1460: //Birim Adı
                                                                // Unlike the 1400 block, empty Data skips straight
                                                                // to the next sub-item through the foreach's
                                                                // continue.
                                                                if (string.IsNullOrEmpty(item2.Data))
                                                                    continue;
                                                                string _unit_name = "";

                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_unit_name, item2), item2);
                                                                break;
                                                            case 1461: //Birim Miktar
                                                                if (string.IsNullOrEmpty(item2.Data))
                                                                    continue;
                                                                double _numerator = 1;
                                                                double _denominator = 1;
                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _numerator = _unit.Numerator;
                                                                        _denominator = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _numerator = _unit.Numerator;
                                                                        _denominator = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _numerator = _unit.Numerator;
                                                                            _denominator = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _numerator = _unit.Numerator;
                                                                            _denominator = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.BaseQuantity * _numerator / _denominator, item2), item2);
                                                                break;
                                                            case 1462: //Çevrim Birim Adı
                                                                if (string.IsNullOrEmpty(item2.Data))
                                                                    continue;
                                                                string _c_unit_name = "";

                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _c_unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _c_unit_name = _unit.Name;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _c_unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _c_unit_name = _unit.Name;
                                                                        }
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_c_unit_name, item2), item2);
                                                                break;
                                                            case 1463: //Çevrim Birim Miktar
                                                                if (string.IsNullOrEmpty(item2.Data))
                                                                    continue;
                                                                double _c_nmr = 1;
                                                                double _c_dnm = 1;
                                                                if (item2.Data == "S")
                                                                {
                                                                    var _unit = _itm.Units.Find(v => v.OID == _itm.eSalesUnit);
                                                                    if (_unit != null)
                                                                    {
                                                                        _c_nmr = _unit.Numerator;
                                                                        _c_dnm = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "1")
                                                                {
                                                                    var _unit = _itm.Units[0];
                                                                    if (_unit != null)
                                                                    {
                                                                        _c_nmr = _unit.Numerator;
                                                                        _c_dnm = _unit.Denominator;
                                                                    }
                                                                }
                                                                else if (item2.Data == "2")
                                                                {
                                                                    if (_itm.Units.Count > 1)
                                                                    {
                                                                        var _unit = _itm.Units[1];
                                                                        if (_unit != null)
                                                                        {
                                                                            _c_nmr = _unit.Numerator;
                                                                            _c_dnm = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                else if (item2.Data == "3")
                                                                {
                                                                    if (_itm.Units.Count > 2)
                                                                    {
                                                                        var _unit = _itm.Units[2];
                                                                        if (_unit != null)
                                                                        {
                                                                            _c_nmr = _unit.Numerator;
                                                                            _c_dnm = _unit.Denominator;
                                                                        }
                                                                    }
                                                                }
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.BaseQuantity * _c_nmr / _c_dnm, item2), item2);
                                                                break;
                                                            case 1490:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.IsFree == true ? 100 : 0, item2), item2);
                                                                break;
                                                            case 1491:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.IsFree == true ? _itm.Quantity : 0, item2), item2);
                                                                break;
                                                            case 1492:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.IsFree == true ? _itm.GrossTotal : 0, item2), item2);
                                                                break;
                                                            case 1495:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm._totalhas, item2), item2);
                                                                break;
                                                            case 1496:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm._totalham, item2), item2);
                                                                break;
                                                            case 1510:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Code, item2), item2);
                                                                break;
                                                            case 1511:
                                                                slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Name, item2), item2);
                                                                break;
                                                            case 1531: //Gram Altın Milyem
                                                                {
                                                                    NSMilAndCarat _mil_carat = AppVALVIVIO.odService.GetProductExtraMilAndCarat(_itm.Product);
                                                                    if (_mil_carat != null)
                                                                    {
                                                                        slippage[yinner] = Add_Str(row, UseDisplayFormat(_mil_carat.Millienes, item2), item2);
                                                                    }
                                                                }
                                                                break;
                                                            case 1532: //Gram Altın Ayar 
                                                                {
                                                                    NSMilAndCarat _mil_carat = AppVALVIVIO.odService.GetProductExtraMilAndCarat(_itm.Product);
                                                                    if (_mil_carat != null)
                                                                    {
                                                                        slippage[yinner] = Add_Str(row, UseDisplayFormat(_mil_carat.Carat, item2), item2);
                                                                    }
                                                                }
                                                                break;

                                                        }
                                                    }
                                                }
                                                last_y = last_y + incrementor_item;
                                            }
                                        }
                                    }
                                    break;
                                    #endregion
                            }

                            // Codes 2000 to 2029 are fixed texts: item.Data is printed through
                            // DisplayFormat. This check runs after the switch for every matched
                            // and printable item, whatever its code did there.
                            if (item.Code >= 2000 && item.Code <= 2029)
                            {
                                if (!string.IsNullOrEmpty(item.Data))
                                    slippage[i] = Add_Str(row, UseDisplayFormat(item.Data, item), item);
                            }
                        }
                    }
                }

                // Decides the second pass: it runs once and only when a block set lastrow above 0.
                // A page whose blocks wrote nothing, or wrote only to row index 0, ends after pass
                // one, and its footer band does not print.
                if (lastrow > 0)
                {
                    if (!extraline)
                    {
                        extraline = true;
                        continue;
                    }
                    else
                        break;
                }
                else
                {
                    break;
                }
            }

            // Removes rows from the bottom, one per round, while the joined row is an empty
            // string, and stops at the first row that is not.
            if (extralinereturn == true)
            {
                bool loop = true;
                while (loop)
                {
                    for (int i = slippage.Count - 1; i >= 0; i--)
                    {
                        if (!string.IsNullOrEmpty(string.Join("", slippage[i])))
                        {
                            loop = false;
                            break;
                        }
                        else
                        {
                            slippage.RemoveAt(i);
                            loop = true;
                            break;
                        }
                    }

                }
            }

            // Finds the last row above index 0 that has any text besides spaces;
            // footers_have_textlastrow becomes that index + 1, the number of rows to print. It
            // stays -1 when no footer was seen or no such row exists.
            int footers_have_textlastrow = -1;
            if (footerrows)
            {
                for (int i = slippage.Count - 1; i > 0; i--)
                {
                    if (!string.IsNullOrEmpty(string.Join("", slippage[i]).Trim()))
                    {
                        footers_have_textlastrow = i + 1;
                        break;
                    }
                }
            }

            // When the layout was compacted, the printer page is sized to the rows in use: one
            // more than footers_have_textlastrow when a text row was found, otherwise the
            // remaining grid rows; without compaction it is the full PageHeight. Example: last
            // text at index 20 gives 21 and a page height of 22, and the loop below writes rows 0
            // to 20.
            if (extralinereturn == true)
            {
                if (footers_have_textlastrow > -1)
                    prnter.CreatePage(design.PageWidth, footers_have_textlastrow + 1);
                else
                    prnter.CreatePage(design.PageWidth, slippage.Count);
            }
            else
                prnter.CreatePage(design.PageWidth, design.PageHeight);
            for (int i = 0; i < slippage.Count; i++)
            {
                // Cells are joined into one line with trailing spaces trimmed; Turkish letters are
                // mapped to ASCII, and rows are sent 1-based starting at column 1.
                string row = string.Join("", slippage[i]);
                row = row.TrimEnd(' ');
                // When a text row count is known, rows from that index on are not sent; otherwise
                // every remaining grid row is sent.
                if(footers_have_textlastrow > -1)
                {
                    if (footers_have_textlastrow == i)
                        break;

                    prnter.WriteToRow(1, i + 1, ConverTC(row));
                }
                else
                {
                    prnter.WriteToRow(1, i + 1, ConverTC(row));
                }
                
            }

            // Stays null unless a QR code is built below; it is passed as the last argument of
            // Print.
            byte[] _logoBytes = null;
            // Only sales invoices and sales dispatches with IsPrintLogo get a QR code; other slip
            // types pass null for these bytes.
            if (design.IsPrintLogo == true && (slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesDispatch))
            {
                // The QR text is a JSON object written with backticks in place of double quotes,
                // which are swapped at the end so the C# literals need no escaping. Values come
                // from parameters, the slip's account and the slip.
                string _vkn = ParamHelper.GetStringParameterValue("CURRACCVKN");
                string text = "";
                if (slip.Type == enumSlipType.SalesInvoice)
                {
                    text = text + "{`vkntckn`:`" + Convert.ToString(_vkn) + "`,";
                    text = text + "`avkntckn`:`" + slip.CurrAcc.TaxNumber + "`,";
                    // The scenario value depends on whether the account is an e-invoice user and,
                    // for such accounts, on whether CustomCode4 equals the literal text tested
                    // here.
                    if (slip.CurrAcc.IsEInvoiceUser == true)
                    {
                        if (slip.CurrAcc.CustomCode4 == "TICARIFATURA")
                            text += "`senaryo`:`TICARIFATURA`,";
                        else
                            text += "`senaryo`:`TEMELFATURA`,";
                    }
                    else
                        text += "`senaryo`:`EARSIVFATURA`,";

                    text += "`tip`:`SATIS`,";
                    // Dates are written as four-digit year, month and day with zero padding and
                    // hyphens, whatever the current culture.
                    text = text + "`tarih`:`" + String.Format("{0:yyyy-MM-dd}", slip.RDate) + "`,";
                    text = text + "`no`:`" + slip.DocumentNo + "`,";
                    text = text + "`ettn`:`" + slip.OID.ToString() + "`,";
                    text += "`parabirimi`:`TRY`,";
                    // Amounts use ToString in the current culture with commas then replaced by
                    // dots, so a comma decimal separator comes out as a dot. Example: 1234,5
                    // becomes "1234.5".
                    text = text + "`malhizmettoplam`:`" + slip.GrossTotal.ToString().Replace(",", ".") + "`,";

                    // Each VAT group adds two keys that carry its rate in parentheses, so a rate
                    // of 18 adds two keys ending in "(18)".
                    foreach (VATGroup _itm in slip.VATGroupList)
                    {
                        text = text + "`kdvmatrah(" + _itm.Rate.ToString() + ")`:`" + _itm.Total.ToString().Replace(",", ".") + "`,";
                        text = text + "`hesaplanankdv(" + _itm.Rate.ToString() + ")`:`" + _itm.VATBase.ToString().Replace(",", ".") + "`,";
                    }
                    text = text + "`vergidahil`:`" + slip.GrandTotal.ToString().Replace(",", ".") + "`,";
                    // The last two amounts both repeat GrandTotal, and the closing brace ends the
                    // object.
                    text = text + "`odenecek`:`" + slip.GrandTotal.ToString().Replace(",", ".") + "`}";
                }
                else if (slip.Type == enumSlipType.SalesDispatch)
                {
                    // Dispatch QR codes take the carrier tax number and plate from two parameters.
                    string _tasiyicivkn = ParamHelper.GetStringParameterValue("TASIYICIVKN");
                    string _eirsplaka = ParamHelper.GetStringParameterValue("EIRSPLAKA");

                    text = text + "{`vkntckn`:`" + Convert.ToString(_vkn) + "`,";
                    text = text + "`avkntckn`:`" + slip.CurrAcc.TaxNumber + "`,";
                    text += "`senaryo`:`TEMELIRSALIYE`,";
                    text += "`tip`:`SEVK`,";

                    text = text + "`tarih`:`" + String.Format("{0:yyyy-MM-dd}", slip.RDate) + "`,";
                    text = text + "`no`:`" + slip.DocumentNo + "`,";
                    text = text + "`sevktarihi`:`" + String.Format("{0:yyyy-MM-dd}", slip.ShipToDate) + "`,";
                    // This time value is the current clock when the page is prepared, not a slip
                    // field.
                    text = text + "`sevkzamani`:`" + String.Format("{0:HH:mm:ss}", DateTime.Now) + "`,";
                    text = text + "`tasiyicivkn`:`" + _tasiyicivkn + "`,";
                    text = text + "`plaka`:`" + _eirsplaka + "`}";
                }

                text = text.Replace("`", "\"");
                
                var qrCodeGenerator = new QRCodeGenerator();
                // QRCoder encodes with error-correction level L and forced UTF-8, so non-ASCII
                // letters in names keep their bytes. The PNG uses 20 pixels per module with quiet
                // zones and is then resized to 180 by 180 by the platform image service.
                var qrCode = qrCodeGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.L, true);
                var pngQrCode = new PngByteQRCode(qrCode);
                var img = pngQrCode.GetGraphic(20, drawQuietZones: true);
                _logoBytes = DependencyService.Get<IImageResize>().ResizeImage(img, 180, 180);
            }

            // Print receives the design's layout flags, its own logo and the QR bytes; NewPage
            // then starts a fresh page for the next prepare call.
            prnter.Print(design.IsSlip, design.IsPrintLogo, design.PrintLogo, _logoBytes);
            prnter.NewPage();

            // The grid is returned after it has already been printed.
            return slippage;
        }

        /// <summary>
        /// Builds and prints one page for a single collection receipt in one row pass. Header codes
        /// match PrepareSlip but read the collection and its account, and 2400 lays out the
        /// collection itself. There is no footer band, page compaction, text trimming or QR code:
        /// the page always has PageHeight rows and lines are sent with their padding.
        /// </summary>
        List<string[]> PrepareCollection(NSCollection collection, NSPrintDesign design, bool isLastPage)
        {
            // Same sources as in PrepareSlip; the "USR" property must hold an NSUser for codes
            // 1010 and 1011.
            NSLocalParam _localparam = AppVALVIVIO.odService.GetLocalParam();
            NSUser user = Xamarin.Forms.Application.Current.Properties["USR"] as NSUser;

            List<string[]> slippage = new List<string[]>();
            for (int i = 0; i < design.PageHeight; i++)
            {
                slippage.Add(Fill_Str(design.PageWidth));
            }
            for (int i = 0; i < slippage.Count; i++)
            {
                foreach (NSPrintDesignItem item in design.Items)
                {
                    string[] row = slippage[i];
                    // Only Y values from 1 to PageHeight match; there is no footer relocation
                    // here, so items above 8900 never print.
                    if (item.Y == i + 1)
                    {
                        bool printable = true;
                        if (item.PrintType == enumFieldPrintDesignItemPrintType.ExceptFirstPage)
                        {
                            printable = (this.pageNo == 1 ? false : true);
                        }
                        else if (item.PrintType == enumFieldPrintDesignItemPrintType.ExceptLastPage)
                        {
                            printable = (isLastPage == true ? false : true);
                        }
                        else if (item.PrintType == enumFieldPrintDesignItemPrintType.OnlyFirstPage)
                        {
                            printable = (this.pageNo == 1 ? true : false);
                        }
                        else if (item.PrintType == enumFieldPrintDesignItemPrintType.OnlyLastPage)
                        {
                            printable = (isLastPage == true ? true : false);
                        }
                        if (printable == false)
                            continue;

                        switch (item.Code)
                        {
                            case 1010:
                                slippage[i] = Add_Str(row, user.UserName, item);
                                break;
                            case 1011:
                                slippage[i] = Add_Str(row, user.FullName, item);
                                break;
                            case 1012:
                                slippage[i] = Add_Str(row, UseDisplayFormat(DateTime.Today, item), item);
                                break;
                            case 1013:
                                slippage[i] = Add_Str(row, UseDisplayFormat(DateTime.Now, item), item);
                                break;
                            case 1014:
                                if (!string.IsNullOrEmpty(_localparam.DispatchNos))
                                    slippage[i] = Add_Str(row, UseDisplayFormat(_localparam.DispatchNos, item), item);
                                break;
                            case 1015:
                                slippage[i] = Add_Str(row, UseDisplayFormat(pageAmount, item), item);
                                break;
                            case 1016:
                                slippage[i] = Add_Str(row, UseDisplayFormat(pageNo, item), item);
                                break;
                            case 1017:
                                slippage[i] = Add_Str(row, UseDisplayFormat(carryForwardAmount, item), item);
                                break;
                            case 1050:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.Code, item), item);
                                break;
                            case 1051:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.Name, item), item);
                                break;
                            case 1052:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.Address1, item), item);
                                break;
                            case 1053:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.Address2, item), item);
                                break;
                            case 1054:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.Province, item), item);
                                break;
                            case 1055:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.District, item), item);
                                break;
                            case 1056:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.ZipCode, item), item);
                                break;
                            case 1057:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.PhoneNumber, item), item);
                                break;
                            case 1058:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.PhoneNumber2, item), item);
                                break;
                            case 1059:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.FaxNumber, item), item);
                                break;
                            case 1060:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.MobilePhoneNumber, item), item);
                                break;
                            case 1062:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.TaxNumber, item), item);
                                break;
                            case 1063:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.TaxOffice, item), item);
                                break;
                            case 1064:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.IdentificationNo, item), item);
                                break;
                            case 1065:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.TAPDKNo, item), item);
                                break;
                            case 1066:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.Barcode, item), item);
                                break;
                            case 1067:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.Debit - collection.CurrAcc.Credit, item), item);
                                break;
                            case 1068://Devir Bakiye
                                double[] devir = AppVALVIVIO.odService.GetCurrAccBalance(collection.CurrAcc);
                                slippage[i] = Add_Str(row, UseDisplayFormat(devir[2], item), item);
                                break;
                            case 1069://Net Bakiye
                                double[] bakiye = AppVALVIVIO.odService.GetCurrAccBalance(collection.CurrAcc);
                                // 1069 subtracts the collection Amount from balance element 2
                                // whatever the payment type. Example: 1000 − 300 prints 700.
                                slippage[i] = Add_Str(row, UseDisplayFormat(bakiye[2] - collection.Amount, item), item);
                                break;
                            case 1070:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.CustomCode1, item), item);
                                break;
                            case 1071:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.CustomCode2, item), item);
                                break;
                            case 1072:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.CustomCode3, item), item);
                                break;
                            case 1073:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.CustomCode4, item), item);
                                break;
                            case 1074:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.CustomCode5, item), item);
                                break;
                            case 1075:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.CurrAcc.CustomCode6, item), item);
                                break;
                            case 1076:
                                if (collection.CurrAcc.CustomCode7 != null)
                                    slippage[i] = Add_Str(row, UseDisplayFormat((double)collection.CurrAcc.CustomCode7, item), item);
                                break;
                            case 1077:
                                if (collection.CurrAcc.CustomCode8 != null)
                                    slippage[i] = Add_Str(row, UseDisplayFormat((double)collection.CurrAcc.CustomCode8, item), item);
                                break;
                            case 1078:
                                if (collection.CurrAcc.CustomCode9 != null)
                                    slippage[i] = Add_Str(row, UseDisplayFormat((double)collection.CurrAcc.CustomCode9, item), item);
                                break;
                            case 1079:
                                if (collection.CurrAcc.CustomCode10 != null)
                                    slippage[i] = Add_Str(row, UseDisplayFormat((DateTime)collection.CurrAcc.CustomCode10, item), item);
                                break;
                            case 1201:
                                // 1201 prints the ReceiptNumber where slips print DocumentNo, and
                                // 1205 the Description.
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.ReceiptNumber, item), item);
                                break;
                            case 1202:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.RDate, item), item);
                                break;
                            case 1203:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.DueDate, item), item);
                                break;

                            case 1205:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.Description, item), item);
                                break;
                            case 1207:
                                if (collection.SpecCode != null)
                                {
                                    npIDName ret = AppVALVIVIO.odService.GetSpecCode((int)collection.SpecCode);
                                    slippage[i] = Add_Str(row, UseDisplayFormat(ret.Name, item), item);
                                }
                                break;
                            case 1209:
                                if (collection.ProjectCode != null)
                                {
                                    npIDName ret3 = AppVALVIVIO.odService.GetProjectCode((int)collection.ProjectCode);
                                    slippage[i] = Add_Str(row, UseDisplayFormat(ret3.Name, item), item);
                                }
                                break;
                            case 1216:
                                slippage[i] = Add_Str(row, UseDisplayFormat(collection.Amount, item), item);

                                break;
                            case 1250:
                                {
                                    // Same spelling as the slip's code 1250, applied to
                                    // collection.Amount, with the same "whole,fraction" names from
                                    // Data.
                                    string formatted = string.Format("{0:###0.00}", collection.Amount);
                                    string tlVal = "";
                                    string krVal = "0";
                                    string yazininTamami = "0";
                                    bool krStart = false;

                                    for (int k = 0; k < formatted.Length; k++)
                                    {
                                        if (formatted[k] == ',' || formatted[k] == '.')
                                        {
                                            krStart = true;
                                        }
                                        else
                                        {
                                            if (krStart == true)
                                                krVal = krVal + formatted[k].ToString();
                                            else
                                                tlVal = tlVal + formatted[k].ToString();
                                        }
                                    }

                                    string[] names;
                                    if (string.IsNullOrEmpty(item.Data))
                                        names = new string[] { "TL", "Kr" };
                                    else
                                        names = item.Data.Split(',');

                                    if (krVal == "0")
                                    {
                                        yazininTamami = "#" + NumberToText(Convert.ToInt32(tlVal)) + " " + names[0] + "#";
                                    }
                                    else
                                    {
                                        if (krVal.Length == 1)
                                        {
                                            krVal = krVal + "0";
                                        }
                                        yazininTamami = "#" + NumberToText(Convert.ToInt32(tlVal)) + " " + names[0] + " " + NumberToText(Convert.ToInt32(krVal)) + " " + names[1] + "#";
                                    }
                                    slippage[i] = Add_Str(row, UseDisplayFormat(yazininTamami, item), item);
                                }

                                break;
                            case 2400:
                                {
                                    // The 2400 block here prints one row for the collection. liner
                                    // starts at 1, so the page check stops it only when
                                    // CarryForward is on and MaxItemOnPage is below 1; that break
                                    // leaves the switch, and none of the block prints.
                                    int liner = 1;
                                    int last_y = i;
                                    int incrementor_dt = 1;
                                    var _itm = collection;
                                    // _lastcollrow is cleared because a collection receipt never
                                    // continues on a second page.
                                    _lastcollrow = 0;
                                    if (design.CarryForward)
                                    {
                                        if (liner > design.MaxItemOnPage)
                                            break;
                                    }
                                    liner++;


                                    foreach (NSPrintDesignItem item2 in design.Items)
                                    {
                                        if (item2.Code > 2400 && item2.Code < 2490)
                                        {

                                            int yinner = last_y;

                                            // Same Y rules as PrepareSlip's 2400 block: 0 or 1
                                            // means this row, and n above 1 means n rows lower.
                                            if (item2.Y == 0 || item2.Y == 1)
                                            {
                                                row = slippage[last_y];

                                            }
                                            else
                                            {
                                                row = slippage[last_y + item2.Y];
                                                incrementor_dt = item2.Y;
                                                yinner = last_y + item2.Y;
                                            }
                                            switch (item2.Code)
                                            {
                                                case 2401:
                                                    if (_itm.Currency == null)
                                                        continue;
                                                    List<npIDName> cur = AppVALVIVIO.odService.GetCurrencies();
                                                    string curval = "";
                                                    // Currency is nullable; .Value is read only after
                                                    // the null check above has let the value through.
                                                    npIDName cur1 = cur.Find(x => x.OID == _itm.Currency.Value);
                                                    if (cur1 != null)
                                                    {
                                                        curval = cur1.Code;
                                                    }
                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(curval, item2), item2);
                                                    break;
                                                case 2402:
                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.ExRate, item2), item2);
                                                    break;
                                                case 2403:
                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Amount, item2), item2);
                                                    break;
                                                case 2404:
                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Amount * _itm.ExRate, item2), item2);
                                                    break;
                                                case 2405:
                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.ReceiptNumber, item2), item2);
                                                    break;
                                                case 2406:
                                                    slippage[yinner] = Add_Str(row, UseDisplayFormat(_itm.Description, item2), item2);
                                                    break;
                                                case 2407:
                                                    {
                                                        // 2407 prints the collection type as text; cash is
                                                        // the default for any type not listed.
                                                        string type = "Nakit";
                                                        if (_itm.Type == enumCollectionType.CreditCard)
                                                        {
                                                            type = "Kredi Kart";
                                                        }
                                                        else if (_itm.Type == enumCollectionType.Check)
                                                        {
                                                            type = "Çek";
                                                        }
                                                        else if (_itm.Type == enumCollectionType.PNote)
                                                        {
                                                            type = "Senet";
                                                        }
                                                        slippage[yinner] = Add_Str(row, UseDisplayFormat(type, item2), item2);
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    last_y = last_y + incrementor_dt;
                                }
                                break;
                        }
                        if (item.Code >= 2000 && item.Code <= 2029)
                        {
                            if (!string.IsNullOrEmpty(item.Data))
                                slippage[i] = Add_Str(row, UseDisplayFormat(item.Data, item), item);
                        }
                    }
                }
            }
            // The full PageHeight is always sent, even when the lower rows are blank.
            prnter.CreatePage(design.PageWidth, design.PageHeight);
            for (int i = 0; i < slippage.Count; i++)
            {
                string row = string.Join("", slippage[i]);
                prnter.WriteToRow(1, i + 1, ConverTC(row));
            }
            // No logo and no QR bytes are passed for collections.
            prnter.Print(design.IsSlip, false, null, null);
            prnter.NewPage();

            return slippage;
        }

        /// <summary>
        /// Prints a product slip. It assigns a document number if the slip has none, recalculates
        /// totals, picks a design name and printer from parameters, connects, and prints each
        /// configured copy page by page. pname, when given, names the printer with asterisks
        /// removed and, if it equals parameter P0678, switches to a second group of design
        /// parameters. A number assigned here is committed after printing together with the page
        /// count, and the slip is marked printed.
        /// </summary>
        public void PrintSlip(NSProductSlip slip, string pname)
        {
            bool doc_exist = false;
            // DispatchOrder always asks for the number series with the e-invoice flag false; other
            // types pass the account's IsEInvoiceUser flag.
            if (string.IsNullOrEmpty(slip.DocumentNo))
            {
                if(slip.Type != enumSlipType.DispatchOrder)
                {
                    slip.DocumentNo = ParamHelper.GetLastDocumentNo(slip.Type, slip.CurrAcc.IsEInvoiceUser);
                }
                else
                {
                    slip.DocumentNo = ParamHelper.GetLastDocumentNo(slip.Type, false);
                }
            }
            else
            {
                // A slip that arrives with a number is printed under it and is not committed or
                // marked again at the end.
                doc_exist = true;
            }

            // If neither the slip nor the parameters give a number, the print stops before
            // anything is sent.
            if (string.IsNullOrEmpty(slip.DocumentNo))
            {
                throw new Exception(AppLocalization.WARN_DOCNOPARAM);
            }

            // Totals are recalculated before any page is prepared, since the total codes read
            // them.
            slip.CalculateSlipTotals(false);

            // The first page of the first copy starts at the first item.
            _lastitemrow = 0;

            string printername = null;
            // Design name by slip type; e-invoice accounts first try P0683 and fall back to P0680.
            // Slip types with no branch leave the name null and end in the exception below. The |
            // operator evaluates both comparisons, which for these bool tests gives the same
            // result as ||.
            if (slip.Type == enumSlipType.SalesInvoice | slip.Type == enumSlipType.SalesOrder)
            {
                if (slip.CurrAcc.IsEInvoiceUser == true)
                {
                    printername = ParamHelper.GetStringParameterValue("P0683");
                    if (string.IsNullOrEmpty(printername))
                    {
                        printername = ParamHelper.GetStringParameterValue("P0680");
                    }
                }
                else
                {
                    printername = ParamHelper.GetStringParameterValue("P0680");
                }
            }
            else if (slip.Type == enumSlipType.DispatchOrder)
            {
                // DispatchOrder uses P0682 and SalesDispatch P0681, with no fallback.
                printername = ParamHelper.GetStringParameterValue("P0682");

            }
            else if (slip.Type == enumSlipType.SalesDispatch)
            {
                printername = ParamHelper.GetStringParameterValue("P0681");

            }
            else if (slip.Type == enumSlipType.PurchaseReturnInvoice | slip.Type == enumSlipType.PurchaseReturnWaybill | slip.Type == enumSlipType.SalesReturnDispatch | slip.Type == enumSlipType.SalesReturnInvoice)
            {
                // Return types try P0685 first and fall back to P0681.
                printername = ParamHelper.GetStringParameterValue("P0685");
                if (string.IsNullOrEmpty(printername))
                {
                    printername = ParamHelper.GetStringParameterValue("P0681");

                }
            }

            if (string.IsNullOrEmpty(printername))
            {
                throw new Exception(AppLocalization.WARN_DESIGNNOTFOUND);
            }

            // Page count of the last copy printed, passed on when the document number is
            // committed.
            int pcount = 0;
            // The design name "NOPRINT" skips all printing but still counts one page, so a new
            // document number is still committed.
            if (printername != "NOPRINT")
            {
                // The platform printer implementation is fetched from DependencyService and stored
                // in the field the prepare methods use.
                prnter = DependencyService.Get<IPrintDesign>();
                if (!string.IsNullOrEmpty(pname))
                {
                    // Asterisks are removed for the printer name, but the comparison below uses
                    // pname as passed in.
                    prnter.PrinterName = pname.Replace("*", "");

                    // When the chosen printer is the one named in P0678, the design comes from a
                    // second parameter group, with the same per-type fallbacks; return types
                    // finally fall back to P0681.
                    if (pname == ParamHelper.GetStringParameterValue("P0678"))
                    {
                        if (slip.Type == enumSlipType.SalesInvoice | slip.Type == enumSlipType.SalesOrder)
                        {
                            if (slip.CurrAcc.IsEInvoiceUser == true)
                            {
                                printername = ParamHelper.GetStringParameterValue("P0691");
                                if (string.IsNullOrEmpty(printername))
                                {
                                    printername = ParamHelper.GetStringParameterValue("P0688");
                                }
                            }
                            else
                            {
                                printername = ParamHelper.GetStringParameterValue("P0688");
                            }
                        }
                        else if (slip.Type == enumSlipType.DispatchOrder)
                        {
                            printername = ParamHelper.GetStringParameterValue("P0690");

                        }
                        else if (slip.Type == enumSlipType.SalesDispatch)
                        {
                            printername = ParamHelper.GetStringParameterValue("P0689");

                        }
                        else if (slip.Type == enumSlipType.PurchaseReturnInvoice | slip.Type == enumSlipType.PurchaseReturnWaybill | slip.Type == enumSlipType.SalesReturnDispatch | slip.Type == enumSlipType.SalesReturnInvoice)
                        {
                            printername = ParamHelper.GetStringParameterValue("P0694");
                            if (string.IsNullOrEmpty(printername))
                            {
                                printername = ParamHelper.GetStringParameterValue("P0689");

                            }
                            if (string.IsNullOrEmpty(printername))
                            {
                                printername = ParamHelper.GetStringParameterValue("P0681");
                            }
                        }

                        // Checked again because the second parameter group can be empty even when
                        // the first one was not.
                        if (string.IsNullOrEmpty(printername))
                        {
                            throw new Exception(AppLocalization.WARN_DESIGNNOTFOUND);
                        }
                    }
                }
                else
                {
                    // Without pname the printer name comes from P0501 and the first design choice
                    // stands.
                    prnter.PrinterName = ParamHelper.GetStringParameterValue("P0501");
                }

                // The printer is connected once for all copies.
                if (prnter.Connect() == false)
                    throw new Exception(AppLocalization.WARN_PRINTERCONNECTERROR);

                // The design object is changed below when its MaxItemOnPage is 0.
                NSPrintDesign design = AppVALVIVIO.odService.GetPrintDesign(printername);
                // P0945 sets the number of copies; 0 is treated as one copy.
                int printercopy = ParamHelper.GetIntParameterValue("P0945");
                if (printercopy == 0)
                {
                    printercopy = 1;
                }

                for (int c = 0; c < printercopy; c++)
                {
                    // Each copy restarts numbering; pageNo is incremented before each page, so the
                    // first page is 1.
                    pageNo = 0;
                    if (design.CarryForward == true)
                    {
                        // A MaxItemOnPage of 0 is raised to 1 on the design object itself, which
                        // also prevents the loop below from never ending.
                        if (design.MaxItemOnPage == 0)
                        {
                            design.MaxItemOnPage = 1;
                        }
                        // counter becomes the ceiling of Items.Count ÷ MaxItemOnPage, at least 1.
                        // Example: 25 items at 10 per page give 3 pages, and 0 items give 1 page.
                        // Return items and collections add no pages.
                        int all = 0;
                        int counter = 0;
                        while (all < slip.Items.Count)
                        {
                            counter++;
                            all = all + design.MaxItemOnPage;
                        }
                        if (counter == 0)
                        {
                            counter = 1;
                        }
                        for (int i = 0; i < counter; i++)
                        {
                            this.pageNo++;
                            // carryForwardAmount takes the running total before this page's items
                            // are added, so page 1 shows 0 and page 2 the sum of page 1.
                            this.carryForwardAmount = pageAmount;
                            // isLastPage is true only for the final page, which drives the
                            // ExceptLastPage and OnlyLastPage print types.
                            PrepareSlip(slip, design, ((i + 1) == counter));
                        }
                        pcount = counter;
                    }
                    else
                    {
                        // Without CarryForward the whole slip goes on one page, which is both the
                        // first and the last.
                        pcount = 1;
                        pageNo = 1;
                        PrepareSlip(slip, design, true);
                    }

                    // Forces a full garbage collection after each copy.
                    System.GC.Collect(System.GC.MaxGeneration);

                    if (printercopy > 1)
                    {
                        // Blocks the calling thread for 9.5 seconds after each copy whenever more
                        // than one copy is printed, including after the last one.
                        Task.Delay(9500).Wait();
                    }

                    // Running totals and resume indexes are cleared, so the next copy repeats the
                    // same pages from the start.
                    pageAmount = 0;
                    carryForwardAmount = 0;
                    _lastitemrow = 0;
                    _lastcollrow = 0; 

                }
                // The printer is released after all copies and the field cleared, so later prepare
                // calls need a new print method call.
                prnter.Dispose();
                prnter = null;
            }
            else
            {
                // With "NOPRINT" nothing is sent, but one page is counted for the number commit.
                pcount = 1;
            }
            // Only a number assigned in this call is committed; DispatchOrder numbers are neither
            // committed nor marked here.
            if(doc_exist == false)
            {
                if (slip.Type != enumSlipType.DispatchOrder)
                {
                    ParamHelper.ProcessDocumentNo(slip.Type, slip.CurrAcc.IsEInvoiceUser, slip.DocumentNo, pcount);
                    AppVALVIVIO.odService.SetProductSlipPrinted(slip, slip.DocumentNo);
                }
            }
                
        }
        /// <summary>
        /// Prints a visit summary for a current account. The service builds a slip, which always
        /// gets a fresh number from the series with the e-invoice flag false, and it is printed
        /// with design P0680 on the P0501 printer. Nothing is printed or committed when the slip
        /// has no items, collections or return items; otherwise the number is committed with the
        /// page count and the visit is marked printed.
        /// </summary>
        public void PrintVisit(int currAcc)
        {
            NSProductSlip slip = AppVALVIVIO.odService.GetVisitPrintKuyumData(currAcc);
            // The number is fetched before the empty check, but it is only committed after
            // printing.
            slip.DocumentNo = ParamHelper.GetLastDocumentNo(slip.Type, false);
            if (string.IsNullOrEmpty(slip.DocumentNo))
            {
                throw new Exception(AppLocalization.WARN_DOCNOPARAM);
            }

            if(slip.Items.Count == 0 && slip.Collections.Count == 0 && slip.ReturnItems.Count == 0)
            {
                return;
            }

            try
            {
                // Errors while totalling are swallowed, so printing goes on with whatever totals
                // the slip already holds.
                slip.CalculateSlipTotals(false);
            }
            catch
            {

            }

            _lastitemrow = 0;

            string printername = null;
            // Only P0680 is used, whatever the slip type.
            printername = ParamHelper.GetStringParameterValue("P0680"); // vadesiz fatura seçildi

            if (string.IsNullOrEmpty(printername))
            {
                throw new Exception(AppLocalization.WARN_DESIGNNOTFOUND);
            }

            NSPrintDesign design = AppVALVIVIO.odService.GetPrintDesign(printername);
            int pcount = 0;
            int printercopy = ParamHelper.GetIntParameterValue("P0945");
            if (printercopy == 0)
            {
                printercopy = 1;
            }

            for (int c = 0; c < printercopy; c++)
            {
                // Here state is cleared at the start of each copy, and the printer is fetched,
                // connected and released per copy rather than once.
                pageAmount = 0;
                carryForwardAmount = 0;
                _lastitemrow = 0;
                _lastcollrow = 0;

                prnter = DependencyService.Get<IPrintDesign>();
                prnter.PrinterName = ParamHelper.GetStringParameterValue("P0501");

                // A failed connection on any copy stops the remaining copies and skips the number
                // commit.
                if (prnter.Connect() == false)
                    throw new Exception(AppLocalization.WARN_PRINTERCONNECTERROR);

                int counter = 0;
                pageNo = 0;
                // Pages are counted as in PrintSlip, from slip.Items only, so a visit with only
                // collections or return items prints one page.
                if (design.CarryForward == true)
                {
                    if (design.MaxItemOnPage == 0)
                    {
                        design.MaxItemOnPage = 1;
                    }
                    int all = 0;
                    
                    while (all < slip.Items.Count)
                    {
                        counter++;
                        all = all + design.MaxItemOnPage;
                    }
                    if (counter == 0)
                    {
                        counter = 1;
                    }
                    for (int i = 0; i < counter; i++)
                    {
                        this.pageNo++;
                        this.carryForwardAmount = pageAmount;
                        PrepareSlip(slip, design, ((i + 1) == counter));
                    }
                }
                else
                {
                    counter = 1;
                    pageNo = 1;
                    PrepareSlip(slip, design, true);
                }
                // pcount keeps the page count of the last copy for the commit below.
                pcount = counter;
                prnter.Dispose();
                prnter = null;

                System.GC.Collect(System.GC.MaxGeneration);
                if (printercopy > 1)
                {
                    // Pauses 2.5 seconds between copies when more than one is printed.
                    Task.Delay(2500).Wait();
                }

            }

            // The number is committed with the e-invoice flag false, matching how it was fetched.
            ParamHelper.ProcessDocumentNo(slip.Type, false, slip.DocumentNo, pcount);
            AppVALVIVIO.odService.SetVisitPrinted(currAcc, slip.DocumentNo);

        }
        /// <summary>
        /// Prints a collection receipt with design P0686 on the P0501 printer, one page per copy,
        /// fetching, connecting and releasing the printer for each copy. No document number is
        /// fetched or committed here.
        /// </summary>
        public void PrintCollection(NSCollection collection)
        {
            _lastitemrow = 0;

            string printername = null;
            printername = ParamHelper.GetStringParameterValue("P0686");

            if (string.IsNullOrEmpty(printername))
            {
                throw new Exception(AppLocalization.WARN_DESIGNNOTFOUND);
            }

            // P0945 copies, 0 again meaning one copy.
            NSPrintDesign design = AppVALVIVIO.odService.GetPrintDesign(printername);
            int printercopy = ParamHelper.GetIntParameterValue("P0945");
            if (printercopy == 0)
            {
                printercopy = 1;
            }

            for (int c = 0; c < printercopy; c++)
            {
                pageAmount = 0;
                carryForwardAmount = 0;
                _lastitemrow = 0;
                _lastcollrow = 0;

                prnter = DependencyService.Get<IPrintDesign>();
                prnter.PrinterName = ParamHelper.GetStringParameterValue("P0501");

                if (prnter.Connect() == false)
                    throw new Exception(AppLocalization.WARN_PRINTERCONNECTERROR);

                // A collection receipt is always a single page, so it is page 1 and the last page.
                pageNo = 0;
                pageNo = 1;
                PrepareCollection(collection, design, true);

                prnter.Dispose();
                prnter = null;

                // Same full collection and 2.5-second pause between copies as PrintVisit.
                System.GC.Collect(System.GC.MaxGeneration);
                if (printercopy > 1)
                {
                    Task.Delay(2500).Wait();
                }
            }
        }
        /// <summary>
        /// Gets a printer for the name in P0501 and connects, throwing when the connection fails;
        /// nothing is sent. The local prnter hides the field, so the field is left unchanged.
        /// </summary>
        public void PrintSerialBarcode()
        {
            IPrintDesign prnter = DependencyService.Get<IPrintDesign>();
            prnter.PrinterName = ParamHelper.GetStringParameterValue("P0501");
            if (prnter.Connect() == false)
                throw new Exception(AppLocalization.WARN_PRINTERCONNECTERROR);
        }
    }
}
