/*
 * Draws a short white label centred on a pin image and returns it as PNG bytes. The image name
 * either holds an "@@" marker, in which case the name without the marker is downloaded as a URL,
 * or it names an app drawable. The decoded bitmap is copied into a mutable one so a Canvas can
 * draw on it. The text size scales with the display density.
 */
using System;
using System.IO;
using System.Net;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using teltaRia.Core.Utils;
using Plugin.CurrentActivity;
using Application = Android.App.Application;

namespace teltaRia.Droid.Dependency
{
    public class PinCreator : IPinCreator
    {
        public byte[] DrawTextOnImage(string text, string imageName, bool wrap)
        {
            Resources resources = (CrossCurrentActivity.Current.Activity as MainActivity).Resources;
            float scale = resources.DisplayMetrics.Density;
            Bitmap bitmap = null;
            // Every "@@" is stripped out to form the download address.
            if (imageName.Contains("@@"))
            {
                using (WebClient webClient = new WebClient())
                {
                    byte[] imageBytes = webClient.DownloadData(imageName.Replace("@@", ""));
                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        bitmap = BitmapFactory.DecodeByteArray(imageBytes, 0, imageBytes.Length);
                    }
                }
            }
            else
            {
                // Finds the image among the app's drawable resources by its name.
                int resId = (CrossCurrentActivity.Current.Activity as MainActivity).Resources.GetIdentifier(imageName, "drawable", Application.Context.PackageName);
                bitmap = BitmapFactory.DecodeResource(resources, resId);
            }

            var bitmapConfig = bitmap.GetConfig();
            // GetConfig can return null for some decoded formats, so ARGB_8888 is used as a
            // fallback to give Copy a valid config.
            if (bitmapConfig == null)
            {
                bitmapConfig = Bitmap.Config.Argb8888;
            }

            // Copies with isMutable true because Canvas can only draw into a mutable bitmap.
            bitmap = bitmap.Copy(bitmapConfig, true);

            using (Canvas canvas = new Canvas(bitmap))
            {
                using (Paint paint = new Paint(PaintFlags.AntiAlias))
                {
                    paint.Color = Color.White;
                    // The size is 8.3 density-independent units; at density 3.0 that gives 24.9
                    // pixels.
                    paint.TextSize = 8.3f * scale;

                    string pinCode = text.Trim().ToUpper();
                    // With wrap on, labels longer than 12 characters keep their first 11 plus ".",
                    // so "ABCDEFGHIJKLMN" becomes "ABCDEFGHIJK."; a label of exactly 12 characters
                    // is kept as is.
                    if (wrap && pinCode.Length > 12)
                    {
                        pinCode = pinCode.Substring(0, 11) + ".";
                    }

                    Rect bounds = new Rect();
                    paint.GetTextBounds(pinCode, 0, pinCode.Length, bounds);
                    int x = (bitmap.Width - bounds.Width()) / 2;
                    // Centres the text horizontally and places the baseline about half the text
                    // height below the middle. Example: a height of 100 and bounds height 20 give
                    // y = (100 + 19) / 2 = 59.
                    int y = (bitmap.Height + bounds.Height() - 1) / 2;

                    canvas.DrawText(pinCode, x, y, paint);
                }
            }
            
            byte[] img;
            using (MemoryStream ms = new MemoryStream())
            {
                // PNG is lossless, so the quality value of 100 has no effect. The pixels are
                // recycled only after the bytes have been taken.
                bitmap.Compress(Bitmap.CompressFormat.Png, 100, ms);
                img = ms.ToArray();
            }

            bitmap.Recycle();
            if (bitmap != null)
            {
                bitmap.Dispose();
                bitmap = null;
            }

            return img;
        }
    }
}
