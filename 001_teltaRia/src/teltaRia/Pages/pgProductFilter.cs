/*
 * Builds a product filter panel that lets the user narrow a product list by a three-level category
 * tree, a three-level alternative category tree, two additional product groups, an optional
 * listing category, a list mode and a stock-only switch. The chosen values live in one
 * npProductFilter kept in Application.Current.Properties under "PRFL", so other code reading that
 * key sees every change as it is made. The constructor loads or creates that filter and calls
 * ConstructUI, which builds the controls, starts PopulateCategories to read the option lists from
 * the local database and then wires the click handlers. Each picker handler shows an action sheet
 * of the loaded options, writes the choice into the shared filter and calls RiseFilterChangeEvent,
 * which marks the filter changed and raises OnFilterChanged for the host.
 */
using Acr.UserDialogs;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class pgProductFilter : ContentView
    {
        /// <summary>
        /// Picker buttons, remove buttons and row layouts for the three category levels; the level
        /// 2 and 3 rows stay hidden until the level above has a selection.
        /// </summary>
        Button pkCategory;
        Button pkCategory2;
        Button pkCategory3;
        Button btCatRemove;
        Button btCat2Remove;
        Button btCat3Remove;
        StackLayout stackCat;
        StackLayout stackCat2;
        StackLayout stackCat3;
        /// <summary>
        /// The same three-level set of controls, used for the alternative category tree.
        /// </summary>
        Button pkAltCategory;
        Button pkAltCategory2;
        Button pkAltCategory3;
        Button btAltCatRemove;
        Button btAltCat2Remove;
        Button btAltCat3Remove;
        StackLayout stackAltCat;
        StackLayout stackAltCat2;
        StackLayout stackAltCat3;
        /// <summary>
        /// One picker and one remove button for each of the two additional product groups, which
        /// are flat lists with no levels.
        /// </summary>
        Button pkAddGroup1;
        Button btAddGroup1Remove;
        Button pkAddGroup2;
        Button btAddGroup2Remove;

        /// <summary>
        /// Mode buttons act as a single choice: the selected one carries entryButtonSelected and
        /// the rest carry entryButton.
        /// </summary>
        Button btnAllProducts;
        Button btnItems;
        Button btnFavorite;
        Button btnProblemRows;
        Switch swWarehouse;
        Label lblcat;
        Label lblacat;
        /// <summary>
        /// Option lists filled by PopulateCategories on a worker thread and read later by the
        /// picker handlers; categories and altCategories hold only root nodes, with deeper levels
        /// reached through each node's Children.
        /// </summary>
        List<npCategory> categories = new List<npCategory>();
        List<npCategory> altCategories = new List<npCategory>();
        List<npIDName> addGrps1 = new List<npIDName>();
        List<npIDName> addGrps2 = new List<npIDName>();
        /// <summary>
        /// The same object as Application.Current.Properties["PRFL"]; every handler writes straight
        /// into it.
        /// </summary>
        npProductFilter filterObject;
        /// <summary>
        /// Shared by the mode buttons and the pickers, so swapping a button's Style between these
        /// two is what shows or clears the selected look.
        /// </summary>
        Style entryButton;
        Style entryButtonSelected;

        /// <summary>
        /// Raised through RiseFilterChangeEvent with a null sender and null event args.
        /// </summary>
        public event EventHandler OnFilterChanged;
        /// <summary>
        /// Controls and options for the listing category; the whole block stays hidden unless
        /// PopulateCategories finds at least one entry.
        /// </summary>
        Button pkListingCat;
        Button btListingCatRemove;
        StackLayout stackListCat;
        List<npIDName> listcat = new List<npIDName>();
        /// <summary>
        /// Longest name shown on a picker button; a 30-character name is cut to its first 25
        /// characters, while the filter still stores the full item.
        /// </summary>
        private int _maxstrlen = 25;

        /// <summary>
        /// Reuses a filter already stored under "PRFL" so selections carry over when the panel is
        /// built again; otherwise it starts a new filter in AllProducts mode.
        /// </summary>
        public pgProductFilter()
        {
            // The "as" cast gives null for a missing value or a value of another type, and both
            // cases fall through to a new filter.
            filterObject = Application.Current.Properties["PRFL"] as npProductFilter;
            if (filterObject == null)
            {
                filterObject = new npProductFilter()
                {
                    ProductFilterType = enumProductFilterType.AllProducts
                };
            }
            // Written back so a newly created filter becomes the shared instance other code reads
            // from the same key.
            Application.Current.Properties["PRFL"] = filterObject;
            ConstructUI();
        }

        /// <summary>
        /// Keeps only digits, commas and hyphens so an id list can be pasted into an SQL "in (...)"
        /// clause; for example "12, 34;x" becomes "12,34". Because braces are removed too, the
        /// result cannot add placeholders to the string.Format calls that use it.
        /// </summary>
        private static string SafeIdList(string value)
        {
            return new string(value.Where(ch => char.IsDigit(ch) || ch == ',' || ch == '-').ToArray());
        }

        /// <summary>
        /// Runs five queries one after another on a new task: category tree, alternative category
        /// tree, group 1, group 2 and listing categories. It then switches the visibility of the
        /// related rows on the UI thread. The returned task is already started.
        /// </summary>
        private Task PopulateCategories()
        {
            Task t = new Task(() =>
            {
                string strSQL = "";
                try
                {
                    // Only categories is cleared here; the other four lists are only appended to.
                    categories.Clear();
                    //sadece filter'a gore surguler
                    var strList = "";
                    // The include list (Type 0 lists) and the exclude list (Type 1 lists) for the
                    // current account limit the categories to those linked to at least one allowed
                    // product. Each clause is added only when its property is not an empty string.
                    if (Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                    {
                        // The "{0}" inside this fragment is not filled here; it becomes part of
                        // the format string below and receives the company OID together with the
                        // main query's own placeholder.
                        strList += " and pcat.Product in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 0 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccInPrdList"].ToString()) + ") ) ";
                    }
                    if (Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                    {
                        strList += " and pcat.Product not in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 1 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccOutPrdList"].ToString()) + ") ) ";
                    }
                    // Company-wide rows (Company is null) and rows of the active company are both
                    // accepted. Sorting by ParentCategory lets most parents be read before their
                    // children, but children whose parent has not been read yet are still handled
                    // through the pending list.
                    strSQL = string.Format("select DISTINCT pgc.OID, pgc.Name, pgc.ParentCategory, pgc.Code from ProdCatList pcat, ProductCategory pgc " +
                        "where (pgc.Company is null or pgc.Company = {0}) " +
                        "  and pgc.OID = pcat.Category " +
                        strList +
                        " order by pgc.ParentCategory"
                        , (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    // Holds child rows whose parent node was not yet in the tree when they were
                    // read: OID, name, parent OID and code.
                    List<Tuple<int, string, int, string>> pending = new List<Tuple<int, string, int, string>>();
                    using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(strSQL))
                    {
                        while (q.Read())
                        {
                            // A null parent column marks a root category, which goes straight into
                            // the root list.
                            var parent = q.GetValueInt32(2);
                            if (!parent.HasValue) //parent
                            {
                                categories.Add(new npCategory
                                {
                                    OID = q.GetValueInt32(0).Value,
                                    Name = q.GetValueString(1),
                                    Code = q.GetValueString(3),
                                    Parent = null,
                                });
                            }
                            else //child
                            {
                                npCategory fCat = null;
                                bool added = false;
                                // Each root's subtree is searched through
                                // ConditionHelper.FindnpCategory for the parent OID, and a
                                // non-null result receives the child.
                                foreach (npCategory cat in categories)
                                {
                                    fCat = ConditionHelper.FindnpCategory(cat, parent.Value);
                                    if (fCat != null)
                                    {
                                        added = true;
                                        fCat.Children.Add(new npCategory
                                        {
                                            OID = q.GetValueInt32(0).Value,
                                            Name = q.GetValueString(1),
                                            Code = q.GetValueString(3),
                                            Parent = fCat,
                                        });
                                        // This continues to the next root rather than leaving the
                                        // loop, so a parent OID found under more than one root
                                        // gets a copy of the child under each.
                                        continue;
                                    }
                                }
                                // Example: if child C (parent B) is read before B itself, C is
                                // parked here and attached by AttachPending once B is in the tree.
                                if (!added) pending.Add(Tuple.Create(q.GetValueInt32(0).Value, q.GetValueString(1), parent.Value, q.GetValueString(3)));
                            }
                        }
                    }
                    // Must run after the reader is finished so that every parent read later in the
                    // result set can be found.
                    AttachPending(categories, pending);
                    // Roots are sorted by Code after the tree is built; children keep the order in
                    // which they were attached.
                    categories = categories.OrderBy(o => o.Code).ToList();
                }
                catch (Exception ex)
                {
                    // A failure in any block ends the whole task with a plain Exception that keeps
                    // only the message, so the blocks after it do not run.
                    throw new Exception(ex.Message);
                }
                try
                {
                    var strList = "";
                    if (Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                    {
                        strList += " and pcat.Product in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 0 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccInPrdList"].ToString()) + ") ) ";
                    }
                    if (Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                    {
                        strList += " and pcat.Product not in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 1 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccOutPrdList"].ToString()) + ") ) ";
                    }
                    // Same shape as the category query but against the alternative category
                    // tables. It selects no Code column, so these nodes have no Code.
                    strSQL = string.Format("select DISTINCT pgc.OID, pgc.Name, pgc.ParentCategory from ProdAltCatList pcat, ProductAltCategory pgc " +
                        "where (pgc.Company is null or pgc.Company = {0}) " +
                        "  and pgc.OID = pcat.Category " +
                        strList +
                        " order by pgc.ParentCategory"
                        , (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    List<Tuple<int, string, int, string>> pending = new List<Tuple<int, string, int, string>>();
                    using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(strSQL))
                    {
                        while (q.Read())
                        {
                            var parent = q.GetValueInt32(2);
                            if (!parent.HasValue) //parent
                            {
                                // Roots are added without clearing altCategories first.
                                altCategories.Add(new npCategory
                                {
                                    OID = q.GetValueInt32(0).Value,
                                    Name = q.GetValueString(1),
                                    Parent = null,
                                });
                            }
                            else //child
                            {
                                npCategory fCat = null;
                                bool added = false;
                                foreach (npCategory cat in altCategories)
                                {
                                    fCat = ConditionHelper.FindnpCategory(cat, parent.Value);
                                    if (fCat != null)
                                    {
                                        added = true;
                                        fCat.Children.Add(new npCategory
                                        {
                                            OID = q.GetValueInt32(0).Value,
                                            Name = q.GetValueString(1),
                                            Parent = fCat,
                                        });
                                        continue;
                                    }
                                }
                                // The code slot is null because this query returns no code column.
                                if (!added) pending.Add(Tuple.Create(q.GetValueInt32(0).Value, q.GetValueString(1), parent.Value, (string)null));
                            }
                        }
                    }
                    AttachPending(altCategories, pending);
                    // Alternative roots are sorted by Name, while main category roots are sorted
                    // by Code.
                    altCategories = altCategories.OrderBy(o => o.Name).ToList();
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                try
                {
                    var strList = "";
                    if (Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                    {
                        // Here the product filter applies to prd.OID directly, because these
                        // queries read the Product table and not a category link table.
                        strList += " and prd.OID in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 0 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccInPrdList"].ToString()) + ") ) ";
                    }
                    if (Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                    {
                        strList += " and prd.OID not in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 1 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccOutPrdList"].ToString()) + ") ) ";
                    }
                    // Group 1 options are the ProductAddGrp rows of Type 2 that are referenced by
                    // some product's AddGrp1. DISTINCT collapses the many products sharing one
                    // group into one entry.
                    strSQL = string.Format("select DISTINCT pgc.OID, pgc.Name from Product prd, ProductAddGrp pgc " +
                            "where (prd.Company is null or prd.Company = {0}) " +
                            "  and pgc.Type = 2 " +
                            "  and pgc.OID = prd.AddGrp1 " +
                            strList +
                            " order by pgc.Name"
                            , (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(strSQL))
                    {
                        while (q.Read())
                        {
                            addGrps1.Add(new npIDName
                            {
                                OID = q.GetValueInt32(0).Value,
                                Name = q.GetValueString(1)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                try
                {
                    var strList = "";
                    if (Application.Current.Properties["CurrAccInPrdList"].ToString() != "")
                    {
                        strList += " and prd.OID in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 0 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccInPrdList"].ToString()) + ") ) ";
                    }
                    if (Application.Current.Properties["CurrAccOutPrdList"].ToString() != "")
                    {
                        strList += " and prd.OID not in (select pl.Product " +
                            "from PrLP pl, PrdList pld " +
                            "where (pld.Company is null or pld.Company = {0}) and " +
                            "pld.Type = 1 and " +
                            "pl.PrdList = pld.OID and " +
                            "pld.OID in (" + SafeIdList(Application.Current.Properties["CurrAccOutPrdList"].ToString()) + ") ) ";
                    }
                    // Group 2 options are the ProductAddGrp rows of Type 3 referenced through
                    // AddGrp2, with the same product list limits as group 1.
                    strSQL = string.Format("select DISTINCT pgc.OID, pgc.Name from Product prd, ProductAddGrp pgc " +
                        "where (prd.Company is null or prd.Company = {0}) " +
                        "  and pgc.Type = 3 " +
                        "  and pgc.OID = prd.AddGrp2 " +
                        strList +
                        " order by pgc.Name"
                        , (Application.Current.Properties["ACMP"] as NSCompany).OID);
                    using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(strSQL))
                    {
                        while (q.Read())
                        {
                            addGrps2.Add(new npIDName
                            {
                                OID = q.GetValueInt32(0).Value,
                                Name = q.GetValueString(1)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                try
                {
                    // Listing categories come only from the ids in "CurrAccCatPrdList"; when it is
                    // empty, listcat stays empty and its block stays hidden.
                    if (Application.Current.Properties["CurrAccCatPrdList"].ToString() != "")
                    {
                        // The format string has no placeholder here, so the company argument is
                        // not used and the listing entries are not limited by company.
                        strSQL = string.Format("select pgc.OID, pgc.Name from PrdList pgc where pgc.OID in (" + SafeIdList(Application.Current.Properties["CurrAccCatPrdList"].ToString()) + ") order by pgc.Name"
                            , (Application.Current.Properties["ACMP"] as NSCompany).OID);
                        using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(strSQL))
                        {
                            while (q.Read())
                            {
                                listcat.Add(new npIDName
                                {
                                    OID = q.GetValueInt32(0).Value,
                                    Name = q.GetValueString(1)
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
                // The loading runs on a worker thread, so control visibility has to be set through
                // the main thread. Each row shows only when its list has at least one entry.
                Device.BeginInvokeOnMainThread(() =>
                {
                    stackCat.IsVisible = categories.Count > 0;
                    stackAltCat.IsVisible = altCategories.Count > 0;
                    lblcat.IsVisible = categories.Count > 0;
                    lblacat.IsVisible = altCategories.Count > 0;
                    stackListCat.IsVisible = listcat.Count > 0;
                });
            });
            // Created with new Task and started explicitly; nothing here waits for it.
            t.Start();
            return t;
        }

        /// <summary>
        /// Places parked child rows into the tree in repeated passes, so a chain such as C waiting
        /// for B and B waiting for A resolves over several passes whatever order the rows came in.
        /// It stops when a full pass attaches nothing, and rows whose parent never appears stay out
        /// of the tree.
        /// </summary>
        static void AttachPending(List<npCategory> roots, List<Tuple<int, string, int, string>> pending)
        {
            bool progress = true;
            // progress starts true only to enter the loop; each pass resets it and sets it again
            // only when a row is attached.
            while (progress && pending.Count > 0)
            {
                progress = false;
                // Iterates over a copy because matched rows are removed from pending inside the
                // loop.
                foreach (Tuple<int, string, int, string> p in pending.ToList())
                {
                    foreach (npCategory cat in roots)
                    {
                        // Item3 is the parent OID kept from the query row.
                        npCategory fCat = ConditionHelper.FindnpCategory(cat, p.Item3);
                        if (fCat != null)
                        {
                            fCat.Children.Add(new npCategory { OID = p.Item1, Name = p.Item2, Code = p.Item4, Parent = fCat });
                            pending.Remove(p);
                            progress = true;
                            // Stops searching the other roots once the row is attached, so each
                            // pending row is added at most once per pass.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from the constructor without waiting. It builds the styles and the control tree,
        /// sets Content, starts the data load and only then attaches event handlers, so taps before
        /// that point have no handler.
        /// </summary>
        private async void ConstructUI()
        {
            // Grey, full-width style for the section titles.
            Style titleStyle = new Style(typeof(Label))
            {
                Setters = {
                    new Setter
                    {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.FillAndExpand
                    },
                    new Setter
                    {
                        Property = Label.TextColorProperty,
                        Value = Colors.MediumGrey
                    },
                }
            };
            // Normal look for pickers and mode buttons: light grey background with black text.
            entryButton = new Style(typeof(Button))
            {
                Setters = {
                    new Setter
                    {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.FillAndExpand
                    },
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = Colors.LightGray
                    },
                    new Setter
                    {
                        Property= Button.TextColorProperty,
                        Value = Color.Black
                    }
                }
            };
            // Selected look: main colour background with white text; it is also assigned to a mode
            // button to mark it as the active mode.
            entryButtonSelected = new Style(typeof(Button))
            {
                Setters = {
                    new Setter
                    {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.FillAndExpand
                    },
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = Colors.MainColor
                    },
                    new Setter
                    {
                        Property= Button.TextColorProperty,
                        Value = Color.White
                    }
                }
            };
            // Fixed-width red "X" button placed at the end of each picker row. Every remove button
            // starts hidden and is shown only after a selection.
            Style stylePickerRemove = new Style(typeof(Button))
            {
                Setters = {
                    new Setter
                    {
                        Property = VisualElement.WidthRequestProperty,
                        Value = 42
                    },
                    new Setter
                    {
                        Property = View.HorizontalOptionsProperty,
                        Value = LayoutOptions.End
                    },
                    new Setter
                    {
                        Property = View.VerticalOptionsProperty,
                        Value = LayoutOptions.FillAndExpand
                    },
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = Color.Red
                    },
                    new Setter
                    {
                        Property= Button.TextColorProperty,
                        Value = Color.White
                    },
                    new Setter
                    {
                        Property= Button.FontSizeProperty,
                        Value = Device.GetNamedSize (NamedSize.Large, typeof (Button))
                    },
                    new Setter
                    {
                        Property = Button.FontAttributesProperty,
                        Value = FontAttributes.Bold
                    },
                    new Setter
                    {
                        Property= Button.TextProperty,
                        Value = "X"
                    }
                }
            };

            // All Products starts as the selected mode; the stored filter type is applied only
            // after the data load is started.
            btnAllProducts = new Button { Style = entryButtonSelected, Text = AppLocalization.LBL_ALLPRODUCTS.ToUpper() };
            btnItems = new Button { Style = entryButton, Text = AppLocalization.LBL_SLIPITEMS.ToUpper() };
            btnFavorite = new Button { Style = entryButton, Text = AppLocalization.BTN_CUSTFAVORITES.ToUpper() };
            btnProblemRows = new Button { Style = entryButton, Text = AppLocalization.BTN_PROBLEMATICROWS.ToUpper() };
            swWarehouse = new Switch();

            pkCategory = new Button { Style = entryButton };
            pkCategory2 = new Button { Style = entryButton };
            pkCategory3 = new Button { Style = entryButton };
            btCatRemove = new Button { Style = stylePickerRemove, IsVisible = false };
            btCat2Remove = new Button { Style = stylePickerRemove, IsVisible = false };
            btCat3Remove = new Button { Style = stylePickerRemove, IsVisible = false };

            // Level 1 row is visible from the start; PopulateCategories later hides it if no
            // categories are found.
            stackCat = new StackLayout() { Spacing = 1, IsVisible = true, Orientation=StackOrientation.Horizontal };
            stackCat.Children.Add(pkCategory);
            stackCat.Children.Add(btCatRemove);

            // Level 2 and 3 rows are indented by 30 and 60 so the hierarchy shows, and they start
            // hidden until a parent level is selected.
            stackCat2 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation=StackOrientation.Horizontal, Padding = new Thickness(30, 0, 0, 0) };
            stackCat2.Children.Add(pkCategory2);
            stackCat2.Children.Add(btCat2Remove);

            stackCat3 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation=StackOrientation.Horizontal, Padding = new Thickness(60, 0, 0, 0) };
            stackCat3.Children.Add(pkCategory3);
            stackCat3.Children.Add(btCat3Remove);

            pkAltCategory = new Button { Style = entryButton };
            pkAltCategory2 = new Button { Style = entryButton };
            pkAltCategory3 = new Button { Style = entryButton };
            btAltCatRemove = new Button { Style = stylePickerRemove, IsVisible = false };
            btAltCat2Remove = new Button { Style = stylePickerRemove, IsVisible = false };
            btAltCat3Remove = new Button { Style = stylePickerRemove, IsVisible = false };

            stackAltCat = new StackLayout() { Spacing = 1, IsVisible = true, Orientation=StackOrientation.Horizontal };
            stackAltCat.Children.Add(pkAltCategory);
            stackAltCat.Children.Add(btAltCatRemove);

            stackAltCat2 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation=StackOrientation.Horizontal, Padding = new Thickness(30, 0, 0, 0) };
            stackAltCat2.Children.Add(pkAltCategory2);
            stackAltCat2.Children.Add(btAltCat2Remove);

            stackAltCat3 = new StackLayout() { Spacing = 1, IsVisible = false, Orientation=StackOrientation.Horizontal, Padding = new Thickness(60, 0, 0, 0) };
            stackAltCat3.Children.Add(pkAltCategory3);
            stackAltCat3.Children.Add(btAltCat3Remove);

            pkAddGroup1 = new Button { Style = entryButton };
            btAddGroup1Remove = new Button { Style = stylePickerRemove, IsVisible = false };
            pkAddGroup2 = new Button { Style = entryButton };
            btAddGroup2Remove = new Button { Style = stylePickerRemove, IsVisible = false };

            lblcat = new Label { Text = AppLocalization.LBL_CATEGORY, Style = titleStyle };
            lblacat = new Label { Text = AppLocalization.LBL_ALTCATEGORY, Style = titleStyle };
            pkListingCat = new Button { Style = entryButton };
            btListingCatRemove = new Button { Style = stylePickerRemove, IsVisible = false };

            // Hidden until PopulateCategories finds listing categories for the current account.
            stackListCat = new StackLayout() { Spacing = 1, IsVisible = false, Orientation = StackOrientation.Vertical };
            stackListCat.Children.Add(new Label { Text="Özel Kategori", Style=titleStyle });
            stackListCat.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    pkListingCat,
                    btListingCatRemove
                }
            });

            // Everything goes in one vertical scroll view, in the order filter title, categories,
            // alternative categories, the two groups, listing category, mode buttons and stock
            // switch.
            ScrollView mainScroll = new ScrollView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            mainScroll.Content = new StackLayout
            {
                Padding = new Thickness(10, 0, 10, 0),
                Orientation = StackOrientation.Vertical,
                Spacing = 2,
                Children =
                    {
                        new Label { Text=AppLocalization.LBL_FILTER, Margin=new Thickness(10,4,2,0), FontSize=FontSizeHelper.GetFontSize(NSFontSize.Info),FontAttributes=FontAttributes.Bold, TextColor=Color.FromHex("#696969")},
                        new BoxView{BackgroundColor=Color.FromHex("#EAEAEA"), HeightRequest=1},
                        new BoxView{BackgroundColor=Color.White, HeightRequest=10},
                        lblcat,
                        stackCat,
                        stackCat2,
                        stackCat3,
                        new BoxView{BackgroundColor=Color.White, HeightRequest=4},
                        lblacat,
                        stackAltCat,
                        stackAltCat2,
                        stackAltCat3,
                        new BoxView{BackgroundColor=Color.White, HeightRequest=4},
                        new Label { Text=AppLocalization.LBL_ADDGRP1, Style=titleStyle},
                        new StackLayout{Spacing=1,Orientation=StackOrientation.Horizontal,
                            Children={
                                pkAddGroup1,
                                btAddGroup1Remove
                            }
                        },
                        new BoxView{BackgroundColor=Color.White, HeightRequest=4},
                        new Label { Text=AppLocalization.LBL_ADDGRP2, Style=titleStyle},
                        new StackLayout{Spacing=1,Orientation=StackOrientation.Horizontal,
                            Children={
                                pkAddGroup2,
                                btAddGroup2Remove
                            }
                        },
                        stackListCat,
                        new StackLayout{Spacing=1,Orientation=StackOrientation.Horizontal,
                            Children={
                                btnAllProducts,
                                btnItems
                            }
                        },
                        new StackLayout{Spacing=1,Orientation=StackOrientation.Horizontal,
                            Children={
                                btnProblemRows,
                                btnFavorite
                            }
                        },
                        new StackLayout{Spacing=1,Orientation=StackOrientation.Vertical,
                            Children={
                                new Label { Text=AppLocalization.LBL_STOCKS, Style=titleStyle},
                                swWarehouse
                            }
                        }
                    }
            };
            // Content is set before any data is loaded, so the panel shows empty pickers while the
            // queries run.
            Content = mainScroll;

            // The lambda only calls PopulateCategories, which starts its own task.
            await Task.Run(() =>
            {
                PopulateCategories();
            });

            // Only the Items mode is highlighted from the stored filter; for any other stored mode
            // All Products keeps the selected look.
            if (filterObject.ProductFilterType == enumProductFilterType.Items)
            {
                btnAllProducts.Style = entryButton;
                btnProblemRows.Style = entryButton;
                btnFavorite.Style = entryButton;
                btnItems.Style = entryButtonSelected;
            }

            // Handlers are attached after the setup above so that building the controls raises no
            // filter changes.
            swWarehouse.Toggled += SwWarehouse_Toggled;

            pkCategory.Clicked += PkCategory_Clicked;
            pkCategory2.Clicked += PkCategory2_Clicked;
            pkCategory3.Clicked += PkCategory3_Clicked;
            btCatRemove.Clicked += BtCatRemove_Clicked;
            btCat2Remove.Clicked += BtCat2Remove_Clicked;
            btCat3Remove.Clicked += BtCat3Remove_Clicked;

            pkAltCategory.Clicked += PkAltCategory_Clicked;
            pkAltCategory2.Clicked += PkAltCategory2_Clicked;
            pkAltCategory3.Clicked += PkAltCategory3_Clicked;
            btAltCatRemove.Clicked += BtAltCatRemove_Clicked;
            btAltCat2Remove.Clicked += BtAltCat2Remove_Clicked;
            btAltCat3Remove.Clicked += BtAltCat3Remove_Clicked;

            pkAddGroup1.Clicked += PkAddGroup1_Clicked;
            pkAddGroup2.Clicked += PkAddGroup2_Clicked;
            btAddGroup1Remove.Clicked += BtAddGroup1Remove_Clicked;
            btAddGroup2Remove.Clicked += BtAddGroup2Remove_Clicked;

            btnAllProducts.Clicked += BtnAllProducts_Clicked;
            btnItems.Clicked += BtnItems_Clicked;
            btnProblemRows.Clicked += BtnProblemRows_Clicked;
            btnFavorite.Clicked += BtnFavorite_Clicked;

            pkListingCat.Clicked += PkListingCat_Clicked;
            btListingCatRemove.Clicked += btListingCatRemove_Clicked;
        }

        /// <summary>
        /// Keeps the flag in the filter and also under "FLTONLYSTOCK" in the application
        /// properties, then notifies listeners.
        /// </summary>
        private void SwWarehouse_Toggled(object sender, ToggledEventArgs e)
        {
            filterObject.IsOnlyStock = e.Value;
            Application.Current.Properties["FLTONLYSTOCK"] = e.Value;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Builds an action sheet with one entry per listing category. Each entry's callback
        /// captures its own item and, when chosen, stores it in the filter, shows the shortened
        /// name and reveals the remove button.
        /// </summary>
        async void PkListingCat_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (npIDName item in listcat)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.ListingCat = item;
                        // Example with _maxstrlen 25: a 40-character name shows its first 25
                        // characters, and a 10-character name shows whole.
                        pkListingCat.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btListingCatRemove.IsVisible = true;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// Clears the listing category from both the button and the filter and hides its remove
        /// button.
        /// </summary>
        private void btListingCatRemove_Clicked(object sender, EventArgs e)
        {
            pkListingCat.Text = "";
            btListingCatRemove.IsVisible = false;
            filterObject.ListingCat = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// The four mode handlers follow one pattern: reset the other three buttons to entryButton,
        /// mark the tapped one and set ProductFilterType to the matching value.
        /// </summary>
        private void BtnProblemRows_Clicked(object sender, EventArgs e)
        {
            btnAllProducts.Style = entryButton;
            btnItems.Style = entryButton;
            btnFavorite.Style = entryButton;
            btnProblemRows.Style = entryButtonSelected;
            filterObject.ProductFilterType = enumProductFilterType.Problematic;
            RiseFilterChangeEvent();
        }

        private void BtnItems_Clicked(object sender, EventArgs e)
        {
            btnAllProducts.Style = entryButton;
            btnProblemRows.Style = entryButton;
            btnFavorite.Style = entryButton;
            btnItems.Style = entryButtonSelected;
            filterObject.ProductFilterType = enumProductFilterType.Items;
            RiseFilterChangeEvent();
        }

        private void BtnAllProducts_Clicked(object sender, EventArgs e)
        {
            btnAllProducts.Style = entryButtonSelected;
            btnProblemRows.Style = entryButton;
            btnFavorite.Style = entryButton;
            btnItems.Style = entryButton;
            filterObject.ProductFilterType = enumProductFilterType.AllProducts;
            RiseFilterChangeEvent();
        }

        private void BtnFavorite_Clicked(object sender, EventArgs e)
        {
            btnAllProducts.Style = entryButton;
            btnProblemRows.Style = entryButton;
            btnItems.Style = entryButton;
            btnFavorite.Style = entryButtonSelected;
            filterObject.ProductFilterType = enumProductFilterType.Favorites;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Sets IsChanged before raising the event so a handler that reads the shared filter
        /// already sees it marked changed. Sender and args are null.
        /// </summary>
        public void RiseFilterChangeEvent()
        {
            filterObject.IsChanged = true;
            OnFilterChanged?.Invoke(null, null);
        }

        /// <summary>
        /// Clears the group 2 choice from the button text and the filter; group 1 is not touched.
        /// </summary>
        private void BtAddGroup2Remove_Clicked(object sender, EventArgs e)
        {
            pkAddGroup2.Text = "";
            btAddGroup2Remove.IsVisible = false;
            filterObject.AddGroup2 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Clears only the group 1 choice.
        /// </summary>
        private void BtAddGroup1Remove_Clicked(object sender, EventArgs e)
        {
            pkAddGroup1.Text = "";
            btAddGroup1Remove.IsVisible = false;
            filterObject.AddGroup1 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// One entry per loaded group 2 option; choosing one stores the full item in the filter and
        /// shows its name cut to _maxstrlen.
        /// </summary>
        private async void PkAddGroup2_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (npIDName item in addGrps2)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.AddGroup2 = item;
                        pkAddGroup2.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btAddGroup2Remove.IsVisible = true;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// Same as the group 2 picker but for addGrps1 and AddGroup1.
        /// </summary>
        private async void PkAddGroup1_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (npIDName item in addGrps1)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.AddGroup1 = item;
                        pkAddGroup1.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btAddGroup1Remove.IsVisible = true;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// Removing level 1 clears all three levels, hides the level 2 and 3 rows and all three
        /// remove buttons, so no lower level can remain without its parent.
        /// </summary>
        private void BtCatRemove_Clicked(object sender, EventArgs e)
        {
            pkCategory.Text = "";
            pkCategory2.Text = "";
            pkCategory3.Text = "";
            stackCat2.IsVisible = false;
            stackCat3.IsVisible = false;
            btCatRemove.IsVisible = false;
            btCat2Remove.IsVisible = false;
            btCat3Remove.IsVisible = false;
            filterObject.Category = null;
            filterObject.Category2 = null;
            filterObject.Category3 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Clears levels 2 and 3 but leaves the level 2 row visible, because level 1 is still
        /// chosen and a new child can be picked.
        /// </summary>
        private void BtCat2Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory2.Text = "";
            pkCategory3.Text = "";
            stackCat3.IsVisible = false;
            btCat2Remove.IsVisible = false;
            btCat3Remove.IsVisible = false;
            filterObject.Category2 = null;
            filterObject.Category3 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Only the last level is cleared; its row stays visible for a new choice under the same
        /// level 2 category.
        /// </summary>
        private void BtCat3Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory3.Text = "";
            btCat3Remove.IsVisible = false;
            filterObject.Category3 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Lists the root categories. Choosing one resets levels 2 and 3 in the filter and the UI
        /// and opens the level 2 row so its children can be picked next.
        /// </summary>
        private async void PkCategory_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (var item in categories)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.Category = item;
                        pkCategory.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btCatRemove.IsVisible = true;
                        stackCat2.IsVisible = true;
                        stackCat3.IsVisible = false;
                        pkCategory2.Text = "";
                        pkCategory3.Text = "";
                        btCat2Remove.IsVisible = false;
                        btCat3Remove.IsVisible = false;
                        filterObject.Category2 = null;
                        filterObject.Category3 = null;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// The options are the children of the selected level 1 category, so this relies on
        /// filterObject.Category being set; the level 2 row is only shown after a level 1 choice.
        /// Choosing one clears level 3 and opens its row.
        /// </summary>
        private async void PkCategory2_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (var item in filterObject.Category.Children)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.Category2 = item;
                        pkCategory2.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btCat2Remove.IsVisible = true;
                        stackCat3.IsVisible = true;
                        pkCategory3.Text = "";
                        btCat3Remove.IsVisible = false;
                        filterObject.Category3 = null;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// Lists the children of the selected level 2 category, which exists once the level 3 row
        /// has been opened by a level 2 choice. The deepest level opens no further row.
        /// </summary>
        private async void PkCategory3_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (var item in filterObject.Category2.Children)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.Category3 = item;
                        pkCategory3.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btCat3Remove.IsVisible = true;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// Mirrors BtCatRemove_Clicked for the alternative tree: all three alternative levels are
        /// cleared and both lower rows are hidden.
        /// </summary>
        private void BtAltCatRemove_Clicked(object sender, EventArgs e)
        {
            pkAltCategory.Text = "";
            pkAltCategory2.Text = "";
            pkAltCategory3.Text = "";
            stackAltCat2.IsVisible = false;
            stackAltCat3.IsVisible = false;
            btAltCatRemove.IsVisible = false;
            btAltCat2Remove.IsVisible = false;
            btAltCat3Remove.IsVisible = false;
            filterObject.AltCategory = null;
            filterObject.AltCategory2 = null;
            filterObject.AltCategory3 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Clears alternative levels 2 and 3 and hides both their rows; the level 1 choice stays,
        /// and choosing level 1 again shows the level 2 row once more.
        /// </summary>
        private void BtAltCat2Remove_Clicked(object sender, EventArgs e)
        {
            pkAltCategory2.Text = "";
            pkAltCategory3.Text = "";
            stackAltCat2.IsVisible = false;
            stackAltCat3.IsVisible = false;
            btAltCat2Remove.IsVisible = false;
            btAltCat3Remove.IsVisible = false;
            filterObject.AltCategory2 = null;
            filterObject.AltCategory3 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Clears alternative level 3 and also hides its row, so a new level 2 choice is needed to
        /// show it again.
        /// </summary>
        private void BtAltCat3Remove_Clicked(object sender, EventArgs e)
        {
            pkAltCategory3.Text = "";
            stackAltCat3.IsVisible = false;
            btAltCat3Remove.IsVisible = false;
            filterObject.AltCategory3 = null;
            RiseFilterChangeEvent();
        }

        /// <summary>
        /// Lists the alternative root categories. Choosing one resets alternative levels 2 and 3
        /// and opens the level 2 row.
        /// </summary>
        private async void PkAltCategory_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (var item in altCategories)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.AltCategory = item;
                        pkAltCategory.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btAltCatRemove.IsVisible = true;
                        stackAltCat2.IsVisible = true;
                        stackAltCat3.IsVisible = false;
                        pkAltCategory2.Text = "";
                        pkAltCategory3.Text = "";
                        btAltCat2Remove.IsVisible = false;
                        btAltCat3Remove.IsVisible = false;
                        filterObject.AltCategory2 = null;
                        filterObject.AltCategory3 = null;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// Options are the children of the selected alternative level 1 node; the level 2 row is
        /// only visible after that node is chosen.
        /// </summary>
        private async void PkAltCategory2_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (var item in filterObject.AltCategory.Children)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.AltCategory2 = item;
                        pkAltCategory2.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btAltCat2Remove.IsVisible = true;
                        stackAltCat3.IsVisible = true;
                        pkAltCategory3.Text = "";
                        btAltCat3Remove.IsVisible = false;
                        filterObject.AltCategory3 = null;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }

        /// <summary>
        /// Options are the children of the selected alternative level 2 node; choosing one sets the
        /// deepest alternative level and shows its remove button.
        /// </summary>
        private async void PkAltCategory3_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() =>
            {
                var config = new ActionSheetConfig();
                config.SetTitle(null);
                config.SetCancel(null, null);
                foreach (var item in filterObject.AltCategory2.Children)
                {
                    config.Add(item.Name, () =>
                    {
                        filterObject.AltCategory3 = item;
                        pkAltCategory3.Text = item.Name.Length > _maxstrlen ? item.Name.Substring(0, _maxstrlen) : item.Name;
                        btAltCat3Remove.IsVisible = true;
                        RiseFilterChangeEvent();
                    });
                }
                UserDialogs.Instance.ActionSheet(config);
            });
        }
    }
}
