/*
 * Shows a popup where the user drills down through up to five levels of current-account categories
 * and then applies the deepest pick. The constructor builds one row per level, each with a picker
 * and a remove button, and starts a background load that reads the categories into a tree of
 * roots. Each picker opens an action sheet listing the children of the node chosen one level up.
 * It stores the chosen node in its level field and reveals the next row only when that node has
 * children. Each remove button clears its own level and every deeper one. Apply turns the deepest
 * pick into the first current account of that category, stores it in the application properties,
 * and opens either a sync popup or a price-list report.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using static teltaRia.Core.Data.ODataService;

namespace teltaRia.Pages.Popups
{
    public class ppCurrAccCategorySelection : PopupPage
    {
        /// <summary>
        /// One picker button, remove button and row per level. Index 1 is the root level and each
        /// higher number is one level deeper.
        /// </summary>
        Button pkCategory;
        Button pkCategory2;
        Button pkCategory3;
        Button pkCategory4;
        Button pkCategory5;
        Button btCatRemove;
        Button btCat2Remove;
        Button btCat3Remove;
        Button btCat4Remove;
        Button btCat5Remove;
        StackLayout stackCat;
        StackLayout stackCat2;
        StackLayout stackCat3;
        StackLayout stackCat4;
        StackLayout stackCat5;
        /// <summary>
        /// The node chosen at each level, or null when nothing is chosen there. A level's picker
        /// lists the Children of the level above, so a level can only be used once the one above it
        /// is set.
        /// </summary>
        npCategory cat1;
        npCategory cat2;
        npCategory cat3;
        npCategory cat4;
        npCategory cat5;
        /// <summary>
        /// When true, Apply opens the sync popup instead of the report.
        /// </summary>
        bool _issync;
        /// <summary>
        /// Root categories, each holding its subtree in Children. PopulateCategories fills this on
        /// a background task and replaces it with a sorted copy at the end of the load.
        /// </summary>
        List<npCategory> categories = new List<npCategory>();

        /// <summary>
        /// Longest name shown on a picker button. A 30-character name shows only its first 25
        /// characters.
        /// </summary>
        int _maxstrlen = 25;

        public ppCurrAccCategorySelection(bool issync)
        {
            _issync = issync;
            // Background taps don't close the popup. Only Cancel, or Apply on the report path,
            // pops it.
            CloseWhenBackgroundIsClicked = false;
            // The load is started but not awaited, so the list fills while the UI is being built
            // and can still be empty if a picker is tapped right away. Errors from the load do not
            // reach the constructor.
            Task.Run(() => PopulateCategories());

            #region Styles
            // Picker buttons stretch across the row, leaving room for the remove button at its
            // end.
            var BtnCategoryStyle = new Style(typeof(Button))
            {
                Setters = {
                    new Setter { Property = Button.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.BackgroundColorProperty, Value = Colors.LightGray },
                    new Setter { Property = Button.TextColorProperty , Value = Color.Black},
                 }
            };

            // Narrow red "X" button placed at the end of each row.
            var BtnSelectCatRemoveStyle = new Style(typeof(Button))
            {
                Setters = {
                    new Setter { Property = Button.WidthRequestProperty, Value = 42 },
                    new Setter { Property = Button.HorizontalOptionsProperty, Value = LayoutOptions.End },
                    new Setter { Property = Button.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.Red },
                    new Setter { Property = Button.TextColorProperty , Value = Color.White},
                    new Setter { Property = Button.FontSizeProperty , Value = Device.GetNamedSize(NamedSize.Micro,typeof(Button))},
                    new Setter { Property = Button.FontAttributesProperty , Value = FontAttributes.Bold},
                    new Setter { Property = Button.TextProperty , Value = "X"},
                 }
            };
            #endregion

            pkCategory = new Button { Style = BtnCategoryStyle };
            pkCategory2 = new Button { Style = BtnCategoryStyle };
            pkCategory3 = new Button { Style = BtnCategoryStyle };
            pkCategory4 = new Button { Style = BtnCategoryStyle };
            pkCategory5 = new Button { Style = BtnCategoryStyle };
            
            // Remove buttons start hidden and appear once their level has a choice.
            btCatRemove = new Button { Style = BtnSelectCatRemoveStyle, IsVisible = false };
            btCat2Remove = new Button { Style = BtnSelectCatRemoveStyle, IsVisible = false };
            btCat3Remove = new Button { Style = BtnSelectCatRemoveStyle, IsVisible = false };
            btCat4Remove = new Button { Style = BtnSelectCatRemoveStyle, IsVisible = false };
            btCat5Remove = new Button { Style = BtnSelectCatRemoveStyle, IsVisible = false };
            // Only the first row shows at start. Deeper rows are indented (30 for level 2, 60
            // beyond) and are revealed by the picker above them.
            stackCat = new StackLayout { Spacing = 1, IsVisible = true, Orientation = StackOrientation.Horizontal, Children = { pkCategory, btCatRemove } };
            stackCat2 = new StackLayout { Spacing = 1, IsVisible = false, Padding = new Thickness(30, 0, 0, 0), Orientation = StackOrientation.Horizontal, Children = { pkCategory2, btCat2Remove } };
            stackCat3 = new StackLayout { Spacing = 1, IsVisible = false, Padding = new Thickness(60, 0, 0, 0), Orientation = StackOrientation.Horizontal, Children = { pkCategory3, btCat3Remove } };
            stackCat4 = new StackLayout { Spacing = 1, IsVisible = false, Padding = new Thickness(60, 0, 0, 0), Orientation = StackOrientation.Horizontal, Children = { pkCategory4, btCat4Remove } };
            stackCat5 = new StackLayout { Spacing = 1, IsVisible = false, Padding = new Thickness(60, 0, 0, 0), Orientation = StackOrientation.Horizontal, Children = { pkCategory5, btCat5Remove } };

            

            Content = new StackLayout
            {
                Margin = new Thickness(30, 30,30, 30),
                Padding = new Thickness(20, 30, 20, 20),
                Spacing = 10,
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions= LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children = {
                    new Label { Text = Resx.AppLocalization.LBL_CATEGORY, FontAttributes = FontAttributes.Bold },
                    stackCat,
                    stackCat2,
                    stackCat3,
                    stackCat4,
                    stackCat5,
                    new StackLayout
                    {
                        Padding = new Thickness(10,10,10,10),
                        Orientation = StackOrientation.Horizontal,
                        Children = {
                            new Button { Text = Resx.AppLocalization.BTN_APPLY, Style = Core.Helpers.Styles.ButtonStyleThemeGreen, Command = new Command(()=>ApplyClicked()) },
                            new Button { Text = Resx.AppLocalization.BTN_CANCEL, Style = Core.Helpers.Styles.ButtonStyleThemeRed, Command = new Command(()=>
                            {
                                // Closes the popup without animation; any exception from the pop
                                // is ignored.
                                try { PopupNavigation.Instance.PopAsync(false); } catch { }
                            }) }
                        }
                    }
                }
            };

            // Each level has its own pair of handlers. Picker handlers reveal the next row, and
            // remove handlers cascade down to level 5.
            pkCategory.Clicked += PkCategory_Clicked;
            pkCategory2.Clicked += PkCategory2_Clicked;
            pkCategory3.Clicked += PkCategory3_Clicked;
            pkCategory4.Clicked += PkCategory4_Clicked;
            pkCategory5.Clicked += PkCategory5_Clicked;

            btCatRemove.Clicked += BtCatRemove_Clicked;
            btCat2Remove.Clicked += BtCat2Remove_Clicked;
            btCat3Remove.Clicked += BtCat3Remove_Clicked;
            btCat4Remove.Clicked += BtCat4Remove_Clicked;
            btCat5Remove.Clicked += BtCat5Remove_Clicked;
        }

        /// <summary>
        /// Builds the category tree. A cold Task is created, started and then returned, so the
        /// caller receives a task that is already running.
        /// </summary>
        Task PopulateCategories()
        {
            Task result = new Task(() => {
                string _query = "";
                try
                {
                    // The shared list is emptied first, so a repeated load does not duplicate
                    // roots.
                    categories.Clear();
                    // Reads rows with no Company or with the OID of the NSCompany stored under
                    // "ACMP", ordered by parent id. That ordering does not guarantee a parent is
                    // read before its children, which is why pending exists.
                    _query = string.Format("select pgc.OID, pgc.Name, pgc.ParentCategory from CurrAccCategory pgc where (pgc.Company is null or pgc.Company = {0})  order by pgc.ParentCategory", ((NSCompany)Application.Current.Properties["ACMP"]).OID);
                    // Children whose parent is not in the tree yet, kept as (OID, Name, parent
                    // OID) for a later pass.
                    List<Tuple<int, string, int>> pending = new List<Tuple<int, string, int>>();

                    using (mobileNSCoreLib.Db.IDbQuery _rq = AppVALVIVIO.dbService.database.CreateQuery(_query))
                    {
                        while (_rq.Read())
                        {
                            int? _parent = _rq.GetValueInt32(2);
                            // A null parent marks a root.
                            if (_parent == null)
                            {
                                categories.Add(new npCategory
                                {
                                    OID = _rq.GetValueInt32(0).Value,
                                    Name = _rq.GetValueString(1),
                                    Parent = null
                                });
                            }
                            else
                            {
                                npCategory _findcat = null;
                                bool added = false;
                                // Every root's subtree is searched for the parent id with
                                // FindnpCategory. The loop does not stop at the first match, so
                                // the row is added under each node found.
                                foreach (npCategory _pc in categories)
                                {
                                    _findcat = ConditionHelper.FindnpCategory(_pc, _parent.Value);
                                    if (_findcat != null)
                                    {
                                        added = true;
                                        _findcat.Children.Add(new npCategory
                                        {
                                            OID = _rq.GetValueInt32(0).Value,
                                            Name = _rq.GetValueString(1),
                                            Parent = _findcat
                                        }); ;
                                    }
                                }
                                // For example, a row whose parent is 50 sorts before category 50
                                // itself when 50's own parent is 80. Because 50 is not in the tree
                                // yet, that row waits in pending.
                                if (!added) pending.Add(Tuple.Create(_rq.GetValueInt32(0).Value, _rq.GetValueString(1), _parent.Value));
                            }
                        }
                    }
                    // Attaches the deferred children once every row has been read.
                    AttachPending(categories, pending);

                    // Only the root list is re-sorted, by Code. Children keep the order in which
                    // they were attached.
                    categories = categories.OrderBy(o => o.Code).ToList();

                }
                catch (Exception e)
                {
                    // Rethrown as a new Exception that keeps only the message.
                    throw new Exception(e.Message);
                }
            });
            result.Start();
            return result;
        }

        /// <summary>
        /// Repeats passes over pending until it is empty or a full pass attaches nothing. If C
        /// (parent B) is listed before B (parent root R), pass one attaches only B and pass two
        /// attaches C. Entries whose parent never appears stay in the list and are left out of the
        /// tree.
        /// </summary>
        static void AttachPending(List<npCategory> roots, List<Tuple<int, string, int>> pending)
        {
            bool progress = true;
            while (progress && pending.Count > 0)
            {
                progress = false;
                // Iterates over a copy so entries can be removed from pending inside the loop.
                foreach (Tuple<int, string, int> p in pending.ToList())
                {
                    foreach (npCategory _pc in roots)
                    {
                        npCategory _findcat = ConditionHelper.FindnpCategory(_pc, p.Item3);
                        if (_findcat != null)
                        {
                            _findcat.Children.Add(new npCategory { OID = p.Item1, Name = p.Item2, Parent = _findcat });
                            pending.Remove(p);
                            progress = true;
                            // Stops at the first root that matches, unlike the loop in
                            // PopulateCategories.
                            break;
                        }
                    }
                }
            }
        }

        #region Events
        /// <summary>
        /// Level 1 picker. It offers every root category in an action sheet that is built and shown
        /// from a background task.
        /// </summary>
        async void PkCategory_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() => { 
                Acr.UserDialogs.ActionSheetConfig actionSheetConfig = new Acr.UserDialogs.ActionSheetConfig();
                actionSheetConfig.SetTitle(null);
                actionSheetConfig.SetCancel(null);

                foreach (var _cat in categories)
                {
                    // Each option's callback captures its own category; choosing it sets cat1 and
                    // resets the rows below.
                    actionSheetConfig.Add(_cat.Name, () =>
                    {
                        // Names longer than _maxstrlen are cut for display only; the full node is
                        // kept in the level field.
                        pkCategory.Text = _cat.Name.Length > _maxstrlen ? _cat.Name.Substring(0, _maxstrlen) : _cat.Name;

                        // Looks the chosen node up again by OID across the tree; for a root this
                        // resolves to the root in the list.
                        foreach (var _c in categories)
                        {
                            cat1 = ConditionHelper.FindnpCategory(_c, _cat.OID);
                            if (cat1 != null) break;
                        }

                        btCatRemove.IsVisible = true;

                        // Row 2 appears only when the pick has children. Rows 3 to 5 are hidden
                        // and their texts and remove buttons are cleared.
                        stackCat2.IsVisible = cat1.Children.Count > 0;
                        stackCat3.IsVisible = false;
                        stackCat4.IsVisible = false;
                        stackCat5.IsVisible = false;

                        pkCategory2.Text = "";
                        pkCategory3.Text = "";
                        pkCategory4.Text = "";
                        pkCategory5.Text = "";

                        btCat2Remove.IsVisible = false;
                        btCat3Remove.IsVisible = false;
                        btCat4Remove.IsVisible = false;
                        btCat5Remove.IsVisible = false;
                    });
                }
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionSheetConfig);
            });
        }

        /// <summary>
        /// Level 2 picker over cat1's children. Only a level-1 pick with children reveals row 2, so
        /// cat1 is set when this runs.
        /// </summary>
        async void PkCategory2_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() => { 
                Acr.UserDialogs.ActionSheetConfig actionSheetConfig = new Acr.UserDialogs.ActionSheetConfig();
                actionSheetConfig.SetTitle(null);
                actionSheetConfig.SetCancel(null);

                foreach (var _cat in cat1.Children)
                {
                    actionSheetConfig.Add(_cat.Name, () =>
                    {
                        pkCategory2.Text = _cat.Name.Length > _maxstrlen ? _cat.Name.Substring(0, _maxstrlen) : _cat.Name;
                        foreach (var _c in categories)
                        {
                            cat2 = ConditionHelper.FindnpCategory(_c, _cat.OID);
                            if (cat2 != null) break;
                        }

                        btCat2Remove.IsVisible = true;

                        // The same cascade one level down: row 3 shows only if cat2 has children,
                        // and rows 4 and 5 are cleared.
                        stackCat3.IsVisible = cat2.Children.Count > 0;
                        stackCat4.IsVisible = false;
                        stackCat5.IsVisible = false;

                        pkCategory3.Text = "";
                        pkCategory4.Text = "";
                        pkCategory5.Text = "";

                        btCat3Remove.IsVisible = false;
                        btCat4Remove.IsVisible = false;
                        btCat5Remove.IsVisible = false;
                    });
                }
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionSheetConfig);
            });
        }

        /// <summary>
        /// Level 3 picker over cat2's children, reachable only after a level-2 pick with children.
        /// </summary>
        async void PkCategory3_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() => { 
                Acr.UserDialogs.ActionSheetConfig actionSheetConfig = new Acr.UserDialogs.ActionSheetConfig();
                actionSheetConfig.SetTitle(null);
                actionSheetConfig.SetCancel(null);

                foreach (var _cat in cat2.Children)
                {
                    actionSheetConfig.Add(_cat.Name, () =>
                    {
                        pkCategory3.Text = _cat.Name.Length > _maxstrlen ? _cat.Name.Substring(0, _maxstrlen) : _cat.Name;
                        foreach (var _c in categories)
                        {
                            cat3 = ConditionHelper.FindnpCategory(_c, _cat.OID);
                            if (cat3 != null) break;
                        }

                        btCat3Remove.IsVisible = true;

                        // Row 4 shows only if cat3 has children; row 5 is hidden and cleared.
                        stackCat4.IsVisible = cat3.Children.Count > 0;
                        stackCat5.IsVisible = false;

                        pkCategory4.Text = "";
                        pkCategory5.Text = "";

                        btCat4Remove.IsVisible = false;
                        btCat5Remove.IsVisible = false;
                    });
                }
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionSheetConfig);
            });
        }

        /// <summary>
        /// Level 4 picker over cat3's children. It reveals row 5 only if the pick has children.
        /// </summary>
        async void PkCategory4_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() => { 
                Acr.UserDialogs.ActionSheetConfig actionSheetConfig = new Acr.UserDialogs.ActionSheetConfig();
                actionSheetConfig.SetTitle(null);
                actionSheetConfig.SetCancel(null);

                foreach (var _cat in cat3.Children)
                {
                    actionSheetConfig.Add(_cat.Name, () =>
                    {
                        pkCategory4.Text = _cat.Name.Length > _maxstrlen ? _cat.Name.Substring(0, _maxstrlen) : _cat.Name;
                        foreach (var _c in categories)
                        {
                            cat4 = ConditionHelper.FindnpCategory(_c, _cat.OID);
                            if (cat4 != null) break;
                        }

                        btCat4Remove.IsVisible = true;

                        stackCat5.IsVisible = cat4.Children.Count > 0;

                        pkCategory5.Text = "";

                        btCat5Remove.IsVisible = false;
                    });
                }
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionSheetConfig);
            });
        }

        /// <summary>
        /// Deepest picker, over cat4's children. There is no row below it, so it only records cat5
        /// and shows its remove button.
        /// </summary>
        async void PkCategory5_Clicked(object sender, EventArgs e)
        {
            await Task.Run(() => { 
                Acr.UserDialogs.ActionSheetConfig actionSheetConfig = new Acr.UserDialogs.ActionSheetConfig();
                actionSheetConfig.SetTitle(null);
                actionSheetConfig.SetCancel(null);

                foreach (var _cat in cat4.Children)
                {
                    actionSheetConfig.Add(_cat.Name, () =>
                    {
                        pkCategory5.Text = _cat.Name.Length > _maxstrlen ? _cat.Name.Substring(0, _maxstrlen) : _cat.Name;
                        foreach (var _c in categories)
                        {
                            cat5 = ConditionHelper.FindnpCategory(_c, _cat.OID);
                            if (cat5 != null) break;
                        }

                        btCat5Remove.IsVisible = true;
                    });
                }
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionSheetConfig);
            });
        }

        /// <summary>
        /// Clears the whole chain: rows 2 to 5 hidden, every text emptied, every level field
        /// nulled. Row 1 stays visible for a new pick.
        /// </summary>
        void BtCatRemove_Clicked(object sender, EventArgs e)
        {
            pkCategory.Text = "";

            pkCategory2.Text = "";
            pkCategory3.Text = "";
            pkCategory4.Text = "";
            pkCategory5.Text = "";

            stackCat2.IsVisible = false;
            stackCat3.IsVisible = false;
            stackCat4.IsVisible = false;
            stackCat5.IsVisible = false;

            btCatRemove.IsVisible = false;
            btCat2Remove.IsVisible = false;
            btCat3Remove.IsVisible = false;
            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;

            cat1 = null;
            cat2 = null;
            cat3 = null;
            cat4 = null;
            cat5 = null;
        }

        /// <summary>
        /// Clears level 2 and below. Row 2 itself stays visible with an empty button, so another
        /// child of cat1 can be picked.
        /// </summary>
        void BtCat2Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory2.Text = "";
            pkCategory3.Text = "";
            pkCategory4.Text = "";
            pkCategory5.Text = "";

            stackCat3.IsVisible = false;
            stackCat4.IsVisible = false;
            stackCat5.IsVisible = false;

            btCat2Remove.IsVisible = false;
            btCat3Remove.IsVisible = false;
            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;

            cat2 = null;
            cat3 = null;
            cat4 = null;
            cat5 = null;
        }

        void BtCat3Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory3.Text = "";
            pkCategory4.Text = "";
            pkCategory5.Text = "";

            // Row 3 is kept visible so another child of cat2 can be picked.
            stackCat3.IsVisible = true;
            stackCat4.IsVisible = false;
            stackCat5.IsVisible = false;


            btCat3Remove.IsVisible = false;
            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;

            cat3 = null;
            cat4 = null;
            cat5 = null;
        }

        void BtCat4Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory4.Text = "";
            pkCategory5.Text = "";

            // Row 4 is kept visible so another child of cat3 can be picked.
            stackCat4.IsVisible = true;
            stackCat5.IsVisible = false;


            btCat4Remove.IsVisible = false;
            btCat5Remove.IsVisible = false;

            cat4 = null;
            cat5 = null;
        }

        void BtCat5Remove_Clicked(object sender, EventArgs e)
        {
            pkCategory5.Text = "";
            // Row 5 is kept visible so another child of cat4 can be picked.
            stackCat5.IsVisible = true;
            btCat5Remove.IsVisible = false;
            cat5 = null;
        }
        #endregion
        /// <summary>
        /// Uses the deepest level that holds a node, checking level 5 first and walking up. If that
        /// node still has children, Apply is blocked with a warning. For example, pick A (with
        /// children), then B (no children): cat2 is B and cat3 is null, so B passes the check and
        /// the first current account of B's OID is looked up.
        /// </summary>
        async void ApplyClicked()
        {
            try
            {
                // -1 means no account was resolved, either because nothing was picked or because
                // the lookup returned -1.
                int _cst = -1;
                if (cat5 != null)
                    _cst = AppVALVIVIO.odService.GetFirstCurrAccByCategory(cat5.OID);
                else
                {
                    if (cat4 != null)
                    {
                        // Level 4 has children but nothing is picked at level 5, so the user must
                        // go one level deeper.
                        if (pkCategory5 != null && cat4.Children.Count > 0 && cat5 == null)
                        {
                            ((NSApplication)Application.Current).OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                            return;
                        }
                        _cst = AppVALVIVIO.odService.GetFirstCurrAccByCategory(cat4.OID);
                    }
                    else
                    {
                        if (cat3 != null)
                        {
                            // Level 3 has children but nothing is picked at level 4.
                            if (pkCategory4 != null && cat3.Children.Count > 0 && cat4 == null)
                            {
                                ((NSApplication)Application.Current).OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                                return;
                            }
                            _cst = AppVALVIVIO.odService.GetFirstCurrAccByCategory(cat3.OID);
                        }
                        else
                        {
                            if (cat2 != null)
                            {
                                // Level 2 has children but nothing is picked at level 3.
                                if (pkCategory3 != null && cat2.Children.Count > 0 && cat3 == null)
                                {
                                    ((NSApplication)Application.Current).OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                                    return;
                                }
                                _cst = AppVALVIVIO.odService.GetFirstCurrAccByCategory(cat2.OID);
                            }
                            else
                            {
                                if (cat1 != null)
                                {
                                    // Level 1 has children but nothing is picked at level 2.
                                    if (pkCategory2 != null && cat1.Children.Count > 0 && cat2 == null)
                                    {
                                        ((NSApplication)Application.Current).OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = Resx.AppLocalization.WARN_COMPLETECATEGORY });
                                        return;
                                    }
                                    _cst = AppVALVIVIO.odService.GetFirstCurrAccByCategory(cat1.OID);
                                }
                            }
                        }
                    }
                }

                // No level picked, or no account found, ends in the not-found alert below.
                if (_cst != -1)
                {
                    var curracc = AppVALVIVIO.odService.GetCurrAcc(_cst);
                    // The fetched account is stored under "CST" before either path runs, even if
                    // GetCurrAcc returned null.
                    Application.Current.Properties["CST"] = curracc;
                    if (_issync)
                    {
                        // Sync path: opens the sync popup on top of this one when the REST service
                        // is available, and otherwise reports the service as down. This popup
                        // stays open in both cases.
                        if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                        {
                            await Navigation.PushPopupAsync(new ppSyncGetLite(2), false);
                        }
                        else ((NSApplication)Application.Current).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = Resx.AppLocalization.MSG_SERVICENOTALIVE });
                    }
                    else
                    {
                        if (curracc != null)
                        {
                            // Report path: pushes the price-list-by-category report onto the
                            // detail navigation of the master page stored under "AMP", then closes
                            // this popup.
                            await (Application.Current.Properties["AMP"] as mobileNSCoreLib.Paging.NSMasterPage).Detail.Navigation.PushAsync(new pgReportView(enumReport.PriceListCategory));
                            try { await PopupNavigation.Instance.PopAsync(false); } catch { }
                        }
                        else await DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.WARN_CURRACCCATNOTFOUND, Resx.AppLocalization.LBL_CLOSE);
                    }
                }
                else await DisplayAlert(Resx.AppLocalization.LBL_WARN, Resx.AppLocalization.WARN_CURRACCCATNOTFOUND, Resx.AppLocalization.LBL_CLOSE);

            }
            catch (Exception ex)
            {
                // Any failure is written to the system log under the Reports module and shown as
                // an error notification.
                AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Error, ODataService.enumMNo.Reports, null, "PriceOfferList.Category() => " + ex.Message);
                ((NSApplication)Application.Current).OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = ex.Message });
            }
        }
    }
}
