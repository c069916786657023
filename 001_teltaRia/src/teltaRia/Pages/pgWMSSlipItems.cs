/*
 * Fields for a Xamarin.Forms page that shows the product transactions of one product slip: search
 * and barcode bars, a busy indicator, a slide menu, a keypad popup, a sort order and a filter; the
 * constructor only calls ConstructUI.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Helpers;
using mobileNSCoreLib.Paging;
using teltaRia.Core.Objects;
using teltaRia.Pages.Popups;
using Newtonsoft.Json;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using SlideOverKit;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace teltaRia.Pages
{
    public partial class pgWMSSlipItems : MenuContainerPage, INSPage
    {
        /// <summary>
        /// The two icon file names, a light variant and a regular one, for the search toolbar item.
        /// </summary>
        const string ic_search_light = "ic_action_light_search.png";
        const string ic_search = "ic_action_search.png";


        NSProductSlip slip;
        ToolbarItem tbSearch;
        

        public SearchBar barcodeBar;
        public SearchBar searchBar;
        public StackLayout stackind;
        public ActivityIndicator indicator;


        /// <summary>
        /// Starts as an empty list, so it is never null before any items are added.
        /// </summary>
        private List<NSProductTransaction> itemList = new List<NSProductTransaction>();

        ListView lstItems;
        pgWMSSlipItemSlideMenu slideMenuView;

        /// <summary>
        /// Items sort by code until this field is changed.
        /// </summary>
        enumProductListSort sortType = enumProductListSort.byCode;

        public npProductFilter filterObject;

        public pgWMSSlipItems()
        {
            ConstructUI();
        }
        /// <summary>
        /// Both flags start false.
        /// </summary>
        bool _isitemsloading = false;
        bool _speedScroll = false;
        /// <summary>
        /// Created with the page, so it exists before any busy popup is shown.
        /// </summary>
        PopupPage popBusy = new PopupPage();

        ppKeypad keypad;
    }
}
