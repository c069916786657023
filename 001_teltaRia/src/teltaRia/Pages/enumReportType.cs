/*
 * Report presentation types: list, chart, print or XtraReport.
 */
using System.Collections.Generic;

namespace teltaRia.Pages
{
    public enum enumReportType
    {
        List = 0,
        Chart = 1,
        Print = 2,
        XtraReport = 3
    }
}
