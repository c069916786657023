/*
 * Shows a survey one item at a time and collects the answers. The constructor builds the whole
 * view once in ConstructUI and then calls NextItem, which moves to the first item. NextItem and
 * PreviousItem share _activeIndex and activeItem: they check the current item, follow jump targets
 * between items, load an item's values when first needed and rebind the page, the value list and
 * the photo strip to it. Each value row is an ItemTemplate cell bound to an NSSurveyItemValue, and
 * the floating camera button adds photos to activeItem.Photos from the camera or the gallery. On
 * the last item the save button checks once more, passes the survey to
 * AppVALVIVIO.odService.SaveSurveyAnswer, closes the page and may open a sync popup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DevExpress.Mobile.Core;
using DLToolkit.Forms.Controls;
using FAB.Forms;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    /// <summary>
    /// Page implementing INSPage, so its warnings and errors go through OnNotify to the
    /// application. Each time the page moves, its BindingContext is set to the current
    /// NSSurveyItem, so lblItemDesc and itemEntry follow that item through their bindings.
    /// </summary>
    public class pgSurveyDetail : ContentPage, INSPage
    {
        #region variables
        /// <summary>
        /// Survey being answered. Its Items list is walked by index, and the same object is passed
        /// to SaveSurveyAnswer when the user saves.
        /// </summary>
        private NSSurvey record;
        private FlowListView lstPhotos;
        private Label lblpage;
        private ListView lstItems;
        private Frame frmPhoto;        
        /// <summary>
        /// Item on screen, taken from record.Items[_activeIndex] on every move. It is null before
        /// the first move, which is why the checks in NextItem test it for null.
        /// </summary>
        private NSSurveyItem activeItem;
        private FloatingActionButton normalFab;
        private Button buttonNext;
        private Button buttonPrevious;
        private Button buttonSave;
        private StackLayout stackfiles;
        private Button btnfile1;
        private Button btnfile2;
        private Entry itemEntry;
        private SearchBar searchBar;
        /// <summary>
        /// Position of activeItem in record.Items. It starts at -1 so that the first NextItem call,
        /// made at the end of ConstructUI, lands on index 0.
        /// </summary>
        private int _activeIndex = -1;
        #endregion variables


        /// <summary>
        /// Row for one NSSurveyItemValue in lstItems. Besides the check image and title it holds a
        /// text editor, a numeric editor, a date editor and a file button. Each is shown only when
        /// the bound value's HasTextValue, HasNumericValue, HasDateValue or HasFile flag is set, so
        /// one template serves every kind of value.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            private Image itemCheck;
            public ItemTemplate()
            {
                itemCheck = new Image()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Margin = new Thickness(0, 0, 0, 0),
                    WidthRequest = 22,
                    HeightRequest = 22
                };

                // The check image has its own tap handler. Taps elsewhere on the row reach the
                // list's ItemSelected handler in ConstructUI, which applies the same toggle rules.
                TapGestureRecognizer tgrchk = new TapGestureRecognizer();
                tgrchk.Tapped += (s, e) =>
                {
                    CheckClicked();
                };
                itemCheck.GestureRecognizers.Add(tgrchk);

                Label titleLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Margin = new Thickness(10, 0, 10, 6),
                    TextColor = Color.FromHex("#696969"),
                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                    FontAttributes = FontAttributes.Bold
                };
                itemCheck.SetBinding(Image.SourceProperty, "CheckStyle");
                titleLabel.SetBinding(Label.TextProperty, "Title");

                Label textVCaption = new Label
                {
                    HorizontalOptions = LayoutOptions.Start
                };
                Entry textEntry = new Entry
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Keyboard = Keyboard.Text
                };

                StackLayout SL_Text = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(10, 2, 2, 2),
                    Children = {
                        textVCaption,
                        textEntry,
                    }
                };
                // The text row appears only for values flagged HasTextValue. Entry.Text binds
                // two-way by default, so typed text is written back to TextValue.
                SL_Text.SetBinding(VisualElement.IsVisibleProperty, "HasTextValue");
                textVCaption.SetBinding(Label.TextProperty, "TextValueCaption");
                textEntry.SetBinding(Entry.TextProperty, "TextValue");


                Label numVCaption = new Label();
                Entry numEntry = new Entry
                {
                    WidthRequest = 100,
                    Keyboard = Keyboard.Numeric,
                };
                StackLayout SL_Num = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(10, 2, 10, 2),
                    Children = {
                        numVCaption,
                        numEntry,
                    }
                };
                SL_Num.SetBinding(VisualElement.IsVisibleProperty, "HasNumericValue");
                numVCaption.SetBinding(Label.TextProperty, "NumericValueCaption");
                // The numeric keyboard only limits what is typed; the text still goes into
                // NumericValue through the binding.
                numEntry.SetBinding(Entry.TextProperty, "NumericValue");



                Label dateVCaption = new Label();
                NullableDatePicker dateEntry = new NullableDatePicker
                {
                    WidthRequest = 160
                };

                StackLayout SL_Date = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(10, 2, 10, 2),
                    Children = {
                        dateVCaption,
                        dateEntry,
                    }
                };
                SL_Date.SetBinding(VisualElement.IsVisibleProperty, "HasDateValue");
                dateVCaption.SetBinding(Label.TextProperty, "DateValueCaption");
                // The date picker is bound through the inherited DatePicker.DateProperty to the
                // value's DateValue.
                dateEntry.SetBinding(DatePicker.DateProperty, "DateValue");


                var fileButton = new Button
                {
                    Style = Styles.ButtonStyleThemeGray,
                    Command = new Command(() => FileButtonClicked()),
                    HeightRequest = 45,
                    HorizontalOptions = LayoutOptions.Start,
                };

                // The file button uses the value's FileName as its caption and is visible only
                // when HasFile is set.
                fileButton.SetBinding(VisualElement.IsVisibleProperty, "HasFile");
                fileButton.SetBinding(Button.TextProperty, "FileName");


                StackLayout cellWrapper = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Children = {
                        new StackLayout {
                            Orientation = StackOrientation.Horizontal,
                            Children = {itemCheck, titleLabel}
                        },
                        SL_Text,
                        SL_Num,
                        SL_Date,
                        fileButton
                    }
                };
                // Each cell's height follows the value's RowHeight. NextItem and PreviousItem add
                // up the same RowHeight values to size the whole list.
                cellWrapper.SetBinding(VisualElement.HeightRequestProperty, "RowHeight");
                View = cellWrapper;
            }

            /// <summary>
            /// Toggles the tapped value. For a SingleSelectList, selecting a value first clears
            /// every sibling in Item.Values, so at most one stays selected, and deselecting the
            /// selected value leaves none. Example: with A selected, tapping B turns A off and B
            /// on; tapping B again leaves nothing selected. Other item types toggle freely and
            /// allow several selections.
            /// </summary>
            private void CheckClicked()
            {
                // BindingContext is read at tap time because the list uses RecycleElement, so the
                // value behind a cell can change between taps.
                var _val = (BindingContext as NSSurveyItemValue);
                if (!_val.IsSelected)
                {
                    if (_val.Item.Type == enumSurveyItemType.SingleSelectList)
                    {
                        foreach (NSSurveyItemValue val in _val.Item.Values)
                        {
                            if (_val != val)
                                val.IsSelected = false;
                        }
                    }

                }
                _val.IsSelected = !_val.IsSelected;
            }

            /// <summary>
            /// Fetches the attachment of this value from odService as Base64, writes it to a local
            /// file named after FileName and opens that file with the system viewer through
            /// Launcher.
            /// </summary>
            private async void FileButtonClicked()
            {
                try
                {
                    var _val = (BindingContext as NSSurveyItemValue);
                    // Without storage permission the method returns and shows no message.
                    if (await PermissionHelper.GetPermission<StoragePermission>())
                    {
                        var pathService = GlobalServices.Instance.GetService<IPathService>();
                        IFileSystem fs = DependencyService.Get<IFileSystem>();
                        if (pathService == null)
                            return;

                        var sfileName = _val.FileName;
                        var fpath = pathService.GetAbsolutePath(sfileName);
                        // On Android the file goes to the path that GetDownloadPah returns, not to
                        // the absolute path from the path service.
                        if (Device.RuntimePlatform == Device.Android)
                            fpath = DependencyService.Get<IFileSystem>().GetDownloadPah(sfileName);
                        // The directory has to exist first, because File.WriteAllBytes does not
                        // create folders.
                        pathService.EnsurePathExists(fpath);

                        // The content is fetched per value by its OID as a Base64 string and
                        // decoded before it is written.
                        string datafile = AppVALVIVIO.odService.GetSurveyItemValueFile(_val.OID);
                        var fullPath = fpath;
                        File.WriteAllBytes(fullPath, Convert.FromBase64String(datafile));
                        // ReadOnlyFile hands the written path to the platform, which picks an app
                        // to open it.
                        await Launcher.OpenAsync(new OpenFileRequest
                        {
                            File = new ReadOnlyFile(fullPath)
                        });
                    }
                }
                catch (Exception)
                {

                }
            }

            protected override void OnDisappearing()
            {
                base.OnDisappearing();
            }
        }

        /// <summary>
        /// Thumbnail cell for one photo in the three-column lstPhotos grid. Its 128-unit image
        /// matches the grid's RowHeight and the 128 by 128 thumbnails made by the camera and
        /// gallery methods.
        /// </summary>
        public class PhotoTemplate : FlowViewCell
        {
            public PhotoTemplate()
            {
                Image itemsImage = new Image
                {
                    Aspect = Aspect.AspectFill,
                    WidthRequest = 128,
                    HeightRequest = 128
                };
                // Source is the ImageSource built from the thumbnail bytes when the photo was
                // added.
                itemsImage.SetBinding(Image.SourceProperty, "Source");
                StackLayout layout = new StackLayout
                {
                    Padding = new Thickness(4, 2, 4, 2),
                    BackgroundColor = Color.White,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = {
                        itemsImage
                    }
                };

                Content = layout;
            }

        }

        /// <summary>
        /// Builds the page and shows the first item right away, because ConstructUI ends with a
        /// call to NextItem.
        /// </summary>
        public pgSurveyDetail(NSSurvey survey)
        {
            record = survey;
            ConstructUI();
        }

        /// <summary>
        /// Creates every control once; later moves only change bindings, item sources and
        /// visibility. The order at the end matters: all fields are assigned and Content is set
        /// before NextItem runs, because NextItem uses lstItems, the buttons, the FAB and the photo
        /// strip.
        /// </summary>
        private void ConstructUI()
        {
            var n = AppVALVIVIO.IsDebugMode;
            // Writes an Open entry to the system log before anything is shown.
            AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Survey, null, AppLocalization.LBL_AVAILABLESURVEYS, null, null);
            Title = AppLocalization.LBL_SURVEY;



            // Page counter that NextItem and PreviousItem fill as position/count, for example 3/8
            // for index 2 of eight items.
            lblpage = new Label
            {
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.End
            };

            var lblItemDesc = new Label
            {
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
            };
            // Binds to the page BindingContext, which becomes the active item, so the description
            // changes on every move.
            lblItemDesc.SetBinding(Label.TextProperty, "Description");



            // Next, previous and save sit in one row. Only the buttons that fit the current
            // position are made visible, as set at the end of NextItem and PreviousItem.
            buttonNext = new Button
            {
                Text = AppLocalization.BTN_NEXT.ToUpper() + " >>",
                Style = Styles.ButtonStyleThemeOrange,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() => NextItem())
            };
            buttonPrevious = new Button
            {
                Text = "<< " + AppLocalization.BTN_PREVIOUS.ToUpper(),
                Style = Styles.ButtonStyleThemeOrange,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() => PreviousItem())
            };


            buttonSave = new Button
            {
                Text = AppLocalization.BTN_SAVE.ToUpper(),
                Style = Styles.ButtonStyleThemeGreen,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() => ButtonClicked())
            };

            // Starting height of the value list. NextItem replaces it with the sum of the row
            // heights, capped at 240.
            int height = 290;

            searchBar = new SearchBar
            {
                Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
                IsVisible = true,
                SearchCommand = new Command(() =>
                {
                    // Search does nothing until the first item has been loaded.
                    if (activeItem != null)
                    {
                        // Matches without regard to case by upper-casing both sides. Only the
                        // first value whose Description contains the text is used, and the list
                        // scrolls to it without animation. If nothing matches, nothing happens.
                        var _value = activeItem.Values.Find(x => x.Description.ToUpper().Contains(searchBar.Text.ToUpper()));
                        if (_value != null)
                        {
                            lstItems.ScrollTo(_value, ScrollToPosition.Start, false);
                        }

                    }
                })
            };
            // The fixed height applies on Android only; other platforms keep the default size.
            if (Device.RuntimePlatform == "Android")
                searchBar.HeightRequest = 40;
            // Free-text answer box, shown only for ValueList items in place of the value list. Its
            // binding is set again each time an item is shown.
            itemEntry = new Entry
            {
                Keyboard = Keyboard.Text,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // RecycleElement reuses cells, which is why ItemTemplate reads its BindingContext at
            // tap time. HasUnevenRows lets each row take the RowHeight its value reports.
            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.White,
                HeightRequest = height,
                VerticalOptions = LayoutOptions.Start,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                IsGroupingEnabled = false

            };

            // Row selection is treated as a tap. The handler applies the same toggle rules as
            // ItemTemplate.CheckClicked, then clears SelectedItem so the row is not left
            // highlighted and a second tap on the same row fires again.
            lstItems.ItemSelected += (s, e) =>
            {
                // Clearing SelectedItem below raises ItemSelected again with null; this check
                // makes that second call do nothing.
                if (lstItems.SelectedItem != null)
                {
                    var _value = ((NSSurveyItemValue)lstItems.SelectedItem);
                    if (!_value.IsSelected && _value.Item.Type == enumSurveyItemType.SingleSelectList)
                    {
                        foreach (NSSurveyItemValue val in _value.Item.Values)
                        {
                            if (_value != val)
                                val.IsSelected = false;
                        }

                    }
                    _value.IsSelected = !_value.IsSelected;
                }
                ((ListView)s).SelectedItem = null;
            };
            // Selection is also cleared after every tap.
            lstItems.ItemTapped += (s, e) =>
            {
                ((ListView)s).SelectedItem = null;
            };




            // Photo strip for the active item: three thumbnails per row, each row 128 high to
            // match PhotoTemplate.
            lstPhotos = new FlowListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                FlowColumnTemplate = new DataTemplate(typeof(PhotoTemplate)),
                HeightRequest = 130,
                BackgroundColor = Color.Transparent,
                FlowColumnCount = 3,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                IsGroupingEnabled = false,
                RowHeight = 128,
                FlowItemTappedCommand = new Command(async () =>
                {
                    // Tapping a thumbnail opens ppImage with that photo and the whole Photos list
                    // of the active item.
                    if (lstPhotos != null)
                    {
                        var item = lstPhotos.FlowLastTappedItem;
                        if (item != null)
                            await Navigation.PushAsync(new ppImage(item as NSEFieldSurveyItemAnswerPhotos, activeItem.Photos), true);
                    }
                }),
            };

            // Hidden until the active item has at least one photo. NextItem, PreviousItem and the
            // two photo methods switch it.
            frmPhoto = new Frame
            {
                IsVisible = false,
                BorderColor = Colors.OutLineColor,
                HasShadow = Styles.HasCardGroupShadow,
                Content = new StackLayout
                {
                    Padding = new Thickness(3, 3, 3, 3),
                    Orientation = StackOrientation.Vertical,
                    BackgroundColor = Color.White,
                    Children =
                    {
                        new StackLayout
                        {
                            Orientation = StackOrientation.Vertical,
                            Children =
                            {
                                lstPhotos
                            }
                        }
                    }
                }
            };

            // Two buttons for the item's own attachments. The argument passed to FileButtonClicked
            // picks File1Name or File2Name.
            btnfile1 = new Button()
            {
                Style = Styles.ButtonStyleThemeGray,
                Command = new Command(() => FileButtonClicked(1))
            };
            btnfile2 = new Button()
            {
                Style = Styles.ButtonStyleThemeGray,
                Command = new Command(() => FileButtonClicked(2))
            };

            stackfiles = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    btnfile1,
                    btnfile2
                }
            };

            // Scrollable body, from top to bottom: a card with the counter, description and file
            // buttons; a card with search, value list and text entry; the photo card; and the
            // navigation buttons.
            ScrollView sview = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Colors.HavyLightGrey,

                Content = new StackLayout
                {
                    Margin = new Thickness(8, 10, 8, 10),
                    Children = {
                        new StackLayout
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Children =
                            {
                                new Frame
                                {
                                    BorderColor = Colors.OutLineColor,
                                    HasShadow = Styles.HasCardGroupShadow,
                                    Content =  new StackLayout
                                    {
                                        Padding = new Thickness(3, 3, 3, 3),
                                        Orientation = StackOrientation.Vertical,
                                        BackgroundColor = Color.White,
                                        Children = {
                                            new StackLayout
                                            {
                                                Orientation = StackOrientation.Vertical,
                                                Children =
                                                {
                                                    lblpage,
                                                    lblItemDesc,
                                                    stackfiles
                                                }
                                            }
                                        }
                                    }
                                },
                                new Frame
                                {
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    BorderColor = Colors.OutLineColor,
                                    HasShadow = Styles.HasCardGroupShadow,
                                    Content =  new StackLayout
                                    {
                                        HorizontalOptions = LayoutOptions.FillAndExpand,
                                        Orientation = StackOrientation.Vertical,
                                        Children = {
                                            searchBar,
                                            lstItems,
                                            itemEntry
                                        }
                                    }
                                },
                                frmPhoto,
                                new StackLayout
                                {
                                    BackgroundColor = Color.Transparent,
                                    Orientation =  StackOrientation.Horizontal,
                                    Padding = new Thickness(8,8,8,8),
                                    Children =
                                    {
                                        buttonPrevious,
                                        buttonNext,
                                        buttonSave
                                    }
                                }
                            }
                        }
                    }
                }
            };
            // A RelativeLayout lets the floating camera button sit above the scroll view in a
            // fixed corner.
            var layout = new RelativeLayout();

            normalFab = new FloatingActionButton
            {
                Source = "ic_action_camera.png",
                Size = FabSize.Normal,
                RippleColor = Color.Gray,
                NormalColor = Colors.MainColor
            };

            // The scroll view fills the whole parent.
            layout.Children.Add(sview,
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


            // The FAB is placed 16 units from the right and bottom edges using its own size. For
            // example, a parent 400 wide and a button 56 wide give X = 400 - 56 - 16 = 328.
            layout.Children.Add(
                normalFab,
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - normalFab.Width - 16;
                }),
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - normalFab.Height - 16;
                })
                );
            // The constraints read normalFab.Width and Height, which are known only after the
            // button is measured, so a size change forces the layout to recompute the position.
            normalFab.SizeChanged += (sender, args) =>
            {
                layout.ForceLayout();
            };
            Content = layout;

            n = AppVALVIVIO.IsDebugMode;
            // Moves from index -1 to the first item. With activeItem still null, the checks in
            // NextItem are skipped.
            NextItem();
        }

        /// <summary>
        /// Opens attachment 1 or 2 of the active item. It checks storage permission, works out a
        /// local path for the file name, writes the Base64 content there and opens it with
        /// Launcher. Unlike the cell version, it reports a refused permission and any exception
        /// through OnNotify.
        /// </summary>
        private async void FileButtonClicked(int which)
        {
            try
            {
                if (!await PermissionHelper.GetPermission<StoragePermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });
                    return;
                }
                var pathService = GlobalServices.Instance.GetService<IPathService>();
                IFileSystem fs = DependencyService.Get<IFileSystem>();
                if (pathService == null)
                    return;
                // which is 1 or 2 from the two buttons; any value other than 1 picks File2Name.
                var sfileName = which == 1 ? activeItem.File1Name : activeItem.File2Name;
                var fpath = pathService.GetAbsolutePath(sfileName);
                if (Device.RuntimePlatform == Device.Android)
                    fpath = DependencyService.Get<IFileSystem>().GetDownloadPah(sfileName);
                // The folder is created first because File.WriteAllBytes does not create it.
                pathService.EnsurePathExists(fpath);

                // GetSurveyItemFile takes the item OID and the slot number and returns the content
                // as Base64.
                string datafile = AppVALVIVIO.odService.GetSurveyItemFile(activeItem.OID, which);
                var fullPath = fpath;
                File.WriteAllBytes(fullPath, Convert.FromBase64String(datafile));
                await Launcher.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(fullPath)
                });
            }
            catch (Exception ex)
            {
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Error,
                    Data = ex.Message
                });
            }
        }
        /// <summary>
        /// Save handler; the save button is visible only on the last item. It runs the same
        /// mandatory checks as NextItem, on the active item only, then saves the survey, closes the
        /// page and, if the survey asks for it, offers a sync.
        /// </summary>
        private void ButtonClicked()
        {
            try
            {
                // Items that are not mandatory skip every check, including the photo minimum.
                if (activeItem != null && activeItem.IsMandatory)
                {
                    // ValueList items are answered with free text, so they need TextValue; all
                    // other types need at least one selected value.
                    if (activeItem.Type == enumSurveyItemType.ValueList)
                    {
                        if (string.IsNullOrEmpty(activeItem.TextValue))
                        {
                            OnNotify(new NSNotify()
                            {
                                Type = enumNotifyType.Warning,
                                Data = string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_TEXTVALUE)
                            });
                            return;
                        }
                    }
                    else
                    if (activeItem.Values.Find(x => x.IsSelected) == null)
                    {
                        OnNotify(new NSNotify()
                        {
                            Type = enumNotifyType.Warning,
                            Data = AppLocalization.WARN_SURVEYMUSTSELECTITEM
                        });
                        return;
                    }

                    // Photos are required when the item itself demands them or when any selected
                    // value does.
                    if (activeItem.IsPhotoRequired || (activeItem.Values.Find(x => x.IsSelected && x.IsPhotoRequired) != null))
                    {
                        // A MinPhotoCount of 0 still requires one photo. With 0 photos and
                        // MinPhotoCount 0 the test is 0 < 1 and saving stops; with MinPhotoCount 3
                        // and 2 photos it is 2 < 3.
                        if (activeItem.Photos.Count < (activeItem.MinPhotoCount == 0 ? 1 : activeItem.MinPhotoCount))
                        {
                            OnNotify(new NSNotify()
                            {
                                Type = enumNotifyType.Warning,
                                Data = string.Format(AppLocalization.WARN_PHOTOREQUIRED, activeItem.MinPhotoCount)
                            });
                            return;
                        }
                    }
                }
                // Visit surveys are saved with the current account read from
                // Application.Current.Properties["CST"]; other survey types pass null. A missing
                // "CST" key makes the indexer throw, which lands in the catch below.
                AppVALVIVIO.odService.SaveSurveyAnswer(record, record.Type == enumSurveyType.Visit ? ((NSCurrAcc)Xamarin.Forms.Application.Current.Properties["CST"]) : null);
                // The page is popped without awaiting; if a sync is wanted, the popup is queued to
                // the main thread after that.
                Navigation.PopAsync();
                if (record.DoDataSync)
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The sync popup opens only when restServiceManager reports that the
                        // service is available.
                        if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                            Navigation.PushPopupAsync(new ppSyncAll(false), false);
                    });
            }
            catch (Exception ex)
            {
                // The error log carries the account OID for Visit surveys and null otherwise,
                // matching how the save picked its account.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Survey, record.Type == enumSurveyType.Visit ? ((NSCurrAcc)Xamarin.Forms.Application.Current.Properties["CST"]).OID : (int?)null, "SURVEY.Saving() => " + AppLocalization.MSG_ERRWHLSAVE + "-" + ex.Message);
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Error,
                    Data = AppLocalization.MSG_ERRWHLSAVE + " " + ex.Message
                });
            }

        }
        /// <summary>
        /// The camera handler is attached while the page is shown and detached when it leaves.
        /// Coming back from ppImage or another page therefore adds no second handler, so one tap
        /// does not open the camera twice.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            normalFab.Clicked += NormalFab_Clicked;
        }
        protected override void OnDisappearing()
        {
            normalFab.Clicked -= NormalFab_Clicked;
            base.OnDisappearing();
        }

        #region INSPage Members
        /// <summary>
        /// Forwards warnings and errors to the OnNotify of the current application, cast to
        /// NSApplication.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            ((NSApplication)Xamarin.Forms.Application.Current).OnNotify(data);
        }
        /// <summary>
        /// Part of INSPage; this page does nothing here.
        /// </summary>
        public void RefreshPage()
        {
        }
        #endregion

        /// <summary>
        /// Checks the active item, then moves forward. A mandatory item needs an answer and, where
        /// photos are required, enough photos; if a check fails, a warning is shown and the page
        /// stays put. On the last item the method only refreshes the controls. Otherwise the target
        /// is the item named by the selected value's JumpTo, or the next index; loading and
        /// rebinding run on a background task, and UI changes are sent to the main thread.
        /// </summary>
        private void NextItem()
        {
            // Same rules as the save button: ValueList needs TextValue, other types need a
            // selected value, and then the photo minimum applies.
            if (activeItem != null && activeItem.IsMandatory)
            {
                if (activeItem.Type == enumSurveyItemType.ValueList)
                {
                    if (string.IsNullOrEmpty(activeItem.TextValue))
                    {
                        OnNotify(new NSNotify()
                        {
                            Type = enumNotifyType.Warning,
                            Data = string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_TEXTVALUE)
                        });
                        return;
                    }
                }
                else if (activeItem.Values.Find(x => x.IsSelected) == null)
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Warning,
                        Data = AppLocalization.WARN_SURVEYMUSTSELECTITEM
                    });
                    return;
                }

                if (activeItem.IsPhotoRequired || (activeItem.Values.Find(x => x.IsSelected && x.IsPhotoRequired) != null))
                {
                    if (activeItem.Photos.Count < (activeItem.MinPhotoCount == 0 ? 1 : activeItem.MinPhotoCount))
                    {
                        OnNotify(new NSNotify()
                        {
                            Type = enumNotifyType.Warning,
                            Data = String.Format(AppLocalization.WARN_PHOTOREQUIRED, activeItem.MinPhotoCount)
                        });
                        return;
                    }
                }

            }
            // Already on the last item: with 5 items and _activeIndex 4, 4 + 1 > 4, so the
            // position stays and only the FAB, buttons and photo strip are refreshed.
            if (_activeIndex + 1 > (record.Items.Count() - 1))
            {
                normalFab.IsVisible = activeItem.IsPhotoRequired || (activeItem.Values.Find(x => x.IsPhotoRequired) != null);
                buttonNext.IsVisible = _activeIndex < (record.Items.Count() - 1);
                buttonPrevious.IsVisible = _activeIndex != 0;
                buttonSave.IsVisible = _activeIndex == (record.Items.Count() - 1);

                frmPhoto.IsVisible = activeItem.Photos.Count > 0;
                lstPhotos.FlowItemsSource = activeItem.Photos;

            }
            else
            {
                // -1 means no jump. Only a SingleSelectList with a selected value whose JumpTo is
                // positive can set a target.
                var nextItemNo = -1;
                if (activeItem != null && activeItem.Type == enumSurveyItemType.SingleSelectList)
                {
                    var val = activeItem.Values.Find(x => x.IsSelected);
                    if (val != null)
                    {
                        if (val.JumpTo.HasValue)
                        {
                            if (val.JumpTo.Value > 0)
                            {
                                nextItemNo = val.JumpTo.Value;
                            }
                        }
                    }
                }
                // JumpTo holds an ItemNo, not an index, so the list is searched for it. The
                // target's JumpFrom records the current ItemNo so that PreviousItem can return
                // here. If no item has that number, _activeIndex is unchanged and the current item
                // is shown again.
                if (nextItemNo != -1)
                {
                    for (int i = 0; i < record.Items.Count; i++)
                    {
                        if (record.Items[i].ItemNo == nextItemNo)
                        {
                            record.Items[i].JumpFrom = activeItem.ItemNo;
                            _activeIndex = i;
                            break;
                        }
                    }
                }
                else
                {
                    // Plain step to the next index.
                    _activeIndex++;
                }
                // activeItem is switched at once on the calling thread; the background task and
                // the queued UI updates read this field.
                activeItem = record.Items[_activeIndex];
                // Loading runs off the UI thread behind a loading dialog, and every change to a
                // control goes through BeginInvokeOnMainThread.
                Task.Run(async () =>
                {
                    // Waits 10 ms before showing the dialog. ConfigureAwait(false) keeps the rest
                    // of the task on a pool thread.
                    await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);
                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
                    try
                    {

                        // An item's values are loaded from odService only while IsLoaded is false,
                        // so later visits reuse what is already on the item.
                        if (!activeItem.IsLoaded)
                            AppVALVIVIO.odService.LoadSurveyItem(activeItem, record);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            BindingContext = activeItem;

                            if (activeItem.Type != enumSurveyItemType.ValueList)
                            {
                                // Setting ItemsSource to null first makes the list rebuild its
                                // rows, even when the new source is the same list instance.
                                lstItems.ItemsSource = null;
                                lstItems.ItemsSource = activeItem.Values;
                            }
                            // The list height is the sum of RowHeight over all values, capped at
                            // 240. For example, six values of 50 give 300, which is cut to 240,
                            // and the list scrolls within that. The sum is also computed for
                            // ValueList items, whose list is hidden.
                            var _rowheight = 0;
                            foreach (var _vl in activeItem.Values)
                            {
                                _rowheight += _vl.RowHeight;
                            }
                            if (_rowheight > 240)
                            {
                                _rowheight = 240;
                            }
                            lstItems.HeightRequest = _rowheight;
                        });
                    }
                    catch (Exception ex)
                    {
                        // On failure the dialog is hidden and a warning is shown; the code after
                        // the catch still runs and updates the controls.
                        UserDialogs.Instance.HideLoading();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            OnNotify(new NSNotify()
                            {
                                Type = enumNotifyType.Warning,
                                Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                            });
                        });

                    }

                    // Runs after both success and failure: it hides the dialog and sets the
                    // controls for activeItem.
                    UserDialogs.Instance.HideLoading();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lstItems.IsVisible = activeItem.Type != enumSurveyItemType.ValueList;
                        // The search bar shows only when the item has more than 10 values.
                        searchBar.IsVisible = activeItem.Values.Count > 10;
                        itemEntry.IsVisible = activeItem.Type == enumSurveyItemType.ValueList;
                        // Setting the binding again ties the entry to the TextValue of the new
                        // BindingContext.
                        itemEntry.SetBinding(Entry.TextProperty, "TextValue");
                        // The counter is one-based: index 2 of 8 items reads 3/8.
                        lblpage.Text = string.Format("{0}/{1}", _activeIndex + 1, record.Items.Count);
                        btnfile1.IsVisible = !string.IsNullOrEmpty(activeItem.File1Name);
                        btnfile2.IsVisible = !string.IsNullOrEmpty(activeItem.File2Name);
                        btnfile1.Text = activeItem.File1Name;
                        btnfile2.Text = activeItem.File2Name;
                        // The file row is hidden when neither attachment name is set.
                        stackfiles.IsVisible = !string.IsNullOrEmpty(activeItem.File1Name) || !string.IsNullOrEmpty(activeItem.File2Name);

                        // The camera button appears when the item, or any of its values whether
                        // selected or not, allows photos.
                        normalFab.IsVisible = activeItem.IsPhotoRequired || (activeItem.Values.Find(x => x.IsPhotoRequired) != null);
                        // Next shows before the last index and Save on it. With 3 items, index 0
                        // shows Next only, and index 2 shows Previous and Save.
                        buttonNext.IsVisible = _activeIndex < (record.Items.Count() - 1);
                        buttonPrevious.IsVisible = _activeIndex != 0;
                        buttonSave.IsVisible = _activeIndex == (record.Items.Count() - 1);

                        frmPhoto.IsVisible = activeItem.Photos.Count > 0;
                        lstPhotos.FlowItemsSource = activeItem.Photos;

                    });

                });

            }
            // Forces a full garbage collection after every move.
            GC.Collect(GC.MaxGeneration);
        }

        /// <summary>
        /// Moves back without any checks. If the current item was reached by a jump, it returns to
        /// the item recorded in JumpFrom; otherwise it goes to the previous index. Unlike NextItem,
        /// it loads and rebinds on the calling thread, without the loading dialog.
        /// </summary>
        private void PreviousItem()
        {
            // On the first item nothing moves; only the visibility settings at the end run.
            if (_activeIndex != 0)
            {
                // -1 means the item was reached by a plain step; any other value is the ItemNo of
                // the item that jumped here.
                if (activeItem.JumpFrom != -1)
                {
                    for (int i = 0; i < record.Items.Count; i++)
                    {
                        if (record.Items[i].ItemNo == activeItem.JumpFrom)
                        {
                            _activeIndex = i;
                            break;
                        }
                    }
                }
                else
                {
                    // Plain step back one index.
                    _activeIndex--;
                }
                activeItem = record.Items[_activeIndex];
                if (!activeItem.IsLoaded)
                    AppVALVIVIO.odService.LoadSurveyItem(activeItem, record);
                BindingContext = activeItem;
                if (activeItem.Type != enumSurveyItemType.ValueList)
                {
                    lstItems.ItemsSource = null;
                    lstItems.ItemsSource = activeItem.Values;
                }
                // Same height rule as NextItem: the sum of RowHeight, capped at 240.
                var _rowheight = 0;
                foreach (var _vl in activeItem.Values)
                {
                    _rowheight += _vl.RowHeight;
                }
                if (_rowheight > 240)
                {
                    _rowheight = 240;
                }
                lstItems.HeightRequest = _rowheight;

                lstItems.IsVisible = activeItem.Type != enumSurveyItemType.ValueList;
                searchBar.IsVisible = activeItem.Values.Count > 10;
                itemEntry.IsVisible = activeItem.Type == enumSurveyItemType.ValueList;
                itemEntry.SetBinding(Entry.TextProperty, "TextValue");

                lblpage.Text = string.Format("{0}/{1}", _activeIndex + 1, record.Items.Count);
                btnfile1.IsVisible = !string.IsNullOrEmpty(activeItem.File1Name);
                btnfile2.IsVisible = !string.IsNullOrEmpty(activeItem.File2Name);
                btnfile1.Text = activeItem.File1Name;
                btnfile2.Text = activeItem.File2Name;
                stackfiles.IsVisible = !string.IsNullOrEmpty(activeItem.File1Name) || !string.IsNullOrEmpty(activeItem.File2Name);

            }

            // Runs on every call, including at index 0, so the buttons and photo strip match the
            // active item.
            normalFab.IsVisible = activeItem.IsPhotoRequired || (activeItem.Values.Find(x => x.IsPhotoRequired) != null);
            buttonNext.IsVisible = _activeIndex < (record.Items.Count() - 1);
            buttonPrevious.IsVisible = _activeIndex != 0;
            buttonSave.IsVisible = _activeIndex == (record.Items.Count() - 1);
            frmPhoto.IsVisible = activeItem.Photos.Count > 0;
            lstPhotos.FlowItemsSource = activeItem.Photos;
            GC.Collect(GC.MaxGeneration);
        }

        /// <summary>
        /// Adds a photo to the active item. A positive MaxPhotoCount caps the count: with
        /// MaxPhotoCount 3 and 3 photos it warns and stops, and 0 means no cap. When the item
        /// allows files, an action sheet offers camera or gallery; otherwise the camera opens
        /// directly.
        /// </summary>
        private void NormalFab_Clicked(object sender, EventArgs e)
        {
            if (activeItem.MaxPhotoCount > 0)
            {
                if (activeItem.Photos.Count >= activeItem.MaxPhotoCount)
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Warning,
                        Data = String.Format(AppLocalization.WARN_MAXPHOTOCOUNT, activeItem.MaxPhotoCount)
                    });
                    return;
                }
            }

            if (activeItem.AllowSelectionFromFile)
            {
                var actConfig = new ActionSheetConfig();
                actConfig.SetTitle(null);
                // Cancel only closes the sheet.
                actConfig.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), () => { });
                actConfig.Add(AppLocalization.LBL_CAMERA, () =>
                {
                    TakePicktureFromCamera();
                });
                actConfig.Add(AppLocalization.LBL_GALLERY, () =>
                {
                    TakePictureFromGallery();
                });
                UserDialogs.Instance.ActionSheet(actConfig);
            }
            else
                TakePicktureFromCamera();
        }

        /// <summary>
        /// Takes a photo with the camera and stores it on the active item in two forms. A 128 by
        /// 128 thumbnail is used in the strip. Data holds, as Base64, either the original bytes or
        /// a version fitted to the screen resolution from ParamHelper.
        /// </summary>
        private async void TakePicktureFromCamera()
        {
            try
            {
                var n = AppVALVIVIO.IsDebugMode;
                if (!await PermissionHelper.GetPermission<CameraPermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });
                    return;
                }
                // The media plugin is initialised before its availability flags are read.
                await CrossMedia.Current.Initialize().ConfigureAwait(true);
                if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.MSG_NOCAMERA
                    });
                    return;
                }
                GC.Collect(GC.MaxGeneration);
                n = AppVALVIVIO.IsDebugMode;

                // Each photo gets a new GUID file name, so captures do not overwrite one another.
                // Whether a copy is kept in the album depends on the boolean parameter P0949.
                var store = new StoreCameraMediaOptions
                {
                    ModalPresentationStyle = MediaPickerModalPresentationStyle.OverFullScreen,
                    Directory = "DalberaNorthstar",
                    PhotoSize = PhotoSize.Medium,
                    CompressionQuality = 50,
                    Name = Guid.NewGuid().ToString() + ".jpg",
                    SaveToAlbum = ParamHelper.GetBoolParameterValue("P0949")
                };

                MediaFile mediaFile = await CrossMedia.Current.TakePhotoAsync(store);

                n = AppVALVIVIO.IsDebugMode;
                // Null means the capture was cancelled; nothing is added and no dialog is shown.
                if (mediaFile == null)
                    return;
                UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
                var _tsr = ParamHelper.GetScreenResolution();
                using (var memoryStream = new MemoryStream())
                {
                    mediaFile.GetStream().CopyTo(memoryStream);
                    // When P0949 is off, the file at AlbumPath is deleted once its bytes are in
                    // memory.
                    if (!ParamHelper.GetBoolParameterValue("P0949"))
                        DependencyService.Get<IFileSystem>().DeleteFile(mediaFile.AlbumPath);
                    mediaFile.Dispose();

                    IImageResize optimizeImage = DependencyService.Get<IImageResize>();
                    // Thumbnail used for display in the grid.
                    var imageAsBytes = optimizeImage.ResizeImage(memoryStream.ToArray(), 128, 128);
                    var optimizedimage = (byte[])null;
                    // A width of -1 from GetScreenResolution keeps the original bytes; any other
                    // resolution has the image optimised to that width and height.
                    if (_tsr.Width == -1)
                        optimizedimage = memoryStream.ToArray();
                    else
                        optimizedimage = optimizeImage.OptimizeImage(memoryStream.ToArray(), _tsr.Width, _tsr.Height);

                    // The photo list and the controls change on the main thread. FlowItemsSource
                    // is cleared before the add and set again afterwards, so the grid rebuilds
                    // with the new photo.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            frmPhoto.IsVisible = true;
                            lstPhotos.BeginRefresh();
                            lstPhotos.FlowItemsSource = null;
                            // Source creates a new MemoryStream over the thumbnail bytes on each
                            // call, so the image can be loaded again after an earlier stream has
                            // been read.
                            activeItem.Photos.Add(new NSEFieldSurveyItemAnswerPhotos
                            {
                                Data = Convert.ToBase64String(optimizedimage),
                                Source =
                                ImageSource.FromStream(() => new MemoryStream(imageAsBytes)),
                            });
                            lstPhotos.FlowItemsSource = activeItem.Photos;
                            lstPhotos.EndRefresh();
                            GC.Collect(0);
                        }
                        catch (Exception ex)
                        {
                            OnNotify(new NSNotify()
                            {
                                Type = enumNotifyType.Error,
                                Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                            });
                        }
                    });
                }
                mediaFile = null;
                // The UI update was only queued, so the dialog may close before the photo appears.
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Error,
                    Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                });
            }
        }

        /// <summary>
        /// Gives a photo picked from the gallery the same treatment as camera photos, but uses the
        /// photos permission. If picking is not supported, the method ends without a message. The
        /// picked file itself is left in place.
        /// </summary>
        private async void TakePictureFromGallery()
        {
            try
            {
                if (!await PermissionHelper.GetPermission<PhotosPermission>())
                {
                    OnNotify(new NSNotify()
                    {
                        Type = enumNotifyType.Error,
                        Data = AppLocalization.WARN_NOPERMISSION
                    });
                    return;
                }

                if (CrossMedia.Current.IsPickPhotoSupported)
                {

                    // Null means the user closed the picker without choosing.
                    var mediaFile = await CrossMedia.Current.PickPhotoAsync();
                    if (mediaFile == null)
                        return;

                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);

                    using (var memoryStream = new MemoryStream())
                    {
                        mediaFile.GetStream().CopyTo(memoryStream);

                        mediaFile.Dispose();

                        IImageResize optimizeImage = DependencyService.Get<IImageResize>();
                        var imageAsBytes = optimizeImage.ResizeImage(memoryStream.ToArray(), 128, 128);
                        // Here the screen resolution is read after the thumbnail is made; the -1
                        // width rule is the same as for camera photos.
                        var _tsr = ParamHelper.GetScreenResolution();
                        var optimizedimage = (byte[])null;
                        if (_tsr.Width == -1)
                            optimizedimage = memoryStream.ToArray();
                        else
                            optimizedimage = optimizeImage.OptimizeImage(memoryStream.ToArray(), _tsr.Width, _tsr.Height);

                        // Same main-thread update as the camera path: the source is cleared, the
                        // photo added and the source set again.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                frmPhoto.IsVisible = true;
                                lstPhotos.FlowItemsSource = null;
                                activeItem.Photos.Add(new NSEFieldSurveyItemAnswerPhotos
                                {
                                    Data = Convert.ToBase64String(optimizedimage),
                                    Source =
                                    ImageSource.FromStream(() => new MemoryStream(imageAsBytes)),
                                });
                                lstPhotos.FlowItemsSource = activeItem.Photos;
                                GC.Collect(0);
                            }
                            catch (Exception ex)
                            {
                                OnNotify(new NSNotify()
                                {
                                    Type = enumNotifyType.Error,
                                    Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                                });
                            }
                        });
                    }
                    UserDialogs.Instance.HideLoading();
                }
            }
            catch (Exception ex)
            {
                // Hides the dialog in case the failure came after it was shown.
                UserDialogs.Instance.HideLoading();
                OnNotify(new NSNotify()
                {
                    Type = enumNotifyType.Error,
                    Data = AppLocalization.LBL_ERRWHLPOP + " " + ex.Message
                });
            }
        }

    }
}
