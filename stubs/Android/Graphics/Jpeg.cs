// Stand-in for Mono.Android (Android.*/Java.*) (not served): JPEG (and BMP, GIF) reading and JPEG writing behind
// BitmapFactory and Bitmap.Compress, over the served StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace Android.Graphics
{
    internal static class Jpeg
    {
        /// <summary>Writes the pixels as a baseline JPEG of the given quality (the alpha channel is dropped, as on Android).</summary>
        public static void Write(Stream stream, int width, int height, int[] pixels, int quality)
        {
            byte[] rgba = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                rgba[i * 4] = (byte)(pixels[i] >> 16);
                rgba[i * 4 + 1] = (byte)(pixels[i] >> 8);
                rgba[i * 4 + 2] = (byte)pixels[i];
                rgba[i * 4 + 3] = (byte)(pixels[i] >> 24);
            }
            new ImageWriter().WriteJpg(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
        }

        /// <summary>Reads a JPEG, BMP or GIF (its first frame) into ARGB pixels; null if the data is no such image.</summary>
        public static int[] Read(byte[] data, int offset, int length, out int width, out int height)
        {
            width = 0;
            height = 0;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(new ReadOnlySpan<byte>(data, offset, length).ToArray(), StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return null;
            }
            width = image.Width;
            height = image.Height;
            int[] pixels = new int[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (image.Data[i * 4 + 3] << 24) | (image.Data[i * 4] << 16) | (image.Data[i * 4 + 1] << 8) | image.Data[i * 4 + 2];
            }
            return pixels;
        }
    }
}
