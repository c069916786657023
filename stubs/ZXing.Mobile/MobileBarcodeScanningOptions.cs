// Stand-in for ZXing.Net.Mobile (not served): the scanner's options (ZXing.Result and BarcodeFormat come from ZXing.Net).
namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? AutoRotate { get; set; }

        public bool? TryHarder { get; set; }

        public bool? TryInverted { get; set; }

        public bool DisableAutofocus { get; set; }
    }
}
