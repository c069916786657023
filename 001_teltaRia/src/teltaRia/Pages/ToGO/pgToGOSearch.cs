/*
 * A search page over a map-pin collection supplied by the caller. When the user submits a query,
 * it lists the pins whose upper-cased title contains the upper-cased query. Tapping a row stores
 * that pin in Application.Current.Properties under "2GOP" and pops the page. The constructor keeps
 * the collection reference and builds the UI once. Event handlers are attached in OnAppearing and
 * detached in OnDisappearing, so they are live only while the page is shown. A tinted overlay with
 * an activity indicator covers the list during each refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.UI;
using teltaRia.Core.Data;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using SlideOverKit;
using TK.CustomMap;
using Xamarin.Forms;

namespace teltaRia.Pages.ToGO
{
	public class pgToGOSearch : MenuContainerPage, mobileNSCoreLib.Paging.INSPage
	{

		#region Respresso Code Behind

		/// <summary>
		/// The collection is stored as given, so every search reads whatever it holds at that
		/// moment.
		/// </summary>
		public pgToGOSearch(ObservableCollection<TKCustomMapPin> items)
		{
			itmList = items;
			ConstructUI();
		}

		private void ConstructUI()
		{
			AppVALVIVIO.odService.AddSystemLog(enumLogType.Open, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST, null, null);

			Title = AppLocalization.LBL_SEARCH;

			indicator = new ActivityIndicator
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				IsVisible = false
			};

			searchBar = new SearchBar
			{
				Placeholder = AppLocalization.LBL_SEARCHTOTEXT,
				IsVisible = true,
				SearchCommand = new Command(() =>
				{
					RefreshItems();
				})
			};

			if (Device.RuntimePlatform == Device.Android)
			{
				searchBar.HeightRequest = 40;
			}

			// RecycleElement reuses cells, so ToGOSearchItemTemplate has to get all its content
			// from bindings; every row is a fixed 66 units high.
			lstCustomer = new ListView(ListViewCachingStrategy.RecycleElement)
			{
				ItemTemplate = new DataTemplate(typeof(ToGOSearchItemTemplate)),
				HasUnevenRows = false,
				RowHeight = 66,
			};

			StackLayout content = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Children = { searchBar, lstCustomer }
			};

			stackind = new StackLayout
			{
				IsVisible = false,
				BackgroundColor = Color.FromRgba(0, 0, 0, 10),
				Children = {
					indicator,
				}
			};

			AbsoluteLayout absoluteLayout = new AbsoluteLayout();

			// With AbsoluteLayoutFlags.All the rectangle is proportional, so (1,1,1,1) fills the
			// whole layout. The overlay is added second, so it is drawn above the content.
			absoluteLayout.Children.Add(content, new Rectangle(1, 1, 1, 1), AbsoluteLayoutFlags.All);
			absoluteLayout.Children.Add(stackind, new Rectangle(1, 1, 1, 1), AbsoluteLayoutFlags.All);

			RelativeLayout relativeLayout = new RelativeLayout();

			// These constraints make the absolute layout take the parent's position and full size.
			relativeLayout.Children.Add(
			absoluteLayout,
			Constraint.RelativeToParent((parent) =>
			{
				return parent.X;//to take parent view full size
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
				return parent.Height;//to take parent view full size
			})
		);

			Content = relativeLayout;
		}

		#endregion Respresso Code Behind

		#region ObservableCollection data

		private ObservableCollection<TKCustomMapPin> searchedItems = new ObservableCollection<TKCustomMapPin>();

		#endregion ObservableCollection data

		#region Private Intf.

		private SearchBar searchBar;
		private ListView lstCustomer;
		private StackLayout stackind;
		private ActivityIndicator indicator;
		private ObservableCollection<TKCustomMapPin> itmList;

		#endregion

		#region Methods

		#region Items Settings

		/// <summary>
		/// Populates the list asynchronous.
		/// </summary>
		/// <returns>The list asynchronous.</returns>
		private async Task PopulateListAsync()
		{
			// Awaiting the short delay frees the UI thread so the overlay can render before
			// filtering. ConfigureAwait(false) lets the rest continue off the captured context.
			await Task.Delay(TimeSpan.FromMilliseconds(10)).ConfigureAwait(false);

			searchedItems.Clear();

			// Queries of one character leave searchedItems empty. Only the titles are upper-cased
			// here; the query is compared as typed.
			if (!string.IsNullOrEmpty(searchBar.Text) && searchBar.Text.Length > 1)
			{
				foreach (TKCustomMapPin i in itmList)
				{
					if (i.Title.ToUpper().Contains(searchBar.Text))
					{
						searchedItems.Add(i);
					}
				}
			}
		}

		private async void RefreshItems()
		{
			// With an empty query nothing happens and the list keeps whatever it showed before.
			if (!string.IsNullOrEmpty(searchBar.Text))
			{
				lstCustomer.ItemsSource = null;

				stackind.IsVisible = true;
				indicator.IsRunning = true;
				try
				{
					await PopulateListAsync();

					// Both sides are upper-cased, so the query "abc" matches the title "ABC
					// Market". A one-character query is accepted here.
					List<TKCustomMapPin> lst = itmList.Where(x => x.Title.ToUpper().Contains(searchBar.Text.ToUpper())).ToList();
					lstCustomer.ItemsSource = lst;
				}
				catch (Exception ex)
				{
					// A failure is reported to the user and logged, and execution then falls
					// through to hide the overlay.
					OnNotify(new NSNotify()
					{
						Type = enumNotifyType.Error,
						Data = AppLocalization.LBL_ERRWHLPOP + " - " + ex.Message
					});

					AppVALVIVIO.odService.AddSystemLog(enumLogType.Error, ODataService.enumMNo.Startup, null, AppLocalization.LBL_CUSTOMERLIST + "=>" + AppLocalization.LBL_ERRWHLPOP, null, null);
				}

				// Reached after success and after a caught failure alike, so the overlay never
				// stays up.
				stackind.IsVisible = false;
				indicator.IsRunning = false;
			}
		}

		#endregion Items Settings

		#region Form Events

		private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Reacts only when the text changes from non-empty to empty. All other edits wait for
			// a submit.
			if (e.NewTextValue == string.Empty && e.OldTextValue != string.Empty)
			{
				RefreshItems();
			}
		}

		private async void LstCustomer_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			if (lstCustomer.SelectedItem != null)
			{
				// The as-cast stores null if the selected item is not a TKCustomMapPin.
				Application.Current.Properties["2GOP"] = (lstCustomer.SelectedItem as TKCustomMapPin);
				await Navigation.PopAsync();
			}
		}

		#endregion Form Events

		#endregion Methods

		#region Page Events

		protected override void OnAppearing()
		{
			base.OnAppearing();

			if (AppVALVIVIO.CheckSyncIsNeeded())
			{
				OnNotify(new NSNotify { Type = enumNotifyType.Information, Data = AppLocalization.WARN_UPDATEDATA });
			}

			// Subscribing here and unsubscribing in OnDisappearing keeps exactly one subscription
			// per appearance.
			searchBar.TextChanged += SearchBar_TextChanged;
			lstCustomer.ItemSelected += LstCustomer_ItemSelected;

			if (searchBar.IsVisible)
			{
				searchBar.Focus();
			}

			// Re-runs the current query each time the page appears.
			RefreshItems();

			GC.Collect(GC.MaxGeneration);
		}



		protected override void OnDisappearing()
		{
			searchBar.TextChanged -= SearchBar_TextChanged;
			lstCustomer.ItemSelected -= LstCustomer_ItemSelected;
			base.OnDisappearing();
		}

		#endregion Page Events

		private async void TbMap_Clicked(object sender, EventArgs e)
		{
			pgRouteMap pgRouteMap = new pgRouteMap(enumRouteListOpenMode.Sfa);
			await Navigation.PushAsync(pgRouteMap);
		}

		#region Interface Events

		/// <summary>
		/// Requires Application.Current to be an NSApplication; any other type makes the cast throw
		/// InvalidCastException.
		/// </summary>
		public void OnNotify(NSNotify nSNotify)
		{
			((NSApplication)Application.Current).OnNotify(nSNotify);
		}

		/// <summary>
		/// The page-interface refresh simply re-runs the current search.
		/// </summary>
		public void RefreshPage()
		{
			RefreshItems();
		}

		#endregion Interface Events

		#region Custom ViewCell

		/// <summary>
		/// Each row binds the pin's Image to a 32-wide image and its Title to a small dark-gray
		/// label.
		/// </summary>
		public class ToGOSearchItemTemplate : ViewCell
		{
			public ToGOSearchItemTemplate()
			{
				Label _stacki = new Label()
				{
					TextColor = Colors.DarkGray,
					FontSize = FontSizeHelper.GetFontSize(NSFontSize.Small),
				};

				Image _stack = new Image()
				{
					WidthRequest = 32
				};
				_stack.SetBinding(Image.SourceProperty, "Image");
				_stacki.SetBinding(Label.TextProperty, "Title");

				StackLayout _stackeli = new StackLayout
				{
					Padding = new Thickness(0, 0, 0, 0),
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Center,
					Spacing = 2,
					Children =
					{
						_stack,
						_stacki
					}
				};

				StackLayout _stacke = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Padding = new Thickness(6, 6, 6, 6),
					BackgroundColor = Color.Transparent,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.Center,
					Spacing = 12,
					Children =
					{
						_stackeli,
					}

				};

				View = _stacke;
			}

			private void OnNotifyTap(object sender, EventArgs args)
			{
			}
		}

		#endregion Custom ViewCell
	}
}
