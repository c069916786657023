/*
 * Shows the current customer's earlier visit notes for the active company as a read-only list,
 * each row with a type icon and color, a date and a description. ConstructUI builds the list once.
 * Each appearance calls RefreshItems, which awaits PopulateListAsync to read VisitOldNotes into
 * itmList and then rebinds the list. The page has no add button and no selection handler, so rows
 * cannot be edited or deleted here.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.Db;
using teltaRia.Resx;

namespace teltaRia.Pages
{
    public class pgVisitNoteOldList : NSPage
    {

        #region ClassData
        /// <summary>
        /// Row model bound by ItemTemplate through the names Source, ImgBackColor, Description and
        /// Date; renaming any of them breaks the binding.
        /// </summary>
        class NoteData
        {
            public string OId { get; set; }

            public int Type { get; set; }

            public string Description { get; set; }

            public Xamarin.Forms.ImageSource Source { get; set; }

            public Color ImgBackColor { get; set; }

            /// <summary>
            /// Holds the date already formatted as text, so the label binds to it with no
            /// converter.
            /// </summary>
            public string Date { get; set; }
        }
        #endregion ClassData

        #region Fields
        /// <summary>
        /// Rows from the last load. The reference is replaced on each load, so new rows appear only
        /// after ItemsSource is reassigned.
        /// </summary>
        List<NoteData> itmList = new List<NoteData>();
        ListView lstNotes;
        #endregion Fields

        #region Methods

        #region Construct

        public override void ConstructUI()
        {
            Title = AppLocalization.LBL_PREVNOTES;

            // RecycleElement reuses cells, so all per-row content comes through bindings. Each row
            // is a fixed 106 units high.
            lstNotes = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = false,
                RowHeight = 106,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate))
            };

            var layout = new RelativeLayout();

            // The list takes x, y, width and height from the parent, so it fills the page.
            layout.Children.Add(lstNotes,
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
                 })
             );

            Content = layout;

            base.ConstructUI();
        }

        #endregion Construct

        /// <summary>
        /// Reads every row of the query into a new list and assigns it to itmList only at the end.
        /// An exception partway through leaves itmList as it was.
        /// </summary>
        private async Task PopulateListAsync()
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
            // {0} is the customer OID and {1} the company OID. This query has no IsSend filter, so
            // every stored row for that customer and company is listed.
            var sqlGetImp = string.Format("select OID, Type, Description, RDate from VisitOldNotes where Company = {1} and CurrAcc = {0}",
                                          (AppVALVIVIO.Current.Properties["CST"] as NSCurrAcc).OID, (AppVALVIVIO.Current.Properties["ACMP"] as NSCompany).OID);

            var newList = new List<NoteData>();
            using (IDbQuery qry = AppVALVIVIO.dbService.database.CreateQuery(sqlGetImp))
            {
                while (qry.Read())
                {
                    // RDate is formatted as day.month.year followed by 24-hour hours and minutes.
                    // A null Type or RDate makes .Value throw, which RefreshItems reports as a
                    // load error.
                    var data = new NoteData { OId = qry.GetValueString(0), Type = qry.GetValueInt32(1).Value, Description = qry.GetValueString(2), Date = string.Format("{0:dd.MM.yyyy HH:mm}", qry.GetValueDateTime(3).Value) };

                    // Type 0 maps to the notes icon, type 1 to the warning icon, and any other
                    // value to the problem icon.
                    if (data.Type == 0)
                    {
                        data.ImgBackColor = Color.FromHex("#1976D2");
                        data.Source = ImageSource.FromFile("ic_vn_notes.png");
                    }
                    else if (data.Type == 1)
                    {
                        data.ImgBackColor = Color.FromHex("#FDD835");
                        data.Source = ImageSource.FromFile("ic_vn_warn.png");
                    }
                    else
                    {
                        data.ImgBackColor = Color.FromHex("#F44336");
                        data.Source = ImageSource.FromFile("ic_vn_problem.png");
                    }

                    newList.Add(data);
                }
            }
            itmList = newList;
        }


        /// <summary>
        /// async void, so callers cannot await it. Every failure is caught here, logged against the
        /// current customer and shown as an error notification. ItemsSource is cleared before it is
        /// reassigned so the old rows are dropped.
        /// </summary>
        public async void RefreshItems()
        {
            try
            {
                await PopulateListAsync();

                lstNotes.ItemsSource = null;
                lstNotes.BeginRefresh();

                lstNotes.ItemsSource = itmList;
                lstNotes.EndRefresh();

            }
            catch (Exception e)
            {
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.VisitNote,
                                                (AppVALVIVIO.Current.Properties["CST"] as NSCurrAcc).OID,
                                                "VISITNOTE.RefreshItems() => " + AppLocalization.LBL_ERRWHLPOP +
                                                "-" + e.Message);
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = AppLocalization.LBL_ERRWHLPOP + " - " + e.Message });
            }
        }

        /// <summary>
        /// Reloads on every appearance, so the list reflects the database each time the tab is
        /// shown.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            RefreshItems();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }


        #endregion Methods

        #region ItemTemplate

        /// <summary>
        /// The cell puts a 42-unit icon on a colored strip at the left. To its right, a
        /// zero-spacing vertical stack shows the date above the description.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                var img = new Image
                {
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    WidthRequest = 42,
                    HeightRequest = 42
                };
                img.SetBinding(Image.SourceProperty, "Source");

                var lblDesc = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                };

                // Small font, with text aligned to the bottom of its area, so the date sits just
                // above the description.
                var lblDate = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.End,
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)
                };

                var layImg = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.Start,
                    Children = { img }
                };
                // The strip color follows the row's note type through ImgBackColor.
                layImg.SetBinding(StackLayout.BackgroundColorProperty, "ImgBackColor");

                lblDesc.SetBinding(Label.TextProperty, "Description");
                lblDate.SetBinding(Label.TextProperty, "Date");

                var layView = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        layImg,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            Spacing = 0,
                            Children = { lblDate, lblDesc }
                        }
                    }
                };

                View = layView;
            }
        }


        #endregion ItemTemplate
    }
}
