// Stand-in for ZXing.Net.Mobile.Forms (not served): the scanner page; no camera, the phone hands in the scanned code.
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null)
        {
        }

        public bool IsScanning { get; set; }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            base.OnDisappearing();
        }

        // The phone's side: the camera read a code. Delivered only while the page is scanning; returns whether it was.
        public bool RaiseScanResult(Result result)
        {
            if (!IsScanning)
            {
                return false;
            }
            OnScanResult?.Invoke(result);
            return true;
        }
    }
}
