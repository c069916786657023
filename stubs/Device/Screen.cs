// The device stand-in's screen: what a person would see on the phone, every visible view numbered in tree order,
// and what a finger does to the numbered views (tap, type, pick, toggle, tap a row).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.Mobile.DataGrid;
using DLToolkit.Forms.Controls;
using FAB.Forms;
using mobileNSCoreLib;
using mobileNSCoreLib.UI;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using TK.CustomMap;
using TK.CustomMap.Overlays;
using Xamarin.Forms;

namespace Device
{
    public sealed class Screen
    {
        const int MaxRows = 40;
        readonly StringBuilder text = new StringBuilder();

        public Screen(Application application)
        {
            Targets = new List<object>();
            if (application == null || application.MainPage == null)
            {
                text.AppendLine("(no app on the screen)");
                return;
            }
            IReadOnlyList<PopupPage> popups = PopupNavigation.Instance.PopupStack;
            Page shown = Shown(application);
            text.AppendLine("== " + Describe(application.MainPage) + string.Concat(application.ModalStack.Select(p => " | modal " + Describe(p)))
                + string.Concat(popups.Select(p => " | popup " + p.GetType().Name)) + " ==");
            Page page = popups.Count > 0 ? popups[popups.Count - 1] : Visible(shown);
            MasterDetailPage master = Master(application);
            if (popups.Count == 0 && master != null && master.IsPresented && master.Master != null)
            {
                page = master.Master;
            }
            if (!string.IsNullOrEmpty(page.Title))
            {
                text.AppendLine("Title: " + page.Title);
            }
            TabbedPage tabbed = Tabbed(application);
            if (page == Visible(shown) && tabbed != null)
            {
                text.AppendLine("Tabs: " + string.Join(" | ", tabbed.Children.Select((tab, i) => i + " " + TabTitle(tab) + (tab == tabbed.CurrentPage ? " (shown)" : ""))));
            }
            foreach (ToolbarItem item in Toolbar(shown, page))
            {
                Add(item, "toolbar [" + (item.Text ?? Source(item.IconImageSource)) + "]");
            }
            View titleView = (View)page.GetValue(NavigationPage.TitleViewProperty);
            if (titleView != null)
            {
                Walk(titleView, 0);
            }
            Walk(page, 0);
        }

        public List<object> Targets { get; private set; }

        public string Text
        {
            get { return text.ToString(); }
        }

        // The page in front: the top modal page, else the main page.
        public static Page Shown(Application application)
        {
            return application.ModalStack.Count > 0 ? application.ModalStack[application.ModalStack.Count - 1] : application.MainPage;
        }

        public static MasterDetailPage Master(Application application)
        {
            return Pages(application).OfType<MasterDetailPage>().LastOrDefault();
        }

        // The chain of shown pages, outermost first.
        public static IEnumerable<Page> Pages(Application application)
        {
            Page page = Shown(application);
            while (page != null)
            {
                yield return page;
                page = Inner(page);
            }
        }

        // The innermost TabbedPage shown: the one whose tabs a finger reaches ('tab I').
        public static TabbedPage Tabbed(Application application)
        {
            return Pages(application).OfType<TabbedPage>().LastOrDefault();
        }

        static string TabTitle(Page tab)
        {
            NavigationPage navigation = tab as NavigationPage;
            return string.IsNullOrEmpty(tab.Title) && navigation != null && navigation.CurrentPage != null ? navigation.CurrentPage.Title : tab.Title;
        }

        static Page Inner(Page page)
        {
            NavigationPage navigation = page as NavigationPage;
            if (navigation != null)
            {
                return navigation.CurrentPage;
            }
            MasterDetailPage master = page as MasterDetailPage;
            if (master != null)
            {
                return master.Detail;
            }
            TabbedPage tabbed = page as TabbedPage;
            return tabbed != null ? tabbed.CurrentPage : null;
        }

        static Page Visible(Page page)
        {
            Page inner = Inner(page);
            return inner == null ? page : Visible(inner);
        }

        static string Describe(Page page)
        {
            Page inner = Inner(page);
            return page.GetType().Name + (inner == null ? "" : " > " + Describe(inner));
        }

        static IEnumerable<ToolbarItem> Toolbar(Page outer, Page page)
        {
            List<ToolbarItem> items = new List<ToolbarItem>();
            for (Page p = outer; p != null; p = Inner(p))
            {
                items.AddRange(p.ToolbarItems);
            }
            if (!items.Any())
            {
                items.AddRange(page.ToolbarItems);
            }
            return items.Distinct();
        }

