using SlideOverKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Resx;

namespace teltaRia.Pages
{
    public class pgMDOFilterSlideMenu : SlideMenuView
    {
        pgMDOContentPage page;
        List<Picker> pickers = new List<Picker>();

        public MDOFilterTemp FilterData { get; set; } = new MDOFilterTemp();

        public event EventHandler OnFilterChanged;

        public pgMDOFilterSlideMenu(pgMDOContentPage sourcePage)
        {
            this.page = sourcePage;
            IsFullScreen = true;
            MenuOrientations = MenuOrientation.RightToLeft;
            BackgroundColor = Color.White;

            var layout = new StackLayout { Padding = new Thickness(10), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            List<npMDOProperty> filterFields = new List<npMDOProperty>();
            if (page.gridLayout != null && page.gridLayout.Property != null && page.gridLayout.Property.GridItems != null)
            {
                filterFields = page.gridLayout.Property.GridItems.Where(p => p.IsFilterField).Take(5).ToList();
            }
            for (int i = 0; i < filterFields.Count; i++)
            {
                npMDOProperty p = filterFields[i];
                string fieldName = p.Field.ToString();
                List<string> items = GetFieldValues(fieldName);
                items.Insert(0, AppLocalization.LBL_ALL);
                SetFilter(i, fieldName, null, items);

                var picker = new Picker { HorizontalOptions = LayoutOptions.FillAndExpand, ItemsSource = items, SelectedIndex = 0 };
                pickers.Add(picker);
                layout.Children.Add(new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Vertical, Children = { new Label { Text = p.DisplayName }, picker } });
            }
            var btnApply = new Button { Text = AppLocalization.BTN_APPLY, HorizontalOptions = LayoutOptions.FillAndExpand };
            btnApply.Clicked += (s, e) =>
            {
                for (int i = 0; i < pickers.Count; i++)
                {
                    string value = pickers[i].SelectedIndex > 0 ? pickers[i].SelectedItem as string : null;
                    SetFilter(i, GetFieldName(i), value, null);
                }
                OnFilterChanged?.Invoke(this, EventArgs.Empty);
                page.HideMenu();
            };
            layout.Children.Add(btnApply);
            Content = new ScrollView { Content = layout };
        }

        List<string> GetFieldValues(string fieldName)
        {
            List<string> values = new List<string>();
            PropertyInfo prop = typeof(MDOData).GetProperty(fieldName);
            if (prop == null || page.recordList == null)
                return values;
            foreach (MDOData data in page.recordList)
            {
                string value = Convert.ToString(prop.GetValue(data, null));
                if (!string.IsNullOrEmpty(value) && values.IndexOf(value) == -1)
                    values.Add(value);
            }
            return values.OrderBy(x => x).ToList();
        }

        string GetFieldName(int index)
        {
            switch (index)
            {
                case 0: return FilterData.Filter1FieldName;
                case 1: return FilterData.Filter2FieldName;
                case 2: return FilterData.Filter3FieldName;
                case 3: return FilterData.Filter4FieldName;
                default: return FilterData.Filter5FieldName;
            }
        }

        void SetFilter(int index, string fieldName, string value, List<string> items)
        {
            switch (index)
            {
                case 0:
                    FilterData.Filter1FieldName = fieldName;
                    FilterData.Filter1 = value;
                    if (items != null) FilterData.Filter1Items = items;
                    break;
                case 1:
                    FilterData.Filter2FieldName = fieldName;
                    FilterData.Filter2 = value;
                    if (items != null) FilterData.Filter2Items = items;
                    break;
                case 2:
                    FilterData.Filter3FieldName = fieldName;
                    FilterData.Filter3 = value;
                    if (items != null) FilterData.Filter3Items = items;
                    break;
                case 3:
                    FilterData.Filter4FieldName = fieldName;
                    FilterData.Filter4 = value;
                    if (items != null) FilterData.Filter4Items = items;
                    break;
                default:
                    FilterData.Filter5FieldName = fieldName;
                    FilterData.Filter5 = value;
                    if (items != null) FilterData.Filter5Items = items;
                    break;
            }
        }
    }
}
