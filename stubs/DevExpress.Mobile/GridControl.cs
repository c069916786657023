// Stand-in for DevExpress.Mobile DataGrid (not served): the grid as state (columns, rows from ItemsSource, selected row), headless.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using DevExpress.Export;
using DevExpress.Mobile.Core;
using DevExpress.Mobile.Export;
using Xamarin.Forms;

namespace DevExpress.Mobile.DataGrid
{
    public delegate void CustomizeCellEventHandler(CustomizeCellEventArgs e);

    public class GridControl : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(GridControl), null, BindingMode.OneWay, (b, o, n) => ((GridControl)b).SelectedRowHandle = -1);

        readonly List<GridColumn> columns = new List<GridColumn>();

        public event EventHandler<RowTapEventArgs> RowTap;
        public event CustomizeCellEventHandler CustomizeCell;

        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public IList<GridColumn> Columns
        {
            get { return columns; }
        }

        public int SelectedRowHandle { get; set; } = -1;
        public int RowHeight { get; set; }
        public bool AllowGroupCollapse { get; set; }
        public bool AllowSort { get; set; }
        public bool ColumnsAutoWidth { get; set; }
        public bool AllowResizeColumns { get; set; }
        public bool AllowDeleteRows { get; set; }
        public bool AllowGroup { get; set; }
        public bool IsColumnMenuEnabled { get; set; }
        public bool IsRowCellMenuEnabled { get; set; }
        public bool IsReadOnly { get; set; }
        public bool AllowEditRows { get; set; }
        public bool AllowHorizontalScrollingVirtualization { get; set; }
        public bool NewItemRowVisibility { get; set; }
        public bool IsPullToRefreshEnabled { get; set; }
        public bool AutoFilterPanelVisibility { get; set; }
        public VisibilityState TotalSummaryVisibility { get; set; }
        public XlsxExportOptions OptionsExportXlsx { get; set; }

        List<object> Items
        {
            get
            {
                IEnumerable items = ItemsSource as IEnumerable;
                return items == null ? new List<object>() : items.Cast<object>().ToList();
            }
        }

        public RowData GetRow(int rowHandle)
        {
            List<object> items = Items;
            return rowHandle < 0 || rowHandle >= items.Count ? null : new RowData(items[rowHandle]);
        }

        // The phone's side: the rows as drawn, one text per column (its DisplayFormat applied); raises CustomizeCell for each cell.
        public IList<string[]> GetRowTexts()
        {
            List<object> items = Items;
            List<string[]> rows = new List<string[]>();
            for (int row = 0; row < items.Count; row++)
            {
                string[] cells = new string[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    object value = FieldValue(items[row], columns[i].FieldName);
                    cells[i] = columns[i].Format(value);
                    CustomizeCell?.Invoke(new CustomizeCellEventArgs(row, BackgroundColor));
                }
                rows.Add(cells);
            }
            return rows;
        }

        // The phone's side: a tap on a cell.
        public void SendRowTap(int rowHandle, string fieldName)
        {
            SelectedRowHandle = rowHandle;
            RowTap?.Invoke(this, new RowTapEventArgs(rowHandle, fieldName));
        }

        public void ShowColumnChooser()
        {
        }

        public string SaveLayoutToXml()
        {
            return new XElement("Layout", columns.Select(c => new XElement("Column", new XAttribute("FieldName", c.FieldName ?? ""), new XAttribute("Width", c.Width)))).ToString();
        }

        public void RestoreLayoutFromXml(string xml)
        {
            foreach (XElement element in XElement.Parse(xml).Elements("Column"))
            {
                GridColumn column = columns.FirstOrDefault(c => c.FieldName == (string)element.Attribute("FieldName"));
                if (column != null)
                {
                    column.Width = (int)element.Attribute("Width");
                }
            }
        }

        // Writes the columns' captions and the rows' texts as tab-separated lines (UTF-8).
        public bool ExportToExcel(Stream stream, ExportTarget exportTarget)
        {
            StringBuilder text = new StringBuilder();
            text.Append(string.Join("\t", columns.Select(c => c.Caption ?? c.FieldName))).Append("\r\n");
            foreach (string[] row in GetRowTexts())
            {
                text.Append(string.Join("\t", row)).Append("\r\n");
            }
            byte[] bytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(text.ToString())).ToArray();
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            return true;
        }

        static object FieldValue(object item, string fieldName)
        {
            object value = item;
            foreach (string name in (fieldName ?? "").Split('.'))
            {
                if (value == null || name.Length == 0)
                {
                    return value;
                }
                PropertyInfo property = value.GetType().GetProperty(name);
                value = property == null ? null : property.GetValue(value);
            }
            return value;
        }
    }

    public class RowData
    {
        internal RowData(object dataObject)
        {
            DataObject = dataObject;
        }

        public object DataObject { get; }
    }

    public class RowTapEventArgs : EventArgs
    {
        public RowTapEventArgs(int rowHandle, string fieldName)
        {
            RowHandle = rowHandle;
            FieldName = fieldName;
        }

        public int RowHandle { get; }

        public string FieldName { get; }
    }

    public class CustomizeCellEventArgs : EventArgs
    {
        public CustomizeCellEventArgs(int rowHandle, Color backgroundColor)
        {
            RowHandle = rowHandle;
            BackgroundColor = backgroundColor;
        }

        public int RowHandle { get; }

        public Color BackgroundColor { get; set; }

        public bool Handled { get; set; }
    }

    public abstract class GridColumn
    {
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; }
        public bool IsReadOnly { get; set; }
        public bool AllowAutoFilter { get; set; } = true;
        public string DisplayFormat { get; set; }

        internal virtual string Format(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (!string.IsNullOrEmpty(DisplayFormat) && value is IFormattable)
            {
                return ((IFormattable)value).ToString(DisplayFormat, CultureInfo.CurrentCulture);
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }

    public class TextColumn : GridColumn
    {
    }

    public class NumberColumn : GridColumn
    {
    }

    public class DateColumn : GridColumn
    {
    }

    public class SwitchColumn : GridColumn
    {
        internal override string Format(object value)
        {
            return true.Equals(value) ? "[x]" : "[ ]";
        }
    }

    public class ThemeFontAttributes
    {
        public ThemeFontAttributes(string fontFamily, double size, FontAttributes attributes, Color color)
        {
            FontFamily = fontFamily;
            Size = size;
            Attributes = attributes;
            Color = color;
        }

        public string FontFamily { get; }
        public double Size { get; }
        public FontAttributes Attributes { get; }
        public Color Color { get; }
    }
}

namespace DevExpress.Mobile.DataGrid.Theme
{
    public static class ThemeManager
    {
        public static string ThemeName { get; set; }

        public static GridTheme Theme { get; } = new GridTheme();
    }

    public class GridTheme
    {
        public FontCustomizer HeaderCustomizer { get; } = new FontCustomizer();
        public FontCustomizer CellCustomizer { get; } = new FontCustomizer();
        public FontCustomizer GroupCustomizer { get; } = new FontCustomizer();
        public GridControlCustomizer GridControlCustomizer { get; } = new GridControlCustomizer();
    }

    public class FontCustomizer
    {
        public ThemeFontAttributes Font { get; set; }
    }

    public class GridControlCustomizer
    {
        public Color BackgroundColor { get; set; }
    }
}
