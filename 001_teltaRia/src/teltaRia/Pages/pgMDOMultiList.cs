/*
 * Shows the saved records of one mobile data object as a searchable list, and lets the user open,
 * edit, delete or create records. The constructor loads the object definition and builds the
 * controls. OnAppearing attaches the handlers and calls RefreshItems. RefreshItems shows a busy
 * overlay, awaits PopulateListAsync (which reads layout fields and record rows from the local
 * database and builds display strings into itmList), filters itmList by the search text and binds
 * it to the ListView. Handlers are attached in OnAppearing and removed in OnDisappearing, so they
 * only fire while the page is on screen.
 */
using FAB.Forms;
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    /// <summary>
    /// List page for a single mobile data object; the object id passed to the constructor decides
    /// which records, fields and record types (Survey, Visit) the page works with.
    /// </summary>
    public class pgMDOMultiList : ContentPage, INSPage
    {
        #region Variables
        /// <summary>
        /// The toolbar search item starts with this icon; TbSearch_Clicked swaps between the two
        /// icons on each tap.
        /// </summary>
        private const string ic_search_light = "ic_action_light_search.png";
        private const string ic_search = "ic_action_search.png";
        /// <summary>
        /// Loaded once in the constructor and read by every later step for its OID, Title, Type,
        /// Properties and tab layout.
        /// </summary>
        private npMDO mdo;
        /// <summary>
        /// Rebuilt as a whole by PopulateListAsync on every refresh, then possibly replaced by its
        /// filtered subset in RefreshItems before being bound as the list source.
        /// </summary>
        private List<npMDOList> itmList = new List<npMDOList>();
        private ToolbarItem tbSearch;
        private SearchBar searchBar;
        /// <summary>
        /// Overlay holding the activity indicator; it is stacked above the main layout and made
        /// visible only while RefreshItems runs.
        /// </summary>
        private StackLayout stackind;
        private ActivityIndicator indicator;
        private ListView lst;
        FloatingActionButton normalFab;
        #endregion

        #region Constructor
        public pgMDOMultiList(int mdoID)
        {
            // Loaded before ConstructUI because ConstructUI reads mdo.Title for the log entry and
            // the page title.
            this.mdo = AppVALVIVIO.odService.GetMobileDataObject(mdoID);

            this.ConstructUI();
        }
        #endregion

        #region Method

        /// <summary>
        /// UI Oluşturur.
        /// </summary>
        private void ConstructUI()
        {
            var DebugMode = AppVALVIVIO.IsDebugMode;

            // Records that this object's list was opened, identified by its title.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open,
                ODataService.enumMNo.MDO,
                null,
                this.mdo.Title,
                null,
                null);

            this.Title = this.mdo.Title;

            this.indicator = new ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                IsVisible = false
            };
            // Rows are recycled and have a fixed height of 76, so every visual difference between
            // rows, including the background colour, has to come through bindings in ItemTemplate.
            this.lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 76,
            };
            // Submitting the search runs a full refresh: the records are read again from the
            // database and only then filtered by the current text.
            this.searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = false,
                SearchCommand = new Command(() =>
                {
                    this.RefreshItems();
                }),
            };
            StackLayout layoutMain = new StackLayout
            {
                Orientation=StackOrientation.Vertical,
                VerticalOptions=LayoutOptions.FillAndExpand,
                HorizontalOptions=LayoutOptions.FillAndExpand,
                Children =
                {
                    this.searchBar,
                    this.lst
                }
            };
            // Background alpha of 10 out of 255 gives only a faint tint over the list while
            // loading.
            this.stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children =
                {
                    this.indicator
                }
            };

            // With All flags every value is proportional; a width and height of 1 make the child
            // as large as the parent, and an x and y of 1 then place it at (parentWidth - width) *
            // 1 = 0, so it covers the whole area.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(layoutMain, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(layoutMain, AbsoluteLayoutFlags.All);

            // stackind is added after layoutMain so it is drawn on top of the list.
            AbsoluteLayout abs = new AbsoluteLayout
            {
                Children =
               {
                   layoutMain,
                   this.stackind
               }
            };
            var layout = new RelativeLayout();

            // Application.Current.Properties must contain the "VDSRD" key when the page is built,
            // or the dictionary indexer throws; the button is hidden when the value is "Y".
            normalFab = new FloatingActionButton
            {
                Source = "ic_action_add.png",
                Size = FabSize.Normal,
                RippleColor = Color.Gray,
                NormalColor = Colors.MainColor,
                IsVisible=Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y",
            };
        
            //Buton Status
            layout.Children.Add(abs,
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.X;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Y;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height;
                }));
            // Places the button 16 units from the right and bottom edges; for a 360-wide parent
            // and a 56-wide button, x = 360 - 56 - 16 = 288.
            layout.Children.Add(normalFab,
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - normalFab.Width - 16;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - normalFab.Height - 16;
                }));

            // The icon here must match one of the constants, since the click handler compares the
            // current icon with ic_search to decide which one comes next.
            this.tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary
            };

            this.ToolbarItems.Add(this.tbSearch);

            // The constraints above read the button's own width and height, which are only known
            // after it is measured, so the layout is recomputed whenever the size changes.
            this.normalFab.SizeChanged += (object sender, EventArgs args) =>
            {
                layout.ForceLayout();
            };

            this.Content = layout;
        }

        /// <summary>
        /// Listeyi Poplate Eder.
        /// </summary>
        /// <returns></returns>
        private async Task PopulateListAsync()
        {

            // ConfigureAwait(false) lets the rest of this method continue without the captured
            // context, so the database reads that follow need not run on the UI thread.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            var DebugMode = AppVALVIVIO.IsDebugMode;

            //Önce görünecek alanları tespit ediyorum.
            var propertyList = new List<npMDOListField>();

            // VisibleIndex order decides the order in which fields are joined when several share a
            // section.
            using (IDbQuery rd = AppVALVIVIO.dbService.database.CreateQuery($"select Property, DisplayFormat, Prefix, Suffex, Section from MDOGrLy where MDO = {this.mdo.OID} order by VisibleIndex"))
            {
                while (rd.Read())
                {
                    npMDOListField fld = new npMDOListField
                    {
                        Property = this.mdo.Properties.Find(x => x.OID == rd.GetValueString(0)),
                        DisplayFormat = rd.GetValueString(1),
                        Prefix = rd.GetValueString(2),
                        Suffex = rd.GetValueString(3),
                        Section = rd.GetValueInt32(4).Value
                    };

                    npMDOLayoutViewItem tab = this.mdo.FindPropertyTabLayout(fld.Property.OID);

                    // Fields whose property is not placed on any layout tab are dropped, because
                    // the tab OID is needed to find the value row below.
                    if (tab != null)
                    {
                        fld.TabOID = tab.OID;

                        propertyList.Add(fld);
                    }
                }
            }

            //Data okunuyor..
            var sql = $"select * from EMDODataMaster  where MDO = {this.mdo.OID} "
                        + $"  and CurrAcc {((this.mdo.Type == enumMDOType.Survey) ? "is null" : "=" + ((Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString()))} "
                        + $"  and Company = {(Application.Current.Properties["ACMP"] as NSCompany).OID} ";
            var list = new List<npMDOList>();
            // For Survey objects only rows with no current account are read; for other types only
            // rows of the account stored under "CST". Both are limited to the company stored under
            // "ACMP". Columns are read by position, so column 0 must be the row OID and column 3
            // the sent flag.
            using (IDbQuery rd = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                while (rd.Read())
                {
                    npMDOList itm = new npMDOList()
                    {
                        OID = rd.GetValueString(0),
                        IsSended = rd.GetValueBool(3).Value
                    };

                    //Fieldlar alınıyor.
                    foreach (npMDOListField mdofld in propertyList)
                    {
                        String s = null;

                        // One query per record and field selects the property's column from the
                        // value row of that record and tab; only the first row returned is used.
                        using (IDbQuery qr2 = AppVALVIVIO.dbService.database.CreateQuery("select " + mdofld.Property.Field.ToString() + $" from EMDOData where Master = '{itm.OID}' and  MDOLayoutTab = '{ mdofld.TabOID}'"))
                        {
                            if (qr2.Read())
                            {

                                //Text ise
                                if (mdofld.Property.DataType == enumMobileDataObjectPropertyDataType.Text || mdofld.Property.DataType == enumMobileDataObjectPropertyDataType.NText)
                                {
                                    // A null prefix or suffix adds nothing to the concatenation,
                                    // so fields without them show just the value.
                                    s = Convert.ToString(mdofld.Prefix) + qr2.GetValueString(0) + Convert.ToString(mdofld.Suffex);
                                }
                                else if (mdofld.Property.DataType == enumMobileDataObjectPropertyDataType.DecimalNumber || mdofld.Property.DataType== enumMobileDataObjectPropertyDataType.IntegerNumber)
                                {
                                    // DisplayFormat is used as a composite format string; with
                                    // "{0:N2}" and a value of 1234.5 an en-US culture gives
                                    // "1,234.50". Without a format the plain double conversion is
                                    // used.
                                    s = Convert.ToString(mdofld.Prefix) + (!string.IsNullOrEmpty(mdofld.DisplayFormat) ? string.Format(mdofld.DisplayFormat, qr2.GetValueDouble(0)) : Convert.ToString(qr2.GetValueDouble(0))) + Convert.ToString(mdofld.Suffex);
                                }
                                //Tarih hadisesi
                                else if (mdofld.Property.DataType == enumMobileDataObjectPropertyDataType.Date)
                                {
                                    // Dates follow the same rule as numbers: DisplayFormat if set,
                                    // otherwise the default DateTime text.
                                    s = Convert.ToString(mdofld.Prefix) + (!string.IsNullOrEmpty(mdofld.DisplayFormat) ? string.Format(mdofld.DisplayFormat, qr2.GetValueDateTime(0)) : Convert.ToString(qr2.GetValueDateTime(0))) + Convert.ToString(mdofld.Suffex);
                                }
                                else if (mdofld.Property.DataType == enumMobileDataObjectPropertyDataType.Lookup || mdofld.Property.DataType == enumMobileDataObjectPropertyDataType.LookupWithSearch)
                                {
                                    // The stored value is resolved through the property's data
                                    // view into a display name; when no matching record comes
                                    // back, s stays null and the field contributes nothing.
                                    var lk = AppVALVIVIO.odService.GetMDOLookupDataRecord(mdofld.Property.DataViewID.Value, mdofld.Property.DisplayMember.ToString(), mdofld.Property.ValueMember.ToString(), qr2.GetValueString(0));
                                    if (lk != null)
                                    {
                                        s = Convert.ToString(mdofld.Prefix) + lk.Name + Convert.ToString(mdofld.Suffex);
                                    }
                                }
                            }
                            // Section 0 feeds Description and sections 1 to 4 the four
                            // alternatives; any other section number is ignored. Fields in the
                            // same section are joined with no separator, so "A" and "B" give "AB".
                            if (s != null)
                            {
                                if (mdofld.Section == 0)
                                {
                                    itm.Description = itm.Description + s;
                                }
                                else if (mdofld.Section == 1)
                                {
                                    itm.Alternative1 = itm.Alternative1 + s;
                                }
                                else if (mdofld.Section == 2)
                                {
                                    itm.Alternative2 = itm.Alternative2 + s;
                                }
                                else if (mdofld.Section == 3)
                                {
                                    itm.Alternative3 = itm.Alternative3 + s;
                                }
                                else if (mdofld.Section == 4)
                                {
                                    itm.Alternative4 = itm.Alternative4 + s;
                                }
                            }
                        }
                    }
                    //Alternatif Alanlar boş kalırsa solda hata çıkıyor.
                    if (itm.Alternative1 == null)
                    {
                        itm.Alternative1 = "";
                    }

                    if (itm.Alternative2 == null)
                    {
                        itm.Alternative2 = "";
                    }

                    if (itm.Alternative3 == null)
                    {
                        itm.Alternative3 = "";
                    }

                    if (itm.Alternative4 == null)
                    {
                        itm.Alternative4 = "";
                    }

                    if (itm.Description == null)
                    {
                        itm.Description = "";
                    }
                 
                    // Default row colour; ItemTemplate binds its root background to this property.
                    itm.BackGroundColor = Color.White;

                    // Visit records are checked for a stored location: a row counts as located
                    // when its master row has a Latitude other than -1 for the current account.
                    if (this.mdo.Type== enumMDOType.Visit)
                    {
                      
                        var isLatLong = false;
                        using (var rd3 = AppVALVIVIO.dbService.database.CreateQuery("select * from MDO  where OID =  " + this.mdo.OID.ToString() + $"  and OID in (select MDO from EMDODataMaster where Latitude <> -1 and CurrAcc = {(Application.Current.Properties["CST"] as NSCurrAcc).OID} and OID='{itm.OID}' ) "))
                        {
                            // Finding one row is enough, so the loop stops after the first.
                            while (rd3.Read())
                            {
                                isLatLong = true;
                          
                                break;
                            }
                        }

                        if(!isLatLong)
                        {
                            // Records without a location get a different background so they stand
                            // out in the list.
                            itm.BackGroundColor = Color.FromHex("#F3D5CB");
                        }
                       
                    }

                    list.Add(itm);
                }
            }

            // The list is swapped in only after every row is built, so itmList never holds a
            // partly filled set.
            itmList = list;
        }

        /// <summary>
        /// Fired without awaiting from several places (appearing, search submit, cleared search
        /// text, delete), and each call rereads everything from the database.
        /// </summary>
        public async void RefreshItems()
        {
            var DebugMode = AppVALVIVIO.IsDebugMode;

            this.stackind.IsVisible = true;
            this.indicator.IsRunning = true;
            try
            {

                this.lst.BeginRefresh();
                // The old source is dropped before loading so the list is empty while the new data
                // is read.
                this.lst.ItemsSource = null;

                // This await has no ConfigureAwait, so the code after it resumes on the caller's
                // context before the list is bound.
                await this.PopulateListAsync();

                var lst = itmList.ToList();
                // Case-insensitive substring match over the description and the four alternatives;
                // typing "ank" keeps a row whose Alternative2 is "Bank". itmList is overwritten
                // with the subset, which the next refresh rebuilds from the database anyway.
                if (!string.IsNullOrEmpty(this.searchBar.Text))
                {

                    itmList = lst.Where(x =>
                   x.Alternative1.ToUpper().Contains(this.searchBar.Text.ToUpper()) ||
                   x.Alternative2.ToUpper().Contains(this.searchBar.Text.ToUpper()) ||
                   x.Alternative3.ToUpper().Contains(this.searchBar.Text.ToUpper()) ||
                   x.Alternative4.ToUpper().Contains(this.searchBar.Text.ToUpper()) ||
                   x.Description.ToUpper().Contains(this.searchBar.Text.ToUpper())).ToList();
                }


                this.lst.ItemsSource = itmList;


                this.lst.EndRefresh();

            }
            catch (Exception ex)
            {
                // Errors from loading or filtering are shown to the user and written to the system
                // log.
                this.OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = $"{AppLocalization.LBL_ERRWHLPOP} - {ex.Message}" });

                // log error
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Survey, null, $"{AppLocalization.LBL_SURVEY}=>{AppLocalization.LBL_ERRWHLPOP}", null, null);
            }

            // Runs after the try or catch, so the overlay is hidden whether loading succeeded or
            // failed.
            this.stackind.IsVisible = false;
            this.indicator.IsRunning = false;
        }
        #endregion

        #region Action

        /// <summary>
        /// Arama butonu process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TbSearch_Clicked(object sender, EventArgs e)
        {
            var DebugMode = AppVALVIVIO.IsDebugMode;
            // The item is taken off the toolbar while its icon changes and added back at the end
            // of the handler.
            this.ToolbarItems.Remove(this.tbSearch);
            // Alternates the icon: when it is ic_search it becomes ic_search_light, otherwise
            // ic_search, so the first tap changes the initial light icon to ic_search.
            this.tbSearch.Icon = ImageSource.FromFile((string)this.tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;



            // Each tap toggles the search bar; focus follows the new visibility.
            this.searchBar.IsVisible = !this.searchBar.IsVisible;

            if (this.searchBar.IsVisible)
            {
                this.searchBar.Focus();
            }
            else
            {
                this.searchBar.Unfocus();

            }

            this.ToolbarItems.Add(this.tbSearch);
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only clearing the box triggers a refresh, which brings back the unfiltered list;
            // typing alone does not, and filtering waits for the search command.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                this.RefreshItems();
            }
        }

        /// <summary>
        /// Yeni kayıt.
        /// Survey/Visit
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void NormalFab_Clicked(object sender, EventArgs e)
        {
            // A new record is opened in the tabbed page under a freshly generated GUID string.
            await this.Navigation.PushAsync(new pgMDOTabbedPage(this.mdo.OID, Guid.NewGuid().ToString()));
        }
        #endregion

        #region INSPage Members
        /// <summary>
        /// Page notifications are passed on to the running application object.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            ((NSApplication)NSApplication.Current).OnNotify(data);
        }
        #endregion

        #region Override Members
        /// <summary>
        /// Lets callers outside the page request the same reload as RefreshItems.
        /// </summary>
        public void RefreshPage()
        {
            this.RefreshItems();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The list is reloaded every time the page appears, so edits made on the tabbed page
            // show up on return.
            this.RefreshItems();

            // Handlers are attached on every appearance and removed in OnDisappearing; the pairing
            // keeps each handler attached once while visible.
            this.lst.ItemSelected += this.Lst_ItemSelected;
            this.normalFab.Clicked += this.NormalFab_Clicked;
            this.tbSearch.Clicked += this.TbSearch_Clicked;
            this.searchBar.TextChanged += this.SearchBar_TextChanged;

        }

        /// <summary>
        /// Detaches the same four handlers that OnAppearing attached, before the base call.
        /// </summary>
        protected override void OnDisappearing()
        {
            this.lst.ItemSelected -= this.Lst_ItemSelected;
            this.normalFab.Clicked -= this.NormalFab_Clicked;
            this.tbSearch.Clicked -= this.TbSearch_Clicked;
            this.searchBar.TextChanged -= this.SearchBar_TextChanged;
            base.OnDisappearing();
        }

        /// <summary>
        /// List Item Template
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            /// <summary>
            /// Builds one row: Description in bold on top, then Alternative1 and Alternative2 side
            /// by side, then Alternative3 and Alternative4; every label and the background are
            /// bound to npMDOList properties so recycled cells show the current row.
            /// </summary>
            public ItemTemplate()
            {
                Label lb1 = new Label
                {
                    TextColor = Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    FontAttributes = FontAttributes.Bold
                };
                Label lb2 = new Label
                {
                    TextColor = Color.FromHex("#FFA726"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                Label lb3 = new Label
                {
                    TextColor = Color.FromHex("#FFA726"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                Label lb4 = new Label
                {
                    TextColor = Color.FromHex("#FFA726"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                Label lb5 = new Label
                {
                    TextColor = Color.FromHex("#FFA726"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };


                lb1.SetBinding(Label.TextProperty, "Description");
                lb2.SetBinding(Label.TextProperty, "Alternative1");
                lb3.SetBinding(Label.TextProperty, "Alternative2");
                lb4.SetBinding(Label.TextProperty, "Alternative3");
                lb5.SetBinding(Label.TextProperty, "Alternative4");

                //Text
                var root = new StackLayout
                {
                    Padding = new Thickness(2),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 2,
                    Children =
                     {

                        lb1,
                        new StackLayout{  Orientation= StackOrientation.Horizontal, VerticalOptions= LayoutOptions.FillAndExpand, HorizontalOptions=  LayoutOptions.FillAndExpand,
                            Children=
                            {
                                lb2,lb3
                            }
                        },
                        new StackLayout{  Orientation= StackOrientation.Horizontal, VerticalOptions= LayoutOptions.FillAndExpand, HorizontalOptions=  LayoutOptions.FillAndExpand ,
                            Children=
                            {
                                  lb4,lb5
                            }
                        }
                     }
                };
                // Binding the background, rather than setting it, keeps the Visit location colour
                // right when cells are reused.
                root.SetBinding(StackLayout.BackgroundColorProperty, "BackGroundColor");
                
                this.View = root;
            }
        }

        #endregion

        #region Action List

        /// <summary>
        /// Lists selected item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Selection events with no item are ignored.
            if ((e.SelectedItem == null)) return;

            // Sent records open straight in the tabbed page with no menu.
            if ((e.SelectedItem as npMDOList).IsSended == true)
            {

                await this.Navigation.PushAsync(new pgMDOTabbedPage(this.mdo.OID, (e.SelectedItem as npMDOList).OID));
            }
            else
            {
                // Unsent records get an action sheet whose first action opens the record; its
                // label is the browse text when "VDSRD" is "Y" and the edit text otherwise.
                var cfgActionSheet = new Acr.UserDialogs.ActionSheetConfig();
                cfgActionSheet.SetTitle(title: null);
                cfgActionSheet.SetCancel(
                    text: AppLocalization.BTN_CANCEL.ToUpper());
                var actionmenu = AppLocalization.BTN_EDIT;

                if (Convert.ToString(Application.Current.Properties["VDSRD"]) == "Y")
                {
                    actionmenu = AppLocalization.BTN_BROWSEDATA;
                }

                cfgActionSheet.Add(
                    text: actionmenu,
                    action: () =>
                    {
                        try
                        {
                            this.Navigation.PushAsync(new pgMDOTabbedPage(this.mdo.OID, (e.SelectedItem as npMDOList).OID));
                        }
                        catch (Exception ex)
                        {
                            AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.MDO, null, "Lst_ItemSelected()-> Edit => " + ex.Message, null, null);
                            this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppLocalization.LBL_ERRWHLPOP} {ex.Message}" });
                        }
                    });

                // Delete is offered only when "VDSRD" is not "Y", matching the rule that hides the
                // add button.
                if (Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
                {
                    cfgActionSheet.Add(
                        text: AppLocalization.BTN_DELETE,
                        action: async () =>
                        {
                            // Delete Confirm
                            var answer = await this.DisplayAlert(AppLocalization.LBL_WARN, AppLocalization.MSG_ASKDELETERECORD, AppLocalization.BTN_YES, AppLocalization.BTN_NO);

                            if (answer)
                            {
                                try
                                {
                                    // After the record is deleted the user is notified and the
                                    // list is reloaded so the row disappears.
                                    AppVALVIVIO.odService.DeleteMDOData((e.SelectedItem as npMDOList).OID);
                                    this.OnNotify(new NSNotify { Type = enumNotifyType.OK, Data = AppLocalization.MSG_RECORDDELETED });
                                    this.RefreshItems();
                                }
                                catch (Exception ex)
                                {
                                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.MDO, null, "Lst_ItemSelected()-> Delete => " + ex.Message, null, null);
                                    this.OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = $"{AppLocalization.LBL_ERRWHLDELETE} {ex.Message}" });
                                }
                            }
                        });  // Delete
                }

                // Shows the sheet; the chosen action runs its callback above.
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(cfgActionSheet);
            }
        }

        #endregion
    }
}
