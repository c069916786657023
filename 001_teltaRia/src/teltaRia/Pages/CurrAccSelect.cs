using System;
using System.Collections.Generic;
using System.Linq;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    // Picks a main customer (a current account that is not itself a distributor's sub customer) and hands it back.
    public class CurrAccSelect : ContentPage
    {
        private ODataService _service;
        private Action<NSCurrAcc> _onSelected;
        private List<npIDName> _items;
        private ListView lst;
        private SearchBar searchBar;

        public CurrAccSelect(ODataService service, NSCurrAcc selected, int type, int currentOID, bool mainCustomersOnly, Action<NSCurrAcc> onSelected)
        {
            _service = service;
            _onSelected = onSelected;
            Title = AppLocalization.LBL_MAINCUSTOMER;

            // GetCurrAccList lists the main customers of the company; the record being edited cannot be its own main customer
            _items = _service.GetCurrAccList().Where(x => x.OID != currentOID).ToList();

            searchBar = new SearchBar { Placeholder = AppLocalization.LBL_SEARCHTOTEXT };
            searchBar.TextChanged += (sender, e) => { RefreshItems(); };

            lst = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    TextCell cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, "Name");
                    return cell;
                })
            };
            lst.ItemTapped += async (sender, e) =>
            {
                npIDName item = e.Item as npIDName;
                if (item == null)
                {
                    return;
                }
                _onSelected?.Invoke(_service.GetCurrAcc(item.OID));
                await Navigation.PopAsync();
            };

            RefreshItems();
            if (selected != null)
            {
                lst.SelectedItem = _items.Find(x => x.OID == selected.OID);
            }

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { searchBar, lst }
            };
        }

        private void RefreshItems()
        {
            string term = searchBar.Text;
            if (string.IsNullOrEmpty(term))
            {
                lst.ItemsSource = _items;
            }
            else
            {
                lst.ItemsSource = _items.Where(x => (x.Name ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0 || (x.Code ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            }
        }
    }
}
