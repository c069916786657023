using System.IO;
using Android.Graphics;
using teltaRia.Core.Utils;

namespace teltaRia.Droid.Dependency
{
    public class ImageResize : IImageResize
    {
        // Scales the image to exactly the size asked (thumbnails, avatars, the print logo).
        public byte[] ResizeImage(byte[] imageData, float width, float height)
        {
            Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)width, (int)height, false);
            originalImage.Recycle();

            using (MemoryStream ms = new MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, 100, ms);
                resizedImage.Recycle();
                return ms.ToArray();
            }
        }

        // Shrinks a photo to fit in the size asked (the screen), keeping its proportions; a smaller photo keeps its size.
        public byte[] OptimizeImage(byte[] imageData, float width, float height)
        {
            Bitmap originalImage = BitmapFactory.DecodeByteArray(imageData, 0, imageData.Length);
            float scale = System.Math.Min(1f, System.Math.Min(width / originalImage.Width, height / originalImage.Height));
            Bitmap resizedImage = Bitmap.CreateScaledBitmap(originalImage, (int)(originalImage.Width * scale), (int)(originalImage.Height * scale), true);
            originalImage.Recycle();

            using (MemoryStream ms = new MemoryStream())
            {
                resizedImage.Compress(Bitmap.CompressFormat.Jpeg, 80, ms);
                resizedImage.Recycle();
                return ms.ToArray();
            }
        }
    }
}
