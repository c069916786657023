using Acr.UserDialogs;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using teltaRia.Templates.ListTemplates;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace teltaRia.Pages
{
    /// <summary>
    /// Page that lists itmList with a search bar. Picking a row stores that account under the
    /// application property "CST" and closes the page.
    /// </summary>
    public class pgWMSOrderSlipList : SlideOverKit.MenuContainerPage, mobileNSCoreLib.Paging.INSPage
    {
        // Öğelerin Listlendiği ListView
        ListView lstCustomer;

        // Butonlar
        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";
        const string ic_more = "ic_action_more_vert.png";
        Xamarin.Forms.ToolbarItem tbSearch;

        // Arama Kutusu
        Xamarin.Forms.SearchBar searchBar;

        // Loading Ind. ve StackLayout
        ActivityIndicator indicator;
        StackLayout stackind;

        // Liste elemanları
        List<NSCodeNameObject> itmList = new List<NSCodeNameObject>();

        /// <summary>
        /// Only the controls are built here. Event handlers are attached in OnAppearing and
        /// detached in OnDisappearing.
        /// </summary>
        public pgWMSOrderSlipList()
        {
            ConstructUI();
        }

        void ConstructUI()
        {
            // Sistem giriş logu...
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST, null, null);

            // Page Title
            Title = AppLocalization.LBL_CUSTOMERLIST;

            // Loading indicator ve stack layout
            indicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };

            // Arama kutusu
            searchBar = new Xamarin.Forms.SearchBar { Placeholder = AppLocalization.LBL_SEARCHTOTEXT, IsVisible = true, SearchCommand = new Xamarin.Forms.Command(() => RefreshItems()) };

            // IOS VS Android arama kutusu yüksekliği aynı olması için
            if (Xamarin.Forms.Device.RuntimePlatform == Device.Android) { searchBar.HeightRequest = 40; }

            // ListView Nesnesini Oluşturuyoruz
            lstCustomer = new Xamarin.Forms.ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(typeof(ListItemTemplate))
            };

            // Sayfaya gösterilecek layout kırımı
            var content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchBar, lstCustomer }
            };
            // Overlay that RefreshItems shows while loading. It is added after content in
            // pageLayout, so it is drawn on top and covers the list.
            stackind = new StackLayout { IsVisible = false, BackgroundColor = Xamarin.Forms.Color.FromRgba(0, 0, 0, 10), Children = { indicator } };

            // Sayfaya layow yüklemesi
            AbsoluteLayout.SetLayoutBounds(stackind, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(stackind, AbsoluteLayoutFlags.All);
            // With AbsoluteLayoutFlags.All the rectangle is proportional, so (1,1,1,1) makes
            // content fill the whole AbsoluteLayout, the same as stackind.
            AbsoluteLayout.SetLayoutBounds(content, new Rectangle(1, 1, 1, 1));
            AbsoluteLayout.SetLayoutFlags(content, AbsoluteLayoutFlags.All);
            var pageLayout = new AbsoluteLayout { Children = { content, stackind } };

            // The RelativeLayout gives pageLayout its parent's position and size.
            Content = new RelativeLayout
            {
                Children =
                {
                    {
                        pageLayout,
                        Constraint.RelativeToParent ((parent) => { return parent.X; }),
                        Constraint.RelativeToParent ((parent) => { return parent.Y; }),
                        Constraint.RelativeToParent ((parent) => { return parent.Width; }),
                        Constraint.RelativeToParent ((parent) => { return parent.Height; })
                    }
                }
            };

            // Butonları yükle
            tbSearch = new ToolbarItem { Icon = ic_search_light, Priority = 3, Order = ToolbarItemOrder.Primary };
            // TbSearch_Clicked removes and re-adds this item to swap its icon, so the item must
            // already be in ToolbarItems.
            ToolbarItems.Add(tbSearch);

            // Device OS tipine göre gösterilecek butonlar IOS'ta harita ile ilgili tuşu koymuyoruz.
            if (Xamarin.Forms.Device.RuntimePlatform != Device.iOS) { ToolbarItems.Add(new Xamarin.Forms.ToolbarItem { Icon = ic_more, Priority = 10, Order = ToolbarItemOrder.Secondary }); }
        }

        /// <summary>
        /// ConfigureAwait(false) only affects code after the delay inside this method.
        /// RefreshItems' own await still resumes on the UI thread, so it can set ItemsSource there.
        /// </summary>
        async Task PopulateListAsync()
        {
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
        }

        /// <summary>
        /// The search command, the emptied search box, OnAppearing and RefreshPage all call this.
        /// It is async void, so callers cannot await it, and every exception must be caught inside.
        /// </summary>
        async void RefreshItems()
        {
            // Loading indicator başlat.
            stackind.IsVisible = true;
            indicator.IsRunning = true;


            // ItemsSource is set to null first, so that assigning the same itmList instance again
            // still counts as a change and the rows are rebuilt.
            try
            {
                // Ana listi doldur.
                await PopulateListAsync();

                // Listeyi resetle
                lstCustomer.ItemsSource = null;
                // Listeye veri tabanından gelen listeyi sıkıştır.
                lstCustomer.ItemsSource = itmList;
            }
            catch (Exception exp)
            {
                // Only the notification shown to the user carries the exception message. The
                // system log entry gets just the localized label.
                OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + exp.Message });

                // Sistem hata logu...
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP, null, null);
            }


            //loading indicator indur.
            stackind.IsVisible = false;
            // This runs after both a successful load and a caught error, so the overlay never
            // stays visible.
            indicator.IsRunning = false;
        }

        /// <summary>
        /// The item is taken out and put back so the new icon shows. The icon swaps between
        /// ic_search and ic_search_light, and since it starts as ic_search_light, the first click
        /// sets ic_search.
        /// </summary>
        void TbSearch_Clicked(object sender, EventArgs e)
        {
            //Arama butonunu resetlemek için.
            ToolbarItems.Remove(tbSearch);

            // Arama butonunu baştan göstermek için
            tbSearch.Icon = (Xamarin.Forms.ImageSource.FromFile((string)tbSearch.Icon == ic_search ? ic_search_light : ic_search) as FileImageSource);

            // Tıklayınca arama kutusu visible false visible true işlemini yap.
            searchBar.IsVisible = !searchBar.IsVisible;

            // Arama kutusu görsünse focusla, arama kutusu gitsin ise unfocusla
            if (searchBar.IsVisible) { searchBar.Focus(); } else { searchBar.Unfocus(); }

            // Arama butonunu geri ekliyoruz.
            ToolbarItems.Add(tbSearch);
        }

        /// <summary>
        /// Typing text starts no search; searching runs through SearchCommand on submit. This
        /// handler only reloads when the box goes from non-empty to empty.
        /// </summary>
        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // arama kutusuna birşey girilmemişse ya da backspace ile boşaltılmışsa refreshle.
            if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty) { RefreshItems(); }
            // Boş olmayan bir text girilirse refreshleme yapılmayacağı için kesin bir arama gerçekleştirilmez.
        }

        /// <summary>
        /// ItemSelected also fires when the selection is cleared, and the null check ignores that
        /// case.
        /// </summary>
        async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (lstCustomer.SelectedItem != null)
            {
                int od = (lstCustomer.SelectedItem as npRouteListItem).OId;

                // This runs before the odService lookup below. Its return value is not used.
                AppVALVIVIO.restServiceManager.WMS_GetCurrAcc(od);

                // The "CST" key is shared through Application.Current.Properties, so other pages
                // read the chosen account from it.
                Application.Current.Properties["CST"] = AppVALVIVIO.odService.GetCurrAcc(od); //Seçili cari Application nezinde tutuluyor.

                // The page closes right after a pick, returning to the page that opened it.
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// This runs on every appearance, so handlers are attached again each time. That only stays
        /// single because OnDisappearing removes them.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (AppVALVIVIO.CheckSyncIsNeeded()) { OnNotify(new mobileNSCoreLib.Objects.NSNotify { Type = mobileNSCoreLib.Objects.enumNotifyType.Information, Data = AppLocalization.WARN_UPDATEDATA }); }


            //Arama butonu event handlerlarını yüklüyoruz.
            tbSearch.Clicked += TbSearch_Clicked;

            // Arama kutusu event handlerlarını ekliyoruz
            searchBar.TextChanged += SearchBar_TextChanged;

            //Listeleme için event handler ekliyoruz
            lstCustomer.ItemSelected += LstCustomer_ItemSelected;

            //Listeyi Refreshliyoruz.
            RefreshItems();

            // Garbage Collect for Pages
            GC.Collect(GC.MaxGeneration);
        }

        /// <summary>
        /// Without these removals, each time the page appeared again it would add another
        /// subscription, and every handler would run once more per event.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Sayfa kapandığı anda yüklediğimiz event handlerları resetliyoruz. Sayfa Close olduğu anda sayfa içerisinde oluşturduğumuz event
            // handlerlar aktif kalmaya devam edeceği için bunları manuel olarak resetlememiz gerekmektedir.

            //Arama butonu event handlerlarını sildiriyoruz
            tbSearch.Clicked -= TbSearch_Clicked;

            // Arama text kısmının event handlerlarını sildiriyoruz.
            searchBar.TextChanged -= SearchBar_TextChanged;

            // Listeleme event handlerlarını siliyoruz.
            lstCustomer.ItemSelected -= LstCustomer_ItemSelected;

            base.OnDisappearing();
        }

        async void TbMap_Clicked(object sender, EventArgs e)
        {
            pgRouteMap custMap = new pgRouteMap(enumRouteListOpenMode.Sfa);
            await Navigation.PushAsync(custMap);
        }
        /// <summary>
        /// Notifications go to the running application, so Application.Current must be a
        /// mobileNSCoreLib.NSApplication or the cast throws.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify nSNotify) { ((mobileNSCoreLib.NSApplication)Xamarin.Forms.Application.Current).OnNotify(nSNotify); }

        public void RefreshPage() { RefreshItems(); }

        #region Liste template

        /// <summary>
        /// Row layout: Code on top, with Name and A2 on one line below. Bound items need properties
        /// with these names, or the labels stay empty.
        /// </summary>
        public class ListItemTemplate : ViewCell
        {
            public ListItemTemplate()
            {
                // Öğenin İlk Bölümündeki kod yazacak alan.
                var lblCode = new Xamarin.Forms.Label { TextColor = Colors.DarkGray, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.ExtraSmall) };

                // Öğenin isim görünecek alan.
                var lblName = new Xamarin.Forms.Label { TextColor = Colors.LightGray, HorizontalOptions = LayoutOptions.FillAndExpand, FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.UltraSmall), FontAttributes = FontAttributes.Bold };

                // Öğenin sağ kısmında görünecek alan.
                var lblA2 = new Xamarin.Forms.Label { FontSize = mobileNSCoreLib.UI.FontSizeHelper.GetFontSize(mobileNSCoreLib.UI.NSFontSize.UltraSmall), HorizontalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.End };

                // Hangi veriyi bağlayacak belli et.
                lblCode.SetBinding(Xamarin.Forms.Label.TextProperty, "Code");
                lblName.SetBinding(Xamarin.Forms.Label.TextProperty, "Name");
                lblA2.SetBinding(Xamarin.Forms.Label.TextProperty, "A2");


                // Öğe hücresi oluştur.
                var viewCell = new StackLayout
                {
                    Padding = new Thickness(0, 0, 0, 0),
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2,
                    Children =
                    {
                        lblCode,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Padding = new Thickness(0, 0, 6, 0),
                            Children =
                            {
                                lblName,
                                lblA2
                            }
                        },
                    }
                };

                // Öğe hücresini sayfaya yükle.
                View = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(6, 6, 6, 6),
                    BackgroundColor = Xamarin.Forms.Color.Transparent,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 12,
                    Children =
                    {
                         viewCell,
                    }
                };
            }

            void OnNotifyTap(object sender, EventArgs args)
            {
            }
        }
        #endregion
    }
}
