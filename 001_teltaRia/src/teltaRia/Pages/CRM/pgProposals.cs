/*
 * Lists proposals from the local database, filtered by stage and optionally by one current
 * account, with a text search applied to the loaded rows. RefreshItems drives each load: it shows
 * an overlay spinner, PopulateListAsync builds and runs a SQL query from sortType and _currAcc and
 * replaces itmList, then any search text narrows that list before it is bound to the ListView.
 * OnAppearing attaches the event handlers and refreshes, and OnDisappearing detaches them, so the
 * handlers are live only while the page is shown. Tapping a row opens an edit or delete action
 * sheet, and the toolbar filter sheet sets sortType and reloads. The nested ItemTemplate draws
 * each row from npProposal properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

using Acr.UserDialogs;

using DevExpress.Mobile.Grid;

using FAB.Forms;

using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Resx;

using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;

using Xamarin.Forms;


namespace teltaRia.Pages.CRM
{

    /// <summary>
    /// Page that also implements INSPage, whose members OnNotify and RefreshPage sit near the end
    /// of the class.
    /// </summary>
    public class pgProposals : ContentPage, INSPage
    {
        /// <summary>
        /// The two search icon file names; TbSearch_Clicked swaps between them each time the search
        /// bar is toggled, and the toolbar starts with the light one.
        /// </summary>
        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";

        #region UI

        /// <summary>
        /// Controls are kept as fields because RefreshItems and the event handlers use them long
        /// after ConstructUI has built them.
        /// </summary>
        ToolbarItem tbSearch;
        SearchBar searchBar;
        StackLayout stackind;
        ActivityIndicator indicator;
        ListView lst;

        FloatingActionButton normalFab;

        #endregion
        /// <summary>
        /// Holds whatever the list currently shows: PopulateListAsync replaces it with the full
        /// query result, and RefreshItems may then replace it again with the search matches, so
        /// after a search it holds only the matching rows.
        /// </summary>
        List<npProposal> itmList = new List<npProposal>();
        /// <summary>
        /// Chooses the stage filter in PopulateListAsync; it starts as Open and is changed only by
        /// the filter action sheet.
        /// </summary>
        enumProposalSortType sortType = enumProposalSortType.Open;
        /// <summary>
        /// -1 means every account is listed; any other value adds an equality clause, so 42 appends
        /// " and p.CurrentAccount = 42" to the query.
        /// </summary>
        int _currAcc = -1;

        //CONSTRUCTOR
        public pgProposals(int currAcc)
        {
            // The account is stored before the UI is built; nothing is loaded here, because the
            // first load happens in OnAppearing.
            _currAcc = currAcc;

            ConstructUI();
        }

        /// <summary>
        /// Builds the view tree: the hidden search bar and the list share one vertical stack, the
        /// spinner stack is overlaid on it in an AbsoluteLayout, and both sit in a RelativeLayout
        /// that also pins the floating add button to the bottom-right corner.
        /// </summary>
        void ConstructUI()
        {
            bool _debug = AppVALVIVIO.IsDebugMode;
            // Writes an Open entry for proposals to the system log each time the page is
            // constructed.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Proposal);
            
            //  Title
            this.Title = AppLocalization.LBL_PROPOSALS;

            //  Content
            //  Activity indicator
            indicator = new ActivityIndicator() { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            //  List View
            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 120
            };

            //  SearchBar
            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = false,
                SearchCommand = new Command(() => RefreshItems())
            };

            //  View For ListView and Search Bar
            StackLayout vListSearchView = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    searchBar,
                    lst
                }
            };

            //indicator
            stackind = new StackLayout()
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children =
                {
                    indicator
                }
            };

            // With AbsoluteLayoutFlags.All the rectangle (1, 1, 1, 1) is proportional, so the
            // spinner overlay fills the whole layout.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            // Same proportional full-size bounds for the search-and-list stack.
            AbsoluteLayout.SetLayoutBounds(vListSearchView, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(vListSearchView, AbsoluteLayoutFlags.All);

            AbsoluteLayout absLayout = new AbsoluteLayout();
            absLayout.Children.Add(vListSearchView);
            // Added after the list stack, so the overlay is drawn above the list whenever it is
            // visible.
            absLayout.Children.Add(stackind);

            RelativeLayout layout = new RelativeLayout();

            // Its Clicked handler is attached in OnAppearing and opens the detail page with a null
            // id.
            normalFab = new FloatingActionButton();
            normalFab.Source = "ic_action_add.png";
            normalFab.Size = FabSize.Normal;
            normalFab.RippleColor = Color.Gray;
            normalFab.NormalColor = Core.Helpers.Colors.MainColor;

            // The AbsoluteLayout takes the full position and size of the RelativeLayout.
            layout.Children.Add(absLayout,
              Constraint.RelativeToParent((parent) => { return parent.X; }),
              Constraint.RelativeToParent((parent) => { return parent.Y; }),
              Constraint.RelativeToParent((parent) => { return parent.Width; }),
              Constraint.RelativeToParent((parent) => { return parent.Height; })
                 );

            // Keeps the button 16 units from the right and bottom edges by using its own measured
            // size; with a parent 400 wide and a button 56 wide, x is 400 - 56 - 16 = 328.
            layout.Children.Add(
                   normalFab,
                   Constraint.RelativeToParent(parent => parent.Width - normalFab.Width - 16),
                   Constraint.RelativeToParent(parent => parent.Height - normalFab.Height - 16)
                 );

            //TOOLBARITEMS
            //  Search
            tbSearch = new ToolbarItem
            {
                Icon = ic_search_light,
                Priority = 3,
                Order = ToolbarItemOrder.Primary
            };
            // This item has no Command; its Clicked handler is attached in OnAppearing and removed
            // in OnDisappearing.
            ToolbarItems.Add(tbSearch);

            //  Sort
            ToolbarItem tbSort = new ToolbarItem
            {
                Text = AppLocalization.LBL_FILTER,
                Order = ToolbarItemOrder.Primary,
                Command = new Command(async () =>
                {
                    // The sheet is built when the filter item is tapped, so the check-mark
                    // prefixes reflect the sortType in force at that moment.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        var actionSheetConfig = new ActionSheetConfig();
                        actionSheetConfig.SetTitle(null);
                        actionSheetConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                        // Each option stores its sort type and calls RefreshItems, which runs a
                        // new database query rather than filtering the rows already loaded.
                        actionSheetConfig
                        .Add((sortType == enumProposalSortType.Open ? "✓  " : "") + AppLocalization.LBL_OPEN, () =>
                        {
                            sortType = enumProposalSortType.Open;
                            RefreshItems();
                        })
                        .Add((sortType == enumProposalSortType.Win ? "✓  " : "") + AppLocalization.LBL_WIN, () =>
                        {
                            sortType = enumProposalSortType.Win;
                            RefreshItems();
                        })
                        .Add((sortType == enumProposalSortType.Lost ? "✓  " : "") + AppLocalization.LBL_LOST, () =>
                        {
                            sortType = enumProposalSortType.Lost;
                            RefreshItems();
                        })
                        .Add((sortType == enumProposalSortType.All ? "✓  " : "") + AppLocalization.LBL_ALL, () =>
                        {
                            sortType = enumProposalSortType.All;
                            RefreshItems();
                        });
                        // Shows the sheet; choosing Cancel leaves sortType and the list unchanged.
                        UserDialogs.Instance.ActionSheet(actionSheetConfig);
                    });
                })
            };
            // Added after the search item, so the filter item follows it among the primary toolbar
            // items.
            ToolbarItems.Add(tbSort);

            //Event Handlers
            normalFab.SizeChanged += (sender, args) =>
            {
                // The button's position constraints read its own Width and Height, so the layout
                // is forced again when the size changes; otherwise the button would stay where the
                // old size placed it.
                layout.ForceLayout();
            };            

            // The RelativeLayout becomes the whole page content.
            Content = layout;

            _debug = AppVALVIVIO.IsDebugMode;

        }

        #region Data

        /// <summary>
        /// Loads every proposal matching the current filter into a new list and assigns it to
        /// itmList only at the end, so a failing query leaves the previous list in place and the
        /// exception reaches RefreshItems.
        /// </summary>
        async System.Threading.Tasks.Task PopulateListAsync()
        {
            // With ConfigureAwait(false) the rest of this method, including the query, may
            // continue on a thread-pool thread rather than the caller's context.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(100)).ConfigureAwait(false);

            bool _debug = AppVALVIVIO.IsDebugMode;

            // Extra clause chosen from sortType: Open excludes stage Meaning values 10, 11 and
            // 100, Win keeps 10, Lost keeps 11, and All adds nothing.
            string _where = "";
            if (sortType == enumProposalSortType.Open)
            {
                _where = " and s.Meaning not in (10, 11, 100) ";
            }
            else if (sortType == enumProposalSortType.Win)
            {
                _where = " and s.Meaning = 10 ";
            }
            else if (sortType == enumProposalSortType.Lost)
            {
                _where = " and s.Meaning = 11 ";
            }

            // Inner-joins proposals to their stage, currency and account through the where clause,
            // accepts a currency with no company or the proposal's own company, skips deleted
            // rows, and counts the items of each proposal with a subquery. The column order is
            // fixed because the reader below reads by index.
            string _sql = $@"select p.OID, p.ActualDate, p.Amount, c.Name, p.CompletionDate, cr.Name, p.SlipNo, s.Name, s.Meaning, p.Summary,
                 (select count(*) from ProposalItem itm where itm.Proposal = p.OID), p.IsSend
                from Proposal p, ProposalStage s, Currency c, CurrAcc cr
                where s.OID = p.Stage
                  and c.OID = p.Currency and (c.Company is null or c.Company = p.Company)
                  and cr.OID = p.CurrentAccount
                  and p.IsDeleted = 0
                {_where} {(_currAcc == -1 ? " " : (" and p.CurrentAccount = " + _currAcc.ToString()))}";

            // Rows go into a separate list, so itmList is not seen half-filled.
            var newList = new List<npProposal>();
            // The query is disposed by the using block once every row has been read.
            using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(_sql))
            {
                while (q.Read())
                {
                    // Columns map by position; CompletionDate is taken as returned, while
                    // ActualDate, Amount, Status and ItemCount are unwrapped with .Value, so those
                    // four columns must hold a value for a row to load.
                    npProposal d = new npProposal
                    {
                        OID = q.GetValueString(0),
                        ActualDate = q.GetValueDateTime(1).Value,
                        Amount = q.GetValueDouble(2).Value,
                        Currency = q.GetValueString(3),
                        CompletionDate = q.GetValueDateTime(4),
                        CurrAccName = q.GetValueString(5),
                        SlipNo = q.GetValueString(6),
                        StageName = q.GetValueString(7),
                        Status = q.GetValueInt32(8).Value,
                        Summary = q.GetValueString(9),
                        ItemCount = q.GetValueInt32(10).Value
                    };

                    newList.Add(d);
                }
            }
            // One reference swap publishes the whole new list.
            itmList = newList;

            _debug = AppVALVIVIO.IsDebugMode;
        }

        #endregion

        #region Methods

        /// <summary>
        /// async void, so callers start the reload without awaiting it. The list is emptied,
        /// reloaded from the database and filtered by the search text. Any failure is reported to
        /// the user and logged, and in every case the spinner is hidden at the end.
        /// </summary>
        public async void RefreshItems()
        {
            bool _debug = AppVALVIVIO.IsDebugMode;

            // Shows the overlay and starts the spinner for the duration of the load.
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                // Clearing the source first empties the list while the query runs.
                lst.ItemsSource = null;
                await PopulateListAsync();

                _debug = AppVALVIVIO.IsDebugMode;

                // A copy of the freshly loaded rows serves as the source for the search filter.
                List<npProposal> _itmListN = itmList.ToList();


                // Case-insensitive substring match on account name, stage name or summary, done by
                // upper-casing both sides; "acme" matches "ACME Trading" in any of the three
                // fields.
                if (!string.IsNullOrEmpty(searchBar.Text))
                {
                    itmList = _itmListN.Where(
                    x => x.CurrAccName.ToUpper().Contains(searchBar.Text.ToUpper()) ||
                    x.StageName.ToUpper().Contains(searchBar.Text.ToUpper()) ||
                    x.Summary.ToUpper().Contains(searchBar.Text.ToUpper())
                    ).ToList();
                }

                // Binds either the full result or the matches.
                lst.ItemsSource = itmList;

            }
            catch (Exception ex)
            {
                // Reports the error through the application-wide notifier and also writes an error
                // entry to the system log.
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Proposal, null
                , AppLocalization.LBL_SURVEY + "=>" + AppLocalization.LBL_ERRWHLPOP);
            }

            // Runs after both success and a caught failure, so the spinner never stays on.
            stackind.IsVisible = false;
            indicator.IsRunning = false;

            _debug = AppVALVIVIO.IsDebugMode;

        }

        #endregion

        #region Event Hanlders

        /// <summary>
        /// Toggles the search bar and its icon. Hiding the bar does not clear its text, so a search
        /// filter stays applied to later refreshes.
        /// </summary>
        void TbSearch_Clicked(object sender, EventArgs e)
        {
            bool _debug = AppVALVIVIO.IsDebugMode;

            // The item is removed before the icon changes and added back afterwards, so the
            // toolbar is rebuilt with the new icon.
            ToolbarItems.Remove(tbSearch);
            // Switches to whichever of the two icon names is not current.
            tbSearch.Icon = ImageSource.FromFile(tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource;
            searchBar.IsVisible = !searchBar.IsVisible;
            if (searchBar.IsVisible)
            {
                // Focus is given when the bar opens and taken away when it closes.
                searchBar.Focus();
            }
            else
            {
                searchBar.Unfocus();
            }
            ToolbarItems.Add(tbSearch);
        }

        /// <summary>
        /// Searches run from the bar's SearchCommand on submit; this handler only reloads when the
        /// text is cleared, so going from "abc" to "" restores the full list, while typing does
        /// nothing.
        /// </summary>
        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
            {
                RefreshItems();
            }
        }

        /// <summary>
        /// Opens the detail page with a null id, meaning a new proposal.
        /// </summary>
        async void NormalFab_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new pgProposalDetail(null));
        }

        #endregion

        #region  INSPage
        /// <summary>
        /// Forwards the notification to the running application, cast as NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(data);
        }

        /// <summary>
        /// Lets outside code request the same reload that OnAppearing performs.
        /// </summary>
        public void RefreshPage()
        {
            RefreshItems();
        }

        #endregion

        /// <summary>
        /// Handlers are attached here and removed in OnDisappearing, so each show and hide adds and
        /// removes exactly one subscription. The refresh here also reloads the list when returning
        /// from the detail page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            lst.ItemSelected += Lst_ItemSelected;
            normalFab.Clicked += NormalFab_Clicked;
            tbSearch.Clicked += TbSearch_Clicked;

            searchBar.TextChanged += SearchBar_TextChanged;

            RefreshItems();
        }

        /// <summary>
        /// Detaches every handler attached in OnAppearing before the base call.
        /// </summary>
        protected override void OnDisappearing()
        {
            lst.ItemSelected -= Lst_ItemSelected;
            if (normalFab != null)
            {
                normalFab.Clicked -= NormalFab_Clicked;
            }
            tbSearch.Clicked -= TbSearch_Clicked;
            searchBar.TextChanged -= SearchBar_TextChanged;

            base.OnDisappearing();
        }

        /// <summary>
        /// Offers Edit and Delete for the tapped row. A null selection returns early; this case
        /// also occurs when the selection is cleared at the end of this method, which raises the
        /// event again.
        /// </summary>
        void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            var actionSheetConfig = new ActionSheetConfig();
            actionSheetConfig.SetTitle(null);
            actionSheetConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());

            // Edit pushes the detail page for the row's OID; an exception thrown while starting
            // that navigation is logged and shown to the user.
            string btnText = AppLocalization.BTN_EDIT;             
            actionSheetConfig.Add(btnText, () =>
            {
                try
                {
                    Navigation.PushAsync(new pgProposalDetail((e.SelectedItem as npProposal).OID));
                }
                catch (Exception ex)
                {
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.MDO, null, "Lst_ItemSelected()-> Edit => " + ex.Message);

                    OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message });
                    return;
                }
            });


            // Delete asks for confirmation first; on Yes it deletes by OID, shows a success notice
            // and reloads the list, and on failure it logs the error and shows an error notice.
            actionSheetConfig.Add(AppLocalization.BTN_DELETE, async () =>
            {
                bool r = await DisplayAlert(
                    AppLocalization.LBL_WARN,
                    AppLocalization.MSG_ASKDELETERECORD,
                    AppLocalization.BTN_YES,
                    AppLocalization.BTN_NO);

                if (r)
                {
                    try
                    {
                        AppVALVIVIO.odService.DeleteProposal((e.SelectedItem as npProposal).OID);

                        OnNotify(new NSNotify { Type = enumNotifyType.Success, Data = AppLocalization.MSG_RECORDDELETED });

                        RefreshItems();
                    }
                    catch (Exception ex)
                    {
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.MDO, null, "Lst_ItemSelected()-> Delete => " + ex.Message);
                        OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLDELETE + " " + ex.Message });
                    }
                }
            });

            // The sheet is shown before the selection is cleared; the option lambdas read
            // e.SelectedItem from this event's arguments, which still hold the tapped row after
            // lst.SelectedItem is reset.
            UserDialogs.Instance.ActionSheet(actionSheetConfig);

            // Clearing the selection lets the same row be tapped again.
            lst.SelectedItem = null;
        }

        #region ItemTemplate

        /// <summary>
        /// https://developer.xamarin.com/guides/xamarin-forms/user-interface/listview/data-and-binding/binding-to-a-collection/
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            /// <summary>
            /// Builds one fixed-height row: slip number with a stage badge, account name and
            /// summary on top, the item count in the middle, and the amount with actual and
            /// completion dates at the bottom. Every label is bound by property name to the
            /// npProposal in the row.
            /// </summary>
            public ItemTemplate()
            {
                Label lblSlipNo = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    TextColor = Core.Helpers.Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Default)
                };

                Label lblCredAccName = new Label
                {
                    TextColor = Core.Helpers.Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Subtitle)
                };

                Label lblSummary = new Label
                {
                    TextColor = Core.Helpers.Colors.DarkGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Default)
                };

                Label lblLines = new Label
                {
                    TextColor = Core.Helpers.Colors.LightGray,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Default),
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };


                Label lblActualDate = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Default)
                };

                Label lblDeliDate = new Label
                {
                    HorizontalOptions = LayoutOptions.Center,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Default)
                };

                Label lblAmount = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Subtitle)
                };

                // Stage badge: white bold text whose background colour comes from the bound
                // StageColor, at least 30 units wide.
                Label lblStage = new Label()
                {
                    MinimumWidthRequest = 30,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.End,
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Subtitle)
                };

                // Thin 2-unit bars placed under the two dates; their colours are fixed and not
                // bound to the data.
                BoxView csStage = new BoxView { HeightRequest = 2, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.GreenYellow };
                BoxView csAccessState = new BoxView { HeightRequest = 2, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Tomato };

                //  Bindings

                lblStage.SetBinding(Label.TextProperty, "FormattedStateName");
                // Bindings use property names as strings, so a renamed npProposal property leaves
                // the label blank instead of failing to compile.
                lblStage.SetBinding(Label.BackgroundColorProperty, "StageColor");

                lblCredAccName.SetBinding(Label.TextProperty, "CurrAccName");
                lblSummary.SetBinding(Label.TextProperty, "Summary");
                lblAmount.SetBinding(Label.TextProperty, "FormattedAmount");
                lblSlipNo.SetBinding(Label.TextProperty, "SlipNo");

                lblLines.SetBinding(Label.TextProperty, "FormattedItemCount");
                lblActualDate.SetBinding(Label.TextProperty, "FormattedActualDate");
                lblDeliDate.SetBinding(Label.TextProperty, "FormattedCompletionDate");

                // Three stacked sections separated by 2-unit spacing: header block, item count
                // line and the amount and dates row.
                StackLayout stack = new StackLayout
                {
                    Padding = new Thickness(6, 6, 6, 6),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                    {
                      new StackLayout
                      {
                          Orientation = StackOrientation.Vertical,
                          HorizontalOptions = LayoutOptions.FillAndExpand,
                          Padding = new Thickness(0, 0, 0, 0),
                          Spacing = 0,
                          Children =
                          {
                              new StackLayout
                              {
                                  Orientation = StackOrientation.Horizontal,
                                  HorizontalOptions = LayoutOptions.FillAndExpand,
                                  Padding = new Thickness(0, 0, 6, 0),
                                  Children =
                                  {
                                      lblSlipNo,
                                      lblStage,
                                  }
                              },
                              lblCredAccName,
                              lblSummary
                          }
                      },
                      new StackLayout
                      {
                          Orientation = StackOrientation.Horizontal,
                          HorizontalOptions = LayoutOptions.FillAndExpand,
                          Padding = new Thickness(0, 0, 6, 0),
                          Children =
                          {
                              new StackLayout
                              {
                                  // These nested horizontal stacks carry only the item count
                                  // label.
                                  Orientation = StackOrientation.Horizontal,
                                  HorizontalOptions = LayoutOptions.FillAndExpand,
                                  Children =
                                  {
                                      new StackLayout
                                      {
                                          Orientation = StackOrientation.Horizontal,
                                          HorizontalOptions = LayoutOptions.FillAndExpand,
                                          Children =
                                          {
                                              lblLines
                                          }
                                      }
                                  }
                              }
                          }
                      },
                      new StackLayout
                      {
                          Orientation = StackOrientation.Horizontal,
                          HorizontalOptions = LayoutOptions.FillAndExpand,
                          Padding = new Thickness(0, 6, 6, 0),
                          Children =
                          {
                              lblAmount,
                              new StackLayout
                              {
                                  Orientation = StackOrientation.Vertical,
                                  HorizontalOptions = LayoutOptions.End,
                                  Padding = new Thickness(0, 0, 0, 0),
                                  Spacing = 0,
                                  Children =
                                  {
                                      lblActualDate,
                                      csStage
                                  }
                              },
                              new StackLayout
                              {
                                  Orientation = StackOrientation.Vertical,
                                  HorizontalOptions = LayoutOptions.End,
                                  Padding = new Thickness(0, 0, 0, 0),
                                  Spacing = 0,
                                  Children =
                                  {
                                      lblDeliDate,
                                      csAccessState
                                  }
                              }
                          }
                      }
                   }
                };

                // The cell view wraps the content stack in a transparent horizontal stack with no
                // padding.
                View = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Orientation = StackOrientation.Horizontal,
                    Children = { stack }
                };
            }
        }

        #endregion
    }
}
