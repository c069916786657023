/*
 * Walks a layout description tree recursively and turns it into Xamarin.Forms views, appending
 * each view it builds to the StackLayout it was given. Layout items become nested StackLayouts,
 * and card groups among them are wrapped in a Frame; the same method then fills each one. Field
 * items are switched on their property data type to build one control, either wrapped with a
 * caption or placed bare. Controls are bound only by path strings derived from the property's
 * Field or ValueMember, so their values resolve against whatever BindingContext the tree later
 * inherits. Photo lists and barcode scanning reach the active page through the Application
 * property stored under "CURRVIEW".
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using DLToolkit.Forms.Controls;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Newtonsoft.Json;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using Rg.Plugins.Popup.Extensions;
using ZXing.Mobile;
using teltaRia.Resx;
using SlideOverKit;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace teltaRia.Pages
{
    public partial class pgMDOContentPage : MenuContainerPage, INSPage
    {
        /// <summary>
        /// Appends views for the items of fLayout to content and returns nothing; content must end
        /// up in a page's visual tree for the bindings to resolve. isGrid changes only the
        /// Signature, Unbound and Picture cases, and the other data types ignore it. bindableObject
        /// is used only by being captured in the photo, numeric keypad and lookup-search commands.
        /// </summary>
        private static void BuildLayout(npMDOLayoutViewItem fLayout, StackLayout content, BindableObject bindableObject, bool isGrid)
        {
            // A layout with no item list adds nothing. A nested layout whose Items is null still
            // leaves its empty container in the parent, because the parent adds that container
            // before recursing.
            if (fLayout.Items == null) return;

            // Counts Picture items in grid mode so each icon gets its own binding path. It is
            // local to this call, so a nested layout restarts the count: two pictures at one level
            // bind PictureIcon1 and PictureIcon2, and a third inside a child layout binds
            // PictureIcon1 again.
            int _Z = 0;
            // Items are handled in list order and each one appends to content, so list order is
            // on-screen order. An item whose Type is neither Layout nor LayoutViewItem is passed
            // over and produces no view.
            foreach (var mLayout in fLayout.Items)
            {
                if (mLayout.Type == enumMobileObjectViewLayoutObjectType.Layout)
                {
                    // A card group renders as a padded white StackLayout inside a Frame. Only
                    // HLayout and Direction are applied to it, so a card group's VLayout and Width
                    // have no effect in this branch.
                    if (mLayout.IsCardGroup)
                    {
                        StackLayout csl = new StackLayout
                        {
                            Padding = new Thickness(8, 8, 8, 8),
                            Orientation = mLayout.Direction == enumMobileObjectViewLayoutDirection.Horizontal ? StackOrientation.Horizontal : StackOrientation.Vertical,
                            HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                            BackgroundColor = Color.White
                        };

                        // The Frame, not the inner StackLayout, goes into content. Its margin of
                        // 10 left and right and 6 top and bottom separates consecutive cards.
                        Frame f = new Frame() { HasShadow = Styles.HasCardGroupShadow, BorderColor = Colors.OutLineColor, Content = csl, Margin = new Thickness(10, 6, 10, 6) };
                        content.Children.Add(f);
                        // The recursion fills the card's inner StackLayout, so the card's children
                        // follow the card's Direction. isGrid and bindableObject pass down
                        // unchanged.
                        BuildLayout(mLayout, csl, bindableObject, isGrid);
                    }
                    else
                    {
                        // A plain nested layout takes both HLayout and VLayout and has no visual
                        // frame of its own.
                        StackLayout sl = new StackLayout
                        {
                            Orientation = mLayout.Direction == enumMobileObjectViewLayoutDirection.Horizontal ? StackOrientation.Horizontal : StackOrientation.Vertical, 
                            HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout), 
                            VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                        };

                        // Width is nullable here. A null, zero or negative width leaves
                        // WidthRequest at its default, and the int cast drops any fraction.
                        if (mLayout.Width != null && mLayout.Width > 0)
                            sl.WidthRequest = (int)mLayout.Width;

                        content.Children.Add(sl);
                        // The container is already in content when the recursion fills it;
                        // Children is a live collection, so filling it afterwards still shows the
                        // nested items.
                        BuildLayout(mLayout, sl, bindableObject, isGrid);
                    }
                }
                else if (mLayout.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem)
                {
                    // Each case builds the control for one property data type; a data type without
                    // a case adds nothing. With ShowCaption the control is wrapped, together with
                    // an upper-cased DisplayName label, in a StackLayout that is horizontal for a
                    // Left caption and vertical otherwise; that wrapper takes HLayout, VLayout and
                    // Width. Without a caption those settings go on the control itself.
                    switch (mLayout.Property.DataType)
                    {
                        case enumMobileDataObjectPropertyDataType.Signature:
                            // Inside the switch, continue moves on to the next item of the
                            // foreach, so grid rows get no signature button at all.
                            if (isGrid) continue;

                            //buraya bi tane buton lazım imza çizdirmek için
                            Button btnSignature = new Button
                            {
                                Style = Styles.ButtonStyleThemeGreen,
                                Text = mLayout.Property.DisplayName.ToUpper(),
                                Command = new Command(async () => await ShowSignatureDialog(mLayout))
                            };
                            StackLayout slx = new StackLayout { Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical, HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout), VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout) };
                            slx.Children.Add(btnSignature);
                            if (mLayout.Width != null)
                                slx.WidthRequest = (int)mLayout.Width;
                            content.Children.Add(btnSignature);
                            break;

                        // Unbound properties are display-only and bind to paths prefixed with
                        // "Static". They read ValueMember in grid mode and Field otherwise.
                        case enumMobileDataObjectPropertyDataType.Unbound:
                            {
                                // dvv records whether the label already holds a computed value.
                                // When it is true the label stays unbound, so the computed text is
                                // not replaced by a binding.
                                bool dvv = false;
                                // A DisplayFormat of exactly "LL" selects an image. Any other
                                // non-empty format is passed to GetTableObjectFieldValue to
                                // compute the label text.
                                if (mLayout.Property.DisplayFormat == "LL")
                                {
                                    Image img = new Image
                                    {
                                        Aspect = Aspect.AspectFit
                                    };

                                    // Example: in the form view, a Field of Logo binds Source to
                                    // StaticLogo; in a grid, the path is "Static" followed by the
                                    // ValueMember name instead.
                                    if (isGrid)
                                        img.SetBinding(Image.SourceProperty, "Static" + mLayout.Property.ValueMember);
                                    else
                                        img.SetBinding(Image.SourceProperty, "Static" + mLayout.Property.Field);

                                    if (mLayout.ShowCaption)
                                    {
                                        StackLayout _s = new StackLayout
                                        {
                                            Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                            HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                            VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                        };
                                        _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                        _s.Children.Add(img);
                                        // Here only a null check guards Width, so a width of 0
                                        // becomes WidthRequest 0. The nested-layout, Text,
                                        // CameraBarcode and WebLink branches skip widths that are
                                        // not positive.
                                        if (mLayout.Width != null)
                                            _s.WidthRequest = (int)mLayout.Width;
                                        content.Children.Add(_s);
                                    }
                                    else
                                    {
                                        img.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                        img.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                        if (mLayout.Width != null)
                                            img.WidthRequest = (int)mLayout.Width;
                                        content.Children.Add(img);
                                    }
                                }
                                else
                                {
                                    //buraya bi tane label lazım 
                                    Label lbl = new Label();

                                    //hesaplanacak alan varsa ve içinde data yoksa anında akıllı bir şekilde bura hesaplanacak
                                    var formatfield = mLayout.Property.DisplayFormat;
                                    // Only a non-empty DisplayFormat is evaluated, and only a
                                    // non-empty result is kept. An empty result falls through to
                                    // the binding below.
                                    if (!string.IsNullOrEmpty(formatfield))
                                    {
                                        string calculatedvalue = GetTableObjectFieldValue(formatfield);
                                        if (!string.IsNullOrEmpty(calculatedvalue))
                                        {
                                            dvv = true;
                                            lbl.Text = calculatedvalue;
                                        }
                                    }

                                    //hesaplanacak alan yoksa bağlanır
                                    if (dvv == false)
                                    {
                                        // Grid rows bind only the text. The form view also binds
                                        // the background to the same path plus Color: a Field of
                                        // Total binds StaticTotal and StaticTotalColor.
                                        if (isGrid)
                                        {
                                            lbl.SetBinding(Label.TextProperty, "Static" + mLayout.Property.ValueMember);
                                        }
                                        else
                                        {
                                            lbl.SetBinding(Label.TextProperty, "Static" + mLayout.Property.Field);
                                            lbl.SetBinding(Label.BackgroundColorProperty, "Static" + mLayout.Property.Field + "Color");
                                        }
                                    }

                                    if (mLayout.ShowCaption)
                                    {
                                        StackLayout _s = new StackLayout
                                        {
                                            Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                            HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                            VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                        };
                                        _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                        _s.Children.Add(lbl);
                                        if (mLayout.Width != null)
                                            _s.WidthRequest = (int)mLayout.Width;
                                        content.Children.Add(_s);
                                    }
                                    else
                                    {
                                        lbl.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                        lbl.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                        if (mLayout.Width != null)
                                            lbl.WidthRequest = (int)mLayout.Width;
                                        content.Children.Add(lbl);
                                    }
                                }
                                break;
                            }
                        // Static properties bind Text straight to Field, without the Static prefix
                        // that Unbound uses, and they behave the same in grid and form mode.
                        case enumMobileDataObjectPropertyDataType.Static:
                            Label lbs = new Label();
                            lbs.SetBinding(Label.TextProperty, mLayout.Property.Field.ToString());

                            if (mLayout.ShowCaption)
                            {
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                _s.Children.Add(lbs);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                lbs.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                lbs.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    lbs.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(lbs);
                            }
                            break;
                        // In a grid, a Picture is a 32 by 32 icon button. AllowFileSelection
                        // chooses between picking an existing file and taking a new photo; both
                        // handlers receive this item and bindableObject.
                        case enumMobileDataObjectPropertyDataType.Picture:
                            if (isGrid)
                            {
                                // The count is incremented before use, so numbering starts at 1.
                                _Z++;
                                ImageButton btnPhoto = new ImageButton
                                {
                                    Style = Styles.ButtonTransparentStyle,
                                    HeightRequest = 32,
                                    WidthRequest = 32
                                };
                                // The first picture at this level reads PictureIcon1, the second
                                // PictureIcon2, and so on, so the row object must expose matching
                                // properties for the icons to show.
                                btnPhoto.SetBinding(ImageButton.SourceProperty, "PictureIcon" + _Z);
                                if (mLayout.Property.AllowFileSelection)
                                    btnPhoto.Command = new Command(async () => await PickPhoto(mLayout, bindableObject));
                                else
                                    btnPhoto.Command = new Command(async () => await TakePhoto(mLayout, bindableObject));

                                // The captioned grid form uses the same wrapper as other fields.
                                // The icon itself keeps its fixed 32 by 32 size whatever Width
                                // says.
                                if (mLayout.ShowCaption)
                                {
                                    StackLayout _s = new StackLayout
                                    {
                                        Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                        HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                        VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                    };
                                    _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                    _s.Children.Add(btnPhoto);
                                    if (mLayout.Width != null)
                                        _s.WidthRequest = (int)mLayout.Width;
                                    content.Children.Add(_s);
                                }
                                else
                                {
                                    // Without a caption the button is still wrapped, so that
                                    // HLayout can position it; VLayout and Width are not applied
                                    // here.
                                    content.Children.Add(new StackLayout
                                    {
                                        HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                        Children = { btnPhoto }
                                    });
                                }
                            }
                            else
                            {
                                // Outside a grid, the photo gallery is attached to the current
                                // page. That page must already be stored under CURRVIEW as a
                                // pgMDOContentPage; otherwise _page is null and the assignment
                                // below throws.
                                pgMDOContentPage _page = Application.Current.Properties["CURRVIEW"] as pgMDOContentPage;
                                // lstPhotos is a single field on the page, so each non-grid
                                // Picture item replaces the previous one and the page keeps the
                                // last list built. The list shows three PhotoTemplate cells per
                                // row, in rows 128 units high, inside a view 160 units high.
                                _page.lstPhotos = new FlowListView
                                {
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    FlowColumnTemplate = new DataTemplate(typeof(PhotoTemplate)),
                                    HeightRequest = 160,
                                    BackgroundColor = Color.Transparent,
                                    FlowColumnCount = 3,
                                    SeparatorVisibility = SeparatorVisibility.None,
                                    HasUnevenRows = false,
                                    IsGroupingEnabled = false,
                                    RowHeight = 128,
                                    FlowItemTappedCommand = new Command(async () =>
                                    {
                                        // The command runs later, on tap, so it re-checks the
                                        // captured page and list before reading the tapped cell.
                                        if (_page != null && _page.lstPhotos != null)
                                        {
                                            var vvv = _page.lstPhotos.FlowLastTappedItem;
                                            if (vvv != null)
                                            {
                                                // The image page gets the tapped photo and the
                                                // PhotoList of the page's MDOData binding context.
                                                // The tapped item is cast with as, so anything that
                                                // is not an MDODataPhoto arrives as null.
                                                MDOData mData = _page.BindingContext as MDOData;
                                                await _page.Navigation.PushAsync(new ppImage(vvv as MDODataPhoto, mData.PhotoList, true));
                                            }
                                        }
                                    })
                                };
                                // Reading CURRVIEW again yields the same page as _page above, so
                                // the list just built is the one added to content.
                                content.Children.Add((Application.Current.Properties["CURRVIEW"] as pgMDOContentPage).lstPhotos);
                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.Date:
                            // The nullable picker binds Date to Field and IsEnabled to Field plus
                            // Enabled, so a model property DueEnabled can lock the picker for
                            // Field Due.
                            NullableDatePicker dpk = new NullableDatePicker();
                            dpk.SetBinding(DatePicker.DateProperty, mLayout.Property.Field.ToString());
                            dpk.SetBinding(NullableDatePicker.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            if (mLayout.ShowCaption)
                            {
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                _s.Children.Add(dpk);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                dpk.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                dpk.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    dpk.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(dpk);
                            }
                            break;
                        // Decimal numbers get a numeric Entry and a keypad button in the same grid
                        // cell, since neither child sets a row or column. The button is added
                        // second, so it is drawn above the entry.
                        case enumMobileDataObjectPropertyDataType.DecimalNumber:

                            //buraya bi tane entry lazım olsa 
                            Entry entDec = new Entry { Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };

                            //buraya da bi tane buton lazm aq
                            Button btnDec = new Button { Style = Styles.EntryKeypadButtonInGridStyle, Command = new Command(async () => await CalcDecimal(mLayout, bindableObject)) };

                            // The entry binds Text, IsEnabled and BackgroundColor to Field, Field
                            // plus Enabled and Field plus Color. The keypad button shares the
                            // Enabled path, so both are disabled together.
                            entDec.SetBinding(Entry.TextProperty, mLayout.Property.Field.ToString());
                            entDec.SetBinding(Entry.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            entDec.SetBinding(VisualElement.BackgroundColorProperty, mLayout.Property.Field + "Color");
                            btnDec.SetBinding(Button.IsEnabledProperty, mLayout.Property.Field + "Enabled");

                            // This grid zeroes padding and both spacings; the integer grid below
                            // sets only zero padding.
                            Grid grDec = new Grid { Padding = new Thickness(0, 0, 0, 0), ColumnSpacing = 0, RowSpacing = 0 };
                            grDec.Children.Add(entDec);
                            grDec.Children.Add(btnDec);

                            if (mLayout.ShowCaption)
                            {
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                _s.Children.Add(grDec);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                grDec.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                grDec.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    grDec.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(grDec);
                            }
                            break;
                        // Integers use the same entry-and-button overlay as decimals, with CalcInt
                        // as the command and the non-grid keypad style. The entry sets no layout
                        // options of its own until the uncaptioned branch.
                        case enumMobileDataObjectPropertyDataType.IntegerNumber:

                            //buraya bi tane entry lazım olsa 
                            Entry entInt = new Entry { Keyboard = Keyboard.Numeric };

                            //buraya da bi tane buton lazm aq
                            Button btnInt = new Button { Style = Styles.EntryKeypadButtonStyle, Command = new Command(async () => await CalcInt(mLayout, bindableObject)) };

                            // The binding paths match the decimal case, so a model serving both
                            // kinds of field exposes the same Field, Enabled and Color members.
                            entInt.SetBinding(Entry.TextProperty, mLayout.Property.Field.ToString());
                            entInt.SetBinding(Entry.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            entInt.SetBinding(VisualElement.BackgroundColorProperty, mLayout.Property.Field + "Color");
                            btnInt.SetBinding(Button.IsEnabledProperty, mLayout.Property.Field + "Enabled");

                            Grid grInt = new Grid { Padding = new Thickness(0, 0, 0, 0) };
                            grInt.Children.Add(entInt);
                            grInt.Children.Add(btnInt);

                            if (mLayout.ShowCaption)
                            {
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                _s.Children.Add(grInt);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                // Only the uncaptioned form stretches the entry vertically to fill
                                // its grid.
                                entInt.VerticalOptions = LayoutOptions.FillAndExpand;
                                grInt.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                grInt.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    grInt.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(grInt);
                            }
                            break;
                        // A lookup is a Picker whose choices come from Field plus Data and whose
                        // selection binds to Field. Each row shows the item's Name property, so
                        // the items in the Data list must expose Name.
                        case enumMobileDataObjectPropertyDataType.Lookup:

                            Picker pickLook = new Picker();
                            // SelectedItem binds to Field itself, so the model property holds the
                            // selected item object from the Data list rather than only its display
                            // text.
                            pickLook.SetBinding(Picker.ItemsSourceProperty, mLayout.Property.Field + "Data");
                            pickLook.SetBinding(Picker.SelectedItemProperty, mLayout.Property.Field.ToString());
                            pickLook.SetBinding(Picker.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            pickLook.SetBinding(VisualElement.BackgroundColorProperty, mLayout.Property.Field + "Color");
                            pickLook.ItemDisplayBinding = new Binding("Name");

                            if (mLayout.ShowCaption)
                            {
                                // With a caption the picker stretches across the wrapper. The
                                // caption label's IsVisible is always true in this branch, because
                                // ShowCaption was just tested.
                                pickLook.HorizontalOptions = LayoutOptions.FillAndExpand;
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold, IsVisible = mLayout.ShowCaption });
                                _s.Children.Add(pickLook);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                pickLook.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                pickLook.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    pickLook.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(pickLook);
                            }
                            break;
                        // The search variant builds a new transparent, borderless button style for
                        // each item. It lays that button over an identical Picker in one grid
                        // cell, so taps land on the button, which runs PickLookUp instead of
                        // opening the picker list.
                        case enumMobileDataObjectPropertyDataType.LookupWithSearch:

                            Style customButtonStyle = new Style(typeof(Button))
                            {
                                Setters =
                                {
                                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent },
                                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.FillAndExpand },
                                    new Setter { Property = Button.BorderWidthProperty, Value = 0 },
                                    new Setter { Property = Button.BorderColorProperty, Value = Color.White }
                                }
                            };

                            Picker pickLooksearch = new Picker();
                            pickLooksearch.SetBinding(Picker.ItemsSourceProperty, mLayout.Property.Field + "Data");
                            pickLooksearch.SetBinding(Picker.SelectedItemProperty, mLayout.Property.Field.ToString());
                            pickLooksearch.SetBinding(Picker.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            pickLooksearch.SetBinding(VisualElement.BackgroundColorProperty, mLayout.Property.Field + "Color");
                            pickLooksearch.ItemDisplayBinding = new Binding("Name");

                            Button btnLookup = new Button { Style = customButtonStyle };
                            // The button shares the Enabled path, so a disabled field blocks the
                            // search as well as the picker.
                            btnLookup.SetBinding(Button.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            btnLookup.Command = new Command(async () => await PickLookUp(mLayout, bindableObject));

                            // The grid starts at 75 units wide. The uncaptioned branch overrides
                            // this when Width is set; the captioned branch puts Width on the
                            // wrapper and leaves the grid at 75.
                            Grid grLookup = new Grid { Padding = new Thickness(0, 0, 0, 0), WidthRequest = 75 };
                            grLookup.Children.Add(pickLooksearch);
                            grLookup.Children.Add(btnLookup);

                            if (mLayout.ShowCaption)
                            {
                                pickLooksearch.HorizontalOptions = LayoutOptions.FillAndExpand;
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold, IsVisible = mLayout.ShowCaption });
                                _s.Children.Add(grLookup);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                grLookup.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                grLookup.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    grLookup.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(grLookup);
                            }
                            break;
                        // Long text uses a multi-line Editor with a fixed height of 87. Unlike the
                        // single-line entries, it has no Color binding.
                        case enumMobileDataObjectPropertyDataType.NText:

                            //Valueler metindir
                            //    biraz daha detaylı istediğimiz için bunu text view olarak vereceğiz. 
                            Editor edtBigText = new Editor();
                            edtBigText.HeightRequest = 87;
                            edtBigText.SetBinding(Editor.TextProperty, mLayout.Property.Field.ToString());
                            edtBigText.SetBinding(Editor.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            // With a caption the editor stretches horizontally inside the wrapper;
                            // its height stays at 87 in both branches.
                            if (mLayout.ShowCaption)
                            {
                                edtBigText.HorizontalOptions = LayoutOptions.FillAndExpand;
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                _s.Children.Add(edtBigText);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                edtBigText.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                edtBigText.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    edtBigText.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(edtBigText);
                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.Text:
                            // A MaxLength of exactly 999 turns a text field into a link button
                            // whose caption is the bound value. Any other length, including 0,
                            // yields an editable Entry.
                            if (mLayout.Property.MaxLength == 999)
                            {
                                //buraya bi tane buton lazım klavye olarak browser'ı açmak için
                                Button btnBrw = new Button();
                                // Only Text and IsEnabled are bound; this button has no style and
                                // no Color binding.
                                btnBrw.SetBinding(Button.TextProperty, mLayout.Property.Field.ToString());
                                btnBrw.SetBinding(Button.IsEnabledProperty, mLayout.Property.Field + "Enabled");

                                if (mLayout.ShowCaption)
                                {
                                    StackLayout _s = new StackLayout
                                    {
                                        Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                        HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                        VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                    };
                                    // The caption label is pinned to Start and centered
                                    // vertically, so it lines up with the stretched button in a
                                    // horizontal wrapper.
                                    _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center });
                                    _s.Children.Add(btnBrw);
                                    btnBrw.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    if (mLayout.Width != null && mLayout.Width > 0)
                                        _s.WidthRequest = (int)mLayout.Width;
                                    content.Children.Add(_s);
                                }
                                else
                                {
                                    btnBrw.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                    btnBrw.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                    if (mLayout.Width != null && mLayout.Width > 0)
                                        btnBrw.WidthRequest = (int)mLayout.Width;
                                    content.Children.Add(btnBrw);
                                }

                                // The command reads btnBrw.Text at tap time, so it opens whatever
                                // value the binding has placed there by then.
                                btnBrw.Command = new Command(async () =>
                                {
                                    string url = "http://" + btnBrw.Text;
                                    if (npSettings.ApplicationSettings.IsHttps)
                                        url = "https://" + WebUtility.UrlDecode(btnBrw.Text);

                                    // SystemPreferred lets Xamarin.Essentials open the page in the
                                    // platform's in-app browser view where one exists.
                                    await Browser.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
                                });
                            }
                            else
                            {
                                // Ordinary text uses the standard text keyboard and the same three
                                // binding paths as the numeric entries.
                                Entry entText = new Entry { Keyboard = Keyboard.Text };

                                entText.SetBinding(Entry.TextProperty, mLayout.Property.Field.ToString());
                                entText.SetBinding(Entry.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                                entText.SetBinding(VisualElement.BackgroundColorProperty, mLayout.Property.Field + "Color");

                                if (mLayout.ShowCaption)
                                {
                                    StackLayout _s = new StackLayout
                                    {
                                        Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                        HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                        VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                    };
                                    _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center });
                                    _s.Children.Add(entText);
                                    // With a caption the entry fills the rest of the wrapper;
                                    // positive widths apply to the wrapper, and null or
                                    // non-positive widths are ignored.
                                    entText.HorizontalOptions = LayoutOptions.FillAndExpand;
                                    if (mLayout.Width != null && mLayout.Width > 0)
                                        _s.WidthRequest = (int)mLayout.Width;
                                    content.Children.Add(_s);
                                }
                                else
                                {
                                    entText.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                    entText.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                    if (mLayout.Width != null && mLayout.Width > 0)
                                        entText.WidthRequest = (int)mLayout.Width;
                                    content.Children.Add(entText);
                                }
                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.Toogle:

                            // The Switch binds IsToggled to Field and IsEnabled to Field plus
                            // Enabled, so the model property must be a bool.
                            Switch swtOnOff = new Switch();
                            swtOnOff.SetBinding(Switch.IsToggledProperty, mLayout.Property.Field.ToString());
                            swtOnOff.SetBinding(Switch.IsEnabledProperty, mLayout.Property.Field + "Enabled");
                            // With a caption the switch stretches horizontally; the caption
                            // label's IsVisible is always true inside this branch.
                            if (mLayout.ShowCaption)
                            {
                                swtOnOff.HorizontalOptions = LayoutOptions.FillAndExpand;
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold, IsVisible = mLayout.ShowCaption });
                                _s.Children.Add(swtOnOff);
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                swtOnOff.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                swtOnOff.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null)
                                    swtOnOff.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(swtOnOff);
                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.CameraBarcode:
                            //buraya bi tane buton lazım klavye olarak kamera barcode scanner'ı açmak için
                            Button btnBrc = new Button();
                            // The button shows the bound value as its text. It has no Enabled
                            // binding, so it stays tappable whatever the field's Enabled path
                            // says.
                            btnBrc.SetBinding(Button.TextProperty, mLayout.Property.Field.ToString());
                            if (mLayout.ShowCaption)
                            {
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center });
                                _s.Children.Add(btnBrc);
                                btnBrc.HorizontalOptions = LayoutOptions.FillAndExpand;
                                if (mLayout.Width != null && mLayout.Width > 0)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                btnBrc.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                btnBrc.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null && mLayout.Width > 0)
                                    btnBrc.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(btnBrc);
                            }

                            btnBrc.Command = new Command(async () =>
                            {
                                // The scanner's owner page is looked up at tap time, not at build
                                // time, so it is whichever page is under CURRVIEW when the user
                                // taps.
                                pgMDOContentPage scanOwner = Application.Current.Properties["CURRVIEW"] as pgMDOContentPage;
                                // TryInverted lets ZXing also look for light-on-dark codes, while
                                // AutoRotate and TryHarder stay off.
                                ZXingScannerPage scanPage = new ZXingScannerPage(new ZXing.Mobile.MobileBarcodeScanningOptions
                                {
                                    AutoRotate = false,
                                    TryHarder = false,
                                    TryInverted = true
                                });

                                // The handler is attached before the page is pushed, so the first
                                // result is caught. IsScanning is cleared at once to stop further
                                // scanning while the UI work waits in the queue.
                                scanPage.OnScanResult += (result) =>
                                {
                                    scanPage.IsScanning = false;
                                    // The result may arrive off the UI thread, so the model write,
                                    // the button text change and the pop all run on the main
                                    // thread.
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        // The scanned text goes into the model through
                                        // npMDO.SetPropertyValue. The call uses the page's mdo,
                                        // the button's MDOData binding context, the property OID
                                        // and the field name.
                                        npMDO.SetPropertyValue(scanOwner.mdo, btnBrc.BindingContext as MDOData, mLayout.Property.OID, mLayout.Property.Field.ToString(), result.Text);
                                        // After the write, the button text gets a readable prefix.
                                        // A CODE_128 scan of 123 shows LBL_BARKOD, " - " and 123,
                                        // QR codes use LBL_QR_CODE, and any other format shows
                                        // only the raw text.
                                        switch (result.BarcodeFormat)
                                        {
                                            case ZXing.BarcodeFormat.QR_CODE:
                                                btnBrc.Text = AppLocalization.LBL_QR_CODE + " - " + result.Text;
                                                break;
                                            case ZXing.BarcodeFormat.CODE_128:
                                            case ZXing.BarcodeFormat.CODE_93:
                                            case ZXing.BarcodeFormat.CODABAR:
                                            case ZXing.BarcodeFormat.CODE_39:
                                                btnBrc.Text = AppLocalization.LBL_BARKOD + " - " + result.Text;
                                                break;
                                            default:
                                                btnBrc.Text = result.Text;
                                                break;
                                        }
                                        // Popping the scanner returns to the form once the value
                                        // is stored and the button text is set.
                                        await scanOwner.Navigation.PopAsync();
                                    });
                                };
                                await scanOwner.Navigation.PushAsync(scanPage);
                            });
                            break;
                        // A phone field is a label 87 units high, filled from DisplayFormat when
                        // one is set and otherwise bound to Field, next to a call button.
                        case enumMobileDataObjectPropertyDataType.Phone:
                            Label lbltel = new Label();
                            lbltel.HeightRequest = 87;
                            bool dtel = false;
                            var ftel = mLayout.Property.DisplayFormat;
                            // Unlike the Unbound label, any non-empty DisplayFormat fixes the text
                            // and skips the binding, even when the computed value is empty.
                            if (!string.IsNullOrEmpty(ftel))
                            {
                                string calculatedvalue = GetTableObjectFieldValue(ftel);
                                dtel = true;
                                lbltel.Text = calculatedvalue;
                            }
                            if (dtel == false)
                            {
                                lbltel.SetBinding(Label.TextProperty, mLayout.Property.Field.ToString());
                            }

                            //call butonu
                            Button btnCall = new Button();
                            btnCall.Style = Styles.ButtonStyleThemeGreen;
                            btnCall.Text = AppLocalization.LBL_CALL;
                            // The dialer receives the label's text at tap time. On devices that
                            // cannot make calls, the tap only writes a debug line.
                            btnCall.Command = new Command(() =>
                            {
                                if (PhoneDialer.CanMakePhoneCall)
                                    PhoneDialer.Open(lbltel.Text);
                                else
                                    System.Diagnostics.Debug.WriteLine("Device cannot make phone calls");
                            });
                            // With a caption the label stretches inside a row. The row holds the
                            // label and the call button, and the caption wrapper carries the
                            // layout options and Width.
                            if (mLayout.ShowCaption)
                            {
                                lbltel.HorizontalOptions = LayoutOptions.FillAndExpand;
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold });
                                // The label and the call button share a horizontal row 48 units
                                // high, placed below or beside the caption.
                                _s.Children.Add(new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions = LayoutOptions.Start,
                                    VerticalOptions = LayoutOptions.Center,
                                    HeightRequest = 48,
                                    Children = { lbltel, btnCall }
                                });
                                if (mLayout.Width != null)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                // Without a caption the same row takes HLayout and VLayout
                                // directly, and Width is not applied.
                                content.Children.Add(new StackLayout
                                {
                                    Orientation = StackOrientation.Horizontal,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout),
                                    Children = { lbltel, btnCall }
                                });
                            }
                            break;
                        case enumMobileDataObjectPropertyDataType.WebLink:
                            //buraya bi tane buton lazım klavye olarak browser'ı açmak için
                            Button btnWebLink = new Button();
                            // The button always shows this fixed text in the gray theme style; the
                            // address comes from Field through CommandParameter, not from the
                            // text.
                            btnWebLink.Text = "GÖSTER";
                            btnWebLink.Style = Styles.ButtonStyleThemeGray;
                            if (mLayout.ShowCaption)
                            {
                                StackLayout _s = new StackLayout
                                {
                                    Orientation = mLayout.CaptionLocation == enumMobileObjectViewLayoutItemCaptionLocation.Left ? StackOrientation.Horizontal : StackOrientation.Vertical,
                                    HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout),
                                    VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout)
                                };
                                _s.Children.Add(new Label { Text = mLayout.Property.DisplayName.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Start, VerticalTextAlignment = TextAlignment.Center });
                                _s.Children.Add(btnWebLink);
                                btnWebLink.HorizontalOptions = LayoutOptions.FillAndExpand;
                                if (mLayout.Width != null && mLayout.Width > 0)
                                    _s.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(_s);
                            }
                            else
                            {
                                btnWebLink.HorizontalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.HLayout);
                                btnWebLink.VerticalOptions = npMDO.EnumLayoutOptionsToOptions(mLayout.VLayout);
                                if (mLayout.Width != null && mLayout.Width > 0)
                                    btnWebLink.WidthRequest = (int)mLayout.Width;
                                content.Children.Add(btnWebLink);
                            }

                            // Binding CommandParameter to Field hands the field's current value to
                            // the command as p on each tap.
                            btnWebLink.SetBinding(Button.CommandParameterProperty, mLayout.Property.Field.ToString());
                            btnWebLink.Command = new Command(async (p) =>
                            {
                                string weblink = "http://" + p;
                                if (npSettings.ApplicationSettings.IsHttps)
                                    weblink = "https://" + WebUtility.UrlDecode(p?.ToString());
                                try
                                {
                                    Uri uri = new Uri(weblink);
                                    await Browser.OpenAsync(uri);
                                }
                                catch (Exception)
                                {
                                    // An unexpected error occurred. No browser may be installed on the device.
                                }
                            });
                            break;
                    }
                }
            }
        }

    }
}
