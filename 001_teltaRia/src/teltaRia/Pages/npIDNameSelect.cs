using System;
using System.Collections.Generic;
using System.Linq;
using mobileNSCoreLib.Db;
using teltaRia.Core.Data;
using teltaRia.Core.Objects;
using teltaRia.Resx;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    // Picks one item of an additional field's item list (AddFieldItems) and hands it back.
    public class npIDNameSelect : ContentPage
    {
        private Action<npIDName> _onSelected;
        private List<npIDName> _items = new List<npIDName>();
        private ListView lst;
        private SearchBar searchBar;

        public npIDNameSelect(ODataService service, Action<npIDName> onSelected, object classObject, npIDName selected)
        {
            _onSelected = onSelected;
            Title = AppLocalization.LBL_SEARCHTOTEXT;

            if (classObject != null)
            {
                using (IDbQuery q = AppVALVIVIO.dbService.database.CreateQuery(String.Format("select OID, Code, Name from AddFieldItems where AdditionalField = {0} order by Name", Convert.ToInt32(classObject))))
                {
                    while (q.Read())
                    {
                        _items.Add(new npIDName { OID = q.GetValueInt32(0).Value, Code = q.GetValueString(1), Name = q.GetValueString(2) });
                    }
                }
            }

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
                _onSelected?.Invoke(item);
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
                lst.ItemsSource = _items.Where(x => (x.Name ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
            }
        }
    }
}
