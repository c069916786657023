/*
 * Shows the data forms read from the MDO table whose Type is 0 and whose Company is empty or
 * matches the current company, and opens the one the user picks. ConstructUI builds a list with a
 * busy overlay on top of it. Each time the page appears, RefreshItems shows that overlay, awaits
 * PopulateListAsync to fill the shared items field, and then binds items to the list. For each
 * row, columns 13 and 14 may hold an encoded query whose result is added to the description. The
 * selection handler is attached in OnAppearing and removed in OnDisappearing; a pick opens a link
 * for FormType 1, or otherwise a form page.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Db;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages
{
    public class pgMDOList : NSPage
    {
        public pgMDOList() { }
        /// <summary>
        /// PopulateListAsync replaces this list as a whole, and RefreshItems binds it after the
        /// await; it starts empty.
        /// </summary>
        private List<nListItem> items = new List<nListItem>();
        /// <summary>
        /// Holds one row. ReportListItemTemplate binds Title, Descp and ImgSrc by name, and only
        /// the selection handler reads OId, FormType and Link.
        /// </summary>
        class nListItem
        {
            public int OId { get; set; }
            public string Title { get; set; }
            public string Descp { get; set; }
            public ImageSource ImgSrc { get; set; }
            public int FormType { get; set; }
            public string Link { get; set; }
        }

        private ListView lstview;
        private StackLayout stackind;
        private ActivityIndicator indicator;

        /// <summary>
        /// Logs that the page was opened, then stacks the content and the indicator overlay in an
        /// AbsoluteLayout. Both use bounds (1,1,1,1) with AbsoluteLayoutFlags.All, so each fills
        /// the page, and stackind is added second so it draws on top.
        /// </summary>
        public override void ConstructUI()
        {
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.MDO, null, AppLocalization.LBL_DATAFORMS);
            Title = AppLocalization.LBL_DATAFORMS;

            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            // RecycleElement reuses cells, so a cell gets its values only through its bindings.
            // The fixed 72 row height fits the 64-high avatar.
            lstview = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ReportListItemTemplate)),
                HasUnevenRows = false, RowHeight = 72
            };

            var stackcontent = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = {
                     lstview  
                }
            };

            // Hidden until RefreshItems runs. The int overload of FromRgba takes values from 0 to
            // 255, so an alpha of 10 gives only a faint tint.
            stackind = new StackLayout
            {
                IsVisible = false,
                BackgroundColor = Color.FromRgba(0, 0, 0, 10),
                Children = {
                       indicator
                }
            };

            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);

            AbsoluteLayout.SetLayoutBounds(stackcontent, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackcontent, AbsoluteLayoutFlags.All);

            Content = new AbsoluteLayout
            {
                Children = {
            stackcontent,
            stackind
        }
            };

            base.ConstructUI();
        }

        /// <summary>
        /// Builds a new list and assigns it to items at the end. If something inside the try
        /// throws, the catch ends the read, and items keeps only the rows gathered before the
        /// error. After the delay with ConfigureAwait(false), the rest runs off the UI context.
        /// </summary>
        async Task PopulateListAsync()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

            var list = new List<nListItem>();

            try
            {
                // Later reads use column indexes, so these columns must be in this order: 0 id, 1
                // description, 2 title, 10 form type, 11 link, 13 and 14 encoded queries. The
                // company OID comes from the "ACMP" application property.
                string qry = $@"select * from MDO 
                           where (Company is null or Company = {(Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID}) 
                             and Type = 0 ";

                using (var dr = AppVALVIVIO.dbService.database.CreateQuery(qry))
                {
                    while (dr.Read())
                    {
                        // Avatar text is the first two characters of the title. For example,
                        // "Sales" gives "Sa", a one-character title stays as it is, and an empty
                        // or null title gives "NN".
                        var Id = dr.GetValueString(2);
                        if (!string.IsNullOrEmpty(Id)) { if (Id.Length >= 2) { Id = Id.Substring(0, 2); } }
                        if (string.IsNullOrEmpty(Id)) { Id = "NN"; }

                        var submit = "";
                        var approved = "";

                        // Column 13 is Base64 text that IDeCompression turns into query text.
                        // Backticks become single quotes, and the placeholders get the current
                        // user id, the user name with its quotes doubled, the row id, and the
                        // company and branch ids. Only the first column of the first result row is
                        // kept, in submit.
                        if (!string.IsNullOrEmpty(dr.GetValueString(13)))
                        {
                            NSUser user = Xamarin.Forms.Application.Current.Properties["USR"] as NSUser;
                            var gc = (DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dr.GetValueString(13)))) as string;

                            if (!string.IsNullOrEmpty(gc))
                            {
                                gc = gc.Replace("`", "'").Replace("#USERID#", user.OId.ToString()).Replace("#USERNAME", user.UserName?.Replace("'", "''")).
                                    Replace("#MDO", Convert.ToString(dr.GetValueInt32(0))).
                                    Replace("#COMPANYID", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID.ToString()).
                                    Replace("#BRANCHID", (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID.ToString());

                                using (var drSubmit = AppVALVIVIO.dbService.database.CreateQuery(gc))
                                {
                                    if (drSubmit.Read())
                                    {
                                        submit = drSubmit.GetValueString(0);
                                    }
                                }
                            }
                        }

                        // Does the same work for column 14, and the result goes into approved.
                        if (!string.IsNullOrEmpty(dr.GetValueString(14)))
                        {
                            NSUser user = Xamarin.Forms.Application.Current.Properties["USR"] as NSUser;
                            var gc = (DependencyService.Get<IDeCompression>().ToObject(Convert.FromBase64String(dr.GetValueString(14)))) as string;

                            if (!string.IsNullOrEmpty(gc))
                            {
                                gc = gc.Replace("`", "'").Replace("#USERID#", user.OId.ToString()).Replace("#USERNAME", user.UserName?.Replace("'", "''")).
                                    Replace("#MDO", Convert.ToString(dr.GetValueInt32(0))).
                                    Replace("#COMPANYID", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID.ToString()).
                                    Replace("#BRANCHID", (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID.ToString());

                                using (var drAppr = AppVALVIVIO.dbService.database.CreateQuery(gc))
                                {
                                    if (drAppr.Read())
                                    {
                                        approved = drAppr.GetValueString(0);
                                    }
                                }
                            }
                        }

                        // If there is a description, a leading space separates it from the counts.
                        // For example, "Form" with submit "3" and approved "1" gives "Form 3 1";
                        // with no description it gives "3 1".
                        var msg = "";
                        if (!string.IsNullOrEmpty(dr.GetValueString(1))) { msg = " " + submit + " " + approved; }
                        else { msg = submit + " " + approved; }

                        list.Add(new nListItem
                        {
                            OId = dr.GetValueInt32(0).Value,
                            Title = dr.GetValueString(2),
                            Descp = Convert.ToString(dr.GetValueString(1)) + msg,
                            ImgSrc = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IAvatarCreator>().CreateAvatar(Id))),
                            FormType = dr.GetValueInt32(10).Value,
                            Link = dr.GetValueString(11)
                        });
                    }
                }
            }
            catch { }

            items = list;
        }
        /// <summary>
        /// OnAppearing calls this without awaiting it. ConfigureAwait(true) brings the code back to
        /// the UI context, so setting ItemsSource and hiding the overlay run on the UI thread. The
        /// overlay is hidden after both the success path and the catch.
        /// </summary>
        public async void RefreshItems()
        {
            stackind.IsVisible = true;
            indicator.IsRunning = true;

            try
            {
                await PopulateListAsync().ConfigureAwait(true);

                lstview.ItemsSource = items;
            }
            catch (Exception e)
            {
                OnNotify(new NSNotify { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + e.Message });
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.MDO, null, "RefreshItems() => " + e.Message);
            }

            stackind.IsVisible = false;
            indicator.IsRunning = false;
        }

        /// <summary>
        /// The list reloads every time the page appears, for example after coming back from a form.
        /// The handler is added here and removed in OnDisappearing, so it is attached only while
        /// the page is shown.
        /// </summary>
        protected override void OnAppearing()
        {
            RefreshItems();
            lstview.ItemSelected += this.Lst_ItemSelected;

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            lstview.ItemSelected -= this.Lst_ItemSelected;
            base.OnDisappearing();
        }

        /// <summary>
        /// Acts only when an item is selected and AppVALVIVIO.CheckSystemDateTimeCorrection passes;
        /// otherwise it posts a warning through the application. At the end, SelectedItem is reset
        /// so the same row can be picked again. That reset raises the event again with a null item,
        /// which the first check skips.
        /// </summary>
        private async void Lst_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                if (AppVALVIVIO.CheckSystemDateTimeCorrection(this))
                {
                    nListItem sItem = (e.SelectedItem as nListItem);
                    int _MDO = (e.SelectedItem as nListItem).OId;

                    if (sItem.FormType == 1)
                    {
                        NSUser CurrentUser = Xamarin.Forms.Application.Current.Properties["USR"] as NSUser;
                        // If no user is stored in the application properties, the user is fetched
                        // from odService.
                        if (CurrentUser == null) { CurrentUser = AppVALVIVIO.odService.GetUser(); }

                        var _callbackName = sItem.Link;
                        bool _isInApp = false;
                        // The "{!%}" marker is checked before the placeholders are replaced and
                        // removed afterwards. A Link that holds the marker and #USERID#, for user
                        // 7, becomes the same text with 7 and no marker, and it opens in
                        // ppWebView. Without the marker, it must be an absolute URI for the Uri
                        // constructor and Launcher. The account placeholders get the fixed values
                        // -1 and *.
                        if (_callbackName.Contains("{!%}")) { _isInApp = true; }
                        _callbackName = sItem.Link.Replace("#USERID#", CurrentUser.OId.ToString()).Replace("#USERNAME", CurrentUser.UserName).
                            Replace("#COMPANYID", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID.ToString()).
                            Replace("#BRANCHID", (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID.ToString()).
                            Replace("#CURRACCID#", "-1").Replace("#CURRACCCODE#", "*");

                        _callbackName = _callbackName.Replace("{!%}", "");
                        if (_isInApp) { await Navigation.PushAsync(new teltaRia.Pages.Popups.ppWebView(_callbackName)); } else { await Launcher.OpenAsync(new Uri(_callbackName)); }
                    }
                    else
                    {
                        // If only one record is allowed, the tabbed form opens with the initial
                        // master key from odService; otherwise the multi-record list opens.
                        if (!AppVALVIVIO.odService.IsMDOMultipleRecordAllowd(_MDO))
                        { await Navigation.PushAsync(new pgMDOTabbedPage(_MDO, AppVALVIVIO.odService.GetMDOInitialMasterKey(_MDO, null, null))); }
                        else { await Navigation.PushAsync(new teltaRia.Pages.pgMDOMultiList(_MDO)); }
                    }
                }
                else
                {
                    NSNotify nx = new NSNotify
                    {
                        Type = enumNotifyType.Warning,
                        Data = "Sistem saati doğrulaması yapılamadı!"
                    };

                    (Application.Current as NSApplication).OnNotify(nx);
                }
            }

            lstview.SelectedItem = null;
        }

        /// <summary>
        /// Puts the 64-point round avatar on the left, with the title, which does not wrap, above
        /// the description on the right.
        /// </summary>
        public class ReportListItemTemplate : ViewCell
        {
            public ReportListItemTemplate()
            {
                var nameLabel = new Label { TextColor = Colors.DarkGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large), FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.NoWrap };
                var descpLabel = new Label { TextColor = Colors.LightGray, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.FillAndExpand };

                var avatar = new ImageCircle.Forms.Plugin.Abstractions.CircleImage
                {
                    HorizontalOptions = LayoutOptions.Start,
                    BorderColor = Xamarin.Forms.Color.White,
                    FillColor = Xamarin.Forms.Color.Transparent,
                    BorderThickness = 3,
                    HeightRequest = 64,
                    WidthRequest = 64
                };

                nameLabel.SetBinding(Label.TextProperty, new Binding { Path = "Title", Mode = BindingMode.Default });
                descpLabel.SetBinding(Label.TextProperty, new Binding { Path = "Descp", Mode = BindingMode.Default });
                avatar.SetBinding(Image.SourceProperty, new Binding { Path = "ImgSrc", Mode = BindingMode.Default });

                var descLayout = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = { avatar, new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children = { nameLabel, descpLabel }
                } }
                };

                View = descLayout;
            }
        }
    }
}
