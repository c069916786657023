/*
 * Shows the screen for one visit note, identified by the OID given to the constructor, where the
 * user picks a note type, writes a description and attaches camera photos shown in a three-column
 * grid. ConstructUI builds the controls and a save toolbar item. OnAppearing attaches the camera
 * handler and calls FillData, which loads the stored type, description and base64 photos from the
 * local database once per page instance. Captured pictures go through LoadPhotoAsync into the same
 * photos collection that feeds the grid and the full-size viewer. Saving sends the OID, the
 * current account, the picker index, the text and every photo string to the OData service, then
 * leaves the page.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Plugin.Permissions;
using DLToolkit.Forms.Controls;
using FAB.Forms;
using Xamarin.Essentials;

using mobileNSCoreLib;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Db;

using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using teltaRia.Pages.Popups;
using teltaRia.Core.Utils;

namespace teltaRia.Pages
{

    /// <summary>
    /// Class page for visit notes
    /// </summary>
    public class pgVisitNote : NSPage
    {
        // =======================================
        // Components
        FlowListView lstPhotos;
        /// <summary>
        /// Camera button; its Clicked handler is attached only in OnAppearing and removed in
        /// OnDisappearing, so it does nothing until the page has appeared.
        /// </summary>
        FloatingActionButton normalFab;
        Picker pkType;
        Editor edDesc;

        /// <summary>
        /// One shared list for both photos loaded from the database and newly captured ones; its
        /// Photo strings are what gets saved, and this same instance is passed to ppImage so the
        /// viewer can browse every photo.
        /// </summary>
        ObservableCollection<MDODataPhoto> photos = new ObservableCollection<MDODataPhoto>();

        // =======================================
        string oid;

        /// <summary>
        /// Class Constructor
        /// </summary>
        public pgVisitNote(string OID)
        {
            // Kept unchanged: FillData skips all database loading when it is an empty string, and
            // the save action passes it as is to SaveVisitNote.
            oid = OID;
        }


        // =======================================
        // UI Controls


        public override void ConstructUI()
        {
            // set title
            Title = Resx.AppLocalization.LBL_CUSTOMERNOTES;


            // construct card components
            pkType = new Picker();
            // The position of each item is the stored note Type: the save action writes
            // SelectedIndex, and FillData sets SelectedIndex from the Type column, so reordering
            // these lines changes how existing notes are read.
            pkType.Items.Add(Resx.AppLocalization.LBL_NOTE);
            pkType.Items.Add(Resx.AppLocalization.LBL_WARN);
            pkType.Items.Add(Resx.AppLocalization.LBL_PROBLEM);

            edDesc = new Editor();

            // flowslist photos
            lstPhotos = new FlowListView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                FlowColumnTemplate = new DataTemplate(typeof(PhotoTemplate)),
                HeightRequest = 264,
                BackgroundColor = Color.Transparent,
                FlowColumnCount = 3, // Number of column
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                FlowItemTappedCommand = new Command(async () =>
                {
                    // The command is created inside the initializer that assigns lstPhotos, so the
                    // field is checked before use.
                    if (lstPhotos != null)
                    {
                        // FlowLastTappedItem is the item of the last tapped cell; it is opened in
                        // ppImage together with the whole photos collection and true.
                        var item = lstPhotos.FlowLastTappedItem;
                        if (item != null)
                            // Display bigger photo
                            await Navigation.PushAsync(new ppImage(item as MDODataPhoto, photos, true));
                    }
                }),
                IsGroupingEnabled = false,
                RowHeight = 128,
            };

            // camera button
            normalFab = new FloatingActionButton
            {
                Source = "ic_action_camera.png",
                Size = FabSize.Normal,
                RippleColor = Color.Gray,
                NormalColor = Colors.MainColor
            };

            // set content
            RelativeLayout layout = new RelativeLayout
            {
                Children =
                {
                    {new StackLayout()
                        {
                            Children =
                            {
                                new StackLayout
                                {
                                    BackgroundColor = Colors.HavyLightGrey,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    VerticalOptions = LayoutOptions.FillAndExpand,
                                    Children =
                                    {
                                        // 1 notes
                                        new Frame()
                                        {
                                            Margin = new Thickness(10, 10, 10, 10),
                                            BorderColor = Colors.OutLineColor,
                                            HasShadow = Styles.HasCardGroupShadow,
                                            Content = new StackLayout()
                                                        {
                                                            Padding = new Thickness(8, 8, 8, 8),
                                                            Orientation = StackOrientation.Vertical,
                                                            BackgroundColor = Color.White,
                                                            Children =
                                                            {
                                                                new StackLayout
                                                                { // Note type
                                                                    Orientation = StackOrientation.Vertical,
                                                                    Children =
                                                                    {
                                                                        new Label{ Text = Resx.AppLocalization.LBL_NOTETYPE,
                                                                            TextColor = Colors.MediumGrey
                                                                        },
                                                                        pkType
                                                                    }
                                                                },
                                                                new StackLayout
                                                                { // Note description
                                                                    Orientation = StackOrientation.Vertical,
                                                                    Children =
                                                                    {
                                                                        new Label{ Text = Resx.AppLocalization.LBL_NOTE,
                                                                            TextColor = Colors.MediumGrey
                                                                        },
                                                                        edDesc
                                                                    }
                                                                }
                                                            }
                                                        }
                                        },
                                        // 9 photo
                                        new StackLayout
                                        {
                                            Padding = new Thickness(10, 8, 10, 8),
                                            BackgroundColor = Color.Transparent,
                                            HorizontalOptions = LayoutOptions.FillAndExpand,
                                            VerticalOptions = LayoutOptions.FillAndExpand,
                                            Children = {
                                                lstPhotos
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    , Constraint.RelativeToParent(parent => parent.X), Constraint.RelativeToParent(parent => parent.Y),
                      Constraint.RelativeToParent(parent => parent.Width), Constraint.RelativeToParent(parent => parent.Height)},
                    {normalFab ,
                        Constraint.RelativeToParent(parent => parent.Width - normalFab.Width - 16), //Sets FAB to the bottom right corner.
                        Constraint.RelativeToParent(parent => parent.Height - normalFab.Height - 16)
                    }
                }
            };
            // The FAB's x and y constraints read its own Width and Height, which are not known at
            // the first layout pass. Forcing a relayout on size change puts it 16 units in from
            // the bottom-right corner: in a 400x700 parent with a 56-unit button it lands at (328,
            // 628).
            normalFab.SizeChanged += (sender, args) => {
                layout.ForceLayout();
            };
            Content = layout;

            // register toolbar properties
            ToolbarItems.Add(new ToolbarItem(string.Empty, null, () => {
                try
                {
                    // Copies the base64 Photo strings in collection order, so three photos,
                    // whether loaded or captured, give a three-element array with the first one at
                    // index 0.
                    string[] spht = new string[photos.Count];
                    for (int i = 0; i < photos.Count; i++)
                    {
                        spht[i] = photos[i].Photo;
                    }

                    // SelectedIndex is -1 when no type was picked and is passed on unchanged; the
                    // account comes from the "CST" application property cast to NSCurrAcc.
                    AppVALVIVIO.odService.SaveVisitNote(oid, Application.Current.Properties["CST"] as NSCurrAcc,
                        pkType.SelectedIndex, edDesc.Text, spht);

                    // Reached only when SaveVisitNote returns without throwing; on an exception
                    // the user stays on the page with their input intact.
                    Navigation.PopAsync();
                }
                catch (Exception ex)
                {
                    // A failed save is written to the system log against the current account's OID
                    // and then shown to the user with the exception message.
                    AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, // type of error
                            ODataService.enumMNo.VisitNote, new int?((Application.Current.Properties["CST"] as NSCurrAcc).OID),
                            $"VISITNOTE.Saving() => {Resx.AppLocalization.MSG_ERRWHLSAVE}-{ex.Message}");

                    OnNotify(new NSNotify
                    {
                        Type = enumNotifyType.Error,
                        Data = $"{Resx.AppLocalization.MSG_ERRWHLSAVE} {ex.Message}"
                    });
                }

            })
            {
                // The constructor's text is empty, so the visible caption comes only from this
                // property.
                Text = Resx.AppLocalization.BTN_SAVE,
                Priority = 1,
                Order = ToolbarItemOrder.Primary
            });

            // prepare icon [if needed]
            Icon = null;

            // Called last, after Content and the toolbar item have been set up.
            base.ConstructUI();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Attached on each appearance and detached in OnDisappearing, so a single tap runs the
            // handler once, even after the page has appeared several times.
            normalFab.Clicked += NormalFab_Clicked;

            // load note and photos
            FillData();
        }

        private async void NormalFab_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Asks for camera permission through the app helper and receives true or false; a
                // denied request only shows a warning.
                var permission = await PermissionHelper.GetPermission<CameraPermission>();

                if (!permission)
                {
                    OnNotify(new NSNotify
                    {
                        Type = enumNotifyType.Error,
                        Data = Resx.AppLocalization.WARN_NOPERMISSION
                    });
                }
                else
                {
                    // Initialize runs before the availability checks, because the CrossMedia flags
                    // are read right after it.
                    await CrossMedia.Current.Initialize();
                    if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                    {
                        OnNotify(new NSNotify
                        {
                            Type = enumNotifyType.Error,
                            Data = Resx.AppLocalization.MSG_NOCAMERA
                        });
                        // This early return also skips the garbage collection below.
                        return;
                    }

                    // The picture is captured through Xamarin.Essentials' MediaPicker; a null
                    // result is ignored by LoadPhotoAsync.
                    var photo = await MediaPicker.CapturePhotoAsync();
                    await LoadPhotoAsync(photo);
                }

                // Forces a full collection after each capture attempt, including a denied
                // permission, but not after the no-camera return or an exception.
                GC.Collect(GC.MaxGeneration);
            }
            catch (Exception ex)
            {
                OnNotify(new NSNotify
                {
                    Type = enumNotifyType.Error,
                    Data = $"{Resx.AppLocalization.LBL_ERRWHLPOP} {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Reads the whole captured file into memory and keeps two forms of it: a 128x128 resized
        /// copy from the platform IImageResize service for the grid thumbnail, and the base64 of
        /// the unresized bytes as Photo, which is the form that gets saved.
        /// </summary>
        private async Task LoadPhotoAsync(FileResult photo)
        {
            if (photo != null)
            {
                string strphoto;
                using (var stream = await photo.OpenReadAsync())
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream);

                        IImageResize resize = DependencyService.Get<IImageResize>();
                        // The resize service comes from DependencyService, so each platform
                        // project supplies its own implementation; the result feeds only the
                        // on-screen Source.
                        var imageAsBytes = resize.ResizeImage(memoryStream.ToArray(), 128, 128);

                        // convert stream to string - to memcopy to DB
                        strphoto = Convert.ToBase64String(memoryStream.ToArray());

                        // set value to a global variable
                        photos.Add(new MDODataPhoto
                        {
                            Photo = strphoto,
                            Source = ImageSource.FromStream(() =>
                            {
                                // The factory returns a new stream over the same thumbnail bytes
                                // each time the image source opens it.
                                return new MemoryStream(imageAsBytes);
                            })
                        });

                        // Assigned again after every added photo; FillData assigns the same
                        // instance, so both paths fill one grid.
                        lstPhotos.FlowItemsSource = photos;
                    }
                }

                photo = null;
            }
        }

        /// <summary>
        /// Guards FillData so stored rows are added to photos only on the first OnAppearing;
        /// otherwise each return to the page, for example from ppImage, would add every stored
        /// photo again and overwrite the picker and editor.
        /// </summary>
        bool _isloaded = false;
        private void FillData()
        {
            if (!_isloaded)
            {
                _isloaded = true;

                // An empty OID loads nothing and leaves the grid source for LoadPhotoAsync to set
                // on the first capture.
                if (oid != "")
                {
                    // Single quotes are doubled before the OID is placed inside the quoted SQL
                    // literal, so ab'c becomes ab''c.
                    string key = oid?.Replace("'", "''");
                    string sql = $"select Type, Description from EVisitNotes where OID = '{key}'";
                    using (IDbQuery dbReader = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        // Only the first matching note row is read; with no row, the picker and
                        // editor keep their defaults.
                        if (dbReader.Read())
                        {
                            // The stored Type is used directly as the picker index, matching the
                            // item order built in ConstructUI.
                            pkType.SelectedIndex = dbReader.GetValueInt32(0).Value;
                            edDesc.Text = dbReader.GetValueString(1);
                        }
                    }

                    // LOAD PHOTOS
                    sql = $"select Data from EVisitNotePhotos where VNote = '{key}'";
                    using (IDbQuery dbReader = AppVALVIVIO.dbService.database.CreateQuery(sql))
                    {
                        while (dbReader.Read())
                        {
                            // Each row's string is captured by its own closure, and decoding waits
                            // until the image source opens the stream; loaded photos therefore
                            // show the full stored image, while captured ones show the resized
                            // copy.
                            string strd = dbReader.GetValueString(0);

                            photos.Add(new MDODataPhoto
                            {
                                Photo = strd,
                                Source = ImageSource.FromStream(() => { return new MemoryStream(Convert.FromBase64String(strd)); })
                            });
                        }
                    }

                    // optimize memory
                    GC.Collect(GC.MaxGeneration);

                    // put into data source (must make internal literal collection)
                    lstPhotos.FlowItemsSource = photos;
                }
            }
        }

        /// <summary>
        /// Detaching here pairs with the attach in OnAppearing, so the handler is never attached
        /// twice.
        /// </summary>
        protected override void OnDisappearing()
        {
            // to remove repeater
            normalFab.Clicked -= NormalFab_Clicked;

            // call the parents
            base.OnDisappearing();
        }

        /// <summary>
        /// Child property photos template
        /// </summary>
        public class PhotoTemplate : FlowViewCell
        {
            /// <summary>
            /// Grid cell whose image binds to the item's Source property; the 128x128 aspect-filled
            /// image matches the list's 128-unit RowHeight across three columns.
            /// </summary>
            public PhotoTemplate()
            {
                var imgPic = new Image { Aspect = Aspect.AspectFill, WidthRequest = 128, HeightRequest = 128 };
                imgPic.SetBinding(Image.SourceProperty, new Binding("Source"));

                this.Content = new StackLayout
                {
                    Padding = new Thickness(4, 2, 4, 2),
                    BackgroundColor = Color.White,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children =
                               {
                                   imgPic
                               },
                };
            }
        }
    }



}
