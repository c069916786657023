/*
 * Mobile report formats: a plain list, an HTML script or an XtraReport.
 */
using System.Collections.Generic;

namespace teltaRia.Core.Objects
{
    public enum enumMobileReportType
    {
        List = 0,
        HtmlScript = 1,
        XtraReport = 2
    }
}
