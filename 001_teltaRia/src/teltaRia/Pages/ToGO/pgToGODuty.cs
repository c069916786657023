/*
 * Shows one to-go duty record as an editable form or, once someone has answered it, as a read-only
 * view with the answerer's avatar, answer, note and photos. The constructor stores the record and
 * ConstructUI builds the whole view tree once. The editor controls are kept in fields so that
 * ButtonClicked can read them back into the same record object. ButtonClicked then checks the
 * record, sends it through the REST service manager and closes the page. A map pin subclass with
 * extra display properties is declared alongside the page.
 */
using DLToolkit.Forms.Controls;
using Acr.UserDialogs;
using ImageCircle.Forms.Plugin.Abstractions;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using TK.CustomMap;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using nsStack = Xamarin.Forms.StackLayout;

namespace teltaRia.Pages.ToGO
{
    public class pgToGODuty : ContentPage, mobileNSCoreLib.Paging.INSPage
    {

        /// <summary>
        /// Held by reference, so the staff picker and ButtonClicked change the caller's object
        /// directly, even when a later check stops the save.
        /// </summary>
        private NSToGoDuty record = null;

        /// <summary>
        /// Kept as a field so that the tap command can read FlowLastTappedItem from it.
        /// </summary>
        private FlowListView lstPhotos = null;
        /// <summary>
        /// Filled only for an answered duty, and passed whole to ppImage along with the tapped
        /// photo.
        /// </summary>
        private ObservableCollection<MDODataPhoto> photos = new ObservableCollection<MDODataPhoto>();

        /// <summary>
        /// Editor controls built from the record in ConstructUI and read back in ButtonClicked.
        /// </summary>
        private Entry enDescription = null;
        private Switch tgMandatory = null;
        private Switch tgIsPhoto = null;
        private Entry enMinPhoto = null;

        /// <summary>
        /// Button used as a picker; its text is the chosen staff name, or "..." when the record has
        /// no staff OID.
        /// </summary>
        private Button pkUser = null;

        /// <summary>
        /// ConstructUI runs at once and reads many record members, so duty must not be null.
        /// </summary>
        public pgToGODuty(NSToGoDuty duty)
        {
            record = duty;
            ConstructUI();
        }

        /// <summary>
        /// Cell for one grid column; it binds the image to each item's Source property.
        /// </summary>
        public class PhotoTemplate : FlowViewCell
        {
            public PhotoTemplate()
            {
                // Fixed 128 by 128 size with AspectFill, so photos of any shape are cropped to
                // fill the square.
                Image cImage = new Image() { WidthRequest = 128, HeightRequest = 128, Aspect = Aspect.AspectFill }; // For image
                cImage.SetBinding(Image.SourceProperty, "Source");

                nsStack pnContainer = new nsStack()
                {
                    Padding = new Thickness(4, 2),
                    BackgroundColor = Color.White,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = { cImage }
                };

                Content = pnContainer;
            }
        }

