/*
 * A view that shows a two-column grid of colored report tiles for one map pin. The pin's Type
 * decides whether the POI or the staff report list is fetched from the REST service manager.
 * Tapping a tile of the XtraReport type pushes a pgHtmlReportView for that report and the pin's
 * Id. The constructor stores the pin and builds the UI, which subscribes the tap handler and loads
 * the tiles at once. Loading goes through RefreshItems, which turns any failure from
 * PopulateListAsync into a notification and an error log entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DLToolkit.Forms.Controls;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Pages.Reports;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages.ToGO
{
    public class pgtoGoReports : ContentView
    {

		#region Private Intf.

		private FlowListView lstReports;
		/// <summary>
		/// One list instance is cleared and refilled on each load, then assigned as the grid's
		/// FlowItemsSource.
		/// </summary>
		private List<nReportListItem> items = new List<nReportListItem>();
		private NSToGoMapPin _pin;

		#endregion Private Intf.

		#region Constructors

		public pgtoGoReports(NSToGoMapPin pin)
		{
			_pin = pin;
			ConstructUI();
		}

		public void ConstructUI()
		{
			AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Reports, null, AppLocalization.LBL_REPORTS, null, null);

			// Two tiles per row, each row 100 units high, with no separators.
			lstReports = new FlowListView()
			{
				FlowColumnCount = 2,
				SeparatorVisibility = SeparatorVisibility.None,
				HasUnevenRows = false,
				FlowColumnTemplate = new DataTemplate(typeof(ReportListItemTemplate)),
				IsGroupingEnabled = false,
				RowHeight = 100
			};

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { lstReports }
            };

            // Subscribed once, when the UI is built.
            lstReports.FlowItemTapped += LstReports_ItemSelected;

			RefreshItems();
		}

		#endregion Constructors

		#region nReportListItem Class

		/// <summary>
		/// Row model for one tile: RType decides what a tap does, and Color is bound to the tile
		/// background.
		/// </summary>
		public class nReportListItem
		{
			public String OId { get; set; }
			public String Title { get; set; }

			public enumMobileReportType RType { get; set; }

			public ImageSource ImgSrc { get; set; }
			public String Script { get; set; }

			public Color Color { get; set; }
		}

		#endregion nReportListItem Class

		#region Custom Classes

		public static class RColors
		{
			static readonly Random random;
			static readonly string[] colors;

			static RColors()
			{
				random = new Random();
				// Splitting on both comma and space with RemoveEmptyEntries means the ", "
				// separators yield no empty entries, so each element is one "#RRGGBB" string.
				colors = (
					"#D32F2F, #B71C1C, #C2185B, #880E4F, #7B1FA2, #4A148C, #512DA8, #311B92, #303F9F, #1A237E, #1976D2, #0D47A1, #0288D1, #01579B, #0097A7, #006064, #00796B, #004D40, #388E3C, #1B5E20, #689F38, #33691E, #AFB42B, #827717, #FBC02D, #F57F17, #FFA000, #FF6F00, #F57C00, #E65100, #E64A19, #BF360C, #5D4037, #3E2723, #616161, #212121, #455A64, #263238"
						.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries));
			}

			/// <summary>
			/// Each read picks independently, so consecutive reads can return the same color.
			/// </summary>
			public static Color RandomColor => Color.FromHex(colors[random.Next(colors.Length)]);
		}

		public class ReportListItemTemplate : FlowViewCell
		{
			public ReportListItemTemplate()
			{
				Label titleLabel = new Label
				{
					TextColor = Color.White,
					HorizontalOptions = LayoutOptions.CenterAndExpand,
					VerticalOptions = LayoutOptions.CenterAndExpand,
					FontSize = 16,
					FontAttributes = FontAttributes.Bold,
				};
				// The tile binds only Title and Color from nReportListItem.
				titleLabel.SetBinding(Label.TextProperty, "Title");

				StackLayout colorStack = new StackLayout
				{
					Padding = new Thickness(10, 0, 0 ,0),
					Spacing = 16,
					Orientation = StackOrientation.Vertical,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Children =
					{
						titleLabel,
						new StackLayout
						{
							VerticalOptions = LayoutOptions.End,
							HorizontalOptions = LayoutOptions.End,
							Padding = new Thickness(0, 0, 4, 4),
						}
					}
				};
				colorStack.SetBinding(VisualElement.BackgroundColorProperty, "Color");

				Content = new StackLayout
				{
					BackgroundColor = Color.Transparent,
					Padding = new Thickness(6, 6, 6, 6),
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Fill,
					Children =
					{
						colorStack
					}
				};
			}
		}

		#endregion Custom Classes

		#region Methods

		/// <summary>
		/// Populates the list asynchronous.
		/// </summary>
		/// <returns>The list asynchronous.</returns>
		private async Task PopulateListAsync()
		{
			// After this await the method may run off the UI thread; RefreshItems assigns the
			// filled list to the grid afterwards.
			await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

			items.Clear();

			try
			{
				List<NSMobileReport> reports = null;
				// Type 1 fetches the POI reports and Type 2 fetches the staff reports.
				if (_pin.Type == 1)
				{
					reports = AppVALVIVIO.restServiceManager.GetToGoPoiReports();
				}
				else if (_pin.Type == 2)
				{
					reports = AppVALVIVIO.restServiceManager.GetToGoStaffReports();
				}

				var counter = 0;
				var colors = new[] { "4FC3F7", "66BB6A", "FBC02D", "448AFF", "90A4AE", "FF5722", "9575CD", "C2185B", "43A047", "FF6D00" };
				foreach (NSMobileReport _i in reports)
				{
					// Colors cycle through the ten entries: the 11th report (counter 10) wraps to
					// colors[0], the 12th gets colors[1], and so on.
					if (counter > colors.Length - 1)
						counter = 0;

					nReportListItem _item = new nReportListItem
					{
						OId = _i.Oid,
						Title = _i.Title,
						Script = _i.Script,
						ImgSrc = ImageSource.FromStream(() =>
						{
							// The stream is built lazily when the image loads, from an avatar made
							// from the first two characters of the title.
							return new MemoryStream(DependencyService.Get<teltaRia.Core.Utils.IAvatarCreator>().CreateAvatar(_i.Title.Substring(0, 2)));
						}),
					};

					// The numeric report type maps 0 to List, 1 to HtmlScript and 2 to XtraReport.
					if (_i.Type == 0)
					{
						_item.RType = enumMobileReportType.List;

					}
					else if (_i.Type == 1)
					{
						_item.RType = enumMobileReportType.HtmlScript;
					}
					else if (_i.Type == 2)
					{
						_item.RType = enumMobileReportType.XtraReport;
					}

					_item.Color = Color.FromHex(colors[counter]);

					items.Add(_item);
					counter++;
				}
			}
			catch
			{
				// The rethrow keeps the original stack; RefreshItems catches the exception and
				// reports it.
				throw;
			}
		}

		/// <summary>
		/// Refreshs the items.
		/// </summary>
		public async void RefreshItems()
		{
			try
			{

				await PopulateListAsync();
				// Assigns the same list instance that PopulateListAsync just refilled.
				lstReports.FlowItemsSource = items;
			}
			catch (Exception ex)
			{

				OnNotify(new NSNotify()
				{
					Type = enumNotifyType.Error,
					Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
				});

				AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Reports, null, AppLocalization.LBL_REPORTS + "->RefreshItems() =>" + ex.Message, null, null);
			}
		}

		private void LstReports_ItemSelected(object sender, ItemTappedEventArgs e)
		{
			// Only XtraReport tiles navigate; List and HtmlScript tiles do nothing on tap here.
			if (e.Item != null && (e.Item as nReportListItem).RType == enumMobileReportType.XtraReport)
			{
				Navigation.PushAsync(new pgHtmlReportView((e.Item as nReportListItem).OId, (e.Item as nReportListItem).Title, _pin.Id));
			}

			// Clears the selection after every tap, whether or not the tap navigated.
			lstReports.SelectedItem = null;
		}

		#region Interface Execs

		/// <summary>
		/// Forwards to the application-level handler, which requires Application.Current to be an
		/// NSApplication.
		/// </summary>
		public void OnNotify(NSNotify data)
		{
			((NSApplication)Application.Current).OnNotify(data);
		}

		public void RefreshPage()
		{
		}

		#endregion Interface Execs

		#endregion Methods
	}
}
