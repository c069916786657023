/*
 * Rebuilds the product picker list for the current slip, reading and writing shared state in
 * Application.Current.Properties: WMS document lines, the product filter model, warehouse
 * balances, customer product lists and the active company. Warehouse totals are fetched first and
 * stored under WHAMNT, then read back for each row. A single SQL query is assembled from the sort
 * choice, the customer lists, the filter object and the search text. Each row read is merged with
 * the slip's existing lines into itemList. New catalogue rows are then placed in a temporary slip
 * so discounts can be calculated over them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using TK.CustomMap;
using teltaRia.Core.Helpers;
using mobileNSCoreLib;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Db;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using DLToolkit.Forms.Controls;
using Xamarin.Essentials;
 using Rg.Plugins.Popup.Extensions;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using SlideOverKit;
using ZXing;
using System.Net.Http;
using System.Web;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;

namespace teltaRia.Pages {
	public partial class pgWMSSlipItems : SlideOverKit.MenuContainerPage, INSPage
    {

        /// <summary>
        /// Returns nothing. Its effects are the new itemList, the WHAMNT entry and the slip's
        /// AllowNegativeWH flag.
        /// </summary>
        private async Task PopulateListAsync()
        {
			
			// While the page reports busy the method returns at once, and itemList keeps its
			// previous contents.
			if (IsBusy)
				return;

            // The one-millisecond delay with ConfigureAwait(false) makes the method yield. The
            // rest of the method, including the database query, may then continue on a thread-pool
            // thread rather than the caller's context.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

		


            var _isDebug = AppVALVIVIO.IsDebugMode;

            List<raProductTransaction> _forwms = null;

            // A non-null _forwms switches the method into WMS mode. There is no row limit,
            // membership in this list decides visibility, and quantity texts are built against its
            // lines.
            if (Xamarin.Forms.Application.Current.Properties["WMSOITMS"] != null)
            {
                _forwms = Xamarin.Forms.Application.Current.Properties["WMSOITMS"] as List<raProductTransaction>;
            }


            // Only sets the change flag on the shared product filter model; nothing here reads it.
            if (Xamarin.Forms.Application.Current.Properties["PRFL"] != null)
            {
                npProductFilter _mdl = Xamarin.Forms.Application.Current.Properties["PRFL"] as npProductFilter;
                _mdl.IsChanged = true;
            }

         

            List<tProductBalance> _whs = null;
            // For a warehouse transfer the balances come from Warehouse2, otherwise from
            // Warehouse. The same choice is made again for _whouse below.
            if (slip.Type != enumSlipType.WarehouseTransfer)
            {
                if (slip.Warehouse != null)
                {
                    _whs = AppVALVIVIO.odService.GetWarehouseTotalBalance(slip.Warehouse.Value);

                    // Negative stock is enabled per warehouse by a boolean parameter named "WH_"
                    // plus the warehouse id, e.g. "WH_7" for warehouse 7. When the chosen
                    // warehouse is null, AllowNegativeWH keeps whatever value the slip already
                    // had.
                    if (ParamHelper.GetBoolParameterValue("WH_" + Convert.ToString(slip.Warehouse)))
                    {
                        slip.AllowNegativeWH = true;
                    }
                    else
                    {
                        slip.AllowNegativeWH = false;
                    }
                }
            }
            else
            {
                if (slip.Warehouse2 != null)
                {
                    _whs = AppVALVIVIO.odService.GetWarehouseTotalBalance(slip.Warehouse2.Value);

                    if (ParamHelper.GetBoolParameterValue("WH_" + Convert.ToString(slip.Warehouse2)))
                    {
                        slip.AllowNegativeWH = true;
                    }
                    else
                    {
                        slip.AllowNegativeWH = false;
                    }
                }
            }



            // The balances are published under WHAMNT and read back inside the row loop. A null
            // here (no warehouse) makes sales and WMS candidate rows start out hidden in the
            // visibility checks.
            Xamarin.Forms.Application.Current.Properties["WHAMNT"] = _whs;

            string _pQ = "";
            // The default extra columns keep Priority, BackColor and ForeColor at reader positions
            // 11 to 13 even without an appearance list. This keeps the column indexes used when
            // building rows fixed: Priority reads 0 and both colors read null.
            string _aQ2 = " ,0 as Priority, null as BackColor, null as ForeColor ";
            string _aQ3 = "";
            string _sortStr = "";

            // Sorting by category uses only the category name and skips all customer product
            // lists. Otherwise those lists apply unless the filter type is Items.
            if (sortType == enumProductListSort.byCategory)
            {
                _sortStr = " order by cg.Name";
            }
            else
            {
                if (filterObject.ProductFilterType != enumProductFilterType.Items)
                {
                    if (Xamarin.Forms.Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                    {
                        // Include list: a product must belong to one of the listed PrdList records
                        // of Type 0, either for this company or for no company. The {0} in this
                        // text is not filled here; it becomes part of the format string of the
                        // main query and receives the company OID there.
                        _pQ = _pQ + " and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 0 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Xamarin.Forms.Application.Current.Properties["CurrAccInPrdList"].ToString() + ") ) ";
                    }
                    if (Xamarin.Forms.Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                    {
                        // Exclude list: a product appearing in any listed PrdList of Type 1 is
                        // dropped from the result.
                        _pQ = _pQ + " and NOT EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pld.Type = 1 and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID in (" + Xamarin.Forms.Application.Current.Properties["CurrAccOutPrdList"].ToString() + ") ) ";
                    }

                    if (!String.IsNullOrEmpty(Convert.ToString(Xamarin.Forms.Application.Current.Properties["CurrAccAppePrdList"])))
                    {
                        // Appearance list: Priority, BackColor and ForeColor come from the PrLP
                        // row of the first listed list (LIMIT 1) that contains the product.
                        // Products in none of these lists get null values, and a null Priority
                        // later becomes 0.
                        _aQ2 = ",(select apr.Priority from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Xamarin.Forms.Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as Priority, (select apr.BackColor from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Xamarin.Forms.Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as BackColor, (select apr.ForeColor from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Xamarin.Forms.Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)) as ForeColor ";
                        // Products are ordered by that priority, highest first, with null counted
                        // as 0. For example, priorities 5, null and 2 come out as 5, 2, null.
                        _sortStr = " order by ifnull((select apr.Priority from PrLP apr where apr.Product = p.OID and apr.PrdList = (select ap.PrdList from PrLP ap where ap.PrdList in (" + Xamarin.Forms.Application.Current.Properties["CurrAccAppePrdList"].ToString() + ") and ap.Product = p.OID LIMIT 1)),0) desc ";
                    }
                }
            }



            int _whouse = -1;

            // _whouse feeds both the WHBalance join and FillSerialCount. Calling .Value requires
            // the chosen warehouse to be set.
            if (slip.Type != enumSlipType.WarehouseTransfer)
            {
                _whouse = slip.Warehouse.Value;
            }
            else
            {
                _whouse = slip.Warehouse2.Value;
            }

            // Because this WHERE condition tests e.RecordStatus, products with no ProductExtra row
            // for the company are also excluded, since a null status is not 1. Purchase and sales
            // return slip types drop the condition, so inactive products are listed for them as
            // well.
            string _itemAndSerialsMustBeActive = " and (p.RecordStatus = 1 and e.RecordStatus = 1) ";
            if (slip.Type == enumSlipType.PurchaseReturnInvoice || slip.Type == enumSlipType.PurchaseReturnWaybill || slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice)
            {
                _itemAndSerialsMustBeActive = "  ";
            }

            int _warehouseoid = _whouse;

            string _selectedProducts = "";

            // Column positions are: 0 OID, 1 Code, 2 Name, 3 VAT, 4-5 product sales and price
            // unit, 6-7 company units, 8 warehouse amount, 9-10 additional groups, 11-13 priority
            // and colors, 14 serial flag. {0} receives the company OID and {1} the warehouse OID,
            // and whAmount is null when the product has no WHBalance row there.
            string _sqlText = String.Format("select p.OID, p.Code, p.Name, p.SalesVATRate, p.SalesUnit as sSalesUnit,p.PriceUnit as sPriceUnit,e.SalesUnit as eSalesUnit,e.PriceUnit as ePriceUnit, wb.Amount as whAmount, p.AddGrp1, p.AddGrp2 " + _aQ2 + ",p.SerialNoInventoryCheck  from Product p  left join ProductExtra e on (e.Product = p.OID and e.Company = {0} )  left join ProductCategory cg on (cg.OID = p.Category)  left join Warehouse w on (w.OID = {1} and w.Company = {0})  left join WHBalance wb on (wb.Product = p.OID and wb.Warehouse = w.OID and wb.Company = {0}) " + _aQ3 + " where (p.Company = {0} or p.Company is null) " + _itemAndSerialsMustBeActive + _selectedProducts + _pQ, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID, _warehouseoid);


            if (filterObject != null)
            {
                string _filterQ = "";

                // Only the deepest selected category level is used: Category3 wins over Category2,
                // which wins over Category. Membership is checked through ProdCatList.
                if (filterObject.Category3 != null)
                {
                    _filterQ = _filterQ + String.Format(" and p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", filterObject.Category3.OID);
                }
                else if (filterObject.Category2 != null)
                {
                    _filterQ = _filterQ + String.Format(" and p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", filterObject.Category2.OID);
                }
                else if (filterObject.Category != null)
                {
                    _filterQ = _filterQ + String.Format(" and  p.OID in (select Product from ProdCatList pc where pc.Category = {0}) ", filterObject.Category.OID);
                }


                // Alternative categories follow the same deepest-level-first rule, but through
                // ProdAltCatList and restricted to the active company.
                if (filterObject.AltCategory3 != null)
                {
                    _filterQ = _filterQ + String.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", filterObject.AltCategory3.OID, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                }
                else if (filterObject.AltCategory2 != null)
                {
                    _filterQ = _filterQ + String.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", filterObject.AltCategory2.OID, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                }
                else if (filterObject.AltCategory != null)
                {
                    _filterQ = _filterQ + String.Format(" and p.OID in (select Product from ProdAltCatList pc where pc.Category = {0} and pc.Company = {1}) ", filterObject.AltCategory.OID, (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                }

                if (filterObject.AddGroup1 != null)
                {
                    _filterQ = _filterQ + String.Format(" and p.AddGrp1 = {0} ", filterObject.AddGroup1.OID);
                }

                if (filterObject.AddGroup2 != null)
                {
                    _filterQ = _filterQ + String.Format(" and p.AddGrp2 = {0} ", filterObject.AddGroup2.OID);
                }


                if (filterObject.ListingCat != null)
                {
                    // The ListingCat OID is concatenated directly into the format text, while {0}
                    // still receives the company OID.
                    _filterQ = _filterQ + String.Format(" and EXISTS (select * from PrLP pl, PrdList pld where (pld.Company is null or pld.Company = {0}) and pl.PrdList = pld.OID and pl.Product = p.OID and pld.OID = " + filterObject.ListingCat.OID.ToString() + " ) ", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
                }


                // In Items and Problematic modes, every category, group and listing condition
                // gathered so far is discarded. The search and Favorites conditions below are
                // still appended.
                if (filterObject.ProductFilterType == enumProductFilterType.Items || filterObject.ProductFilterType == enumProductFilterType.Problematic)
                {
                    _filterQ = "";
                }


                if (!String.IsNullOrEmpty(searchBar.Text))
                {
                    // A product matches if any of four sources match: its name with Turkish
                    // letters mapped to ASCII and then upper-cased (e.g. 'Şeker' becomes 'SEKER'),
                    // its code, any of its barcodes in ProductBar, or any serial number in
                    // SRBalance. The same GetSearchSqlText() value fills every {0}.
                    _filterQ = _filterQ + String.Format(" and (UPPER((Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(Replace(p.Name, 'Ü', 'u'), 'ü', 'u'), 'Ğ', 'g'), 'ğ', 'g'), 'Ş', 's'), 'ş', 's'), 'ı', 'I'), 'İ', 'I'), 'Ö', 'o'), 'ö', 'o'), 'Ç', 'c'), 'ç', 'c'))) Like '%{0}%' or p.Code Like '%{0}%' or p.OID in (select br.Product from ProductBar br where br.Barcode Like '%{0}%' ) or p.OID in (select sr.Product from SRBalance sr where sr.SerialNo like '%{0}%')) ", GetSearchSqlText());
                }

                // Favorites limits the list to products on the last visit invoice of the dispatch
                // account when one is set, otherwise of the main account.
                if (filterObject.ProductFilterType == enumProductFilterType.Favorites)
                {
                    int _caoid = slip.CurrAcc.OID;

                    if (slip.DispatchCurrAcc != null)
                    {
                        _caoid = slip.DispatchCurrAcc.OID;
                    }

                    int _itemid = AppVALVIVIO.odService.GetLastVisitInvoiceID(_caoid); ;

                    _filterQ = _filterQ + String.Format(" and p.OID in (select itm.Product from InvoiceItem itm where itm.InvoiceID = {0})", _itemid);
                }

                if (!String.IsNullOrEmpty(_filterQ))
                {
                    _sqlText = _sqlText + _filterQ;
                }
            }


            AddItemsToSlip();

            // itemList is replaced rather than cleared, so any other holder of the old list keeps
            // the old entries.
            itemList = null;

            itemList = new List<NSProductTransaction>();

            // The discount types stored under IDFS are passed to the constructor of every new
            // catalogue row.
            List<npDiscountType> _idfstypes = Xamarin.Forms.Application.Current.Properties["IDFS"] as List<npDiscountType>;
            int _index = 0;

            // The default cap is 100 query rows. It is lifted in WMS mode and for Favorites, Items
            // and Problematic. The cap counts query rows, not list entries, since one row can add
            // several slip lines or none.
            string _lt = " LIMIT 100";
            if (_forwms != null)
            {
                _lt = "";
            }

            if (filterObject != null)
            {
                if (filterObject.ProductFilterType == enumProductFilterType.Favorites || filterObject.ProductFilterType == enumProductFilterType.Items || filterObject.ProductFilterType == enumProductFilterType.Problematic)
                {
                    _lt = "";
                }
            }

            using (var _rdr = AppVALVIVIO.dbService.database.CreateQuery(_sqlText + _sortStr + _lt))
            {
                    bool _dbg1 = AppVALVIVIO.IsDebugMode;
                while (_rdr.Read())
                {

                    NSProductTransaction _it = null;
                    int _poid = _rdr.GetValueInt32(0).Value;
                    // Collects every slip line already carrying this product; FindAll gives an
                    // empty list when there are none.
                    List<NSProductTransaction> _itemList = slip.Items.FindAll(x => x.Product == _poid);
                    // _hasItem decides whether a new catalogue row is built for the product. It
                    // starts true, any existing slip line clears it, and only a free line sets it
                    // again.
                    bool _hasItem = true;
                    bool _display = true;

                    if (filterObject != null)
                    {
                        // In Items and Problematic modes, only products on the WMS list can get a
                        // new row, and none can when there is no WMS list.
                        if (filterObject.ProductFilterType == enumProductFilterType.Items || filterObject.ProductFilterType == enumProductFilterType.Problematic)
                        {
                            if (_forwms != null)
                            {
                                if (_forwms.Find(x => x.Product == _poid) != null)
                                {
                                    _display = true;
                                }
                                else
                                {
                                    _display = false;
                                }
                            }
                            else
                            {
                                _display = false;
                            }
                        }
                    }


                    if (_itemList != null)
                    {
                        // Existing slip lines are added whatever _display says. They are marked
                        // IsInSlip and numbered with the same running _index as new rows.
                        foreach (NSProductTransaction _ioItem in _itemList)
                        {
                            _hasItem = false;

                            bool _addIt = true;

                            if (filterObject != null)
                            {
                                // In Problematic mode only slip lines with HasProblem are kept.
                                if (filterObject.ProductFilterType == enumProductFilterType.Problematic)
                                {
                                    _addIt = _ioItem.HasProblem;
                                }
                            }


                            if (_addIt == true)
                            {
                                _ioItem.Index = _index;
                                _ioItem.IsInSlip = true;
                                itemList.Add(_ioItem);
                                _index++;

                                // A free line re-enables a new row. A product with one paid line
                                // shows just that line, while a product with a free line shows the
                                // free line plus a fresh row.
                                if (_ioItem.IsFree)
                                {
                                    _display = true;
                                    _hasItem = true;
                                }



                            }
                        }
                    }





                    if (_display)
                    {
                        if (_hasItem)
                        {
                            string _dispatchItemQString = null;
                            // The balance starts from the whAmount column, or 0 when it is null.
                            double _balance = _rdr.GetValueDouble(8) ?? 0;
                            bool _disp = true;

                            //Check Warehouse total usage balance
                            if (slip.Type == enumSlipType.SalesDispatch || slip.Type == enumSlipType.SalesInvoice || slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice || slip.IsWMS)
                            {
                                List<tProductBalance> _whbs = Xamarin.Forms.Application.Current.Properties["WHAMNT"] as List<tProductBalance>;

                                if (_whbs != null)
                                {
                                    tProductBalance _whb = _whbs.Find(x => x.Product == _poid);

                                    if (_whb != null)
                                    {
                                        _balance = _whb.Balance;

                                        if (_whb.Balance <= 0)
                                        {
                                            _disp = false;
                                        }
                                    }

                                }
                                else
                                {
                                    _disp = false;
                                }

                            }

                            // Allowed negative stock always shows the row; otherwise incoming slip
                            // types always show it. These overrides run before IsOnlyStock, so
                            // that filter still hides a balance of, say, -3 on a warehouse where
                            // negative stock is allowed.
                            if (slip.AllowNegativeWH == true)
                            {
                                _disp = true;
                            }
                            else
                            {
                                if (slip.Type == enumSlipType.SalesReturnDispatch || slip.Type == enumSlipType.SalesReturnInvoice || slip.Type == enumSlipType.WarehouseReceive
                                  || slip.Type == enumSlipType.PurchaseInvoice || slip.Type == enumSlipType.PurchaseWaybill || slip.Type == enumSlipType.HotSaleLoadingRequest)
                                {
                                    _disp = true;
                                }
                            }
                            string _dispatchitem = null;

                            if (filterObject != null)
                            {
                                if (filterObject.IsOnlyStock == true)
                                {
                                    if (_balance <= 0)
                                    {
                                        _disp = false;
                                    }
                                }
                            }

                            // In WMS mode, membership in the WMS list replaces every earlier
                            // visibility decision, IsOnlyStock included.
                            if (_forwms != null)
                            {
                                _disp = _forwms.Find(x => x.Product == _poid) != null;

                                if (_disp == true)
                                {
                                    if (_forwms != null && _forwms.Count > 0)
                                    {

                                        if (filterObject.ProductFilterType == enumProductFilterType.All)
                                        {
                                            // A slip line can be found here only when the product
                                            // has a free line, because otherwise _hasItem would be
                                            // false. The first slip line supplies Quantity2 and
                                            // the unit that converts the WMS quantity: Quantity2
                                            // 3, WMS quantity 24, numerator 1 and denominator 12
                                            // give "3 / 2".
                                            NSProductTransaction _sit= slip.Items.Find(x => x.Product == _poid);

                                            if(_sit != null)
                                            {
                                                foreach (raProductTransaction _dit in _forwms)
                                                {
                                                    if (_dit.Product == _poid)
                                                    {
                                                        _dispatchItemQString = _sit.Quantity2.ToString() + " / " + ((_dit.Quantity * _sit.Unit.Numerator) / _sit.Unit.Denominator).ToString() ;
                                                        break;
                                                    }
                                                }

                                                _disp = true;
                                            }
                                            else
                                            {
                                                _disp = false;
                                            }

                                            // Without a slip line, the first matching WMS line's
                                            // own unit converts its quantity and the counted part
                                            // shows as 0. DispatchItem then holds that line's Oid,
                                            // so its unit can be chosen for the row below.
                                            if (_disp == false)
                                            {
                                                    foreach (raProductTransaction _wmsItem in _forwms)
                                                    {
                                                        if (_wmsItem.Product == _poid)
                                                        {
                                                        NSProductUnit _uDit = AppVALVIVIO.odService.GetProductUnit(_wmsItem.Unit);
                                                            _dispatchItemQString = "0 / " + ((_wmsItem.Quantity * _uDit.Numerator) / _uDit.Denominator).ToString();
                                                        _dispatchitem = _wmsItem.Oid;
                                                        _disp = true;
                                                        break;
                                                        }
                                                    }
                                            }

                                            
                                        }
                                        else
                                        {
                                            // In filter modes other than All, a row shows only
                                            // when the slip already has a line for the product.
                                            // The last matching WMS line sets the text, converted
                                            // with the slip line's unit.
                                            NSProductTransaction _dit = slip.Items.Find(x => x.Product == _poid);
                                            if (_dit != null)
                                            {
                                                foreach (raProductTransaction _sit in _forwms)
                                                {
                                                    if (_sit.Product == _poid)
                                                    {
                                                        NSProductUnit _uSit = AppVALVIVIO.odService.GetProductUnit(_sit.Unit);
                                                        _dispatchItemQString = _dit.Quantity2.ToString() + " / " + ((_sit.Quantity * _dit.Unit.Numerator) / _dit.Unit.Denominator).ToString();
                                                    }
                                                }

                                                _disp = true;
                                            }
                                            else
                                            {
                                                _disp = false;
                                            }
                                        }


                                    }
                                }
                            }





                            if (_disp == true)
                            {
                                // The priority column may be null, for example when an appearance
                                // list exists but has no entry for this product; null becomes 0
                                // below.
                                int? _prio = _rdr.GetValueInt32(11);

                                // Reader positions follow the select list of the main query, and
                                // Index continues the numbering shared with slip lines.
                                // HasDispatchItem is true for every row in WMS mode, even when no
                                // quantity text was built.
                                _it = new NSProductTransaction(_idfstypes)
                                {
                                    Index = _index,
                                    Product = _rdr.GetValueInt32(0).Value,
                                    Code = _rdr.GetValueString(1),
                                    Name = _rdr.GetValueString(2).ToUpper(),
                                    VAT = _rdr.GetValueDouble(3).Value,

                                    sSalesUnit = _rdr.GetValueInt32(4).Value,
                                    sPriceUnit = _rdr.GetValueInt32(5).Value,
                                    eSalesUnit = _rdr.GetValueInt32(6),
                                    ePriceUnit = _rdr.GetValueInt32(7),
                                    TotalBalance = _balance,
                                    AddGrp1 = _rdr.GetValueInt32(9),
                                    AddGrp2 = _rdr.GetValueInt32(10),
                                    Priority = _prio == null ? 0 : _prio.Value,
                                    BackColor = _rdr.GetValueString(12),
                                    ForeColor = _rdr.GetValueString(13),
                                    IsSerial = _rdr.GetValueBool(14).Value,

                                    HasDispatchItem = _forwms != null,
                                    DispatchItemQuantityString = _dispatchItemQString,
                                    DispatchItem = _dispatchitem

                                };

                                // Company-specific sales and price units fall back to the
                                // product's own units when ProductExtra gives none.
                                if (_it.eSalesUnit == null)
                                {
                                    _it.eSalesUnit = _it.sSalesUnit;
                                }

                                if (_it.ePriceUnit == null)
                                {
                                    _it.ePriceUnit = _it.sPriceUnit;
                                }

                                // Serial-tracked products get their serial count for the warehouse
                                // chosen above.
                                if (_it.IsSerial == true)
                                {
                                    _it.FillSerialCount(_whouse);
                                }

                                // FillUnits must run before the unit lookups below, which search
                                // _it.Units.
                                _it.FillUnits();

                                // A row tied to a WMS line starts in that line's unit, and any
                                // other row starts in the effective sales unit. Find leaves Unit
                                // null when no unit matches.
                                if (!String.IsNullOrEmpty(_dispatchitem))
                                {
                                    raProductTransaction _di = _forwms.Find(x => x.Oid == _dispatchitem);

                                    if(_di != null)
                                    {
                                        _it.Unit = _it.Units.Find( v => v.OID == _di.Unit);
                                    }
                                }
                            else
                                {
                                _it.Unit = _it.Units.Find(v => v.OID == _it.eSalesUnit);

                            }





                            itemList.Add(_it);
                                _index++;

                            }
                        }
                    }


                }
            }


            // A scratch slip of the same type receives the current slip's account, dispatch
            // account, special codes, project, VAT inclusion and due day.
            NSProductSlip _slp = new NSProductSlip(slip.Type);
            _slp.CurrAcc = slip.CurrAcc;
            _slp.DispatchCurrAcc = slip.DispatchCurrAcc;
            _slp.SpecCode1 = slip.SpecCode1;
            _slp.SpecCode2 = slip.SpecCode2;
            _slp.ProjectCode = slip.ProjectCode;
            _slp.IsVATIncluded = slip.IsVATIncluded;
            _slp.DueDay = slip.DueDay;

            bool _addCalcInt = false;

            // Only new catalogue rows go into the scratch slip; lines already in the real slip
            // stay out.
            foreach (NSProductTransaction _item in itemList)
            {
                if (!_item.IsInSlip)
                {
                    _slp.Items.Add(_item);
                   _addCalcInt = true;
                }
                
            }

            // CalculateDiscounts(true) runs only when at least one new row was added.
            if (_addCalcInt)
            {
                _slp.CalculateDiscounts(true);
            }
           

            // The scratch slip is dropped, so only effects left on the row objects themselves
            // remain visible through itemList.
            _slp = null;
        }
    }
}
