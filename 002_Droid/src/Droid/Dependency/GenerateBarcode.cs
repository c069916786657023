using System.IO;
using Android.Graphics;
using teltaRia.Core.Utils;
using ZXing;
using ZXing.Common;
using ZXing.Mobile;

namespace teltaRia.Droid.Dependency
{
    public class GenerateBarcode : IGenerateBarcode
    {
        // A Code 128 image of the text (a product's barcode of any length), as PNG.
        public Stream ConvertImageStream(string text, int width = 300, int height = 300)
        {
            BarcodeWriter barcodeWriter = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 10
                }
            };
            Bitmap bitmap = barcodeWriter.Write(text);

            MemoryStream stream = new MemoryStream();
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
            bitmap.Recycle();
            stream.Position = 0;
            return stream;
        }
    }
}
