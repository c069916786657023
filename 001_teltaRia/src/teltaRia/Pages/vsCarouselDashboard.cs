/*
 * Builds a single-page dashboard of company activity and shows it in a carousel of web views.
 * PopulateItems clears the shared carouselItems list and awaits PopulateListAsync, which asks
 * DashboardItemGenerator for one item; it then hands the list to the CarouselView. The generator
 * runs local database queries for collection, sales order, invoice and today's visit figures. It
 * joins the results into HTML tiles plus a Chart.js doughnut configuration and injects these
 * pieces into the placeholders of ViewTemplateString. Each carousel cell is a web view whose
 * source is bound to the item's HtmlSource, so each page renders that HTML.
 */
using mobileNSCoreLib;
using mobileNSCoreLib.Grid;
using mobileNSCoreLib.Helpers;
using teltaRia.Core.Helpers;
using teltaRia.Core.Objects;
using teltaRia.Core.UI;
using teltaRia.Resx;
using System;
using System.Collections.Generic;

using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Pages
{
    public class vsCarouselDashboard : ContentView
    {
        //Screen vars
        private CarouselView vw;
        /// <summary>
        /// Backing list for the carousel, shared by PopulateItems and PopulateListAsync. It is a
        /// plain List, so it raises no change notifications; the view picks up its contents through
        /// the ItemsSource assignment.
        /// </summary>
        public List<DashboardItem> carouselItems = new List<DashboardItem>();

        public vsCarouselDashboard()
        {
            // Every item is rendered by CarouselItemTemplate, and the view sits inside a
            // StackLayout that becomes this ContentView's content.
            vw = new CarouselView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ItemTemplate = new DataTemplate(typeof(CarouselItemTemplate)),
            };
            var l = new StackLayout();
            l.Children.Add(vw);
            Content = l;
        }

        private async Task PopulateListAsync()
        {
            // The ConfigureAwait(false) delay lets the rest of this method, including the database
            // queries inside the generator, continue off the caller's synchronization context.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);
            // One dashboard item is added per call, so after PopulateItems the carousel has a
            // single page.
            carouselItems.Add(DashboardItemGenerator.CreateActivitySummaryDashboard());
        }

        /// <summary>
        /// Clearing first keeps repeated calls from stacking duplicate items. This await does not
        /// use ConfigureAwait(false), so the ItemsSource assignment resumes on the captured
        /// context, if there is one.
        /// </summary>
        public async void PopulateItems()
        {
            carouselItems.Clear();
            await PopulateListAsync();
            vw.ItemsSource = carouselItems;
        }

        public class CarouselItemTemplate : ViewCell
        {
            private Core.UI.VALVIVIOWebView browser = null;
            public CarouselItemTemplate()
            {
                this.browser = new Core.UI.VALVIVIOWebView();
                // Binds to the HtmlSource of the DashboardItem that is the cell's binding context;
                // the item's Title is not displayed.
                this.browser.SetBinding(WebView.SourceProperty, "HtmlSource");
                this.View = this.browser;
            }
        }

    }

    public class DashboardItemGenerator
    {
        /// <summary>
        /// Page shell filled in by CreateActivitySummaryDashboard. #SOURCE# takes the tile markup,
        /// #SCRIPT# takes the chart configuration variables, and #SCRIPTONLOAD# takes the code that
        /// creates charts once the page has loaded. The generated scripts rely on the relative
        /// Chart.bundle.js reference and on window.chartColors.
        /// </summary>
        public static string ViewTemplateString = @"<html>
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
                #SOURCE#
                <script>
                    window.chartColors = {

                        red: 'rgb(255, 99, 132)',
			            orange: 'rgb(255, 159, 64)',
			            yellow: 'rgb(255, 205, 86)',
			            green: 'rgb(75, 192, 192)',
			            blue: 'rgb(54, 162, 235)',
			            purple: 'rgb(153, 102, 255)',
			            grey: 'rgb(201, 203, 207)'
		            };
                   #SCRIPT#                   
                    window.onload = function() {
                        #SCRIPTONLOAD#
                    };

                </script>
            </body>
          </html>
            ";

        /// <summary>
        /// The BaseUrl from the platform's IWebMainDashBaseUrl service is what the relative
        /// Chart.bundle.js path in the template resolves against.
        /// </summary>
        public static HtmlWebViewSource CreateStandartHtmlSource(string source)
        {
            return new Xamarin.Forms.HtmlWebViewSource
            {
                Html = source,
                BaseUrl = DependencyService.Get<IWebMainDashBaseUrl>().Get()
            };
        }

        /// <summary>
        /// Builds one dashboard from up to three total tiles, each gated by a parameter compared
        /// with "01", plus a visit doughnut that is always added. Every query filters by the OID of
        /// the NSCompany stored under the "ACMP" application property. That property must hold an
        /// NSCompany before this runs; otherwise the as-cast yields null and the OID access throws.
        /// </summary>
        public static DashboardItem CreateActivitySummaryDashboard()
        {
            // h collects body markup, s collects the chart configuration script and so collects
            // the onload script; they map to the three template placeholders in that order.
            string h = "";
            string s = "";
            string so = "";

            if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTCOLLECTION) != "01")
            {
                double collectionTotal = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select sum(Amount) from ECollection where Company = {0}"
                    , (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {

                    // The sum query yields one row. The loop adds only a non-null positive value,
                    // so a null sum from no matching rows, or a negative total, shows as 0.00.
                    while (q.Read())
                    {
                        if (q.GetValueDouble(0).HasValue)
                        {
                            if (q.GetValueDouble(0).Value > 0)
                            {
                                collectionTotal += q.GetValueDouble(0).Value;
                            }
                        }
                    }
                }
                // The "#,##0.00" format turns 1234.5 into 1,234.50, with separators following the
                // current culture.
                h = h + "<div class=\"dive\" style=\"background-color:#009688 \"><span style=\"color: white\"><font size=\"3\">" + AppLocalization.LBL_COLLECTION.ToUpper() + "</font></" +
                                        "br><div style=\"width:100%;text-align: right;padding:0\"><font size=\"7\">" + string.Format("{0:#,##0.00}", collectionTotal) + "</font></div>";


                var table = @"<table style='width:100%;'>
                    <tr>
                ";
                var table1 = "";
                // Produces one table cell per collection type whose sum is positive; rows with a
                // null CType are skipped entirely.
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select CType, sum(Amount) from ECollection where Company = {0} group by CType"
                    , (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {
                    while (q.Read())
                    {
                        if (q.GetValueInt32(0).HasValue)
                        {
                            var title = "";
                            // CType values 0 to 3 select the LBL_CASH, LBL_CREDITC, LBL_CHECK and
                            // LBL_PNOTE labels. Any other value keeps an empty title but still
                            // gets a cell when its sum is positive.
                            if (q.GetValueInt32(0).Value == 0)
                            {
                                title = AppLocalization.LBL_CASH.ToUpper();
                            }
                            else if (q.GetValueInt32(0).Value == 1)
                            {
                                title = AppLocalization.LBL_CREDITC.ToUpper();
                            }
                            else if (q.GetValueInt32(0).Value == 2)
                            {
                                title = AppLocalization.LBL_CHECK.ToUpper();
                            }
                            else if (q.GetValueInt32(0).Value == 3)
                            {
                                title = AppLocalization.LBL_PNOTE.ToUpper();
                            }
                            if (q.GetValueDouble(1).HasValue)
                            {
                                if (q.GetValueDouble(1).Value > 0)
                                {
                                    table1 = table1 +
                                                ("<td style=\"color:white; padding-right:6px;\"><font size=\"1\">" + title + "</font></br><div style=\"width:100%;text-align: right;\"><font size=\"2\">" + string.Format("{0:#,##0.00}", (double)q.GetValueDouble(1).Value) + "</font></div></td>");
                                }
                            }

                        }

                    }
                }
                // The header row, the collected cells and the closing markup are appended in this
                // order to finish the collection tile.
                h = h + table + table1;
                h += "</tr></table></span></div>";
            }

            if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESORDER) != "01")
            {
                double orderTotal = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select sum(GrandTotal) from EOrderSlip where Company = {0}"
                     , (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {

                    // Applies the same rule as the collection total: a null or non-positive
                    // GrandTotal sum over order slips leaves 0.00.
                    while (q.Read())
                    {
                        if (q.GetValueDouble(0).HasValue)
                        {
                            if (q.GetValueDouble(0).Value > 0)
                            {
                                orderTotal += q.GetValueDouble(0).Value;
                            }
                        }
                    }
                }
                h = h + "<div class=\"dive\" style=\"background-color:#039BE5 \"><span style=\"color: white\"><font size=\"3\">" + AppLocalization.LBL_SALESORDER.ToUpper() + "</font></" +
                        "br><div style=\"width:100%;text-align: right;padding:0\"><font size=\"7\">" + string.Format("{0:#,##0.00}", orderTotal) + "</font></div></tr></table></span></div>";
            }

            // The invoice tile appears when either of the two parameters differs from "01". It
            // sums GrandTotal only for slips whose Type is 10 or 30, with the same positive-only
            // rule.
            if (ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESINV) != "01" || ParamHelper.GetStringParameterValue(ParamHelper.PRM_AUTSALESWYBILL) != "01")
            {
                double invTotal = 0;
                using (var q = AppVALVIVIO.dbService.database.CreateQuery(string.Format(@"select sum(GrandTotal) from EProductSlip where Type in(10,30) and Company = {0}"
                     , (Application.Current.Properties["ACMP"] as NSCompany).OID)))
                {

                    while (q.Read())
                    {
                        if (q.GetValueDouble(0).HasValue)
                        {
                            if (q.GetValueDouble(0).Value > 0)
                            {
                                invTotal += q.GetValueDouble(0).Value;
                            }
                        }
                    }
                }
                h = h + "<div class=\"dive\" style=\"background-color:#FF5722 \"><span style=\"color: white\"><font size=\"3\">" + AppLocalization.LBL_SALESINVOICE.ToUpper() + "</font></" +
                                "br><div style=\"width:100%;text-align: right;padding:0\"><font size=\"7\">" + string.Format("{0:#,##0.00}", invTotal) + "</font></div></tr></table></span></div>";
            }

            // Lists the company's current accounts, left-joined to visits whose StartDate falls
            // between today's 01:00 and 23:59 bounds, both built as yyyy-MM-dd HH:mm strings. The
            // RouteDef join contributes no selected column and, being a left join, removes no
            // rows.
            var sql = string.Format(@"select  vs.StartDate from CurrAcc c 
              left join RouteDef df on (df.RDate = '{0}' and df.CurrAcc = c.OID) 
              left join EVisitInfo vs on (vs.StartDate >= '{2}' and vs.StartDate <= '{3}' and vs.CurrAcc = c.OID and vs.Company = {1})
              where c.Company = {1}
    ", string.Format("{0:yyyy-MM-dd}", DateTime.Today), (Application.Current.Properties["ACMP"] as NSCompany).OID, string.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 01:00", string.Format("{0:yyyy-MM-dd}", DateTime.Today) + " 23:59");

            int allcurrCount = 0;
            int visitedCount = 0;
            using (var q = AppVALVIVIO.dbService.database.CreateQuery(sql))
            {
                // Every returned row counts toward allcurrCount, and rows with a visit StartDate
                // count as visited. For example, 10 rows with 4 dates give doughnut data of 6,4.
                while (q.Read())
                {
                    allcurrCount++;
                    if (q.GetValueDateTime(0).HasValue)
                    {
                        visitedCount++;
                    }
                }
            }
            // The canvas id chartVisiD must match the getElementById call in the onload script.
            var htmlvisitd = string.Format(@"<div class='dive' style='background-color:rgb(201, 203, 207);height:410px !important;'>
                    <span style='color: white'>
                        <font size='3'>{0}</font></p></p></p>
                        <div id='canvasVisitD' style='width:100%'>
                            <canvas id='chartVisiD'/>
                        </div > 
                    </span>
                 </div>", AppLocalization.LBL_VISIT.ToUpper());
            h += htmlvisitd;

            // The two backgroundColor entries pair in order with the two data values and labels,
            // giving red for not visited and green for visited.
            s += @" var configVisitD = {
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
            // Runs from window.onload, so the canvas element exists and Chart.bundle.js has loaded
            // before the chart is built.
            so += @"var ctx = document.getElementById('chartVisiD').getContext('2d');
              window.myDoughnut = new Chart(ctx, configVisitD); ";
            // The data order must stay not-visited first, then visited, to line up with the labels
            // and colors.
            s = s.Replace("#DATAS_VISITD#", System.Convert.ToString((allcurrCount - visitedCount)) + "," + visitedCount.ToString());
            // Each label is wrapped in single quotes to form a JavaScript string literal in the
            // labels array.
            s = s.Replace("#LABELS_VISITD#", "'" + AppLocalization.LBL_NOTVISITED + "','" + AppLocalization.LBL_VISITED + "'");

            // The three buffers replace the template placeholders in turn. The result becomes the
            // item's HtmlSource, which the carousel cell binds to.
            return new DashboardItem { Title = "Main Dashboards", HtmlSource = CreateStandartHtmlSource(ViewTemplateString.Replace("#SOURCE#", h).Replace("#SCRIPT#", s).Replace("#SCRIPTONLOAD#", so)) };
        }

    }
}
