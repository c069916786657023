/*
 * Builds one page of the MDO form stored in Application.Current.Properties["MDO"], working from a
 * single layout node. If a DataGrid item exists anywhere in the layout tree, the page goes to grid
 * mode through BuildGrid. Otherwise it loads the page's MDOData record from the data service, adds
 * it to the MDO, and builds a scrolling form bound to that record, with a camera button placed
 * over it. Toolbar items are added afterwards, and Save and Delete are handed to the parent
 * pgMDOTabbedPage. A barcode scanner page highlights the first row in filterList that matches the
 * scanned code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using FAB.Forms;
using System.Collections.Generic;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using ZXing;
using System.Collections.ObjectModel;
using teltaRia.Core.Helpers;
using teltaRia.Core.UI;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using Xamarin.Essentials;
using Plugin.Permissions;
using teltaRia.Resx;
using SlideOverKit;

namespace teltaRia.Pages
{
    public partial class pgMDOContentPage : MenuContainerPage, INSPage
    {
        #region "Caller Informations"

        /// <summary>
        /// Read from application properties in the constructor using an `as` cast, so it becomes
        /// null when the stored value is not an npMDO. A missing "MDO" key throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public npMDO mdo;

        #endregion

        #region "Elements"

        FloatingActionButton normalFab;
        npMDOLayoutViewItem layoutPicture;
        StackLayout mainLayout;
        public bool HasSignatureObject = false;

        public List<string> SignControls = new List<string>();
        public npMDOLayoutViewItem layout;
        public npMDOLayoutViewItem gridLayout;
        public MDOData record;
        /// <summary>
        /// The barcode handler searches this list and rebinds lstItems to it, so it must hold the
        /// rows currently shown in the grid.
        /// </summary>
        public List<MDOData> filterList = new List<MDOData>();
        public List<MDOData> recordList;

        public ppKeypad keypadDecimal;
        public ppKeypad keypadInt;


        public DLToolkit.Forms.Controls.FlowListView lstPhotos;
        public ListView lstItems;
        public SearchBar searchBar;


        #endregion

        #region "Grid Vars"

        /// <summary>
        /// Set by the constructor. It is true when the layout tree contains a DataGrid item, in
        /// which case record stays unassigned by the constructor.
        /// </summary>
        public bool isGrid = false;
        public bool hasBarcode = false;
        /// <summary>
        /// Created in every mode. Its result handler touches filterList and lstItems, so a scan
        /// only makes sense on a grid page.
        /// </summary>
        public ZXingScannerPage scanPage;
        #endregion



        public pgMDOContentPage(npMDOLayoutViewItem layoutItem)
        {
            mdo = (Xamarin.Forms.Application.Current.Properties["MDO"] as npMDO);
            layout = layoutItem;

            Title = layoutItem.Caption;

            mainLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Colors.HavyLightGrey
            };


            keypadDecimal = new ppKeypad(enumKeypadType.Quantity);
            keypadDecimal.ChangeType(enumKeypadType.Quantity);

            keypadInt = new ppKeypad(enumKeypadType.Int);

            // Registers this page as the current view, replacing whatever page was stored under
            // "CURRVIEW" before.
            Application.Current.Properties["CURRVIEW"] = this;


            // Holds the first DataGrid item found in a depth-first walk, or null, which selects
            // the form branch below.
            gridLayout = LayoutHasGrid(layout);
            if (gridLayout != null)
            {
                if (Device.RuntimePlatform == "iOS")
                {
                    this.IconImageSource = ImageSource.FromFile("ic_tab_list.png");
                }

                isGrid = true;
                BuildGrid(gridLayout);
            } else
            {
                isGrid = false;
                // One record is loaded for each MDO MasterKey and layout OID. It is then tagged
                // with its layout and owner so it can be traced back once it sits in
                // mdo.AttachedData.
                record = AppVALVIVIO.odService.GetMDOPageData(mdo.MasterKey, layout.OID);
                record.LayoutOID = layout.OID;
                record.MDO = mdo;

                mdo.AttachedData.Add(record);

                layoutPicture = LayoutHasType(layout, enumMobileDataObjectPropertyDataType.Picture);
                // A photo list is created only when the layout has a Picture item and the record
                // arrived without one, so an existing list is kept. The sign list below is created
                // whatever the layout contains.
                if (layoutPicture != null && record.PhotoList == null)
                {
                    record.PhotoList = new ObservableCollection<MDODataPhoto>();
                }


                if (record.SignList == null)
                {
                    record.SignList = new ObservableCollection<MDODataSign>();
                }

                var formScrollViewer = new ScrollView
                {
                    Content = mainLayout
                };



                PreparePropertyValues(layout);
                BuildLayout(layout, mainLayout, this, false);


                var subLayout = new AbsoluteLayout();
                // With AbsoluteLayoutFlags.All, every value is proportional. Width and height of 1
                // fill the parent, and an x or y of 1 with full size gives an offset of
                // (parentSize − childSize) × 1 = 0, so the scroll view covers the whole area.
                AbsoluteLayout.SetLayoutBounds(formScrollViewer, new Rectangle(1, 1, 1, 1));
                AbsoluteLayout.SetLayoutFlags(formScrollViewer, AbsoluteLayoutFlags.All);

                subLayout.Children.Add(formScrollViewer);

                var absLayout = subLayout;


                RelativeLayout relative = new RelativeLayout { };
                normalFab = new FloatingActionButton()
                {
                    Source = "ic_action_camera.png",
                    Size = FabSize.Normal,
                    RippleColor = Color.Gray,
                    NormalColor = Colors.MainColor,
                };


                // The form layer takes its X, Y, width and height from the parent, so it fills the
                // relative layout underneath the floating button.
                relative.Children.Add(absLayout,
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

                // Places the button 16 units from the right and bottom edges. For example, a
                // 400-wide parent and a 56-wide button give x = 400 − 56 − 16 = 328. The null
                // width and height constraints leave the button at its own size.
                relative.Children.Add(normalFab,
                    Constraint.RelativeToParent((parent) =>
                {
                    return parent.Width - normalFab.Width - 16;
                }),
                    Constraint.RelativeToParent((parent) =>
                {
                    return parent.Height - normalFab.Height - 16;
                }),
                    null,
                    null
                );

                // The position constraints read normalFab.Width and Height, which are not final
                // before the first measure. Forcing a layout when the size changes recomputes the
                // position from the real size.
                normalFab.SizeChanged += (sender, args) =>
                {
                    relative.ForceLayout();
                };

                // The button is always created in form mode but is shown only when the layout
                // contains a Picture item.
                normalFab.IsVisible = (this.layoutPicture != null);

                Content = relative;
                BindingContext = record;
                

                if (this.layoutPicture != null)
                {
                    // lstPhotos has to be non-null by this point whenever a Picture item exists,
                    // because its items source is bound to the record's photo list here.
                    lstPhotos.FlowItemsSource = record.PhotoList;
                }
            }

            // A "|" in the MDO title enables the ML Camera button. A title that also contains "|@"
            // takes the video path, and any other title opens the photo camera page.
            if (mdo.Title.Contains("|"))
            {
                ToolbarItems.Add(new ToolbarItem("", null, async () =>
                {
                    // Camera permission is requested first. If it is denied, an alert notification
                    // is raised and no camera is opened.
                    if (!await PermissionHelper.GetPermission<Plugin.Permissions.CameraPermission>())
                    {
                        OnNotify(new NSNotify()
                        {
                            Type = enumNotifyType.Alert,
                            Data = AppLocalization.WARN_NOPERMISSION
                        });

                        return;
                    }

                    if (mdo.Title.Contains("|@"))
                    {
                        TakeMLVideoFromCamera();
                    }
                    else
                    {
                        MLCameraPage mlCamera = new MLCameraPage();
                        // Photos taken on the modal camera page come back through
                        // MLCameraPage_OnPhotoResult.
                        mlCamera.OnPhotoResult += MLCameraPage_OnPhotoResult;
                        await Navigation.PushModalAsync(mlCamera);                         
                    }
                }, 0, 0)
                {
                    Text = "ML Camera",
                    Priority = 2,
                    Order = ToolbarItemOrder.Primary
                });
            }

            // Save and Delete are added only when "VDSRD" is not "Y". Convert.ToString turns a
            // null value into an empty string, so null also counts as not "Y", while a missing key
            // throws.
            if (Convert.ToString(Application.Current.Properties["VDSRD"]) != "Y")
            {
                ToolbarItems.Add(new ToolbarItem("", null, () =>
                {
                    // The page must be hosted in a pgMDOTabbedPage. Otherwise the `as` cast yields
                    // null and the SaveMDO call throws.
                    pgMDOTabbedPage tabPage = (this.Parent as pgMDOTabbedPage);
                    tabPage.SaveMDO();
                }, 0, 0)
                {
                    Text = AppLocalization.BTN_SAVE.ToUpper(),
                    Priority = 2,
                    Order = ToolbarItemOrder.Primary
                });

                // The sent state is checked once, while the page is being built, so Delete is
                // offered only for an MDO the service reports as not yet sent.
                if (!AppVALVIVIO.odService.IsMDOSended(mdo.MasterKey))
                {
                    ToolbarItems.Add(new ToolbarItem("", null, async () =>
                    {

                        // Deletion runs only when the user confirms with Yes.
                        if (await DisplayAlert(AppLocalization.LBL_WARN.ToUpper(), AppLocalization.MSG_ASKDELETERECORD, AppLocalization.BTN_YES, AppLocalization.BTN_NO))
                        {
                            pgMDOTabbedPage tabPage = (this.Parent as pgMDOTabbedPage);
                            tabPage.DeleteMDO();
                        }


                    }, 0, 0)
                    {
                        Text = AppLocalization.BTN_DELETE.ToUpper(),
                        Priority = 2,
                        Order = ToolbarItemOrder.Primary
                    });
                }

            }

            // Autofocus stays enabled, and TryHarder makes the decoder spend more effort on each
            // frame.
            ZXing.Mobile.MobileBarcodeScanningOptions opt = new ZXing.Mobile.MobileBarcodeScanningOptions();
            opt.DisableAutofocus = false;
            opt.TryHarder = true;
            scanPage = new ZXingScannerPage(opt);
            scanPage.OnScanResult += (result) =>
                 {
                     // Scanning is stopped at once so the scanner does not keep delivering results
                     // while this one is being handled.
                     scanPage.IsScanning = false;

                     // The scan callback is not on the UI thread, so navigation and list updates
                     // are marshalled to the main thread.
                     Device.BeginInvokeOnMainThread(() =>
                     {

                         string barcode = result.Text;
                         // The pop is not awaited, so the list update below can run while the
                         // scanner page is still closing.
                         Navigation.PopAsync();

                         // Matching is a case-sensitive substring test over five static texts and
                         // five texts, skipping null fields. For example, barcode "123" matches a
                         // row whose Text1 is "A1234".
                         var foundRecords = filterList.Where((rc) =>
                                                      (rc.StaticText1 != null && rc.StaticText1.Contains(barcode)) ||
                                                      (rc.StaticText2 != null && rc.StaticText2.Contains(barcode)) ||
                                                      (rc.StaticText3 != null && rc.StaticText3.Contains(barcode)) ||
                                                      (rc.StaticText4 != null && rc.StaticText4.Contains(barcode)) ||
                                                      (rc.StaticText5 != null && rc.StaticText5.Contains(barcode)) ||
                                                      (rc.Text1 != null && rc.Text1.Contains(barcode)) ||
                                                      (rc.Text2 != null && rc.Text2.Contains(barcode)) ||
                                                      (rc.Text3 != null && rc.Text3.Contains(barcode)) ||
                                                      (rc.Text4 != null && rc.Text4.Contains(barcode)) ||
                                                      (rc.Text5 != null && rc.Text5.Contains(barcode))).ToList();

                         // Every row's highlight is cleared before a new one is set, so at most
                         // one row stays marked after a match.
                         foreach (var rc in filterList)
                         {
                             rc.RowColor = null;
                         }

                         // ToList never returns null, so the count test decides the outcome. On a
                         // match, the first match is coloured, the list is rebound through null so
                         // rows redraw with the new colour, and the view scrolls to that row.
                         if (foundRecords != null && foundRecords.Count > 0)
                         {
                             foundRecords[0].RowColor = "#FFF9C4";

                             lstItems.BeginRefresh();
                             lstItems.ItemsSource = null;
                             lstItems.ItemsSource = filterList;
                             lstItems.EndRefresh();


                             lstItems.ScrollTo(foundRecords[0], ScrollToPosition.Start, false);
                         }

                     });
                 };

            // normalFab is created only in form mode, so in grid mode no click handler is
            // attached.
            if (normalFab != null)
            {
                normalFab.Clicked += NormalFab_Clicked;
            }


        }

        /// <summary>
        /// Removes every toolbar item, including ML Camera, Save and Delete. The form controls
        /// themselves are left unchanged.
        /// </summary>
        public void SetFormReadOnly()
        {
            ToolbarItems.Clear();
        }
        /// <summary>
        /// Reads the whole file in one call, and the stream length is cast to int for the byte
        /// count.
        /// </summary>
        static byte[] GetImageAsByteArray(string imageFilePath)
        {
            FileStream fileStream = new FileStream(imageFilePath, FileMode.Open, FileAccess.Read);
            BinaryReader binaryReader = new BinaryReader(fileStream);
            return binaryReader.ReadBytes((int)fileStream.Length);
        }

        /// <summary>
        /// Walks the layout tree depth-first, descending into groups and skipping null children. It
        /// returns the first item whose property is a DataGrid, or null when the tree has no items
        /// or no match.
        /// </summary>
        npMDOLayoutViewItem LayoutHasGrid(npMDOLayoutViewItem fLayout)
        {
            if (fLayout.Items == null)
            {
                return null;
            }

            foreach (npMDOLayoutViewItem item in fLayout.Items)
            {
                if (item == null)
                {
                    continue;
                }

                if (item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewGroup)
                {
                    npMDOLayoutViewItem re = LayoutHasGrid(item);
                    if (re != null)
                    {
                        return re;
                    }
                }
                else if (item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem &&
                     item.Property != null &&
                     item.Property.DataType == enumMobileDataObjectPropertyDataType.DataGrid)
                {

                    return item;
                }
            }


            return null;

        }

        /// <summary>
        /// Uses the same depth-first walk as LayoutHasGrid, but matches any given property data
        /// type. The constructor uses it to find the first Picture item.
        /// </summary>
        npMDOLayoutViewItem LayoutHasType(npMDOLayoutViewItem fLayout, enumMobileDataObjectPropertyDataType type)
        {
            if (fLayout.Items == null)
            {
                return null;
            }

            foreach (npMDOLayoutViewItem item in fLayout.Items)
            {
                if (item == null)
                {
                    continue;
                }

                if (item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewGroup)
                {
                    npMDOLayoutViewItem re = LayoutHasType(item, type);
                    if (re != null)
                    {
                        return re;
                    }
                }
                else if (item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem &&
                     item.Property != null &&
                     item.Property.DataType == type)
                {

                    return item;
                }
            }


            return null;

        }

        /// <summary>
        /// Returns the first required item that has no value, or null when every required item is
        /// filled. record must be set before calling, so it applies to form mode.
        /// </summary>
        npMDOLayoutViewItem CheckViewRequiredValue(npMDOLayoutViewItem fLayout)
        {
            if (fLayout.Items == null)
            {
                return null;
            }

            foreach (npMDOLayoutViewItem item in fLayout.Items)
            {
                if (item == null)
                {
                    continue;
                }


                if (item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewGroup)
                {
                    npMDOLayoutViewItem re = CheckViewRequiredValue(item);
                    if (re != null)
                    {
                        return re;
                    }
                }
                else if (item.Type == enumMobileObjectViewLayoutObjectType.LayoutViewItem &&
                     item.Property != null &&
                     item.Property.IsRequired)
                {
                    // A required Picture item counts as missing when the photo list is null or
                    // empty.
                    if (item.Property.DataType == enumMobileDataObjectPropertyDataType.Picture)
                    {
                        if (record.PhotoList == null)
                        {
                            return item;
                        }
                        else
                        {
                            if (record.PhotoList.Count == 0)
                            {
                                return item;
                            }

                        }
                    }
                    else
                    {
                        // The Field enum name selects the MDOData property with the same name. For
                        // example, a Field of Text1 is missing when record.Text1 is null. An empty
                        // string counts as filled, and a field with no matching property never
                        // fails the check.
                        string fieldName = item.Property.Field.ToString();

                        foreach (var tp in typeof(MDOData).GetRuntimeProperties())
                        {
                            if (tp.Name == fieldName)
                            {
                                if (tp.GetValue(record) == null)
                                {
                                    return item;
                                }
                            }

                        }
                    }

                }
            }


            return null;

        }


    }
}