        void Add(object target, string line, int depth = 0)
        {
            Targets.Add(target);
            text.Append(Targets.Count.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append(new string(' ', 1 + 2 * depth)).AppendLine(line);
        }

        void Walk(Element element, int depth)
        {
            VisualElement visual = element as VisualElement;
            if (visual != null && !visual.IsVisible)
            {
                return;
            }
            View view = element as View;
            bool tappable = view != null && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
            string line = Describe(element);
            if (line != null)
            {
                Add(element, line + (tappable ? " (tap)" : ""), depth);
            }
            else if (tappable)
            {
                Add(element, TapArea(element), depth);
            }
            if (element is ListView || element is ItemsView || element is GridControl || element is TKCustomMap)
            {
                ListView list = element as ListView;
                if (list != null && list.Header is Element)
                {
                    Walk((Element)list.Header, depth + 1);
                }
                Rows(element, depth + 1);
                if (list != null && list.Footer is Element)
                {
                    Walk((Element)list.Footer, depth + 1);
                }
                return;
            }
            if (element is Page && element != null && !(element is ContentPage))
            {
                return;
            }
            foreach (Element child in element.LogicalChildren.ToList())
            {
                if (!(child is Page))
                {
                    Walk(child, depth + (line != null || tappable ? 1 : 0));
                }
            }
        }

        static string Describe(Element element)
        {
            Label label = element as Label;
            if (label != null)
            {
                return string.IsNullOrEmpty(label.Text) ? null : "label: " + label.Text;
            }
            SearchBar search = element as SearchBar;
            if (search != null)
            {
                return "search \"" + search.Placeholder + "\": " + search.Text;
            }
            InputView input = element as InputView;
            if (input != null)
            {
                return (input is Editor ? "editor" : "entry") + " \"" + input.Placeholder + "\": " + (input is Entry && ((Entry)input).IsPassword ? new string('*', (input.Text ?? "").Length) : input.Text) + (input.IsEnabled ? "" : " (disabled)");
            }
            Button button = element as Button;
            if (button != null)
            {
                return "button [" + (string.IsNullOrEmpty(button.Text) && button.ImageSource != null ? Source(button.ImageSource) : button.Text) + "]" + (button.IsEnabled ? "" : " (disabled)");
            }
            if (element is ImageButton)
            {
                return "image button [" + Source(((ImageButton)element).Source) + "]";
            }
            if (element is FloatingActionButton)
            {
                return "floating button [" + Source(((FloatingActionButton)element).Source) + "]";
            }
            Switch toggle = element as Switch;
            if (toggle != null)
            {
                return "switch " + (toggle.IsToggled ? "on" : "off");
            }
            Picker picker = element as Picker;
            if (picker != null)
            {
                return "picker: " + (picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "-")
                    + "  {" + string.Join(", ", picker.Items.Select((item, i) => i + " " + item)) + "}" + (picker.IsEnabled ? "" : " (disabled)");
            }
            DatePicker date = element as DatePicker;
            if (date != null)
            {
                return "date " + date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            TimePicker time = element as TimePicker;
            if (time != null)
            {
                return "time " + time.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
            }
            Slider slider = element as Slider;
            if (slider != null)
            {
                return "slider " + slider.Value.ToString(CultureInfo.InvariantCulture);
            }
            ActivityIndicator busy = element as ActivityIndicator;
            if (busy != null)
            {
                return busy.IsRunning ? "(busy)" : null;
            }
            WebView web = element as WebView;
            if (web != null)
            {
                HtmlWebViewSource html = web.Source as HtmlWebViewSource;
                UrlWebViewSource url = web.Source as UrlWebViewSource;
                return "web: " + (html != null ? Shorten(Regex.Replace(Regex.Replace(html.Html ?? "", "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]+>", " ")) : url != null ? url.Url : "");
            }
            if (element is ListView)
            {
                return "list (" + ((ListView)element).Rows.Count + " rows)";
            }
            if (element is ItemsView)
            {
                return "list (" + ((ItemsView)element).Items.Count + " items)";
            }
            GridControl grid = element as GridControl;
            if (grid != null)
            {
                return "grid: " + string.Join(" | ", grid.Columns.Select(c => c.Caption));
            }
            TKCustomMap map = element as TKCustomMap;
            if (map != null)
            {
                return "map" + (map.MapRegion == null ? "" : " at " + map.MapRegion.Center.Latitude.ToString("0.0000", CultureInfo.InvariantCulture) + "," + map.MapRegion.Center.Longitude.ToString("0.0000", CultureInfo.InvariantCulture));
            }
            SignaturePad signature = element as SignaturePad;
            if (signature != null)
            {
                return "signature pad: " + signature.GetPointString();
            }
            return null;
        }

        void Rows(Element element, int depth)
        {
            List<string> rows = new List<string>();
            List<Element> cells = new List<Element>();
            ListView list = element as ListView;
            if (list != null)
            {
                for (int i = 0; i < list.Rows.Count && i < MaxRows; i++)
                {
                    cells.Add(list.GetCell(i));
                    rows.Add((list.IsGroupHeader(i) ? "# " : "") + string.Join(" | ", Texts(list.GetCell(i))));
                }
                More(rows, list.Rows.Count);
            }
            ItemsView items = element as ItemsView;
            if (items != null)
            {
                for (int i = 0; i < items.Items.Count && i < MaxRows; i++)
                {
                    cells.Add(items.GetItemView(i));
                    rows.Add(string.Join(" | ", Texts(items.GetItemView(i))));
                }
                More(rows, items.Items.Count);
            }
            GridControl grid = element as GridControl;
            if (grid != null)
            {
                rows.AddRange(grid.GetRowTexts().Take(MaxRows).Select(r => string.Join(" | ", r)));
                More(rows, grid.GetRowTexts().Count);
            }
            TKCustomMap map = element as TKCustomMap;
            if (map != null)
            {
                rows.AddRange((map.Pins ?? Enumerable.Empty<TKCustomMapPin>()).Select(p => "pin " + p.Title));
                rows.AddRange((map.Routes ?? Enumerable.Empty<TKRoute>()).Select(r => "route " + Math.Round(r.Distance) + " m"));
            }
            for (int i = 0; i < rows.Count; i++)
            {
                text.Append("   ").Append(new string(' ', 1 + 2 * depth)).AppendLine((rows[i].StartsWith("...") ? "" : "row " + i + ": ") + rows[i]);
                if (i < cells.Count)
                {
                    RowViews(cells[i], depth + 1);
                }
            }
        }

        static void More(List<string> rows, int count)
        {
            if (count > MaxRows)
            {
                rows.Add("... " + (count - MaxRows) + " more rows");
            }
        }

        // The views of a row that a finger reaches (fields, buttons, pickers, switches, tappable areas), numbered like
        // any other view; the row's texts stand in its line.
        void RowViews(Element element, int depth)
        {
            foreach (Element child in element.LogicalChildren.ToList())
            {
                VisualElement visual = child as VisualElement;
                if (visual != null && !visual.IsVisible)
                {
                    continue;
                }
                View view = child as View;
                bool tappable = view != null && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
                string line = child is Label || child is ListView || child is ItemsView ? null : Describe(child);
                if (line != null || tappable)
                {
                    Add(child, (line ?? TapArea(child)) + (line != null && tappable ? " (tap)" : ""), depth);
                }
                RowViews(child, depth);
            }
        }

        // The texts a person reads inside a cell or a view.
        static IEnumerable<string> Texts(Element element)
        {
            if (element == null)
            {
                yield break;
            }
            VisualElement visual = element as VisualElement;
            if (visual != null && !visual.IsVisible)
            {
                yield break;
            }
            TextCell cell = element as TextCell;
            if (cell != null)
            {
                yield return cell.Text;
                yield break;
            }
            string line = element is Layout || element is ListView ? null : Describe(element);
            Label label = element as Label;
            if (label != null && !string.IsNullOrEmpty(label.Text))
            {
                yield return label.Text;
            }
            else if (line != null)
            {
                yield return line;
            }
            foreach (Element child in element.LogicalChildren.ToList())
            {
                foreach (string text in Texts(child))
                {
                    yield return text;
                }
            }
        }

        // A tappable area with its texts; a tappable image (a check box) with its image's file.
        static string TapArea(Element element)
        {
            Image image = element as Image;
            return "tap area: " + (image != null && image.Source != null ? "[" + Source(image.Source) + "] " : "") + string.Join(" | ", Texts(element));
        }

        static string Source(ImageSource source)
        {
            FileImageSource file = source as FileImageSource;
            return file != null ? file.File : "image";
        }

        static string Shorten(string value)
        {
            value = Regex.Replace(value, "\\s+", " ").Trim();
            return value.Length > 300 ? value.Substring(0, 300) + "..." : value;
        }

        public void Tap(object target)
        {
            if (target is ToolbarItem)
            {
                ((ToolbarItem)target).Activate();
            }
            else if (target is Button)
            {
                ((Button)target).SendClicked();
            }
            else if (target is ImageButton)
            {
                ((ImageButton)target).SendClicked();
            }
            else if (target is FloatingActionButton)
            {
                ((FloatingActionButton)target).SendClicked();
            }
            else if (target is InputView || target is Picker || target is DatePicker)
            {
                ((VisualElement)target).Focus();
            }
            else
            {
                View view = target as View;
                List<TapGestureRecognizer> taps = view == null ? new List<TapGestureRecognizer>() : view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (taps.Count == 0)
                {
                    throw new InvalidOperationException("nothing happens when this is tapped");
                }
                foreach (TapGestureRecognizer tap in taps)
                {
                    tap.SendTapped(view);
                }
            }
        }

        public void Type(object target, string value)
        {
            SignaturePad pad = target as SignaturePad;
            if (pad != null)
            {
                // a finger draws a stroke through the points "x,y x,y ..."
                pad.AddStroke(value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(point => point.Split(','))
                    .Select(xy => new Point(double.Parse(xy[0], CultureInfo.InvariantCulture), double.Parse(xy[1], CultureInfo.InvariantCulture))));
                return;
            }
            InputView input = target as InputView;
            if (input == null)
            {
                throw new InvalidOperationException("that is no text field");
            }
            Enabled(input);
            input.SetValueFromRenderer(InputView.TextProperty, value);
        }

        public void Done(object target)
        {
            if (target is SearchBar)
            {
                ((SearchBar)target).OnSearchButtonPressed();
            }
            else if (target is Entry)
            {
                ((Entry)target).SendCompleted();
            }
            else
            {
                throw new InvalidOperationException("that is no text field");
            }
        }

        // A finger does nothing on a disabled view.
        static void Enabled(object target)
        {
            VisualElement visual = target as VisualElement;
            if (visual != null && !visual.IsEnabled)
            {
                throw new InvalidOperationException("that view is disabled");
            }
        }

        public void Pick(object target, string value)
        {
            Enabled(target);
            if (target is Picker)
            {
                ((Picker)target).SetValueFromRenderer(Picker.SelectedIndexProperty, int.Parse(value, CultureInfo.InvariantCulture));
            }
            else if (target is DatePicker)
            {
                ((DatePicker)target).SetValueFromRenderer(DatePicker.DateProperty, DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            else if (target is TimePicker)
            {
                ((TimePicker)target).SetValueFromRenderer(TimePicker.TimeProperty, TimeSpan.ParseExact(value, @"hh\:mm", CultureInfo.InvariantCulture));
            }
            else if (target is Slider)
            {
                ((Slider)target).SetValueFromRenderer(Slider.ValueProperty, double.Parse(value, CultureInfo.InvariantCulture));
            }
            else
            {
                throw new InvalidOperationException("that is no picker");
            }
        }

        // column: a grid's cell in that column (counted from 0 as printed), -1 the row itself
        public void Row(object target, int row, int column = -1)
        {
            FlowListView flow = target as FlowListView;
            ListView list = target as ListView;
            ItemsView items = target as ItemsView;
            GridControl grid = target as GridControl;
            TKCustomMap map = target as TKCustomMap;
            if (flow != null)
            {
                flow.NotifyFlowItemTapped(flow.FlowItemsSource[row]);
            }
            else if (list != null)
            {
                list.NotifyRowTapped(row);
            }
            else if (items is SelectableItemsView)
            {
                ((SelectableItemsView)items).SetValueFromRenderer(SelectableItemsView.SelectedItemProperty, items.Items[row]);
            }
            else if (grid != null)
            {
                grid.SendRowTap(row, column < 0 ? null : grid.Columns[column].FieldName);
            }
            else if (map != null)
            {
                map.SendPinSelected(map.Pins.ElementAt(row));
            }
            else
            {
                throw new InvalidOperationException("that is no list");
            }
        }

        public void Toggle(object target)
        {
            Switch toggle = target as Switch;
            if (toggle == null)
            {
                throw new InvalidOperationException("that is no switch");
            }
            Enabled(toggle);
            toggle.SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
        }
    }
}
