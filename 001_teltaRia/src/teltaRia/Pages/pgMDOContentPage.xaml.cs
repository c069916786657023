/*
 * Shows a master-data-object page as a grid of records in a list that can be searched and
 * filtered, and checks records against required-field and rule settings before they are accepted.
 * BuildGrid loads the rows from the data service into recordList, copies them into filterList and
 * binds that list to the ListView. Searching, changing the filter menu and clearing the search bar
 * each rebuild filterList from recordList and assign ItemsSource again. The search command applies
 * the slide-menu filter through ApllyFilterForAllToList first and then narrows that result by
 * text. HasAnyIssueForTheRules checks either the grid rows or the single form record and posts a
 * warning through OnNotify at the first problem it finds.
 */
using mobileNSCoreLib.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public partial class pgMDOContentPage : SlideOverKit.MenuContainerPage, mobileNSCoreLib.Paging.INSPage
    {
        /// <summary>
        /// Replaces six uppercase Turkish letters with their plain ASCII forms so that text
        /// comparisons ignore those accents. For example, "ŞEKER" becomes "SEKER". Lowercase
        /// letters are not replaced, so callers must call ToUpper first, as both the search text
        /// and the record fields do.
        /// </summary>
        public string ConvertTC(string text)
        {
            return text.Replace("İ", "I")
                .Replace("Ş", "S")
                .Replace("Ğ", "G")
                .Replace("Ç", "C")
                .Replace("Ü", "U")
                .Replace("Ö", "O");
        }

        /// <summary>
        /// Normalizes the search bar text the same way each record field is normalized, so that
        /// Contains compares like with like. It is called again for every field of every record
        /// during a search.
        /// </summary>
        string GetSearchSqlText()
        {
            return ConvertTC(searchBar.Text.ToUpper());
        }

        void BuildGrid(npMDOLayoutViewItem layoutp)
        {
            // The first row layout is captured once and used as the template for every list cell
            // built by the ItemTemplate below.
            npMDOLayoutViewItem gridLayoutx = layoutp.Property.RowLayout[0];
            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = true,
                SearchCommand = new Command(() =>
                {
                    // Becomes true only when the text search finds at least one match. Otherwise
                    // the block at the end restores the full list and posts a warning.
                    bool isFiltered = false;
                    if (!string.IsNullOrEmpty(searchBar.Text))
                    {
                        pgMDOFilterSlideMenu filterMenu = SlideMenu as pgMDOFilterSlideMenu;
                        filterList = null;
                        filterList = new List<MDOData>();
                        // With no filter menu, or with no filter criteria set, all records are
                        // copied here. When criteria are set, ApllyFilterForAllToList has already
                        // added the matching rows to the fresh filterList and returns false, so
                        // the text search runs only over those rows.
                        if (filterMenu == null || ApllyFilterForAllToList(filterMenu.FilterData))
                        {
                            recordList.ToList().ForEach((t) =>
                            {
                                filterList.Add(t);
                            });
                        }
                        // A record matches if any of its thirteen text fields, after uppercasing
                        // and ConvertTC, contains the normalized search text. Null fields are
                        // skipped, and the first hit returns at once.
                        var x = filterList.Where((rc) =>
                        {
                            if ((rc.StaticText1 != null && ConvertTC(rc.StaticText1.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.StaticText2 != null && ConvertTC(rc.StaticText2.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.StaticText3 != null && ConvertTC(rc.StaticText3.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.StaticText4 != null && ConvertTC(rc.StaticText4.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.StaticText5 != null && ConvertTC(rc.StaticText5.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }

                            if ((rc.Note1 != null && ConvertTC(rc.Note1.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.Note2 != null && ConvertTC(rc.Note2.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.Note3 != null && ConvertTC(rc.Note3.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.Text1 != null && ConvertTC(rc.Text1.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.Text2 != null && ConvertTC(rc.Text2.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.Text3 != null && ConvertTC(rc.Text3.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.Text4 != null && ConvertTC(rc.Text4.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            if ((rc.Text5 != null && ConvertTC(rc.Text5.ToUpper()).Contains(GetSearchSqlText())))
                            {
                                return true;
                            }
                            return false;
                        }).ToList();
                        // The list is replaced only when there are matches, so a search with no
                        // hits never leaves the list empty.
                        if (x != null && x.Count > 0)
                        {
                            isFiltered = true;
                            filterList = null;
                            filterList = new List<MDOData>();
                            x.ForEach((t) =>
                            {
                                filterList.Add(t);
                            });
                            lstItems.ItemsSource = filterList;
                        }
                    }

                    // Runs when nothing matched and also when the search is submitted with empty
                    // text. In both cases all records are shown again and the records-not-found
                    // warning is posted.
                    if (!isFiltered)
                    {
                        filterList = null;
                        filterList = new List<MDOData>();
                        recordList.ToList().ForEach((t) =>
                        {
                            filterList.Add(t);
                        });
                        lstItems.ItemsSource = filterList;
                        OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = AppLocalization.WARN_RECORDSNOTFOUND });
                    }
                })
            };
            // Clearing non-empty text restores the full unfiltered record list without a search
            // being submitted. The active slide-menu filter is not reapplied here.
            searchBar.TextChanged += (object s, TextChangedEventArgs e) =>
               {
                   if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
                   {
                       filterList = null;
                       filterList = new List<MDOData>();
                       recordList.ToList().ForEach((t) =>
                       {
                           filterList.Add(t);
                       });
                       lstItems.ItemsSource = filterList;
                   }
               };
            if (Device.RuntimePlatform == Device.Android)
            {
                searchBar.HeightRequest = 40;
            }
            // RecycleElement reuses cells while scrolling, so every cell shows its record only
            // through the bindings set in the template. Every row has the fixed height
            // GridRowHeigt because HasUnevenRows is false.
            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.FromHex("#EAEAEA"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                IsGroupingEnabled = false,
                RowHeight = layoutp.Property.GridRowHeigt,
            };
            lstItems.ItemTemplate = new DataTemplate(() =>
            {
                npMDOLayoutViewItem viewLayout = gridLayoutx;
                // A thin strip at the left edge of each row, colored from the record's RColor2
                // property.
                BoxView rowColorBox = new BoxView { WidthRequest = 2, HeightRequest = layoutp.Property.GridRowHeigt, VerticalOptions = LayoutOptions.FillAndExpand };
                rowColorBox.SetBinding(BoxView.ColorProperty, "RColor2");
                StackLayout rowLayout = new StackLayout
                {
                    Padding = new Thickness(4d, 4d, 4d, 4d),
                    Orientation = StackOrientation.Vertical,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 2
                };
                BuildLayout(viewLayout, rowLayout, rowLayout, true);
                // The row background is bound to RColor, so a change to that value on a record
                // recolors its cell.
                rowLayout.SetBinding(VisualElement.BackgroundColorProperty, "RColor");
                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(0, 0, 0, 0),
                        Spacing = 0,
                        Children =
                        {
                            new BoxView { BackgroundColor = Color.FromHex("#b5b3b3"), WidthRequest = 1, HeightRequest = 1, HorizontalOptions = LayoutOptions.FillAndExpand },
                            new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                Padding = new Thickness(0, 0, 0, 0),
                                BackgroundColor = Color.Transparent,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.Center,
                                Spacing = 0,
                                Children =
                                {
                                    rowColorBox,
                                    rowLayout
                                }
                            }
                        }
                    }
                };
            });
            // Loads the grid rows for this view, using its data view id, SQL filter, the object's
            // master key and the layout OID. These become the master list that every search and
            // filter starts from.
            recordList = AppVALVIVIO.odService.GetMDOGridData((int)layoutp.Property.DataViewID, layoutp.Property.FilterSQL, mdo.MasterKey, layout.OID, layoutp.Property);
            // Each row is given a reference back to the owning object, which later rule processing
            // and bindings can use.
            foreach (MDOData item in recordList)
            {
                item.MDO = mdo;
            }
            PrepareGridPropertyValues(layoutp.Property.GridItems);
            // The loaded rows are attached to the current record as its grid items, and a record
            // is created first if none exists.
            if (record == null)
            {
                record = new MDOData();
            }
            record.GridListItems = recordList;
            // Rows are added to the existing filterList rather than to a new list, so filterList
            // must already exist when BuildGrid runs.
            recordList.ToList().ForEach((t) =>
            {
                filterList.Add(t);
            });
            lstItems.ItemsSource = filterList;

            // The filter toolbar button and the slide menu are created only if at least one grid
            // column is a filter field.
            bool hasFilterField = false;
            foreach (npMDOProperty p in layoutp.Property.GridItems)
            {
                if (p.IsFilterField == true)
                {
                    hasFilterField = true;
                    // A filter field that is a String with MaxLength 999 turns on the barcode
                    // toolbar button, which opens scanPage.
                    if (p.DataType == enumMobileDataObjectPropertyDataType.String && p.MaxLength == 999)
                    {
                        hasBarcode = true;
                    }
                }
            }
            if (hasFilterField)
            {
                if (hasBarcode)
                {
                    ToolbarItems.Add(new ToolbarItem("", Icon = null, () =>
                    {
                        Navigation.PushAsync(scanPage);
                    }, 0, 0)
                    {
                        Text = "BARKOD",
                        Priority = 1,
                        Order = ToolbarItemOrder.Primary
                    });
                }
                // FilterChanged is subscribed here, so every change in the menu's filter data
                // rebuilds the list through ApllyFilterForAllToList.
                SlideMenu = new pgMDOFilterSlideMenu(this);
                (SlideMenu as pgMDOFilterSlideMenu).OnFilterChanged += FilterChanged;
                // Toggles the slide menu: it hides the menu if it is shown and shows it otherwise.
                // Each action is invoked only if it is set.
                ToolbarItems.Add(new ToolbarItem("", Icon = null, () =>
                {
                    if (SlideMenu.IsShown)
                        HideMenuAction?.Invoke();
                    else
                        ShowMenuAction?.Invoke();
                }, 0, 0)
                {
                    Text = AppLocalization.LBL_FILTER.ToUpper(),
                    Priority = 1,
                    Order = ToolbarItemOrder.Primary
                });
            }
            // The page content is just the search bar above the list, and it replaces any content
            // the page had before.
            Content = new StackLayout
            {
                BackgroundColor = Colors.HavyLightGrey,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    searchBar,
                    lstItems
                }
            };
        }

        /// <summary>
        /// Finds a public property of MDOData by exact name through reflection and returns its
        /// value as a string. Both a null value and an unknown name give an empty string.
        /// </summary>
        string GetFilterPropertyValue(string fieldName, MDOData data)
        {
            foreach (var prop in typeof(MDOData).GetProperties())
            {
                if (prop.Name == fieldName)
                {
                    return Convert.ToString(prop.GetValue(data, null));
                }
            }
            return "";
        }

        /// <summary>
        /// A filter slot with an empty field name or an empty value places no constraint and passes
        /// every row. Otherwise the comparison is an exact, case-sensitive string match:
        /// Filter1FieldName "Text1" with Filter1 "A" keeps only rows whose Text1 is exactly "A".
        /// </summary>
        bool IsFilterProper(string fieldName, string value, MDOData data)
        {
            if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(value))
            {
                return true;
            }
            return GetFilterPropertyValue(fieldName, data) == value;
        }

        /// <summary>
        /// Returns true when no criteria are set, which tells the caller to copy every record
        /// itself. Otherwise it appends the matching rows to filterList and returns false. Callers
        /// must reset filterList before calling, or rows are added on top of old ones.
        /// </summary>
        private bool ApllyFilterForAllToList(MDOFilterTemp filter)
        {
            if (string.IsNullOrEmpty(filter.Filter1FieldName) && string.IsNullOrEmpty(filter.Filter1) &&
                string.IsNullOrEmpty(filter.Filter2FieldName) && string.IsNullOrEmpty(filter.Filter2) &&
                string.IsNullOrEmpty(filter.Filter3FieldName) && string.IsNullOrEmpty(filter.Filter3) &&
                string.IsNullOrEmpty(filter.Filter4FieldName) && string.IsNullOrEmpty(filter.Filter4) &&
                string.IsNullOrEmpty(filter.Filter5FieldName) && string.IsNullOrEmpty(filter.Filter5) &&
                filter.ChangesOnly == false && filter.EmptyOnly == false)
            {
                return true;
            }
            // Filter slots 1 to 5 are combined with AND, so a row must pass every slot that is
            // set.
            List<MDOData> filtered = recordList.Where((x) =>
            {
                if (IsFilterProper(filter.Filter1FieldName, filter.Filter1, x) == false)
                    return false;
                if (IsFilterProper(filter.Filter2FieldName, filter.Filter2, x) == false)
                    return false;
                if (IsFilterProper(filter.Filter3FieldName, filter.Filter3, x) == false)
                    return false;
                if (IsFilterProper(filter.Filter4FieldName, filter.Filter4, x) == false)
                    return false;
                if (IsFilterProper(filter.Filter5FieldName, filter.Filter5, x) == false)
                    return false;

                // ChangesOnly keeps only rows where IsRowModified is true.
                if (filter.ChangesOnly == true && ((filter.ChangesOnly == true && x.IsRowModified == false)))
                {
                    return false;
                }
                // EmptyOnly keeps only rows that are not modified. If both ChangesOnly and
                // EmptyOnly are set, no row can pass.
                if (filter.EmptyOnly == true && filter.EmptyOnly == true && x.IsRowModified == true)
                {
                    return false;
                }
                return true;
            }).ToList();
            filtered.ForEach((t) =>
            {
                filterList.Add(t);
            });
            return false;
        }
        /// <summary>
        /// Starts from an empty list and lets ApllyFilterForAllToList fill it, or copies every
        /// record when no criteria are set. The current search bar text is not applied here.
        /// </summary>
        void FilterChanged(object sender, EventArgs args)
        {
            pgMDOFilterSlideMenu filterMenu = SlideMenu as pgMDOFilterSlideMenu;
            filterList = null;
            filterList = new List<MDOData>();
            if (ApllyFilterForAllToList(filterMenu.FilterData) == true)
            {
                recordList.ToList().ForEach((t) =>
                {
                    filterList.Add(t);
                });
            }

            lstItems.ItemsSource = filterList;
        }

        /// <summary>
        /// Returns true and posts one warning as soon as a check fails, and returns false when
        /// every check passes. Grid pages check each row in recordList. Form pages check the single
        /// record's required layout values and its VerifyValue rules.
        /// </summary>
        public bool HasAnyIssueForTheRules()
        {
            if (isGrid)
            {
                foreach (MDOData kaydim in recordList)
                {
                    // Clears any earlier highlight before the row is checked again.
                    kaydim.RowColor = null;
                    IEnumerable<System.Reflection.PropertyInfo> props = typeof(MDOData).GetRuntimeProperties();

                    // When grid rules exist, CallPropertyChange is called for every MDOData
                    // property name on the row, before the mandatory check reads that row.
                    if (gridLayout.Property != null)
                        if (gridLayout.Property.GridRules != null)
                            if (gridLayout.Property.GridRules.Count > 0)
                            {
                                foreach (System.Reflection.PropertyInfo propx in props)
                                {
                                    kaydim.CallPropertyChange(@propx.Name);
                                }
                            }
                    if (kaydim.IsMandatory == true)
                    {
                        // A mandatory picture field passes only if the row has at least one
                        // picture. The row is highlighted and the method stops at the first row
                        // that fails.
                        if (kaydim.MandatoryRule.SourceProperty.DataType == enumMobileDataObjectPropertyDataType.Picture)
                        {
                            if (kaydim.PictureDataList == null || kaydim.PictureDataList.Count == 0)
                            {
                                kaydim.RowColor = "#F3D5CB";
                                OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = "Zorunlu alana değer girmelisiniz! " + kaydim.MandatoryRule.SourceProperty.DisplayName });
                                return true;
                            }
                        }
                        else
                        {
                            // For other mandatory fields, the rule's Field name is matched against
                            // the property names, and a null value fails the check.
                            var pname = kaydim.MandatoryRule.SourceProperty.Field.ToString();
                            foreach(System.Reflection.PropertyInfo prop in props)
                            {
                                if(prop.Name == pname)
                                {
                                    if(prop.GetValue(kaydim)== null)
                                    {
                                        kaydim.RowColor = "#F3D5CB";
                                        OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = "Zorunlu alana değer girmelisiniz! " + kaydim.MandatoryRule.SourceProperty.DisplayName });
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                bool isEmptytAdd = false;
                // Rows whose StaticDate5 or Date5 equals this fixed date take the separate path
                // below. The check looks only for equality with it.
                DateTime d2 = new DateTime(1999, 9, 9, 0, 0, 0);
                // A required grid needs at least one modified row. If no row is modified, the
                // method fails before any column is checked.
                if (gridLayout.Property.IsRequired == true)
                {
                    bool recordExists = false;
                    foreach (MDOData kaydim in recordList)
                    {
                        if (kaydim.IsRowModified == true)
                        {
                            recordExists = true;
                            break;
                        }
                    }
                    if (recordExists == false)
                    {
                        OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = "En az bir satır için veri girişi yapmalısınız." });
                        return true;
                    }
                }
                // Columns are checked row by row against the grid items. Unbound items are
                // skipped, and an item is checked only if it is required or the row carries the
                // fixed date.
                System.Reflection.PropertyInfo[] _props = typeof(MDOData).GetProperties();
                foreach (MDOData kaydim in recordList)
                {
                    kaydim.RowColor = null;
                    foreach (npMDOProperty item in gridLayout.Property.GridItems)
                    {
                        if (item.DataType != enumMobileDataObjectPropertyDataType.Unbound)
                        {
                            if (item.IsRequired || kaydim.StaticDate5 == d2 || kaydim.Date5 == d2)
                            {
                                foreach (System.Reflection.PropertyInfo prop in _props)
                                {
                                    if (prop.Name == item.Field.ToString())
                                    {
                                        // Modified rows with the fixed date fail only when a
                                        // required item's value is null. Unmodified rows with the
                                        // fixed date are highlighted and counted instead of
                                        // stopping the check, so every such row in the list gets
                                        // colored.
                                        if (kaydim.StaticDate5 == d2 || kaydim.Date5 == d2)
                                        {
                                            if (kaydim.IsRowModified == true)
                                            {
                                                if (item.IsRequired && prop.GetValue(kaydim) == null)
                                                {
                                                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, item.DisplayName) });
                                                    return true;
                                                }
                                                continue;
                                            }
                                            kaydim.RowColor = "#F3D5CB";
                                            if (kaydim.StaticDate5 == d2 || kaydim.Date5 == d2)
                                            {
                                               isEmptytAdd = true;
                                            }
                                            else
                                                OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, item.DisplayName) });
                                            if (isEmptytAdd)
                                            {
                                                continue;
                                            }
                                            else
                                                return true;
                                        }

                                        // Rows without the fixed date fail at the first required
                                        // item whose value is null.
                                        if (prop.GetValue(kaydim) == null)
                                        {
                                            OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, item.DisplayName) });
                                            return true;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
                // One warning covers all the unmodified fixed-date rows that were highlighted
                // above.
                if(isEmptytAdd)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = "Zorunlu satırlar için veri girişi yapmalısınız." });
                    return true;
                }
            }
            else//FORM
            {

                // The form's layout is checked for required values first, and the returned item's
                // display name is put into the warning.
                npMDOLayoutViewItem checkLayout = CheckViewRequiredValue(layout);
                if (checkLayout != null)
                {
                    OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, checkLayout.Property.DisplayName + "\n") });
                    return true;
                }
                // Only VerifyValue rules are checked here. Other rule actions on the event
                // properties are ignored.
                foreach (MDOEventCheckProperty _p in record.EventProperties)
                {
                    npMDORule rule = _p.Rule;
                    if (rule.Action == enumMobileDataObjectRuleAction.VerifyValue)
                    {
                        // When a rule targets its own source property, its SQL runs against the
                        // local database. The first column is true when the value is valid, and
                        // the optional second column replaces the default message. If no row comes
                        // back, the check passes.
                        if (rule.TargetProperty.OID == rule.SourceProperty.OID)
                        {
                            bool x = false;
                            string message = string.Format(AppLocalization.WARN_EMPTYRECORD, _p.Property.DisplayName + "\n");
                            using (var query = AppVALVIVIO.dbService.database.CreateQuery(mdo.BuildRuleSqlString(_p.Rule.SqlString, _p.Property, record)))
                            {
                                if (query.Read())
                                {
                                    x = !(bool)query.GetValueBool(0);
                                    // Failing to read the second column is ignored, and the
                                    // default empty-record message stays.
                                    try
                                    {
                                        message = query.GetValueString(1);
                                    }
                                    catch { }
                                }
                            }
                            if (x)
                            {
                                OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = message });
                                return true;
                            }
                        }
                        else
                        {
                            // Otherwise every rule that shares the target is processed, and the
                            // resulting property value is read as a Color. The check passes only
                            // if that value equals the color "#DCEDC8". A null value fails.
                            List<npMDORule> _sRule = mdo.Rules.FindAll(r => r.TargetProperty.OID == rule.TargetProperty.OID);
                            mdo.ProcessRule(record, rule.TargetProperty, _sRule);
                            object value = npMDO.GetPropertyValue(mdo, _p.Property.OID, _p.PropertyName);
                            bool x = false;
                            if (value == null)
                                x = true;
                            else
                                if ((Color)value != Color.FromHex("#DCEDC8"))
                                x = true;
                            if (x)
                            {
                                OnNotify(new NSNotify { Type = enumNotifyType.Warn, Data = string.Format(AppLocalization.WARN_EMPTYRECORD, _p.Property.DisplayName + "\n") });
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the notification to the running application, which must be an NSApplication for
        /// the cast to work.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Stores this page as the current view in the application properties each time it
            // appears.
            Application.Current.Properties["CURRVIEW"] = this;
            if (normalFab != null)
            {
                // Unsubscribing before subscribing keeps a single click handler even when the page
                // appears many times. OnDisappearing removes it again.
                normalFab.Clicked -= NormalFab_Clicked;
                normalFab.Clicked += NormalFab_Clicked;
            }
        }

        protected override void OnDisappearing()
        {
            if (normalFab != null)
            {
                normalFab.Clicked -= NormalFab_Clicked;
            }
            base.OnDisappearing();
        }
        /// <summary>
        /// When file selection is allowed, an action sheet offers the camera or the gallery, plus a
        /// cancel button. Otherwise the camera opens directly.
        /// </summary>
        private void NormalFab_Clicked(object sender, EventArgs e)
        {
            if (layoutPicture.Property.AllowFileSelection)
            {
                Acr.UserDialogs.ActionSheetConfig actionSheetConfig = new Acr.UserDialogs.ActionSheetConfig();
                actionSheetConfig.SetTitle(null);
                actionSheetConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);
                actionSheetConfig.Add(AppLocalization.LBL_CAMERA,  () => { TakePicktureFromCamera(); });
                actionSheetConfig.Add(AppLocalization.LBL_GALLERY,  () => { TakePictureFromGallery(); });
                Acr.UserDialogs.UserDialogs.Instance.ActionSheet(actionSheetConfig);
            }
            else
                TakePicktureFromCamera();
        }
    }
}
