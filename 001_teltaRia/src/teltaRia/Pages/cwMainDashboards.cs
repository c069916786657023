/*
 * Builds the main dashboard view. It shows either a configured external link or locally generated
 * HTML in a full-size web view. PrepareDash picks the source: it fills user, company and branch
 * placeholders into the link parameter when one is set. Otherwise it loads GetSFAMainDashboard's
 * page. That page is assembled from SQL totals for the active company, stored in
 * Application.Current.Properties under "ACMP". It has tiles for collections, sales orders and
 * invoices, plus a Chart.js doughnut of today's visited versus not-visited route customers and
 * work orders. The view renders nothing until PrepareDash is called, because the constructor only
 * creates the empty browser.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using mobileNSCoreLib;
using teltaRia.Core.Objects;
using teltaRia.Core.Helpers;
using mobileNSCoreLib.Db;
using teltaRia.Core.UI;

namespace teltaRia.Pages
{
    public class cwMainDashboards : ContentView
    {
        /// <summary>
        /// The only child of this view; PrepareDash replaces its Source on every call, so calling
        /// it again reloads the dashboard.
        /// </summary>
        private VALVIVIOWebView browser;

        public string CustomLink { get; set; }

        public cwMainDashboards()
        {           
            browser = new VALVIVIOWebView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Content = browser;           
        }

        public void PrepareDash()
        {
            // The link is read fresh on each call, so a parameter change takes effect on the next
            // PrepareDash.
            CustomLink = ParamHelper.GetStringParameterValue("P3190");
       
            HtmlWebViewSource _htmlSource = new HtmlWebViewSource();

            // The external link is used only when a link is configured and both an active company
            // and an active branch are stored; otherwise control falls through to the local HTML
            // dashboard.
            if (!string.IsNullOrEmpty(CustomLink) && Xamarin.Forms.Application.Current.Properties["ACMP"] != null && Xamarin.Forms.Application.Current.Properties["ABCH"] != null)
            {
                // The stored user is preferred; the service lookup is the fallback when "USR"
                // holds no NSUser.
                NSUser nsuser = Xamarin.Forms.Application.Current.Properties["USR"] as NSUser;
                if (nsuser == null)
                {
                    nsuser = AppVALVIVIO.odService.GetUser();
                }

                string formedUrl = CustomLink.Replace("#USERID#", nsuser.OId.ToString())
                        .Replace("#USERNAME", nsuser.UserName)
                        .Replace("#COMPANYID", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID.ToString())
                        .Replace("#BRANCHID", (Xamarin.Forms.Application.Current.Properties["ABCH"] as NSBranch).OID.ToString());

                browser.Source = formedUrl;
                // Returning here keeps the external URL from being overwritten by the local HTML
                // source below.
                return;
            }

            _htmlSource.Html = GetSFAMainDashboard();
            // The platform-specific base URL lets the page's relative 'Chart.bundle.js' script
            // reference resolve to a bundled file.
            _htmlSource.BaseUrl = DependencyService.Get<IWebMainDashBaseUrl>().Get();           
            browser.Source = _htmlSource;
        }

        /// <summary>
        /// Fills the embedded "mdCollection" template with fixed labels, values and chart colour
        /// expressions, not database figures.
        /// </summary>
        string GetActivityCollectionGadget()
        {
            return EmbeddedSourceHelper.GetStringFile("mdCollection")
                .Replace("#LABELS#", "'NAKİT', 'KREDİ'")
                .Replace("#DATAS#", "100, 200")
                .Replace("#COLORS#", "window.chartColors.green,window.chartColors.blue");
        }

        string GetSFAMainDashboard()
        {
            // Page head: the viewport meta and Chart.js script come first, and the .dive class
            // sizes each tile at 300x120 pixels, floated so tiles wrap side by side.
            string _html = @"<html>
              <head>
                <meta name='viewport' content='width = device - width, initial - scale = 1.0'>
                <script src='Chart.bundle.js'></script>    
                <style>
                     canvas {
                            -moz-user-select: none;
                            -webkit-user-select: none;
                            -ms-user-select: none;
                        }
                    .dive {
                        float: left;                   
                        margin: 5px;
                        padding: 15px;
                        max-width: 300px;                   
                        width: 300px;
                        height:120px;
                    } 
               </style>
             </head>              
            <body>
            ";

            double _totalcollection = 0;
            int _totalcollectionCount = 0;
            // Aggregates all collections of the active company, converting each amount by its
            // ExRate. The query yields one row: the summed total and the row count.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(Amount*ExRate), Count(*) from ECollection where Company = {0}", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (query.Read())
                {
                    // A SUM over no rows comes back null, so the null check skips the empty case
                    // and the total stays 0.
                    if (query.GetValueDouble(0) != null)
                    {
                        if (query.GetValueDouble(0).Value > 0)
                        { _totalcollection = _totalcollection + query.GetValueDouble(0).Value; _totalcollectionCount = Convert.ToInt32(query.GetValueInt32(1)); }                       
                    }
                }
            }
            // The collection tile, headed with the localized label and the count in parentheses,
            // is opened only for a positive total; its div and span stay open so the type
            // breakdown below lands inside it.
            if (_totalcollection > 0)
            { _html = _html + @"<div class=""dive"" style=""background-color:#009688 ""><span style=""color: white""><font size=""3"">" + teltaRia.Resx.AppLocalization.LBL_COLLECTION.ToString().ToUpper() + (_totalcollection > 0 ? "(" + _totalcollectionCount.ToString() + ")" : "") + "</font></br>" +
                             @"<div style=""width:100%;text-align: right;padding:0""><font size=""7"">" + string.Format("{0:#,##0.00}", _totalcollection) + "</font></div>"; }

            bool _iscoll = false;
            string _tabcoll = @"<table style='width:100%;'>
                    <tr>
                ";
            string _tabcol_row = "";
            // The same aggregate grouped by CType gives one row per collection type, with the
            // type's sum in column 1 and its count in column 2.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select CType, sum(Amount*ExRate), Count(*) from ECollection where Company = {0} group by CType", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (query.Read())
                {
                    if (query.GetValueInt32(0) != null)
                    {
                        string _ctype = "";
                        // CType 0 to 3 map to the cash, credit card, check and LBL_PNOTE labels,
                        // each followed by its count; any other type leaves the label empty.
                        if (query.GetValueInt32(0).Value == 0)
                        { _ctype = teltaRia.Resx.AppLocalization.LBL_CASH.ToString().ToUpper() + "(" + Convert.ToString(query.GetValueDouble(2)) + ")"; }
                        else if (query.GetValueInt32(0).Value == 1)
                        { _ctype = teltaRia.Resx.AppLocalization.LBL_CREDITC.ToString().ToUpper() + "(" + Convert.ToString(query.GetValueDouble(2)) + ")"; }
                        else if (query.GetValueInt32(0).Value == 2)
                        { _ctype = teltaRia.Resx.AppLocalization.LBL_CHECK.ToString().ToUpper() + "(" + Convert.ToString(query.GetValueDouble(2)) + ")"; }
                        else if (query.GetValueInt32(0).Value == 3)
                        { _ctype = teltaRia.Resx.AppLocalization.LBL_PNOTE.ToString().ToUpper() + "(" + Convert.ToString(query.GetValueDouble(2)) + ")"; }


                        if (query.GetValueDouble(1) != null)
                        {
                            // Only types with a positive sum get a cell, so each row of the table
                            // holds one cell per such type, e.g. cash 150.00 and check 40.00 give
                            // two cells.
                            if (query.GetValueDouble(1).Value > 0)
                            {
                                if (!_iscoll)
                                { _iscoll = true; }

                                _tabcol_row = _tabcol_row + @"<td style=""color:white; padding-right:6px;""><font size=""1"">" + _ctype + "</font></br>" +
                                         @"<div style=""width:100%;text-align: right;""><font size=""2"">" + string.Format("{0:#,##0.00}", (double)query.GetValueDouble(1)) + "</font></div></td>";
                            }
                        }
                    }
                }
            }
            // The breakdown row is appended after the collection tile text. The next line closes
            // the row, the table and the span and div opened by the collection tile.
            _html = _html + _tabcoll + _tabcol_row;
            _html = _html + "</tr></table></span></div>";

            double _totalorder = 0;
            int _totalorderCount = 0;
            // Sums the grand totals of the active company's order slips of Type 110; the tile
            // below appears only when that sum is positive.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal), Count(*) from EOrderSlip where Type = 110 and Company = {0}", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (query.Read())
                {
                    if (query.GetValueDouble(0) != null)
                    {
                        if (query.GetValueDouble(0).Value > 0)
                        { _totalorder = _totalorder + query.GetValueDouble(0).Value; _totalorderCount = Convert.ToInt32(query.GetValueInt32(1)); }                      
                    }
                }
            }
            if (_totalorder > 0)
            { _html = _html + @"<div class=""dive"" style=""background-color:#039BE5 ""><span style=""color: white""><font size=""3"">" + teltaRia.Resx.AppLocalization.LBL_SALESORDER.ToString().ToUpper() + (_totalorder > 0 ? "(" + _totalorderCount.ToString() + ")" : "") + "</font></br>" +
                             @"<div style=""width:100%;text-align: right;padding:0""><font size=""7"">" + string.Format("{0:#,##0.00}", _totalorder) + "</font></div></tr></table></span></div>"; }

            double _totalinv = 0;

            // Invoice total covers product slips of Types 10 and 30 together. This tile shows no
            // count, unlike the collection and order tiles.
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select sum(GrandTotal) from EProductSlip where Type in(10,30) and Company = {0}", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID)))
            {
                while (query.Read())
                {
                    if (query.GetValueDouble(0) != null)
                    {
                        if (query.GetValueDouble(0).Value > 0)
                        { _totalinv = _totalinv + query.GetValueDouble(0).Value; }
                    }
                }
            }
            if (_totalinv > 0)
            { _html = _html + @"<div class=""dive"" style=""background-color:#FF5722 ""><span style=""color: white""><font size=""3"">" + teltaRia.Resx.AppLocalization.LBL_SALESINVOICE.ToString().ToUpper() + "</font></br>" +
                             @"<div style=""width:100%;text-align: right;padding:0""><font size=""7"">" + string.Format("{0:#,##0.00}", _totalinv) + "</font></div></tr></table></span></div>"; }

            List<int> _scurraccs = new List<int>();

            // Selects customers on today's route for the active company, with the date formatted
            // as yyyy-MM-dd to match RDate as a string.
            string _strq = string.Format("select c.OID, c.Name from CurrAcc c where c.Company = {1}  and c.OID in (select df.CurrAcc from RouteDef df where df.RDate = '{0}' and df.Company = {1} ) " +
                 "  ", String.Format("{0:yyyy-MM-dd}", DateTime.Today), (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);
            int _cvisit = 0;
            int _cnonvisit = 0;
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(_strq))
            {
                while (query.Read())
                {
                    // _scurraccs keeps each customer from being counted more than once if the
                    // query returns it again.
                    if (_scurraccs.IndexOf(query.GetValueInt32(0).Value) == -1)
                    {
                        _scurraccs.Add(query.GetValueInt32(0).Value);
                        bool _isvisit = true;
                        // Looks for at least one visit record whose StartDate falls between 01:00
                        // and 23:59 of today. The bounds are compared as strings, so StartDate
                        // must be stored in the same yyyy-MM-dd HH:mm text form.
                        using (IDbQuery visitquery = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select StartDate from  EVisitInfo vs where vs.StartDate >= '{1}' and vs.StartDate <= '{2}' and vs.CurrAcc = {3} and vs.Company = {0} and vs.StartDate is not null LIMIT 1", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID, String.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 01:00", String.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 23:59", query.GetValueInt32(0).Value)))
                        {
                            while (visitquery.Read())
                            {
                                if (visitquery.GetValueDateTime(0) != null)
                                { _isvisit = false; _cvisit++; }
                            }
                        }
                        // _isvisit stays true when no visit row was found, and then the customer
                        // counts as not visited.
                        if (_isvisit)
                        { _cnonvisit++; }

                    }
                }
            }

            // Work orders planned for today are counted the same way, adding to the same visited
            // and not-visited totals as the route customers.
            _strq = string.Format("select c.OID from WorkOrder c where c.Company = {1}  and  c.PlannedDate = '{0}'   ", String.Format("{0:yyyy-MM-dd}", DateTime.Today), (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID);           
            using (IDbQuery query = AppVALVIVIO.dbService.database.CreateQuery(_strq))
            {
                while (query.Read())
                {                    
                    bool _isvisit = true;
                    // Here the visit is matched by VisitID against the work order's OID read as
                    // text; single quotes are doubled so the value stays inside the SQL string
                    // literal.
                    using (IDbQuery visitquery = AppVALVIVIO.dbService.database.CreateQuery(string.Format("select StartDate from  EVisitInfo vs where vs.StartDate >= '{1}' and vs.StartDate <= '{2}' and vs.VisitID = '{3}' and vs.Company = {0} and vs.StartDate is not null LIMIT 1", (Xamarin.Forms.Application.Current.Properties["ACMP"] as NSCompany).OID, String.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 01:00", String.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 23:59", (query.GetValueString(0) ?? "").Replace("'", "''"))))
                    {
                        while (visitquery.Read())
                        {
                            if (visitquery.GetValueDateTime(0)!=null)
                            { _isvisit = false; _cvisit++; }
                        }
                    }
                    if (_isvisit)
                    { _cnonvisit++; }
                }
            }
            // The visit tile overrides the class height with !important to 410px so the doughnut
            // canvas fits.
            string _htmldivVisitiD = string.Format(@"<div class='dive' style='background-color:rgb(201, 203, 207);height:410px !important;'>
                    <span style='color: white'>
                        <font size='3'>{0}</font></p></p></p>
                        <div id='canvasVisitD' style='width:100%'>
                            <canvas id='chartVisiD'/>
                        </div > 
                    </span>
                 </div>", teltaRia.Resx.AppLocalization.LBL_VISIT.ToString().ToUpper());

            _html = _html + _htmldivVisitiD;

            // Chart.js doughnut config. The first data value pairs with the first colour and
            // label, so the order of #DATAS_VISITD# must match #LABELS_VISITD#: not visited (red),
            // then visited (green).
            string _pchartVisitD = @" var configVisitD = {
                        type: 'doughnut',
                        data: {
                            datasets: [{
                                data: [
                                    #DATAS_VISITD#
                                ],
                                backgroundColor: [
                                    window.chartColors.red,
                                    window.chartColors.green
                                ],
                                label: 'Dataset 1'
                            }],
                            labels: [
                               #LABELS_VISITD#
                            ]
                        },
                        options: {
                            responsive: true,
                            legend: {
                                position: 'top',
                            },
                            title: {
                                display: false,
                                text: ''
                            },
                            animation: {
                                animateScale: true,
                                animateRotate: true
                            }
                        }
                    };     ";

            // chartColors must be defined before the config literal, which reads
            // window.chartColors when it is evaluated. The chart is created in window.onload so
            // the canvas element already exists.
            _html = _html + @"<script> 
		            window.chartColors = {
			            red: 'rgb(255, 99, 132)',
			            orange: 'rgb(255, 159, 64)',
			            yellow: 'rgb(255, 205, 86)',
			            green: 'rgb(75, 192, 192)',
			            blue: 'rgb(54, 162, 235)',
			            purple: 'rgb(153, 102, 255)',
			            grey: 'rgb(201, 203, 207)'
		            };
                   " + _pchartVisitD + @"
                    window.onload = function() {
                        var ctx = document.getElementById('chartVisiD').getContext('2d');
                        window.myDoughnut = new Chart(ctx, configVisitD);
                    };

                </script>";

            // Placeholders are replaced in the whole page after the script is appended; e.g. 3
            // unvisited and 5 visited give "3,5".
            _html = _html.Replace("#DATAS_VISITD#", _cnonvisit.ToString() + "," + _cvisit.ToString());
            _html = _html.Replace("#LABELS_VISITD#", "'" + teltaRia.Resx.AppLocalization.LBL_NOTVISITED + "','" + teltaRia.Resx.AppLocalization.LBL_VISITED + "'");
            return _html + @"</body>
            </html>";
        }
    }
    public class DashboardItem
    {
        public string Title { get; set; }
        public string SourceString { get; set; }
        public HtmlWebViewSource HtmlSource { get; set; }
    }
}