        private void ConstructUI()
        {
            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Page : " + GetType().Name + ", Method : ConstructUI : Start");
            // Writes an Open entry to the system log each time the page is built.
            AppVALVIVIO.odService.AddSystemLog(teltaRia.Core.Data.enumLogType.Open, teltaRia.Core.Data.ODataService.enumMNo.Task, null, teltaRia.Resx.AppLocalization.LBL_AVAILABLETASKS);

            Title = teltaRia.Resx.AppLocalization.LBL_TASK;

            pkUser = new Button() { Style = Styles.ButtonEntryStyle2, Text = "..." };
            if (!string.IsNullOrEmpty(record.StaffOid))
            {
                pkUser.Text = record.StaffName;
            }
            // On each tap the staff list is fetched again for the record's target. Choosing a name
            // writes both name and OID to the record and the button, while cancelling changes
            // neither.
            pkUser.Command = new Command(async () =>
            {
                List<NSCodeNameObject> _responsibleList = AppVALVIVIO.restServiceManager.GetToGoStaffPoiResponsibles(Convert.ToInt32(record.TargetID));
                ActionSheetConfig actiopnSheet = new ActionSheetConfig().SetTitle(null);
                actiopnSheet.SetCancel(Resx.AppLocalization.BTN_CANCEL.ToUpper());
                foreach (NSCodeNameObject _l in _responsibleList)
                {
                    // Each action captures its own _l, because a foreach variable is a new
                    // variable on every pass, so every option sets the entry it shows.
                    actiopnSheet.Add(_l.Name, new Action(() =>
                    {
                        pkUser.Text = _l.Name;
                        record.StaffName = _l.Name;
                        record.StaffOid = _l.OID;
                    }));
                }
                UserDialogs.Instance.ActionSheet(actiopnSheet);
            });

            enDescription = new Entry() { Text = record.Description };
            tgMandatory = new Switch() { IsToggled = record.IsMandatory };
            tgIsPhoto = new Switch() { IsToggled = record.IsPhoto };
            // The numeric keyboard is only an input hint; ButtonClicked still parses the text.
            enMinPhoto = new Entry() { Keyboard = Keyboard.Numeric };
            enMinPhoto.Text = record.MinPhotoCount.ToString();

            Label lbAnswer = new Label() { Text = record.Answer };
            Label lbNote = new Label() { Text = record.Note };

            // Placeholder avatar, replaced only when an answered duty returns a non-empty avatar
            // string.
            CircleImage cirImage = new CircleImage() { HeightRequest = 64, WidthRequest = 64, BorderColor = Color.White, FillColor = Color.Transparent, BorderThickness = 2, Source = ImageSource.FromFile("uperson.png") };

            // Three photos per row at a fixed row height of 160; the 240 height shows about one
            // and a half rows, and the rest scrolls inside the list.
            lstPhotos = new FlowListView()
            {
                FlowColumnTemplate = new DataTemplate(typeof(PhotoTemplate)),
                HeightRequest = 240,
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Fill,
                FlowColumnCount = 3,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = false,
                IsGroupingEnabled = false,
                RowHeight = 160,
                FlowItemTappedCommand = new Command(async () =>
                {
                    // A tap that leaves no last tapped item does nothing.
                    if (lstPhotos != null)
                    {
                        if (lstPhotos.FlowLastTappedItem != null)
                        {
                            // The false argument is passed to ppImage as it stands.
                            await Navigation.PushAsync(new ppImage(lstPhotos.FlowLastTappedItem as MDODataPhoto, photos, false));
                        }
                    }
                })
            };

            // A non-empty AnsweredByID marks the duty as answered: all four editors are disabled
            // here, and further down the save button is hidden and the answer and photo cards are
            // shown.
            if (!string.IsNullOrEmpty(record.AnsweredByID))
            {
                enMinPhoto.IsEnabled = false;
                enDescription.IsEnabled = false;
                tgIsPhoto.IsEnabled = false;
                tgMandatory.IsEnabled = false;

                //AVATAR
                string _avatarBase64 = AppVALVIVIO.restServiceManager.GetUserAvatar(new Guid(record.AnsweredByID));
                // new Guid throws on any text that is not in a GUID format, so AnsweredByID must
                // hold one. A null or empty avatar string keeps the placeholder.
                if (!string.IsNullOrEmpty(_avatarBase64))
                {
                    // The factory decodes the base64 text into a new stream each time the image
                    // source asks for one.
                    cirImage.Source = ImageSource.FromStream(() => { return new System.IO.MemoryStream(Convert.FromBase64String(_avatarBase64)); });
                }

                //PHOTOS
                if (record.Photos != null)
                {
                    // Each base64 string becomes one grid item: Photo keeps the raw text and
                    // Source decodes it when the image loads.
                    foreach (string _p in record.Photos)
                    {
                        photos.Add(new MDODataPhoto() { Photo = _p, Source = ImageSource.FromStream(() => { return new System.IO.MemoryStream(Convert.FromBase64String(_p)); }) });
                    }
                }
                // The items source is set only for an answered duty; otherwise the grid stays
                // empty and its card is hidden.
                lstPhotos.FlowItemsSource = photos;
            }

            // The first card is always visible. Its staff row appears only for target type 10, the
            // answer and photo cards only for an answered duty, and the save button only for an
            // unanswered one.
            ScrollView scrMain = new ScrollView() { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Colors.HavyLightGrey, Content =
                new nsStack() { Margin = new Thickness(8, 10, 8, 10), Children =
                {
                   new nsStack() { HorizontalOptions = LayoutOptions.FillAndExpand, Children =
                   {
                        new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, Content =
                        new nsStack() { Padding = new Thickness(8, 8), Orientation = StackOrientation.Vertical, BackgroundColor = Color.White, Children =
                            {
                                new nsStack() { Orientation  = StackOrientation.Vertical, Children  = { new Label() { Text = record.Description,
                                    FontSize = FontSizeHelper.GetFontSize(NSFontSize.Large)} } },
                                new nsStack() { Orientation = StackOrientation.Vertical, Children = {  new Label() { Text = Resx.AppLocalization.LBL_DESCRIPTION.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, enDescription } },
                                new nsStack() { IsVisible = record.TargetType == 10, Orientation = StackOrientation.Vertical, Children = {  new Label() { Text = "PERSONEL", TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, pkUser } },
                                new nsStack() { Orientation = StackOrientation.Vertical, Children = {  new Label() { Text = Resx.AppLocalization.LBL_ISMANDATORY.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold }, tgMandatory } },
                                new nsStack() { Orientation = StackOrientation.Vertical, Children = {  new Label() { Text = Resx.AppLocalization.LBL_ISPHOTO.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },tgIsPhoto } },
                                new nsStack() { Orientation = StackOrientation.Vertical, Children = {  new Label() { Text = Resx.AppLocalization.LBL_MINPHOTOCOUNT.ToUpper(), TextColor = Colors.MediumGrey, FontAttributes = FontAttributes.Bold },enMinPhoto } },
                            } } },
                        new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, IsVisible = !string.IsNullOrEmpty(record.AnsweredByID), Content =
                        new nsStack() { Padding = new Thickness(8, 8), Orientation = StackOrientation.Vertical, BackgroundColor = Color.White, Children =
                            {
                                new nsStack() { Orientation  = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { new nsStack() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.StartAndExpand, Children = { cirImage, new Label() { Text = record.AnsweredByName, TextColor = Colors.MediumGrey, HorizontalOptions = LayoutOptions.EndAndExpand} } }
                                } },
                                new nsStack() { Orientation  = StackOrientation.Vertical, Children  = { new Label() { Text = Resx.AppLocalization.LBL_ANSWER, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Standart), FontAttributes = FontAttributes.Bold}, lbAnswer } },
                                new nsStack() { Orientation  = StackOrientation.Vertical, Children  = { new Label() { Text = Resx.AppLocalization.LBL_NOTE, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Standart), FontAttributes = FontAttributes.Bold}, lbNote } },
                            } } },
                        new Frame() { BorderColor = Colors.OutLineColor, HasShadow = Styles.HasCardGroupShadow, IsVisible = !string.IsNullOrEmpty(record.AnsweredByID), Content =
                        new nsStack() { Padding = new Thickness(10, 8), Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Transparent, Children =
                            {
                                new Label() {Text = Resx.AppLocalization.LBL_PHOTOS, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Standart), FontAttributes = FontAttributes.Bold},
                                lstPhotos
                            } } },
                        new nsStack() { BackgroundColor = Color.Transparent, Padding = new Thickness(8, 8), IsVisible = string.IsNullOrEmpty(record.AnsweredByID), Children =
                        {
                            new Button() { Text = Resx.AppLocalization.BTN_SAVE.ToUpper(), Style = Styles.ButtonStyleThemeGreen, Command = new Command(() =>
                            {
                                // Save is reachable only while the duty is unanswered, because its
                                // container is hidden otherwise.
                                ButtonClicked();
                            }) },
                        } }
                   } }
                   }
            } };

            // The scroll view is sized to the full bounds of the relative layout.
            RelativeLayout rlMain = new RelativeLayout();
            rlMain.Children.Add(scrMain,
                Constraint.RelativeToParent((parent) => { return parent.X; }),
                Constraint.RelativeToParent((parent) => { return parent.Y; }),
                Constraint.RelativeToParent((parent) => { return parent.Width; }),
                Constraint.RelativeToParent((parent) => { return parent.Height; }));
            Content = rlMain;

            if (AppVALVIVIO.IsDebugMode)
                System.Diagnostics.Debug.WriteLine("Page : " + GetType().Name + ", Method : ConstructUI : End");
        }

        /// <summary>
        /// The staff check runs before anything is copied, so a missing staff leaves the record as
        /// it was. The description check runs after the copy, so the edited values stay on the
        /// record even when the save is stopped. An empty count box keeps the old MinPhotoCount,
        /// and non-numeric text makes Convert.ToInt32 throw a FormatException, which the catch
        /// reports.
        /// </summary>
        void ButtonClicked()
        {
            try
            {
                if(record.TargetType == 10 && string.IsNullOrEmpty(record.StaffOid))
                {
                    // The field name in the warning is the literal "PERSONEL", the same text as
                    // the staff row label.
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(teltaRia.Resx.AppLocalization.WARN_EMPTYRECORD,"PERSONEL") });
                    return;
                }
                record.Description = enDescription.Text;
                record.IsMandatory = tgMandatory.IsToggled;
                record.IsPhoto = tgIsPhoto.IsToggled;
                if (! string.IsNullOrEmpty(enMinPhoto.Text))
                {
                    record.MinPhotoCount = Convert.ToInt32(enMinPhoto.Text);
                }

                if (string.IsNullOrEmpty(record.Description))
                {
                    OnNotify(new NSNotify() { Type = enumNotifyType.Warning, Data = string.Format(teltaRia.Resx.AppLocalization.WARN_EMPTYRECORD, teltaRia.Resx.AppLocalization.LBL_DESCRIPTION) });
                    return;
                }

                // Any exception from the push is caught below and shown as an error, and the page
                // stays open. PopAsync is not awaited.
                AppVALVIVIO.restServiceManager.PushToGOMyDuty(record);
                Navigation.PopAsync();
            }
            catch(Exception ex)
            {
                // The error text is the localized message, a space and the exception message.
                OnNotify(new NSNotify() { Type = enumNotifyType.Error, Data = teltaRia.Resx.AppLocalization.MSG_ERRWHLSAVE + " " + ex.Message });
            }
        }

        /// <summary>
        /// Sends the notice on to the running application, which must be an NSApplication for the
        /// cast to yield a usable object.
        /// </summary>
        public void OnNotify(NSNotify data)
        {
            (Application.Current as NSApplication).OnNotify(data);
        }

        /// <summary>
        /// The body is empty, so the page is never rebuilt after construction.
        /// </summary>
        public void RefreshPage()
        {
        }
    }

    /// <summary>
    /// Adds an identifier, an integer type, a distance in metres and as text, an avatar as base64
    /// and as bytes, five CAT strings and a short title to a TK custom map pin.
    /// </summary>
    public class NSToGoMapPin : TKCustomMapPin
    {
        public string Id { get; set; }
        public int Type { get; set; }
        public double DistanceM { get; set; }
        public string DistanceStr { get; set; }
        public string AvatarBase64 { get; set; }
        public byte[] AvatarByte { get; set; }
        public string CAT1 { get; set; }
        public string CAT2 { get; set; }
        public string CAT3 { get; set; }
        public string CAT4 { get; set; }
        public string CAT5 { get; set; }
        public string ShortTitle { get; set; }
    }
}
