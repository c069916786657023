using System;
using System.Reflection;
using DevExpress.Mobile.DataGrid;
using teltaRia.Resx;

namespace teltaRia.Pages
{
    // The report grid's columns: one a public property of the report's row type, made when the report data is bound.
    public partial class pgReportView
    {
        void GenerateReportColumns()
        {
            grd.BindingContextChanged += (s, e) =>
            {
                if (grd.BindingContext == null || grd.Columns.Count > 0)
                    return;
                PropertyInfo dataProperty = grd.BindingContext.GetType().GetProperty("Data");
                if (dataProperty == null || !dataProperty.PropertyType.IsGenericType)
                    return;
                Type rowType = dataProperty.PropertyType.GetGenericArguments()[0];
                foreach (PropertyInfo p in rowType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    GridColumn column = CreateReportColumn(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
                    if (column == null)
                        continue;
                    column.FieldName = p.Name;
                    column.Caption = AppLocalization.ResourceManager.GetString("LBL_" + p.Name.ToUpper()) ?? p.Name;
                    column.IsReadOnly = true;
                    grd.Columns.Add(column);
                }
            };
        }

        static GridColumn CreateReportColumn(Type type)
        {
            if (type == typeof(string))
                return new TextColumn { Width = 120 };
            if (type == typeof(DateTime))
                return new DateColumn { Width = 88, DisplayFormat = "dd.MM.yyyy" };
            if (type == typeof(bool))
                return new SwitchColumn { Width = 50 };
            if (type == typeof(double) || type == typeof(decimal) || type == typeof(float))
                return new NumberColumn { Width = 84, DisplayFormat = "#,##0.00#" };
            if (type == typeof(int) || type == typeof(long) || type == typeof(short))
                return new NumberColumn { Width = 64 };
            return null;
        }
    }
}
