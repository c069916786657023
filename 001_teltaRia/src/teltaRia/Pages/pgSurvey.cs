/*
 * Shows the surveys that are active today for the current company, and for visit surveys the
 * current account, as a list; tapping a row loads that survey and opens its detail page. Building
 * the page only creates the controls. Each time the page appears, RefreshItems runs
 * PopulateListAsync, which reads the surveys and their answer state from the local database into
 * itmList, then sorts them and binds them to the list while a dimmed overlay with a spinner covers
 * the page. The selection handler is attached on appearing and detached on disappearing. Current
 * company and account are read from the application's Properties under the keys "ACMP" and "CST".
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Acr.UserDialogs;
using teltaRia.Resx;
using teltaRia.Core.Helpers;
using System.Linq;
using System.Collections.Generic;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Xamarin.Essentials;
using teltaRia.Core.Objects;
using teltaRia.Core.Data;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib;
using Xamarin.Forms.Xaml;
using mobileNSCoreLib.UI;
using SlideOverKit;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Paging;

namespace teltaRia.Pages
{
    public class pgSurvey : ContentPage, INSPage
    {
        #region Controls
        /// <summary>
        /// Overlay that covers the whole page while a refresh runs; it holds the spinner.
        /// </summary>
        StackLayout stackind;
        ActivityIndicator indicator;
        ListView lst;
        /// <summary>
        /// Rebuilt on each refresh: PopulateListAsync swaps in a new list only after every row has
        /// been read, so a failed read leaves the old items in place.
        /// </summary>
        List<npSurvey> itmList = new List<npSurvey>();
        /// <summary>
        /// Chooses which survey type is queried and whether the current account narrows the
        /// results.
        /// </summary>
        enumSurveyType type;
        #endregion
        public pgSurvey(enumSurveyType surveyType)
        {
            // The type is stored before the UI is built, though it is only used later, when the
            // items are loaded.
            this.type = surveyType;
            this.ConstructUI();
        }
        void ConstructUI()
        {
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Survey, null, AppLocalization.LBL_AVAILABLESURVEYS);
            Title = AppLocalization.LBL_AVAILABLESURVEYS;

            // Hidden until RefreshItems starts it.
            indicator = new ActivityIndicator
            {
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            // Rows are fixed at 76 units, the same height as the mandatory bar in ItemTemplate, so
            // that bar fills the whole row.
            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                HasUnevenRows = false,
                RowHeight = 76
            };

            StackLayout cell = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { lst }
            };

            // The alpha channel is only 10, so the overlay lightly tints the list rather than
            // hiding it.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = { indicator }
            };

            // Proportional bounds of (1,1,1,1) with all flags set make both children fill the
            // AbsoluteLayout. The overlay is added after the list, so it sits on top and takes
            // touches while it is visible.
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(cell, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(cell, AbsoluteLayoutFlags.All);

            AbsoluteLayout ab = new AbsoluteLayout();
            ab.Children.Add(cell);
            ab.Children.Add(stackind);

            this.Content = ab;
        }
        async Task PopulateListAsync()
        {
            // ConfigureAwait(false) lets the database reads below continue away from the captured
            // UI context.
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            // A survey qualifies when it has started by 00:01 today and runs until at least 23:59
            // today, when its Type matches this page, and when it has no company or belongs to the
            // current company.
            string qry = string.Format("select d.OID, d.Name, d.CreatedOn, d.GroupN, d.EndDate, d.IsMandatory, d.ClosureType from FieldSurvey d where d.StartDate <= '{0}' and d.EndDate >= '{1}' " +
                                      "  and d.Type = {2} " +
                                      "  and (d.Company is null or d.Company = {3}) ",
                                      string.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 00:01",
                                      string.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 23:59",
                                      (int)type,
                                      (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
            // Visit surveys are narrowed further to those linked to the customer account in the
            // "CST" property.
            if (type == enumSurveyType.Visit)
            {
                qry += string.Format(" and d.OID in (select v.FieldSurvey from FieldSurveyCurrAcc v where v.FieldSurvey = d.OID and v.CurrAcc = {0}) ", (Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc).OID);
            }
            var newList = new List<npSurvey>();
            using (IDbQuery d = AppVALVIVIO.dbService.database.CreateQuery(qry + " order by d.Name"))
            {
                while (d.Read())
                {
                    npSurvey p = new npSurvey();

                    // Column positions follow the select list, so CreatedOn is read from column 2
                    // and GroupN from column 3.
                    p.OID = d.GetValueInt32(0).Value;
                    p.Name = d.GetValueString(1);
                    // A survey with no group shows as "N/A".
                    p.Group = d.GetValueString(3) == null ? "N/A" : d.GetValueString(3);
                    p.CreatedOn = d.GetValueDateTime(2).Value;
                    p.EndDate = d.GetValueDateTime(4).Value;
                    p.IsMandatory = d.GetValueBool(5).Value;
                    p.ClosureType = (enumSurveyEntryClosureType)Enum.ToObject(typeof(enumSurveyEntryClosureType), d.GetValueInt32(6));

                    // Defaults for a survey that has no answer row yet.
                    p.Status = enumTaskStatus.Waiting;
                    p.IsSend = false;


                    // When type is the enum's default value, answers must have no account
                    // ("CurrAcc  is null"). Otherwise they must match the current account, for
                    // example "CurrAcc =42" for account OID 42. Sorting by IsSend ascending puts
                    // the lowest value first, and only that first row is read.
                    qry = string.Format("select IsSend from EFieldSurveyAnswer where FieldSurvey = {0} " +
                                        "  and CurrAcc {1} " +
                                        "  and Company = {2} order by IsSend asc ",
                                        p.OID,
                                        type == default(enumSurveyType) ? " is null " : "=" + (Xamarin.Forms.Application.Current.Properties["CST"] as NSCurrAcc).OID.ToString(),
                                        (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);

                    using (IDbQuery d1 = AppVALVIVIO.dbService.database.CreateQuery(qry))
                    {
                        if (d1.Read())
                        {
                            // Any answer row with a non-null IsSend marks the survey Completed;
                            // IsSend then copies that row's flag.
                            p.Status = d1.GetValueInt32(0).HasValue ? enumTaskStatus.Completed : enumTaskStatus.Waiting;
                            p.IsSend = d1.GetValueBool(0).HasValue ? d1.GetValueBool(0).Value : false;
                        }
                    }

                    newList.Add(p);
                }
            }
            // The whole list is replaced in one assignment, after all rows have been read.
            itmList = newList;
        }
        #region Method
        /// <summary>
        /// The method is async void, so callers cannot await it. Its own await resumes on the
        /// caller's context, which lets the list and overlay be updated afterwards.
        /// </summary>
        public async void RefreshItems()
        {
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                await PopulateListAsync();

                // The stable sort by creation time keeps the SQL name order among surveys created
                // at the same moment.
                List<npSurvey> method = itmList.OrderBy(o => o.CreatedOn).ToList();

                lst.ItemsSource = method;
            }
            catch (Exception ex)
            {
                // Failures are shown to the user and also written to the system log. The overlay
                // is still hidden afterwards because the exception is caught here.
                this.OnNotify(new NSNotify() { Type = enumNotifyType.Danger, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Survey, null, "RefreshItems() =>" + ex.Message);

            }
            
            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }
        #endregion
        /// <summary>
        /// Forwards notifications to the running application, which is expected to be an
        /// NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
            this.RefreshItems();
        }
        #region Events
        /// <summary>
        /// The list is reloaded every time the page becomes visible, including on return from the
        /// detail page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            this.RefreshItems();

            // Subscribing here and unsubscribing in OnDisappearing keeps exactly one handler
            // attached; without the removal, each return to the page would add another handler and
            // open duplicate pages.
            lst.ItemSelected += Lst_ItemSelected;
        }
        protected override void OnDisappearing()
        {
            lst.ItemSelected -= Lst_ItemSelected;


            base.OnDisappearing();
        }
        private async void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Null selections, such as a cleared selection, are ignored.
            if (e.SelectedItem == null)
                return;
            // The survey is fetched on a background task, so the loading dialog can show while the
            // call runs.
            await Task.Run(async () =>
            {
                // Nothing is fetched unless the device clock passes the application's check;
                // otherwise only a warning is shown.
                if (AppVALVIVIO.CheckSystemDateTimeCorrection(this))
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                    try
                    {
                        // Loads the full survey by the OID of the tapped row.
                        NSSurvey _data = AppVALVIVIO.odService.GetSurvey((e.SelectedItem as npSurvey).OID);
                        UserDialogs.Instance.HideLoading();

                        // Navigation must happen on the main thread because this code runs inside
                        // Task.Run.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PushAsync(new pgSurveyDetail(_data));
                        });
                    }
                    catch (Exception ex)
                    {
                        UserDialogs.Instance.HideLoading();
                        this.OnNotify(new NSNotify() { Type = enumNotifyType.Danger, Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message });
                        AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Survey, null, AppLocalization.LBL_SURVEY + "->Lst_ItemSelected() =>" + AppLocalization.LBL_ERRWHLPOP);
                    }
                }
                else
                {
                    (Xamarin.Forms.Application.Current as mobileNSCoreLib.NSApplication).OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = "Sistem saati doğrulaması yapılamadı!" });
                }
            });
        }
        #endregion
        #region ItemTemplate
        /// <summary>
        /// Row layout: a red bar for mandatory surveys, then a column with the name above the group
        /// and a duration badge, then the creation date and status icon on the right.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lName = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal), FontAttributes = FontAttributes.Bold };

                Label lCreatedOn = new Label { TextColor = Color.FromHex("#FFA726"), FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal), HorizontalOptions = LayoutOptions.FillAndExpand };

                Label lGroup = new Label { TextColor = Colors.LightGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Little), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };

                // Shown only when the bound IsMandatory is true.
                BoxView bvMandatory = new BoxView
                {
                    BackgroundColor = Colors.Red,
                    WidthRequest = 6,
                    HeightRequest = 76,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                Label idTime = new Label { TextColor = Color.White, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Normal), FontAttributes = FontAttributes.Bold };

                // The badge's background comes from the bound DurationColor, which replaces this
                // green default.
                Frame frTime = new Frame { CornerRadius = 6, Padding = new Thickness(6, 6, 6, 6), BackgroundColor = Colors.DarkGreen, HorizontalOptions = LayoutOptions.End, WidthRequest = 60, Content = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, Children = { idTime } } };

                // Binding paths name properties on the list items; a path that does not exist
                // leaves its control at its default.
                lName.SetBinding(Label.TextProperty, "Name");
                lCreatedOn.SetBinding(Label.TextProperty, "FormattedDate");
                lGroup.SetBinding(Label.TextProperty, "Group");
                idTime.SetBinding(Label.TextProperty, "FormattedDuration");
                frTime.SetBinding(VisualElement.BackgroundColorProperty, "DurationColor");
                bvMandatory.SetBinding(VisualElement.IsVisibleProperty, "IsMandatory");

                Image immic = new Image
                {
                    WidthRequest = 32,
                    HeightRequest = 32
                };

                // The status icon comes from the item's SurveyStatusImage property.
                immic.SetBinding(Image.SourceProperty, "SurveyStatusImage");



                View = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                        {
                            bvMandatory,
                            new StackLayout
                            {
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                Padding = new Thickness(6, 6, 0, 0),
                                Spacing = 2,
                                Children =
                                {
                                    lName,
                                    new StackLayout
                                    {
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Horizontal,Children={new StackLayout{
                                         HorizontalOptions = LayoutOptions.FillAndExpand, Children = {  lGroup } },frTime  }
                                }}},
                            new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.End,
                                Padding = new Thickness(6, 6, 6, 0),
                                Children =
                                {
                                     lCreatedOn,immic
                                }
                            }
                        }
                };
            }
        }
        #endregion
    }
}
