/*
 * A list cell that shows one route stop, built once in code and filled through bindings to
 * properties of the bound item. When a new item is bound, it derives that item's strip colour,
 * badge texts, badge visibility and notification flag once, and marks the item so this is not
 * repeated. When the "ROUTENOTIFI" application setting is true, OnAppearing hooks a tap on the
 * notification icon and OnDisappearing unhooks it. A tap lists the item's available notifications
 * in an action sheet.
 */
using System;
using Xamarin.Forms;
using teltaRia.Resx;
using Acr.UserDialogs;
using System.Collections.Generic;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.UI;
namespace teltaRia.Templates.ListTemplates
{
    /// <summary>
    /// Bindings are resolved by property name at runtime, so a misspelled name shows nothing
    /// instead of failing to compile.
    /// </summary>
    public class RouteListServiceItemTemplate : ViewCell
    {
		/// <summary>
		/// Created lazily in OnAppearing and kept in a field so OnDisappearing can detach the same
		/// instance.
		/// </summary>
		TapGestureRecognizer tapGestureRecognizer;
		/// <summary>
		/// Kept as a field because its tap handling is attached and detached outside the
		/// constructor.
		/// </summary>
		Image imgnotify;


        public RouteListServiceItemTemplate()
        {
			Label lblExtraInfo = new Label
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				TextColor = Colors.DarkGray,
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)
			};
			Label lblTitle = new Label
			{
				TextColor = Colors.DarkGray,
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)
			};
			Label lblAddress = new Label
			{
				TextColor = Colors.DarkGray,
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)
			};
			Label lblDistance = new Label
			{
				TextColor = Colors.LightGray,
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
                FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			// Narrow coloured strip on the left edge; its colour comes from BoxColor, which
			// OnBindingContextChanged sets from the visit state.
			BoxView boxStatus = new BoxView
			{
				WidthRequest = 6,
				HeightRequest = 122,
				VerticalOptions = LayoutOptions.FillAndExpand
			};
			Label lblServiceGroup = new Label
			{
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium),
				BackgroundColor = Color.FromHex("#0097A7"),
				FontAttributes = FontAttributes.Bold,
				TextColor = Color.White
			};
			Label lblServiceType = new Label
			{
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
				BackgroundColor = Color.Gray,
				TextColor = Color.White
			};
			Label lblServiceSubType = new Label
			{
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
				BackgroundColor = Color.Gray,
				TextColor = Color.White
			};
			Label lblPlannedStart = new Label
			{
				HorizontalOptions = LayoutOptions.Center,
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)
			};
			Label lblPlannedEnd = new Label
			{
				HorizontalOptions = LayoutOptions.Center,
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)
			};
			Label lblExtraDetail = new Label
			{
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)
			};
			Label lblCollection = new Label
			{
				BackgroundColor = Color.FromHex("#FB8C00"),
				TextColor = Color.White,
                FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small)
			};

			Label lblState = new Label
			{
				MinimumWidthRequest = 30,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.End,
				TextColor = Color.White,
				FontAttributes = FontAttributes.Bold,
				FontSize = FontSizeHelper.GetFontSize(NSFontSize.Medium)
			};

			BoxView boxStartLine = new BoxView
			{
				HeightRequest = 2,
				HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.GreenYellow
			};
			BoxView boxEndLine = new BoxView
			{
				HeightRequest = 2,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				BackgroundColor = Color.Tomato
			};

			// Each Has* flag and its matching E* text are filled by OnBindingContextChanged, not
			// by the constructor.
			lblState.SetBinding(Label.TextProperty, "StateDescription");
			lblState.SetBinding(VisualElement.BackgroundColorProperty, "StateColor");
			lblTitle.SetBinding(Label.TextProperty, "Title");
			lblAddress.SetBinding(Label.TextProperty, "FullAddress");
			lblExtraDetail.SetBinding(Label.TextProperty, "A3");
			lblTitle.SetBinding(Label.FontAttributesProperty, "TitleFontAttribute");
			lblExtraInfo.SetBinding(Label.TextProperty, "A5");
			lblDistance.SetBinding(Label.TextProperty, "FormattedDistance");
			boxStatus.SetBinding(BoxView.ColorProperty, "BoxColor");
			// Visibility flags pair with the labels by position, not by name: lblServiceGroup uses
			// HasSalesOrder, lblServiceType uses HasSalesInvoice and lblServiceSubType uses
			// HasReturn.
			lblServiceGroup.SetBinding(VisualElement.IsVisibleProperty, "HasSalesOrder");
			lblServiceType.SetBinding(VisualElement.IsVisibleProperty, "HasSalesInvoice");
			lblServiceSubType.SetBinding(VisualElement.IsVisibleProperty, "HasReturn");
			lblPlannedStart.SetBinding(Label.TextProperty, "PlannedVisitTime");
			lblPlannedEnd.SetBinding(Label.TextProperty, "PlannedEndTime");
			lblCollection.SetBinding(Label.TextProperty, "ECollection");
			lblCollection.SetBinding(VisualElement.IsVisibleProperty, "HasCollection");
			lblServiceGroup.SetBinding(Label.TextProperty, "ESalesOrder");
			lblServiceType.SetBinding(Label.TextProperty, "EInvoice");
			lblServiceSubType.SetBinding(Label.TextProperty, "EReturn");

			Image imgPin = new Image
			{
				WidthRequest = 16,
                HeightRequest = 16,
				Source = ImageSource.FromFile("ic_lpin")
			};

			// Shown only while HasNotify is true; it becomes tappable only after OnAppearing
			// attaches the recognizer.
			imgnotify = new Image
			{
				WidthRequest = 32,
				HeightRequest = 32
			};


			imgnotify.SetBinding(Image.SourceProperty, "NotifyIcon");
			imgnotify.SetBinding(VisualElement.IsVisibleProperty, "HasNotify");

			imgPin.SetBinding(Image.SourceProperty, "PinImg");

			// Three rows: collection badge, extra info and state, then title and address; service
			// badges with pin and distance, then the notify icon; extra detail, then planned start
			// and end, each over a coloured line.
			StackLayout stackLayoutView = new StackLayout
			{
				Padding = new Thickness(0, 0, 0, 0),
				Orientation = StackOrientation.Vertical,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Spacing = 2,

				Children = {
					new StackLayout {
						Orientation  = StackOrientation.Vertical,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(0, 0, 0, 0),
						Spacing = 0,
						Children = {
							new StackLayout {
								Orientation = StackOrientation.Horizontal,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								Padding = new Thickness(0, 0, 6, 0),
								Children = {
									lblCollection,
									lblExtraInfo,
									lblState
								}
							},
							lblTitle,
							lblAddress
						}
					},
					new StackLayout {
						Orientation  = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(0, 0, 6, 0),
						Children = {
							new StackLayout {
								Orientation = StackOrientation.Horizontal,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								Children ={
									lblServiceGroup,
									lblServiceType,
									lblServiceSubType,
									new StackLayout {
										Orientation = StackOrientation.Horizontal,
										HorizontalOptions = LayoutOptions.FillAndExpand,
										Children = {
											imgPin,
											lblDistance
										}
									}
								}
							},
							imgnotify
						}
					},
					new StackLayout
					{
						Orientation = StackOrientation.Horizontal,
						HorizontalOptions = LayoutOptions.FillAndExpand,
						Padding = new Thickness(0, 6, 6, 0),
						Children = {
							new StackLayout {
								Orientation  = StackOrientation.Horizontal,
								HorizontalOptions = LayoutOptions.FillAndExpand,
								Padding = new Thickness(0, 0, 0, 0),
								Spacing = 0,
								Children = {
									lblExtraDetail
								}
							},
							new StackLayout {
								  Orientation = StackOrientation.Vertical,
								  HorizontalOptions = LayoutOptions.End,
								  Padding = new Thickness(0, 0, 0, 0),
								  Spacing = 0,
								  Children = {
									  lblPlannedStart,
									  boxStartLine
								  }
							},
							new StackLayout {
								Orientation = StackOrientation.Vertical,
								HorizontalOptions = LayoutOptions.End,
								Padding = new Thickness(0, 0, 0, 0),
								Spacing = 0,
								Children = {
									lblPlannedEnd,
									boxEndLine
								}
							}
						}
					}
				}
			};

			// Outer row: status strip at the left, content to its right, 12 units apart.
			StackLayout stackLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Padding = new Thickness(0, 0, 0, 0),
				BackgroundColor = Color.Transparent,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				Spacing = 12,
				Children = {
					boxStatus,
					stackLayoutView
				}
			};

			// Replaces the Transparent default with the item's BackGroundColor once a context is
			// bound.
			stackLayout.SetBinding(VisualElement.BackgroundColorProperty, "BackGroundColor");

            View = stackLayout;

        }

		void OnNotifyTap(object sender, EventArgs args)
		{

		}

		/// <summary>
		/// Looks up notifications for the bound item's OId in the route-list area. If the list is
		/// empty, nothing is shown. Otherwise each notification becomes one sheet entry whose
		/// action does nothing, so the sheet only lists them.
		/// </summary>
		void OnNotificationIconTapped(object s, EventArgs e)
		{
			List<NSFieldNotification> nfd = FieldNotificationHelper.GetAvailableNotification((this.BindingContext as npRouteListItem).OId, enumFieldNotificationArea.OnRouteList);
			if (nfd.Count > 0)
			{
				ActionSheetConfig asc = new ActionSheetConfig();
				asc.SetTitle(null);
				asc.SetCancel(AppLocalization.BTN_CANCEL.ToUpper(), null);
				foreach (var nt in nfd)
				{
					// A null description is shown as fixed placeholder text, so every notification
					// still gets an entry.
					asc.Add(nt.Description != null ? nt.Description : "NO DESCRIPTION DEFINED", () => { });
				}
				UserDialogs.Instance.ActionSheet(asc);
			}
		}

		/// <summary>
		/// Acts only when the "ROUTENOTIFI" property converts to true. Removing the handler before
		/// adding it leaves one subscription on the recognizer even if this runs twice without a
		/// disappear in between.
		/// </summary>
		protected override void OnAppearing()
		{
			if (Convert.ToBoolean(Application.Current.Properties["ROUTENOTIFI"]))
			{
				if (tapGestureRecognizer == null)
				{
					tapGestureRecognizer = new TapGestureRecognizer();
				}
				tapGestureRecognizer.Tapped -= OnNotificationIconTapped;
				tapGestureRecognizer.Tapped += OnNotificationIconTapped;
				imgnotify.GestureRecognizers.Add(tapGestureRecognizer);
			}
			base.OnAppearing();
		}

		/// <summary>
		/// Mirrors OnAppearing. It expects the setting to read the same as it did then, because the
		/// recognizer is only created there.
		/// </summary>
		protected override void OnDisappearing()
		{
			if (Convert.ToBoolean(Application.Current.Properties["ROUTENOTIFI"]))
			{
				tapGestureRecognizer.Tapped -= OnNotificationIconTapped;
				imgnotify.GestureRecognizers.Remove(tapGestureRecognizer);
			}
			base.OnDisappearing();
		}

		/// <summary>
		/// Runs each time the cell gets a new item. The IsBalanceCalculated flag lives on the item,
		/// so each item instance is derived only once, and its results persist when it is bound
		/// again.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			npRouteListItem item = this.BindingContext as npRouteListItem;
			if (item != null && !item.IsBalanceCalculated)
			{
				item.IsBalanceCalculated = true;
				// A visited item gets green-yellow, which takes precedence. An uncompleted visit
				// gets yellow. If neither is true, BoxColor keeps whatever value the item already
				// had.
				if (item.IsVisited)
				{ 
					item.BoxColor = Color.GreenYellow;
				}
				else
				if (item.UnCompletedVisit)
				{
					item.BoxColor = Color.FromHex("#FFD600");
				}
				// The group badge is always shown. Its text is padded with one space on each side,
				// so a ServiceGroup of "AB" becomes " AB ".
				item.HasSalesOrder = true;
				item.ESalesOrder = " " + item.ServiceGroup + " ";

				// A null or empty ServiceType leaves HasSalesInvoice and EInvoice as the item
				// already had them. The same holds for ServiceSubType and A4 below.
				if (!string.IsNullOrEmpty(item.ServiceType))
				{
					item.HasSalesInvoice = true;
					item.EInvoice = " " + item.ServiceType + " ";
				}

				if (!string.IsNullOrEmpty(item.ServiceSubType))
				{
                    item.HasReturn = true;
                    item.EReturn = " " + item.ServiceSubType + " ";
				}

				if (!string.IsNullOrEmpty(item.A4))
				{
					item.HasCollection = true;
					item.ECollection = " " + item.A4 + " ";
				}

				// Notifications are counted only here, once per item. The icon's visibility
				// reflects that moment, not later changes.
				if (Convert.ToBoolean(Application.Current.Properties["ROUTENOTIFI"]))
				{
					List<NSFieldNotification> nfd = FieldNotificationHelper.GetAvailableNotification(item.OId, enumFieldNotificationArea.OnRouteList);
					item.HasNotify = nfd.Count > 0;
					// Only the count is needed, so the list is cleared and released right away.
					nfd.Clear();
					nfd = null;
				}
			}
			// Called after the item's properties are updated, so the base class handles the
			// context with the derived values already set.
			base.OnBindingContextChanged();
		}
	}
}
