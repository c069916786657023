/*
 * Shows a chat-style comment thread for the work order stored under "WST" in the app Properties,
 * with an entry box for new messages. ConstructUI reads the work order, builds a ListView above a
 * framed Entry, and binds the list to the "List" property of a WorkOrderCommentModel keyed by that
 * work order's OID. It then starts loading with RefreshItems. Sending a message posts it to the
 * REST service and also appends it to the model locally, so it appears without waiting for a
 * reload.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Actors;
using mobileNSCoreLib.Constants;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using mobileNSCoreLib.UI;
using mobileNSCoreLib.UI.KeyboardAwareController;
using teltaRia.Core;
using teltaRia.Core.Objects;
using System;
using Xamarin.Forms;

namespace teltaRia.Pages.Popups
{
    public class ppWorkOrderComments : NSPage
    {
        ListView lst;
        WorkOrderCommentModel commentModel;
        NSWorkOrder wo;
        public override void ConstructUI()
        {
            wo = AppVALVIVIO.Current.Properties["WST"] as NSWorkOrder;
            Title = "Comments";
            // RecycleElement reuses cells as the user scrolls, and HasUnevenRows lets each comment
            // bubble take the height its text needs.
            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                SeparatorVisibility = SeparatorVisibility.None,
            };
            lst.ItemTemplate = new DataTemplate(typeof(ChatConvTemplate));
            lst.BackgroundColor = Color.FromHex("#E8EAF6");
            lst.HasUnevenRows = true;

            var edtmsg = new Entry()
            {
                Placeholder = "Mesaj yazın.",
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 90
            };


            // Fires when the user confirms the entry text.
            edtmsg.Completed += (s, e) =>
            {
                // The same timestamp goes into both the posted comment and the local item, so the
                // two copies carry the same ActualDate.
                var dtTest = DateTime.Now;

                AppVALVIVIO.restServiceManager.PostWorkOrderComment(new raWorkOrderComment()
                {
                    ActualDate = dtTest,
                    Comment = edtmsg.Text,
                    OID = wo.OID
                });

                // The local item is marked IsMe and has no OID. The template's BackgroundColor and
                // HO bindings read from this item.
                commentModel.AddItemScraping(new NSWorkOrderCommentDataItem()
                {
                    ActualDate = dtTest,
                    Comment = edtmsg.Text,
                    IsMe = true,
                    OID = null
                });
                // Clearing the text only after both calls ensures each call has already copied the
                // message.
                edtmsg.Text = null;
            };

            var grdFRM = new Grid()
            {
                Padding = new Thickness(0, 0, 0, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                   new StackLayout(){
                       BackgroundColor=Color.Transparent,
                       VerticalOptions=LayoutOptions.Fill,
                       HorizontalOptions=LayoutOptions.Fill,
                       Children= {
                           lst,
                        new Frame(){
                        HasShadow = true,
                            BackgroundColor=Color.White, VerticalOptions=LayoutOptions.Center, HorizontalOptions=LayoutOptions.Fill, Padding=new Thickness(0,0,0,0), Margin=new Thickness(10,5,10,5), Content=edtmsg
            }
            }
            }}
        };

            Content = grdFRM;
            // The model is created after the layout, and the ItemsSource binding on the next lines
            // resolves against it through BindingContext.
            commentModel = new WorkOrderCommentModel(wo.OID);
            BindingContext = commentModel;

            lst.SetBinding(ListView.ItemsSourceProperty, "List");
            RefreshItems();

            base.ConstructUI();
        }

        public void RefreshItems()
        {
            // The null-conditional covers a call made before ConstructUI has created the model.
            commentModel?.StartScraping();
        }

        /// <summary>
        /// Lays out each comment with its text and formatted time side by side in a shadowed frame.
        /// The frame's colour and horizontal alignment come from the item's BackgroundColor and HO
        /// properties, so different messages can be styled and aligned differently.
        /// </summary>
        public class ChatConvTemplate : ViewCell
        {
            public ChatConvTemplate()
            {
                var lblComment = new Label { HorizontalOptions = LayoutOptions.Fill };
                
                lblComment.SetBinding(Label.TextProperty, NSDataItem<NSWorkOrderCommentDataItem>.BIND(s => s.Comment));

                var lblTime = new Label {  HorizontalOptions = LayoutOptions.FillAndExpand, FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small) };

                lblTime.SetBinding(Label.TextProperty, NSDataItem<NSWorkOrderCommentDataItem>.BIND(s => s.FormattedTime));

                var fraMain = new Frame()
                {
                    Padding = new Thickness(0),
                    HasShadow = true,
                    Content = new StackLayout() { Padding = new Thickness(10, 10, 10, 10), Orientation = StackOrientation.Horizontal, Children = { lblComment, lblTime } }
                };

                fraMain.SetBinding(Frame.BackgroundColorProperty, "BackgroundColor");
                fraMain.SetBinding(Frame.HorizontalOptionsProperty, "HO");

                View = new StackLayout() { Padding = new Thickness(10, 10, 10, 10), Children = { fraMain } };
            }
        }
    }
}
