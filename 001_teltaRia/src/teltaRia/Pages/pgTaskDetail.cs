/*
 * Shows one task for answering and saves the answer. The constructor loads the task by OID, turns
 * its stored photos into thumbnails and then calls ConstructUI, which binds the whole page to the
 * task record. The page holds an answer picker, a note, a list of extra text, numeric and date
 * fields, attachment buttons, a three-column photo grid and a camera button floating over the
 * scroll view. The photos collection is the page's shared state: the constructor and the camera
 * and gallery handlers add to it, it is handed to the full-screen viewer, and ButtonClicked copies
 * it back into the record after checking the answer and photo rules. The camera button and picker
 * handlers are attached in OnAppearing and removed in OnDisappearing.
 */
using DevExpress.Mobile.Core;
using FAB.Forms;
using DLToolkit.Forms.Controls;
using ImageCircle.Forms.Plugin.Abstractions;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.UI.FormElements;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.Utils;
using teltaRia.Pages.Popups;
using teltaRia.Resx;
using Acr.UserDialogs;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using static teltaRia.Core.Data.ODataService;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace teltaRia.Pages
{
    public class pgTaskDetail : ContentPage, mobileNSCoreLib.Paging.INSPage
    {
        /// <summary>
        /// Task loaded in the constructor. It is the page's BindingContext, so picker, note and
        /// field edits write straight into it, and ButtonClicked saves this same instance.
        /// </summary>
        private NSTask record;

        private FlowListView lstPhotos;
        /// <summary>
        /// Photos shown in the grid and saved on submit. Each entry keeps the full image as base64
        /// in Photo and a 128 by 128 thumbnail as its Source; only Photo is copied back into the
        /// record.
        /// </summary>
        private ObservableCollection<MDODataPhoto> photos = new ObservableCollection<MDODataPhoto>();
        /// <summary>
        /// Bound to the task's Answers list and to EAnswer.Answer; its selection change is hooked
        /// in OnAppearing to refresh the field list.
        /// </summary>
        private Picker pickerAnswer;

        /// <summary>
        /// One cell of the photo grid: a 128 by 128 image bound to the item's Source, filling the
        /// cell and cropped to keep its aspect, on a white padded background. Its size matches the
        /// grid's RowHeight of 128.
        /// </summary>
        public class PhotoTemplate : FlowViewCell
        {
            public PhotoTemplate()
            {
                Image imgPhoto = new Image() {  Aspect = Aspect.AspectFill, WidthRequest =128, HeightRequest = 128};
                imgPhoto.SetBinding(Image.SourceProperty, "Source");

                StackLayout wrapper = new StackLayout()
                {
                    Padding = new Thickness(4, 2, 4, 2),
                    BackgroundColor = Color.White,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                wrapper.Children.Add(imgPhoto);

                Content = wrapper;
            }
        }

        /// <summary>
        /// One row of the extra answer fields. It holds a text, a numeric and a date editor, each
        /// with its caption. The item's Data flags decide which of the three is shown, and the
        /// bound paths TextVal, NumbericVal and DateTimeVal are where the edits land.
        /// </summary>
        public class ItemTemplate : ViewCell
        {
            public ItemTemplate()
            {
                Label lblText = new Label { HorizontalOptions = LayoutOptions.FillAndExpand };
                lblText.SetBinding(Label.TextProperty, "Data.Caption");
                Entry txtVal = new Entry { Keyboard = Keyboard.Text, HorizontalOptions = LayoutOptions.FillAndExpand };
                txtVal.SetBinding(Entry.TextProperty, "TextVal");
                StackLayout wrapperText = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                wrapperText.Children.Add(lblText);
                wrapperText.Children.Add(txtVal);
                wrapperText.SetBinding(StackLayout.IsVisibleProperty, "Data.HasTextValue");

                Label lblNumeric = new Label { HorizontalOptions = LayoutOptions.FillAndExpand };
                lblNumeric.SetBinding(Label.TextProperty, "Data.Caption");
                Entry txtNumeric = new Entry { Keyboard = Keyboard.Numeric, HorizontalOptions = LayoutOptions.FillAndExpand };
                txtNumeric.SetBinding(Entry.TextProperty, "NumbericVal");
                StackLayout wrapperNumeric = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                wrapperNumeric.Children.Add(lblNumeric);
                wrapperNumeric.Children.Add(txtNumeric);
                wrapperNumeric.SetBinding(StackLayout.IsVisibleProperty, "Data.HasNumericValue");

                Label lblDate = new Label { HorizontalOptions = LayoutOptions.FillAndExpand };
                lblDate.SetBinding(Label.TextProperty, "Data.Caption");
                NullableDatePicker entryDate = new NullableDatePicker() { HorizontalOptions = LayoutOptions.FillAndExpand };
                entryDate.SetBinding(DatePicker.DateProperty, "DateTimeVal");
                StackLayout wrapperDate = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                wrapperDate.Children.Add(lblDate);
                wrapperDate.Children.Add(entryDate);
                wrapperDate.SetBinding(StackLayout.IsVisibleProperty, "Data.HasDateValue");

                StackLayout compound = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                compound.Children.Add(wrapperText);
                compound.Children.Add(wrapperNumeric);
                compound.Children.Add(wrapperDate);
                // The outer flag wins: when Data.RowVisibility is false the whole row is hidden,
                // even if one of the inner flags is true.
                compound.SetBinding(StackLayout.IsVisibleProperty, "Data.RowVisibility");
                View = compound;
            }

            protected override void OnDisappearing()
            {
                base.OnDisappearing();
            }
        }

        /// <summary>
        /// lstItems is built in ConstructUI and rebound in PickerAnswer_SelectedIndexChanged; the
        /// two file buttons open the task's two attachments.
        /// </summary>
        ListView lstItems;
        Button btnfile1, btnfile2;

        /// <summary>
        /// Loads the task and its saved photos, then builds the UI. The order matters: lstPhotos
        /// only exists after ConstructUI, so the grid's source is set last.
        /// </summary>
        public pgTaskDetail(int OID)
        {
            record = AppVALVIVIO.odService.GetTask(OID);
            foreach(NSTaskEAnswerPhotos ph in record.EAnswer.Photos)
            {
                // Each stored photo is decoded from base64 and shrunk to a 128 by 128 thumbnail
                // for the grid. The original base64 string is kept in Photo, so a later save
                // writes back the full image unchanged.
                IImageResize imgResize = DependencyService.Get<IImageResize>();
                byte[] imageAsBytes = imgResize.ResizeImage(Convert.FromBase64String(ph.Data), 128, 128);
                // The stream factory returns a new MemoryStream over the thumbnail bytes on every
                // call, so the image can be loaded again after a cell is recycled.
                photos.Add(new MDODataPhoto() { Photo = ph.Data, Source = ImageSource.FromStream(() => { return new MemoryStream(imageAsBytes); }) });
            }

            ConstructUI();
            lstPhotos.FlowItemsSource = photos;
        }

        /// <summary>
        /// Builds the page from the task record. It logs the page being opened and binds everything
        /// to record. It then lays out four cards inside a scroll view: the task header with
        /// attachments, the answer, the note with extra fields, and the photos. A save button
        /// follows the cards, and the camera button is placed over the scroll view.
        /// </summary>
        private void ConstructUI()
        {
            AppVALVIVIO.odService.AddSystemLog(Core.Data.enumLogType.Open, enumMNo.Task, null, AppLocalization.LBL_AVAILABLETASKS);
            Title = AppLocalization.LBL_TASK;

            // With the task as BindingContext, the relative paths below (Answers, EAnswer.Answer,
            // EAnswer.Note) resolve against it. ButtonClicked later rejects a save while
            // EAnswer.Answer is still null.
            BindingContext = record;

            pickerAnswer = new Picker();
            pickerAnswer.SetBinding(Picker.ItemsSourceProperty, "Answers");
            // SelectedItem writes the picked answer object itself into EAnswer.Answer, and
            // AnswerTitle is the text shown for each entry.
            pickerAnswer.SetBinding(Picker.SelectedItemProperty, "EAnswer.Answer");
            pickerAnswer.ItemDisplayBinding = new Binding("AnswerTitle");

            // The list sits inside a ScrollView and is given a fixed height of 60 per entry of
            // record.Datas. For example, 4 entries give a HeightRequest of 240, and 0 entries hide
            // the list.
            lstItems = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                BackgroundColor = Color.White, 
                HorizontalOptions=LayoutOptions.FillAndExpand,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true, 
                ItemTemplate = new DataTemplate(typeof(ItemTemplate)),
                IsGroupingEnabled = false,
                IsVisible = record.Datas.Count>0,
                HeightRequest = record.Datas.Count * 60
            };
            // Both handlers clear the selection at once, so a tapped row does not stay highlighted
            // and the same row can be tapped again.
            lstItems.ItemSelected += (object s, SelectedItemChangedEventArgs e) => { lstItems.SelectedItem = null; };
            lstItems.ItemTapped += (object s, ItemTappedEventArgs e) => { lstItems.SelectedItem = null; };

            Editor edtNote = new Editor();
            edtNote.SetBinding(Editor.TextProperty, "EAnswer.Note");

            // Photo grid with three 128-high columns per row. Its items source is set by the
            // constructor and reset each time a photo is added.
            lstPhotos = new FlowListView()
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
                    // FlowLastTappedItem holds the item just tapped. The viewer gets it together
                    // with the live photos collection, the same instance ButtonClicked copies from
                    // on save.
                    if(lstPhotos!=null)
                    {
                        object itm = lstPhotos.FlowLastTappedItem;
                        if (itm != null)
                        {
                            ppImage imgViewer = new ppImage(itm as MDODataPhoto, photos, true);
                            await Navigation.PushAsync(imgViewer, true);
                        }
                    }
                }),
            };

            // Each attachment button is shown only when its file name is non-empty and opens that
            // attachment via FileButtonClicked with 1 or 2. The row holding them is hidden when
            // both names are empty.
            btnfile1 = new Button() { Style = Styles.ButtonStyleThemeGray,Text= record.File1Name, Command=new Command(()=> { FileButtonClicked(1); }), IsVisible = !string.IsNullOrEmpty(record.File1Name) };
            btnfile2 = new Button() { Style = Styles.ButtonStyleThemeGray, Text = record.File2Name, Command = new Command(() => { FileButtonClicked(2); }), IsVisible = !string.IsNullOrEmpty(record.File2Name) };
            StackLayout stkFileButton = new StackLayout() { Orientation=StackOrientation.Horizontal,HorizontalOptions=LayoutOptions.FillAndExpand,
                Children= { btnfile1, btnfile2 },
                IsVisible = !string.IsNullOrEmpty(record.File1Name) || !string.IsNullOrEmpty(record.File2Name)
            };
            
                ScrollView scrollView = new ScrollView()
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Colors.HavyLightGrey,
                    Content = new StackLayout
                    {
                        Margin = new Thickness(8, 10, 8, 10),
                        Children =
                        {
                            new StackLayout
                            {
                                HorizontalOptions=LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout {Padding=new Thickness(8,8,8,8), Orientation=StackOrientation.Vertical, BackgroundColor = Color.White,
                                            Children =
                                            {
                                                new StackLayout
                                                {
                                                    Orientation=StackOrientation.Vertical,
                                                    Children =
                                                    {
                                                        new Label { Text=record.Name, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Normal), FontAttributes=FontAttributes.Bold },
                                                        new Label { Text=record.Description, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Normal) }
                                                    }
                                                },

                                                new StackLayout
                                                                {
                                                                    Orientation=StackOrientation.Horizontal,
                                                                    HorizontalOptions=LayoutOptions.FillAndExpand,
                                                                    Children=
                                                                    {
                                                                        new StackLayout {Orientation=StackOrientation.Horizontal, HorizontalOptions=LayoutOptions.StartAndExpand,
                                                                            Children =
                                                                            {
                                                                                new CircleImage
                                                                                {
                                                                                    // The creator's avatar is decoded from base64 inside
                                                                                    // the stream factory, so decoding happens when the
                                                                                    // image loads rather than while the page is built.
                                                                                    HorizontalOptions = LayoutOptions.Start,
                                                                                    BorderColor = Color.DarkGray,
                                                                                    BorderThickness = 2,
                                                                                    FillColor = Color.Transparent,
                                                                                    Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(record.CreatedByAvatar)); }),
                                                                                    WidthRequest = 32,
                                                                                    HeightRequest = 32
                                                                                },
                                                                                new Label { Text=record.CreatedByName, TextColor=Colors.MediumGrey, HorizontalOptions=LayoutOptions.EndAndExpand },
                                                                            }
                                                                        },
                                                                        new Frame { CornerRadius = 6, BackgroundColor= Color.Green, Padding = new Thickness(6, 6, 6, 6), HorizontalOptions=LayoutOptions.End, WidthRequest=60, Content=new StackLayout {  VerticalOptions=LayoutOptions.FillAndExpand,      HorizontalOptions=LayoutOptions.CenterAndExpand,
                                                                            Children =
                                                                           {
                                                                                new Label {   TextColor = Color.White, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Medium), FontAttributes=FontAttributes.Bold, Text = record.FormattedDuration }}}}
                                                                    }
                                                                },
                                                stkFileButton
                                            }
                                        } },
                                    new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout { Padding=new Thickness(8,8,8,8), Orientation=StackOrientation.Vertical, BackgroundColor = Color.White,
                                            Children =
                                            {
                                               new StackLayout {Orientation=StackOrientation.Vertical,
                                                Children =
                                                {
                                                    new Label { Text=AppLocalization.LBL_ANSWER, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes=FontAttributes.Bold },
                                                    pickerAnswer
                                                }
                                                }
                                            }
                                    } },
                                    new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout { Padding=new Thickness(8,8,8,8), Orientation=StackOrientation.Vertical, BackgroundColor = Color.White,
                                            Children =
                                            {
                                            new StackLayout{ Children = { new Label { Text=AppLocalization.LBL_NOTE, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes=FontAttributes.Bold },
                                                edtNote ,lstItems}}
                                    }
                                    }},
                                    new Frame { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content = new StackLayout { Padding=new Thickness(10,8,10,8), BackgroundColor = Color.Transparent, HorizontalOptions=LayoutOptions.FillAndExpand, VerticalOptions=LayoutOptions.FillAndExpand, Orientation=StackOrientation.Vertical,
                                    Children=
                                        {
                                            new Label { Text=AppLocalization.LBL_PHOTOS, FontSize=FontSizeHelper.GetFontSize(NSFontSize.Small), FontAttributes=FontAttributes.Bold },
                                            lstPhotos
                                        }} },
                                    new StackLayout {BackgroundColor = Color.Transparent, Padding = new Thickness(8, 8, 8, 8),
                                            Children =
                                            {
                                                new Button { Text=AppLocalization.BTN_SAVE.ToUpper(), Style=Styles.ButtonStyleThemeGreen, Command=new Command(()=>{ ButtonClicked(); })}
                                            }
                                    }
                                }
                            }
                        }
                    }
                };
            
            // The scroll view fills the layout, and the floating camera button is placed over it
            // in the bottom-right corner.
            var relativeLayout = new RelativeLayout();
            normalFab = new FloatingActionButton();          
            normalFab.Source = "ic_action_camera.png";
            normalFab.Size = FabSize.Normal;
            normalFab.RippleColor = Color.Gray;
            normalFab.NormalColor = Colors.MainColor;
            
            relativeLayout.Children.Add(scrollView,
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

            // The button's left edge is the parent width minus its own width minus a 16 margin.
            // For example, a 400-wide parent and a 56-wide button give x = 328; y is derived the
            // same way from the heights.
            relativeLayout.Children.Add(normalFab,
                Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - normalFab.Width - 16;
                }),
               Constraint.RelativeToParent((parent) =>
               {
                   return parent.Height- normalFab.Height - 16;
               })
           );

            // Before the button is measured, its Width and Height are -1, so the constraints above
            // would give x = 400 - (-1) - 16 = 385 for a 400-wide parent. Forcing a layout on
            // SizeChanged reruns them with the measured size.
            normalFab.SizeChanged += (object sender, EventArgs args) =>
                {
                    relativeLayout.ForceLayout();
                };

            this.Content = relativeLayout;

            // The rows come from record.EAnswer.Datas, while the list's height and visibility
            // above were computed from the count of record.Datas.
            lstItems.ItemsSource = record.EAnswer.Datas;
        }

        /// <summary>
        /// Writes one of the task's two attachments to local storage and opens it with the
        /// platform's default app. The argument selects the attachment: 1 uses File1Name and
        /// File1Data, and any other value uses the second pair. Storage permission is checked
        /// first; without it the user is warned and nothing is written.
        /// </summary>
        private async void FileButtonClicked(int which)
        {
            if(!await PermissionHelper.GetPermission<StoragePermission>()) {
                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = AppLocalization.WARN_NOPERMISSION });
                return;
            }

            var pathService = GlobalServices.Instance.GetService<IPathService>();
            var fileSystem = DependencyService.Get<IFileSystem>();

            if (pathService == null) return;
            string fileName = which == 1 ? record.File1Name : record.File2Name;
            // The extension is everything after the first dot, so report.v2.pdf gives v2.pdf. A
            // name with no dot makes IndexOf return -1, so the whole name becomes the extension.
            // The saved name is always file.<extension>, so opening another attachment with the
            // same extension overwrites the earlier copy.
            string fileext = fileName.Substring(fileName.IndexOf(".") + 1); 
            fileName = "file." + fileext;
            string filePath = (pathService.GetAbsolutePath(fileName));
            // The target folder is created if needed before the decoded bytes are written.
            pathService.EnsurePathExists(filePath);
            fileSystem.SaveToFile(filePath, Convert.FromBase64String(which == 1 ? record.File1Data : record.File2Data));

            // The file is handed to the launcher only if the write left it on disk.
            if(File.Exists(filePath))
                await Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(filePath) });
        }

        /// <summary>
        /// Validates and saves the answer. Checks run in order: an answer must be chosen, then the
        /// photo rule is applied, and the first failure shows an error and returns without touching
        /// the record. On success, the photos are copied into the record, the answer is saved and
        /// the page is closed. For tasks marked for data sync, a full sync popup is then shown if
        /// the service is reachable. Any exception is logged and reported as a warning.
        /// </summary>
        private void ButtonClicked()
        {
            try
            {
                if (record.EAnswer.Answer == null)
                {
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data= string.Format(AppLocalization.WARN_EMPTYRECORD, AppLocalization.LBL_ANSWER) });
                    return;
                }

                if(record.IsPhotoRequired)
                {
                    // reqPhoto turns true only for the matching rule and answer type. For example,
                    // PhotoRequirement 1 with a Positive answer leaves it false and skips the
                    // photo count check, as does any value other than 0, 1 or 2.
                    bool reqPhoto = false;

                    if(record.PhotoRequirement == 2) // always
                        reqPhoto = true;
                    else if (record.PhotoRequirement == 0) // positive
                    {
                        if(record.EAnswer.Answer.AnswerType == enumTaskAnswerType.Positive)
                            reqPhoto = true;
                    }
                    else if (record.PhotoRequirement == 1 && record.EAnswer.Answer.AnswerType == enumTaskAnswerType.Negative) // negative
                        reqPhoto = true;

                    if (reqPhoto)
                    {
                        // Counts every photo in the grid, both those loaded with the task and
                        // those added now. For example, MinPhotoCount 2 with one photo stops the
                        // save.
                        if (photos.Count<record.MinPhotoCount)
                        {
                            OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Error, Data = string.Format(AppLocalization.WARN_PHOTOREQUIRED, record.MinPhotoCount) });
                            return;
                        }
                    }
                }                

                // The list is cleared first because photos already holds the photos loaded in the
                // constructor; appending without clearing would store them twice.
                record.EAnswer.Photos.Clear();
                for(int i=0;i<photos.Count;i++)
                {
                    record.EAnswer.Photos.Add(new NSTaskEAnswerPhotos() { Data = photos[i].Photo });
                }

                // Visit tasks are saved with the current account kept under the CST application
                // property; other task types pass null.
                AppVALVIVIO.odService.SaveTaskAnswer(record, (record.Type == enumTaskType.Visit) ? Application.Current.Properties["CST"] as NSCurrAcc : null);
                // The page is closed before the optional sync popup is queued on the main thread.
                Navigation.PopAsync();

                if (record.DoDataSync)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (AppVALVIVIO.restServiceManager.IsServiceAvailable())
                        {
                            Navigation.PushPopupAsync(new Popups.ppSyncAll(false), false);
                        }
                    });
                }                    
            }
            catch(Exception ex)
            {
                // For Visit tasks the log entry carries the current account's OID; otherwise the
                // OID is null.
                AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, enumMNo.Task, (record.Type == enumTaskType.Visit) ? (Application.Current.Properties["CST"] as NSCurrAcc).OID : (int?)null, string.Format("TASK.Saving() => {0}", ex.Message));
                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = string.Format("{0} {1}", AppLocalization.MSG_ERRWHLSAVE, ex.Message) });
            }
        }

        /// <summary>
        /// Runs when the chosen answer changes. The record recomputes its field visibilities, and
        /// the list source is detached and reattached so the recycled rows are rebuilt from the
        /// updated data.
        /// </summary>
        private void PickerAnswer_SelectedIndexChanged(object sender, EventArgs e)
        {
            record.RefreshDataVisibilities();
            lstItems.BeginRefresh();
            lstItems.ItemsSource = null;
            lstItems.ItemsSource = record.EAnswer.Datas;
            lstItems.EndRefresh();
        }

        /// <summary>
        /// Camera button, created in ConstructUI; its Clicked handler is attached only while the
        /// page is visible.
        /// </summary>
        FloatingActionButton normalFab;
        /// <summary>
        /// Handlers are attached here and detached in OnDisappearing. Returning to this page, for
        /// example from the photo viewer, therefore leaves one subscription of each instead of
        /// adding another.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            normalFab.Clicked += NormalFab_Clicked;
            pickerAnswer.SelectedIndexChanged += PickerAnswer_SelectedIndexChanged;
        }
        protected override void OnDisappearing()
        {
            normalFab.Clicked -= NormalFab_Clicked;
            pickerAnswer.SelectedIndexChanged -= PickerAnswer_SelectedIndexChanged;
            base.OnDisappearing();
        }

        /// <summary>
        /// Passes the notification on to the running application cast as NSApplication; every
        /// warning and error on this page goes through here.
        /// </summary>
        public void OnNotify(mobileNSCoreLib.Objects.NSNotify data)
        {
            mobileNSCoreLib.NSApplication app = Application.Current as mobileNSCoreLib.NSApplication;
            app.OnNotify(data);
        }

        /// <summary>
        /// Empty body: a refresh request leaves the page as it is.
        /// </summary>
        public void RefreshPage()
        {
        }

        /// <summary>
        /// When the task allows picking from files, an action sheet offers camera or gallery with
        /// an upper-cased cancel label; otherwise the camera opens directly.
        /// </summary>
        private void NormalFab_Clicked(object sender, EventArgs e)
        {
            if(record.AllowSelectionFromFile)
            {
                var confPicture = new ActionSheetConfig();
                confPicture.SetTitle(null);
                confPicture.SetCancel(AppLocalization.BTN_CANCEL.ToUpper());
                confPicture.Add(AppLocalization.LBL_CAMERA, () => { TakePicktureFromCamera();});
                confPicture.Add(AppLocalization.LBL_GALLERY, () => { TakePictureFromGallery(); });

                UserDialogs.Instance.ActionSheet(confPicture);
            }
            else
                TakePicktureFromCamera();
        }

        /// <summary>
        /// Takes a photo and adds it to the grid. After the camera permission check, the media
        /// plugin is initialised, and the device must report both a camera and photo support. The
        /// captured image is read into memory and turned into a 128 by 128 thumbnail for display
        /// and a copy for saving. It is then appended to photos on the main thread. A null result
        /// from the camera means nothing was taken, and the method returns.
        /// </summary>
        private async void TakePicktureFromCamera()
        {
            try
            {
                if (!await PermissionHelper.GetPermission<CameraPermission>())
                {
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = AppLocalization.WARN_NOPERMISSION });
                    return;
                }
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsCameraAvailable
                    || !CrossMedia.Current.IsTakePhotoSupported)
                {
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = AppLocalization.MSG_NOCAMERA });
                    return;
                }

                var streamPresentationStyle = MediaPickerModalPresentationStyle.OverFullScreen;
                if (Device.RuntimePlatform == "iOS")
                {
                    streamPresentationStyle = MediaPickerModalPresentationStyle.FullScreen;
                }

                // Each photo gets a new GUID name so every capture has its own file. The same
                // boolean parameter decides here whether the photo is saved to the album and,
                // below, whether the album copy is deleted.
                var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    ModalPresentationStyle = streamPresentationStyle,
                    Directory = "DalberaNorthstar",
                    PhotoSize = PhotoSize.Medium,
                    Name = Guid.NewGuid() + ".jpg",
                    SaveToAlbum = ParamHelper.GetBoolParameterValue("P0949")
                });

                if(file==null)
                    return;

                UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
                byte[] optimizedImage;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // The whole image is copied into memory, so the media file can be disposed
                    // right away and, when album saving is off, its album copy deleted.
                    file.GetStream().CopyTo(memoryStream);

                    if (!ParamHelper.GetBoolParameterValue("P0949"))
                        DependencyService.Get<IFileSystem>().DeleteFile(file.AlbumPath);

                    file.Dispose();

                    IImageResize imgResize = DependencyService.Get<IImageResize>();
                    // ToArray returns a fresh copy each time. The thumbnail, the saved image and
                    // the arrays captured by the queued lambda therefore stay usable after the
                    // using block disposes the stream.
                    byte[] imageAsBytes = imgResize.ResizeImage(memoryStream.ToArray(), 128, 128);

                    ScreenRes screenRes = ParamHelper.GetScreenResolution();
                    optimizedImage = null;

                    // A screen width of -1 keeps the image bytes as captured. Any other value
                    // passes the screen width and height to OptimizeImage, whose result is what
                    // gets stored as base64.
                    if (screenRes.Width == -1)
                        optimizedImage = memoryStream.ToArray();
                    else
                        optimizedImage = imgResize.OptimizeImage(memoryStream.ToArray(), screenRes.Width, screenRes.Height);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            // The grid's source is cleared and set again around the add, so
                            // FlowListView rebuilds its rows with the new photo included.
                            lstPhotos.FlowItemsSource = null;
                            photos.Add(new MDODataPhoto() { Photo = Convert.ToBase64String(optimizedImage), Source = ImageSource.FromStream(() => { return new MemoryStream(imageAsBytes); }) });
                            lstPhotos.FlowItemsSource = photos;
                        }
                        catch (Exception ex)
                        {
                            OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = string.Format("{0} {1}", AppLocalization.LBL_ERRWHLPOP, ex.Message) });
                        }
                    });
                }

                file = null;
                // The file reference is dropped, and a full garbage collection is forced once the
                // image buffers are out of use.
                GC.Collect(GC.MaxGeneration);

                // The loading indicator is hidden here on success and in the catch block on
                // failure.
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = string.Format("{0} {1}", AppLocalization.LBL_ERRWHLPOP, ex.Message) });
            }
        }

        /// <summary>
        /// Picks a photo from the gallery and adds it the same way as the camera path: a thumbnail
        /// for display, a full or optimised copy for saving, appended on the main thread. When the
        /// device does not support picking, the method does nothing and shows no message. A null
        /// pick returns before the loading indicator is shown.
        /// </summary>
        private async void TakePictureFromGallery()
        {
            try
            {
                if (!await PermissionHelper.GetPermission<PhotosPermission>())
                {
                    OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = AppLocalization.WARN_NOPERMISSION });
                    return;
                }

                if (CrossMedia.Current.IsPickPhotoSupported)
                {
                    var file = await CrossMedia.Current.PickPhotoAsync();

                    if (file == null)
                        return;

                    UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
                    byte[] optimizedImage;
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        file.GetStream().CopyTo(memoryStream);
                        // The picked file is disposed as soon as its bytes are in memory; unlike
                        // the camera path, no album copy is deleted.
                        file.Dispose();

                        IImageResize imgResize = DependencyService.Get<IImageResize>();
                        byte[] imageAsBytes = imgResize.ResizeImage(memoryStream.ToArray(), 128, 128);

                        ScreenRes screenRes = ParamHelper.GetScreenResolution();
                        optimizedImage = null;

                        if (screenRes.Width == -1)
                            optimizedImage = memoryStream.ToArray();
                        else
                            optimizedImage = imgResize.OptimizeImage(memoryStream.ToArray(), screenRes.Width, screenRes.Height);                        

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                lstPhotos.FlowItemsSource = null;
                                photos.Add(new MDODataPhoto() { Photo = Convert.ToBase64String(optimizedImage), Source = ImageSource.FromStream(() => { return new MemoryStream(imageAsBytes); }) });
                                lstPhotos.FlowItemsSource = photos;
                            }
                            catch (Exception ex)
                            {
                                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = string.Format("{0} {1}", AppLocalization.LBL_ERRWHLPOP, ex.Message) });
                            }
                        });
                    }
                    UserDialogs.Instance.HideLoading();
                }
            }
            catch (Exception ex)
            {
                // HideLoading is also called when the failure happened before ShowLoading, for
                // example during the permission check.
                UserDialogs.Instance.HideLoading();
                OnNotify(new mobileNSCoreLib.Objects.NSNotify() { Type = mobileNSCoreLib.Objects.enumNotifyType.Warning, Data = string.Format("{0} {1}", AppLocalization.LBL_ERRWHLPOP, ex.Message) });
            }
        }



    }
}
