/*
 * Builds the product picking list for the slip being edited, as a page of at most about 100
 * product rows read from the local database. PopulateListAsync first commits quantities typed into
 * the previous list back to the slip through AddItemsToSlip, then assembles one SQL string from
 * parameters, the current account's product lists, the filter object and the search text. It then
 * walks the result rows, listing the slip's existing lines for each product before any new blank
 * row. Finally it prices the new rows on a throwaway slip. AddItemsToSlipSilent and AddFreeItem
 * move entered quantities into slip.Items, with free quantities placed on separate lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using mobileNSCoreLib;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using SlideOverKit;
using Xamarin.Forms;
using Xamarin.Essentials;
using mobileNSCoreLib.Requesting;
using mobileNSCoreLib.Paging;

namespace teltaRia.Pages
{
    public partial class pgSlipItems:MenuContainerPage,INSPage
    {



        #region filter

        private async Task PopulateListAsync()
        {
            // A refresh requested while the page is busy is dropped, not queued.
            if(this.IsBusy)
            {
                return;
            }

           
            // After this pause the rest of the method need not resume on the caller's
            // synchronization context, because ConfigureAwait(false) is used.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            // Proposal items stored under "PNDSP". When this is null, only in-stock rows are
            // listed for sales dispatch, invoice and exchange slips. When it holds entries, those
            // entries decide which products are listed.
            var _defProposalItems = Application.Current.Properties["PNDSP"] as List<NSProductTransaction>;

            // A slip with no first special code (null or -1) may be blocked from listing products.
            // Whether it is depends on the maturity parameter for its slip type.
            var isOk = false;
            if(slip.SpecCode1 == null)
            {
                isOk = true;
            }
            else if(slip.SpecCode1 == -1)
            {
                isOk = true;
            }

            if(isOk)
            {
                bool _maturityControl = false;
                if (slip.Type == enumSlipType.SalesOrder)
                {
                    if(ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORORDER) == true)
                    {
                        _maturityControl = true;
                    }
                }
                else if(slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
                {
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORRETURN) == true)
                    {
                        _maturityControl = true;
                    }
                }

                else if (slip.Type == enumSlipType.SalesInvoice ||
                    slip.Type == enumSlipType.SalesDispatch ||
                    slip.Type == enumSlipType.OneToOneExchange)
                {
                    if (ParamHelper.GetBoolParameterValue(ParamHelper.PRM_SPECODE1MATURITYFORSALES) == true)
                    {
                        _maturityControl = true;
                    }
                }

                // When blocked, the alert flag is raised and the list is emptied before any query
                // runs. AddItemsToSlip is not called on this path, so quantities in the old list
                // are not written to the slip.
                if(_maturityControl == true)
                {
                    _showspeccodealert = true;

                    itemList = new List<NSProductTransaction>();
                    return;
                }
            }

            var prdListQuery = string.Empty;
            
            // Default columns for priority and colours, so that reader columns 11 to 13 exist even
            // when the account has no appearance list.
            var selCmd2 = " ,0 as Priority, null as BackColor, null as ForeColor ";

            var join2 = "";

            var sortStr2 = "";

            if (filterObject.ProductFilterType != enumProductFilterType.Items)
            {
                
                if(Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                {
                    // Include list: a product must belong to at least one type-0 list whose OID is
                    // named in "CurrAccInPrdList".
                    prdListQuery = prdListQuery + " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Application.Current.Properties["CurrAccInPrdList"].ToString() + ") ) ";
                }
                
                if(Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                {
                    // Exclude list: a product is dropped when it belongs to a type-1 list named in
                    // "CurrAccOutPrdList".
                    prdListQuery = prdListQuery + " and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Application.Current.Properties["CurrAccOutPrdList"].ToString() + ") ) ";
                }

                if (!string.IsNullOrEmpty(Convert.ToString(Application.Current.Properties["CurrAccAppePrdList"])))
                {
                    // For an appearance list, priority, background and foreground colour come from
                    // the product's entry in the first matching list that the LIMIT 1 subquery
                    // returns. Rows are then sorted by that priority, highest first, with a
                    // missing priority counted as 0. Sorting by category replaces this order.
                    selCmd2 = ",(select apr.Priority from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as Priority, (select apr.BackColor from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as BackColor, (select apr.ForeColor from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as ForeColor ";
                    sortStr2 = " order by ifnull((select apr.Priority from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)),0) desc ";
                    if(sortType == enumProductListSort.byCategory)
                    {
                        sortStr2 = " order by cg.Name";
                    }
                }
                

            }

            // Without an appearance-list order, only category sorting adds an ORDER BY clause.
            // Otherwise the database returns rows in its own order.
            if(string.IsNullOrEmpty(sortStr2))
            {
                if(sortType == enumProductListSort.byCategory)
                {
                    sortStr2 = " order by cg.Name";
                }
            }

            // The warehouse code comes from the default-warehouse parameter, or from "P0101" for
            // sales orders.
            string defWh = Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH));
            if (slip.Type == enumSlipType.SalesOrder)
            {
                defWh = Convert.ToString(ParamHelper.GetParameterValue("P0101"));
            }

            // The warehouse record is looked up before the customer's CustomCode6 may replace the
            // code. Serial counts therefore use the parameter warehouse, while the stock column in
            // the query uses the final code.
            var defWhOid = AppVALVIVIO.odService.GetWarehouse(defWh);

            if (ParamHelper.GetBoolParameterValue("P0924") && !string.IsNullOrEmpty(slip.CurrAcc.CustomCode6))
            {
                defWh = slip.CurrAcc.CustomCode6;
            }


            var versionControlQuery = "";
            // With "P0410" set and an account that is not a CM account, products without a company
            // are left out.
            if (ParamHelper.GetBoolParameterValue("P0410") && !slip.CurrAcc.CMAccount)
            {
                versionControlQuery = " and p.Company is not null";
            }

            var priorityQuery = " 0 as mdwpriority ";
            var join1 = "";
            // A "PRDMDWORDER" value above 1 names the MDW view joined per product. Its Numeric3
            // column becomes column 16 and later replaces the row priority.
            var prdMdwOrder = ParamHelper.GetIntParameterValue("PRDMDWORDER");
            if (prdMdwOrder > 1)
            {
                join1 = " left join MDW mdw on (mdw.Numeric1 = p.OID and mdw.ViewOID = " + prdMdwOrder.ToString() + " ) ";
                priorityQuery = " ifnull(mdw.Numeric3,0) as mdwpriority ";
            }

            // Sales and purchase return slips drop the active-record test on the product and its
            // extra record. Inactive products can still be returned.
            string prdSearchBySerial = " and (p.RecordStatus = 1 and e.RecordStatus = 1) ";
            if (slip.Type == enumSlipType.PurchaseReturnInvoice ||  slip.Type == enumSlipType.PurchaseReturnWaybill || slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
            {
                prdSearchBySerial = "  ";
            }

            var andInPrdOperations = "";
            // With "P0519" set, only products that have a price row for their own company, or a
            // price row without a company, are listed.
            var pf1 = ParamHelper.GetBoolParameterValue("P0519");
            if(pf1 == true)
            {
                andInPrdOperations = " and p.OID in (select pp.Product from ProductPrice pp where pp.Product = p.OID and (pp.Company is null or pp.Company = p.Company)) ";
            }

            // Column order read below: 0 OID, 1 Code, 2 Name, 3 VAT rate, 4 and 5 the product's
            // sales and price units, 6 and 7 the company-extra units, 8 warehouse balance, 9 and
            // 10 additional groups, 11 to 13 priority and colours, 14 serial flag, 15 alternative
            // name, 16 MDW priority. Format arguments: {0} company OID, {1} warehouse code with
            // single quotes doubled, {2} branch OID. Products linked to branches show only in
            // those branches.
            var selectCmd = string.Format("select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit,p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2 " + selCmd2 + ",p.SerialNoInventoryCheck ,e.AlternativeName, " + priorityQuery + " from Product p " +
                " left join ProductExtra e on (e.Product = p.OID and e.Company = {0} ) " +
                " left join ProductCategory cg on (cg.OID = p.Category) " +
                " left join Warehouse w on (w.Code = '{1}' and w.Company = {0}) " +
                " left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) " + join1 + join2 +

                " where (p.Company = {0} or p.Company is null) " +
                "   and (not EXISTS(select * from ProductBranches br where br.Product = p.OID) or " +
                "        EXISTS(select br.Product from ProductBranches br where br.Product = p.OID and br.Branch = {2}) " +
                " ) " + prdSearchBySerial + andInPrdOperations + versionControlQuery + prdListQuery
                , ((Application.Current.Properties["ACMP"] as NSCompany).OID)
                , defWh.Replace("'", "''")
                , ((Application.Current.Properties["ABCH"] as NSBranch).OID));

            // Only the deepest category level chosen counts. For example, with levels 1 and 3 both
            // set, only level 3 is tested. Alternative categories work the same way but are also
            // bound to the current company.
            if (filterObject != null)
            {
                string filter = "";
                if (filterObject.Category3 != null)
                {
                    filter += string.Format(" and p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", filterObject.Category3.OID);

                }
                else if (filterObject.Category2 != null)
                {
                    filter += string.Format(" and p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", filterObject.Category2.OID);
                }
                else if (filterObject.Category != null)
                {
                    filter += string.Format(" and  p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", filterObject.Category.OID);
                }

                if (filterObject.AltCategory3 != null)
                {
                    filter += string.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", filterObject.AltCategory3.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);

                }
                else if (filterObject.AltCategory2 != null)
                {
                    filter += string.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", filterObject.AltCategory2.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                }
                else if (filterObject.AltCategory != null)
                {
                    filter += string.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", filterObject.AltCategory.OID, (Application.Current.Properties["ACMP"] as NSCompany).OID);
                }

                if (filterObject.AddGroup1 != null)
                {
                    filter += string.Format(" and p.AddGrp1 = {0} ", filterObject.AddGroup1.OID);
                }
                if (filterObject.AddGroup2 != null)
                {
                    filter += string.Format(" and p.AddGrp2 = {0} ", filterObject.AddGroup2.OID);
                }

                if (filterObject.ListingCat != null)
                {
                    // The listing-category OID is concatenated into the format string, so only
                    // "{0}" is formatted here, with the company OID.
                    filter += string.Format(" and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID = " + filterObject.ListingCat.OID +" ) "
                            , (Application.Current.Properties["ACMP"] as NSCompany).OID);
                }

                // The Items and Problematic filters discard all the category, group and listing
                // filters built above. Search text and the favourites condition are still appended
                // after this point.
                if (filterObject.ProductFilterType == enumProductFilterType.Items || filterObject.ProductFilterType == enumProductFilterType.Problematic)
                {
                    filter = "";
                }

                // The product name has Turkish letters folded to ASCII and is uppercased before
                // the comparison. The search text is folded the same way by GetSearchSqlText.
                // Code, custom code 1, any barcode or any serial number with a balance can also
                // match.
                if (!string.IsNullOrEmpty(searchBar.Text))
                {
                    filter += string.Format(" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(p.Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%' " +
                                        " or p.Code Like '%{0}%' " +
                                        " or e.CustomCode1 Like '%{0}%' " +
                                        " or   p.OID in (select br.Product from ProductBar br where br.Barcode Like '%{0}%' ) " +
                                        " or p.OID in (select sr.Product from SRBalance sr where sr.SerialNo like '%{0}%')) ", GetSearchSqlText());
                }

                // Favourites are the products on the last visit invoice of the dispatch account,
                // or of the slip's account when no dispatch account is set.
                if (filterObject.ProductFilterType == enumProductFilterType.Favorites)
                {
                    var _crAccOid = slip.CurrAcc.OID;
                    if (slip.DispatchCurrAcc != null)
                    {
                        _crAccOid = slip.DispatchCurrAcc.OID;
                    }

                    var _lastInvId = AppVALVIVIO.odService.GetLastVisitInvoiceID(_crAccOid);

                    filter += string.Format(" and p.OID in (select itm.Product from InvoiceItem itm where itm.InvoiceID = {0})", _lastInvId);

                }
                
                // Filters are appended after the main WHERE clause and before the ORDER BY, which
                // is added only when the query runs.
                if (!string.IsNullOrEmpty(filter))
                {
                    selectCmd += filter;
                }

            }

            // Without proposal items, sales dispatch, invoice and exchange slips list only
            // products with a positive balance. The exception is when the boolean parameter named
            // "WH_" plus the default warehouse OID is true. For example, for warehouse OID 7 that
            // parameter is "WH_7".
            if (_defProposalItems == null)
            {
                if (slip.Type == enumSlipType.SalesDispatch ||
                        slip.Type == enumSlipType.SalesInvoice ||
                        slip.Type == enumSlipType.OneToOneExchange)
                {
                    //非在庫販売
                    var nst = $"WH_";
                    if (!ParamHelper.GetBoolParameterValue(nst + AppVALVIVIO.odService.GetWarehouse(Convert.ToString(ParamHelper.GetParameterValue(ParamHelper.PRM_DEFWH))).OID.ToString()))
                    {// if parameter is not true.
                        selectCmd += " and wb.Amount > 0 ";
                    }
                }
            }
            // Quantities entered in the previous list must reach the slip before itemList is
            // replaced below. Otherwise they would be lost.
            AddItemsToSlip();


            itemList = null;
            itemList = new List<NSProductTransaction>();
            var discounts = Application.Current.Properties["IDFS"] as List<npDiscountType>;

            var index = 0;


            var andStr = "";
            var wh = ParamHelper.GetStringParameterValue("P0993");

            var pf = ParamHelper.GetBoolParameterValue("P0947");

            if (filterObject != null)
            {
                if (filterObject.ProductFilterType == enumProductFilterType.Favorites || filterObject.ProductFilterType == enumProductFilterType.Items || filterObject.ProductFilterType == enumProductFilterType.Problematic)
                {
                    andStr = "";
                }
            }

            // The reader is disposed when the loop ends, including when it leaves early at the
            // 100-row limit.
            using (var rd = AppVALVIVIO.dbService.database.CreateQuery(selectCmd + sortStr2 + andStr))
            {
                while (rd.Read())
                {

                    NSProductTransaction it = null;
                    // Every slip line for this product is listed before any new row. Each one
                    // keeps its IsInSlip flag, so AddItemsToSlipSilent can later update it or
                    // remove it.
                    var _poid = (int)rd.GetValueInt32(0);
                    //slip içerisinde var ise önce onları ekleyelim.
                    var _itm = slip.Items.FindAll(delegate (NSProductTransaction x) { return x.Product == _poid; });
                    var _addNew = true;
                    var _p1900a = true;
                    if (filterObject != null)
                    {
                        // Under the Items and Problematic filters, only existing slip lines are
                        // shown, and no new rows are created for products.
                        if (filterObject.ProductFilterType == enumProductFilterType.Items || filterObject.ProductFilterType == enumProductFilterType.Problematic)
                        {
                            _p1900a = false;
                        }

                    }

                    if (_itm != null)
                    {
                        // _addNew is set false on every pass and set back to true only when the
                        // line just listed is a free line. The last listed line therefore decides
                        // whether a blank row follows. Under Problematic, only lines with
                        // HasProblem are listed, and a free problematic line turns new rows back
                        // on.
                        foreach (var _prt in _itm)
                        {
                            _addNew = false;
                            var _hasproblem = true;
                            if (filterObject != null)
                            {
                                if (filterObject.ProductFilterType == enumProductFilterType.Problematic)
                                {

                                    _hasproblem = _prt.HasProblem;
                                }
                            }

                            if (_hasproblem == true)
                            {

                                _prt.Index = index;
                                _prt.IsInSlip = true;
                                itemList.Add(_prt);
                                index++;

                                if (_prt.IsFree == true)
                                {
                                    _p1900a = true;
                                    _addNew = true;
                                }
                            }


                        }
                    }

                    if (_p1900a == true)
                    {
                        if (_addNew == true)
                        {
                            string dispatchQuantityString = null;
                            double whamnt = 0;
                            // Column 8 is the warehouse balance. When the product has no balance
                            // row, the null value converts to 0.
                            whamnt = Convert.ToDouble(rd.GetValueDouble(8));

                            bool add = true;
                            string dispitem = null;
                            List<NSProductTransaction> newInfo = new List<NSProductTransaction>();




                            // Proposal matching applies only to sales dispatch, invoice, return
                            // and exchange slips. For all other slip types, add stays true until
                            // the checks after this block.
                            if (slip.Type == enumSlipType.SalesDispatch ||
                            slip.Type == enumSlipType.SalesInvoice ||
                            slip.Type == enumSlipType.SalesReturnDispatch ||
                            slip.Type == enumSlipType.SalesReturnInvoice || 
                            slip.Type == enumSlipType.OneToOneExchange)
                            {
                                bool _hasAdd = false;
                                if (_defProposalItems != null && _defProposalItems.Count > 0)
                                {
                                    _hasAdd = true;
                                    // Under the PriceList filter, a product already in the slip
                                    // takes its dispatch text from the first matching proposal
                                    // entry, shown as "slip Quantity2 / proposal quantity". A
                                    // product not in the slip is listed once for each matching
                                    // proposal entry, with "0 / quantity".
                                    if (filterObject.ProductFilterType == enumProductFilterType.PriceList)
                                    {
                                        var _itm1 = slip.Items.Find(delegate (NSProductTransaction x) { return x.Product == _poid; });
                                        if (_itm1 != null)
                                        {


                                            foreach (var itm in _defProposalItems)
                                            {
                                                if (itm.Product == _poid)
                                                {





                                                    newInfo.Add(new NSProductTransaction(discounts) { Product = _poid, DispatchItem = itm.Oid, DispatchItemQuantityString = _itm1.Quantity2 + " / " + itm.Quantity });
                                                    dispitem = itm.Oid;
                                                    dispatchQuantityString = _itm1.Quantity2 + " / " + itm.Quantity;


                                                    break;
                                                }
                                            }
                                            add = true;

                                        }
                                        else
                                        {
                                            add = false;
                                        }




                                        if (add == false)
                                        {
                                            foreach (var itm in _defProposalItems)
                                            {
                                                if (itm.Product == _poid)
                                                {
                                                    newInfo.Add(new NSProductTransaction(discounts) { Product = _poid, DispatchItem = itm.Oid, DispatchItemQuantityString = "0 / " + itm.Quantity });
                                                    dispitem = itm.Oid;
                                                    dispatchQuantityString = "0 / " + itm.Quantity;
                                                    add = true;
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {


                                        // Under other filters, a product in the slip collects
                                        // every matching proposal entry into newInfo. A product
                                        // not in the slip is not listed at all.
                                        var _itm1 = slip.Items.Find(delegate (NSProductTransaction x) { return x.Product == _poid; });
                                        if (_itm1 != null)
                                        {



                                            foreach (var itm in _defProposalItems)
                                            {
                                                if (itm.Product == _poid)
                                                {



                                                    newInfo.Add(new NSProductTransaction(discounts) { Product = _poid, DispatchItem = itm.Oid, DispatchItemQuantityString = _itm1.Quantity2 + " / " + itm.Quantity });
                                                    dispitem = itm.Oid;
                                                    dispatchQuantityString = _itm1.Quantity2 + " / " + itm.Quantity;
                                                }
                                            }
                                            add = true;

                                        }
                                        else
                                        {
                                            add = false;
                                        }





                                    }





                                }


                                // "P1181" lists the product whatever the proposal result. Without
                                // proposals, the balance in the "WHAMNT" list replaces the query
                                // balance, and a balance of zero or less hides the product.
                                var _p1181 = ParamHelper.GetBoolParameterValue("P1181");
                                if (_p1181 == true)
                                {
                                    add = true;
                                }
                                else if (_hasAdd == false)
                                {
                                    add = true;

                                    var whItm = (Application.Current.Properties["WHAMNT"] as List<tProductBalance>).Find(delegate (tProductBalance x) { return x.Product == _poid; });

                                    if (whItm != null)
                                    {
                                        whamnt = whItm.Balance;
                                        if (whItm.Balance <= 0)
                                        {
                                            add = false;
                                        }
                                    }



                                }


                            }


                            // Return slips list the product even after a zero balance or a missed
                            // proposal.
                            if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
                            {
                                add = true;
                            }

                            // The only-stock filter tests the final balance. That balance is the
                            // "WHAMNT" figure when one was found.
                            if (filterObject != null && filterObject.IsOnlyStock == true && whamnt <= 0)
                            {
                                add = false;
                            }

                            // When "PROPOSAL_ITEMS" is set, presence in that list alone decides
                            // whether the row is listed, overriding every check above.
                            if ((Application.Current.Properties["PROPOSAL_ITEMS"] != null))
                            {
                                var _itm1 = (Application.Current.Properties["PROPOSAL_ITEMS"] as List<raProductTransaction>).Find(delegate (raProductTransaction x) { return x.Product == _poid; });
                                add = _itm1 != null;
                            }


                            if (add == true)
                            {
                                // Column 11 is the appearance-list priority, or 0 from the default
                                // columns.
                                int _priority = Convert.ToInt32(rd.GetValueInt32(11));


                                // More than one proposal entry yields one row per entry, each with
                                // its own dispatch item and quantity text. The row limit is
                                // checked only after the whole batch is added.
                                if (newInfo.Count > 1)
                                {
                                    foreach (var detail in newInfo)
                                    {
                                        var newNspt = new NSProductTransaction(discounts) { Index = index, Product = _poid, Code = rd.GetValueString(1), Name = rd.GetValueString(2).ToUpper(), VAT = Convert.ToDouble(rd.GetValueDouble(3).Value), sSalesUnit = (int)rd.GetValueInt32(4), sPriceUnit = (int)rd.GetValueInt32(5), eSalesUnit = rd.GetValueInt32(6), ePriceUnit = rd.GetValueInt32(7), TotalBalance = whamnt, AddGrp1 = rd.GetValueInt32(9), AddGrp2 = rd.GetValueInt32(10), Priority = _priority, BackColor = rd.GetValueString(12), ForeColor = rd.GetValueString(13), IsSerial = rd.GetValueBool(14).Value, HasDispatchItem = _defProposalItems != null, DispatchItemQuantityString = detail.DispatchItemQuantityString, DispatchItem = detail.DispatchItem };

                                        it = newNspt;

                                        // With "P0947" set, a non-null alternative name from the
                                        // company extra record replaces the uppercased product
                                        // name as it is stored.
                                        if (pf == true && rd.GetValueString(15) != null)
                                        {
                                            it.Name = rd.GetValueString(15);
                                        }

                                        // Missing company-extra units fall back to the product's
                                        // own sales and price units, so unit lookup always has an
                                        // OID to match.
                                        if (it.eSalesUnit == null)
                                        {
                                            it.eSalesUnit = it.sSalesUnit;
                                        }
                                        if (it.ePriceUnit == null)
                                        {
                                            it.ePriceUnit = it.sPriceUnit;
                                        }

                                        if (it.IsSerial == true)
                                        {
                                            it.FillSerialCount(defWhOid.OID);
                                        }


                                        if (prdMdwOrder > 1)
                                        {
                                            it.Priority = rd.GetValueInt32(16).Value;
                                        }

                                        it.FillUnits();
                                        // The selected unit is the one whose OID equals the sales
                                        // unit. When none matches, Unit becomes null, because Find
                                        // returns null.
                                        it.Unit = it.Units.Find(delegate (NSProductUnit v) { return v.OID == it.eSalesUnit; });


                                        // For sales orders, "P0993" values "02", "03" and "04"
                                        // select the first, second and third unit of the list. The
                                        // second and third are used only when that many units
                                        // exist.
                                        if (slip.Type == enumSlipType.SalesOrder)
                                        {
                                            if (!string.IsNullOrEmpty(wh))
                                            {

                                                if (wh == "02")
                                                {
                                                    it.Unit = it.Units[0];
                                                }
                                                else if (wh == "03")
                                                {
                                                    if (it.Units.Count > 1)
                                                    {

                                                        it.Unit = it.Units[1];
                                                    }
                                                }
                                                else if (wh == "04")
                                                {
                                                    if (it.Units.Count > 2)
                                                    {
                                                        it.Unit = it.Units[2];
                                                    }
                                                }
                                            }



                                        }


                                        itemList.Add(it);
                                        index++;

                                    }

                                    if (itemList.Count == 100)
                                    {
                                        break;
                                    }

                                    continue;
                                }




                                // With zero or one proposal entry, a single row is built. It
                                // carries the dispatch item and quantity text from the last entry
                                // matched above, or null.
                                var _it = new NSProductTransaction(discounts) { Index = index, Product = _poid, Code = rd.GetValueString(1), Name = rd.GetValueString(2).ToUpper(), VAT = Convert.ToDouble(rd.GetValueDouble(3).Value), sSalesUnit = (int)rd.GetValueInt32(4), sPriceUnit = (int)rd.GetValueInt32(5), eSalesUnit = rd.GetValueInt32(6), ePriceUnit = rd.GetValueInt32(7), TotalBalance = whamnt, AddGrp1 = rd.GetValueInt32(9), AddGrp2 = rd.GetValueInt32(10), Priority = _priority, BackColor = rd.GetValueString(12), ForeColor = rd.GetValueString(13), IsSerial = rd.GetValueBool(14).Value, HasDispatchItem = _defProposalItems != null, DispatchItemQuantityString = dispatchQuantityString, DispatchItem = dispitem };

                                it = _it;

                                if (pf == true && rd.GetValueString(15) != null)
                                {
                                    it.Name = rd.GetValueString(15);
                                }

                                if (it.eSalesUnit == null)
                                {
                                    it.eSalesUnit = it.sSalesUnit;
                                }
                                if (it.ePriceUnit == null)
                                {
                                    it.ePriceUnit = it.sPriceUnit;
                                }

                                if (it.IsSerial == true)
                                {
                                    it.FillSerialCount(defWhOid.OID);
                                }


                                if (prdMdwOrder > 1)
                                {
                                    it.Priority = rd.GetValueInt32(16).Value;
                                }

                                it.FillUnits();
                                it.Unit = it.Units.Find(delegate (NSProductUnit v) { return v.OID == it.eSalesUnit; });


                                if (slip.Type == enumSlipType.SalesOrder)
                                {
                                    if (!string.IsNullOrEmpty(wh))
                                    {

                                        if (wh == "02")
                                        {
                                            it.Unit = it.Units[0];
                                        }
                                        else if (wh == "03")
                                        {
                                            if (it.Units.Count > 1)
                                            {

                                                it.Unit = it.Units[1];
                                            }
                                        }
                                        else if (wh == "04")
                                        {
                                            if (it.Units.Count > 2)
                                            {
                                                it.Unit = it.Units[2];
                                            }
                                        }
                                    }



                                }


                                itemList.Add(it);
                                index++;


                                // Reading stops once 100 rows are listed. The count includes
                                // existing slip lines.
                                if (itemList.Count == 100)
                                {
                                    break;
                                }


                            }

                        }


                    }

                }
            }

            // New rows are priced on a temporary slip that copies the real slip's account,
            // dispatch account, special and project codes, VAT mode and due day. The real slip is
            // not touched.
            var pslp = new NSProductSlip(slip.Type);
            pslp.CurrAcc = slip.CurrAcc;
            pslp.DispatchCurrAcc = slip.DispatchCurrAcc;
            pslp.SpecCode1 = slip.SpecCode1;
            pslp.SpecCode2 = slip.SpecCode2;
            pslp.ProjectCode = slip.ProjectCode;
            pslp.IsVATIncluded = slip.IsVATIncluded;
            pslp.DueDay = slip.DueDay;

            var chng = false;

            foreach (var item in itemList)
            {
                    if (item.IsInSlip == false)
                    {
                        // A row with quantity 0 is priced as one unit. The temporary slip holds
                        // the same row objects as itemList, so the calculations land on the listed
                        // rows.
                        if (item.Quantity == 0)
                        {
                            item.Quantity = 1;
                        }
                        pslp.Items.Add(item);
                        chng = true;
                    }


            }
            if (chng == true)
            {
                pslp.CalculateDiscounts(true, true);
                pslp.CalculateSlipTotals(true);

                // Rows are put back to 0 after the calculation. Any row whose quantity was already
                // 1 is also set to 0.
                foreach (var item in pslp.Items)
                {
                    if (item.Quantity == 1)
                    {
                        item.Quantity = 0;
                    }
                }
            }

            pslp = null;
        }

        /// <summary>
        /// Returns true when any line was added or removed. An in-slip line set to zero or less is
        /// removed. A new line with a positive quantity is added after its free quantity is split
        /// off. A new line with only a free quantity adds just the free line. Totals are
        /// recalculated whenever itemList is not null, even when nothing changed.
        /// </summary>
        public bool AddItemsToSlipSilent()
        {
            if (this.itemList == null)
            {
                return false;
            }
            bool slipChanged = false;
            // Null entries in the list are skipped.
            foreach (NSProductTransaction _it in this.itemList)
            {
                if (_it != null)
                {
                    if (_it.IsInSlip)
                    {
                        if (_it.Quantity <= 0)
                        {
                            slip.Items.Remove(_it);
                            slipChanged = true;
                        }
                    }
                    else if (_it.Quantity > 0)
                    {
                        _it.IsInSlip = true;
                        if (_it.QuantityFree > 0)
                        {
                            // The free line is added before the paid line, so it comes first in
                            // slip.Items. For example, quantity 5 with 1 free adds a free line of
                            // 1, then the line of 5.
                            AddFreeItem(_it);
                        }
                        slip.Items.Add(_it);
                        slipChanged = true;
                    }
                    else if (_it.QuantityFree > 0)
                    {
                        AddFreeItem(_it);
                        slipChanged = true;
                    }
                }
            }

            if (slipChanged)
            {
                // The filter object is marked changed only when the slip itself changed.
                this.filterObject.IsChanged = true;
            }
            slip.CalculateSlipTotals(true);
            return slipChanged;
        }

        // The free quantity of a line goes into the slip as a line of its own, without discounts.
        private void AddFreeItem(NSProductTransaction _it)
        {
            // When no transaction is returned for the product, nothing is added, but the free
            // quantity is still cleared. A later save cannot add it twice.
            NSProductTransaction _f = AppVALVIVIO.odService.AddProductTransaction(_it.Product);
            if (_f != null)
            {
                _f.Quantity = _it.QuantityFree;
                // All eight discount fields are cleared, so the free line carries no discount.
                _f.Dis1 = _f.Dis2 = _f.Dis3 = _f.Dis4 = _f.Dis5 = _f.Dis6 = _f.Dis7 = _f.Dis8 = 0;
                _f.IsFree = true;
                _f.IsInSlip = true;
                slip.Items.Add(_f);
            }
            // Clearing the free quantity stops the same free amount from being added again on a
            // later pass.
            _it.QuantityFree = 0;
        }

        private void AddItemsToSlip()
        {
            // Wraps the silent version and discards its result.
            AddItemsToSlipSilent();
        }

        private string GetSearchSqlText()
        {
            // The search text is uppercased and its Turkish capitals are folded to ASCII, to match
            // the folded product name. Single quotes are doubled so the text stays inside the
            // quoted LIKE patterns. This is called only after the empty-text check.
            return searchBar.Text.ToUpper().Replace("İ", "I").Replace("Ş", "S").Replace("Ğ", "G").
                 Replace("Ç", "C").Replace("Ü", "U").Replace("Ö", "O").Replace("'", "''");
        }

        #endregion
    }
}
