/*
 * Shows a server-generated report as HTML in a web view and offers it as a PDF. The constructor
 * stores the two ids and builds the UI, which starts RefreshItems: a loading dialog stays up while
 * Prepare fetches the HTML, and the result becomes the browser's source. The PDF toolbar action
 * decodes a base64 PDF from the same service, writes it to a file named after the page title and
 * opens it with the system launcher. Failures in either path appear as an alert.
 */
using Acr.UserDialogs;
using DevExpress.Mobile.Core;
using mobileNSCoreLib;
using mobileNSCoreLib.Objects;
using mobileNSCoreLib.Paging;
using teltaRia.Core.UI;
using teltaRia.Core.Utils;
using teltaRia.Resx;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;

namespace teltaRia.Pages.Reports
{
    public class pgHtmlReportView : ContentPage, INSPage
    {
        VALVIVIOWebViewPopup browser;
        HtmlWebViewSource htmlSource;

        private string _oid;
        private string _objectOid;

        /// <summary>
        /// Both ids go unchanged to the HTML and PDF requests; the name becomes the title and so
        /// the file name, e.g. "Sales" gives "Sales.pdf".
        /// </summary>
        public pgHtmlReportView(string oid, string name, string objectOid)
        {
            _oid = oid;
            _objectOid = objectOid;
            this.Title = name;

            ConstructUI();
        }

        public void ConstructUI()
        {
            browser = new VALVIVIOWebViewPopup()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            this.ToolbarItems.Add(new ToolbarItem("", Icon = null, async () =>
            {
              try
              {
                var pdfPath = this.Title + ".pdf";

                IPathService pathService = GlobalServices.Instance.GetService<IPathService>();
                var sys = Xamarin.Forms.DependencyService.Get<IFileSystem>(DependencyFetchTarget.GlobalInstance);
                if (pathService == null) return;

                // Text that is not valid base64 makes Convert throw a FormatException, which the
                // catch below shows as an alert.
                byte[] res = Convert.FromBase64String(AppVALVIVIO.restServiceManager.GetXtraReportPDF(_oid, _objectOid));

				string fileName = pathService.GetAbsolutePath(pdfPath);
				// On Android the file goes to the path from the file system service instead of the
				// path service's absolute path.
				if (Device.RuntimePlatform == Device.Android)
				{
					fileName = sys.GetDownloadPah(pdfPath);
				}
				pathService.EnsurePathExists(fileName);
				string filePath = fileName;
				// An existing file with the same name is overwritten.
				File.WriteAllBytes(filePath, res);

                await Launcher.OpenAsync(new OpenFileRequest()
                {
                    File = new ReadOnlyFile(filePath)
                });
              }
              catch (Exception ex)
              {
                  UserDialogs.Instance.Alert(ex.Message);
              }
            })
            {
                Text = "PDF",
                Priority = 1,
                Order = ToolbarItemOrder.Secondary
            });

            Content = browser;

            // RefreshItems is async void, so construction finishes before the HTML arrives.
            RefreshItems();
        }

        private async Task Prepare()
        {
            // Because of ConfigureAwait(false), the blocking service call below continues off the
            // caller's context.
            await Task.Delay(TimeSpan.FromMilliseconds(1)).ConfigureAwait(false);

            try
            {
                //Provide HTML Source for the WebBrowser
                htmlSource = new HtmlWebViewSource();
				htmlSource.Html = AppVALVIVIO.restServiceManager.GetXtraReportHtml(_oid, _objectOid);
            }
            catch (Exception ex)
            {
                throw new Exception("Prepare(), " + ex.Message);
            }
        }

        public async void RefreshItems()
        {
            UserDialogs.Instance.ShowLoading(AppLocalization.LBL_PROCESSING);
            try
            {
                await Prepare();
                // This await has no ConfigureAwait(false), so the source is assigned back on the
                // caller's context.
                browser.Source = htmlSource;
                UserDialogs.Instance.HideLoading();
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                UserDialogs.Instance.Alert(ex.Message);
            }
        }

        public void OnNotify(NSNotify data)
        {
            (Xamarin.Forms.Application.Current as NSApplication).OnNotify(data);
        }

        public void RefreshPage()
        {
        }
    }
}
