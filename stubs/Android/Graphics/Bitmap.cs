// Stand-in for Mono.Android (Android.*/Java.*) (not served): Bitmap as an in-memory ARGB pixel buffer, and BitmapFactory.
// PNG is read and written by Png.cs, other image data (JPEG, BMP, GIF) by Jpeg.cs over the served StbImage packages.
using System;
using System.Collections.Generic;
using System.IO;

namespace Android.Graphics
{
    public class Bitmap : IDisposable
    {
        private readonly Config config;
        private int[] pixels;

        internal Bitmap(int width, int height, int[] pixels, Config config)
        {
            Width = width;
            Height = height;
            this.pixels = pixels;
            this.config = config;
            Texts = new List<string>();
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            return new Bitmap(width, height, new int[width * height], config);
        }

        /// <summary>Nearest-neighbour scaling (the filter flag is not used).</summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            int[] scaled = new int[dstWidth * dstHeight];
            for (int y = 0; y < dstHeight; y++)
            {
                for (int x = 0; x < dstWidth; x++)
                {
                    scaled[y * dstWidth + x] = src.GetPixel(x * src.Width / dstWidth, y * src.Height / dstHeight);
                }
            }
            return new Bitmap(dstWidth, dstHeight, scaled, src.config);
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        /// <summary>The texts a Canvas drew on this bitmap (no glyphs are drawn; Compress keeps them as PNG text chunks).</summary>
        internal List<string> Texts { get; private set; }

        public int GetPixel(int x, int y)
        {
            return pixels[y * Width + x];
        }

        public void SetPixel(int x, int y, int color)
        {
            pixels[y * Width + x] = color;
        }

        public Config GetConfig()
        {
            return config;
        }

        public Bitmap Copy(Config config, bool isMutable)
        {
            Bitmap copy = new Bitmap(Width, Height, (int[])pixels.Clone(), config);
            copy.Texts.AddRange(Texts);
            return copy;
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (format == CompressFormat.Jpeg)
            {
                Jpeg.Write(stream, Width, Height, pixels, quality);
                return true;
            }
            Png.Write(stream, Width, Height, pixels, Texts);
            return true;
        }

        public void Recycle()
        {
        }

        public void Dispose()
        {
        }

        public class Config
        {
            private static readonly Config argb8888 = new Config();

            private Config()
            {
            }

            public static Config Argb8888
            {
                get { return argb8888; }
            }
        }

        public class CompressFormat
        {
            private static readonly CompressFormat png = new CompressFormat();
            private static readonly CompressFormat jpeg = new CompressFormat();

            private CompressFormat()
            {
            }

            public static CompressFormat Png
            {
                get { return png; }
            }

            public static CompressFormat Jpeg
            {
                get { return jpeg; }
            }
        }
    }

    public class BitmapFactory
    {
        private const int PinWidth = 48;
        private const int PinHeight = 64;
        private const int OtherImageSize = 64;

        /// <summary>A PNG, JPEG, BMP or GIF is decoded; other image data gives a blank (transparent) bitmap of a fixed size.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            int width;
            int height;
            int[] pixels = Png.Read(data, offset, length, out width, out height) ?? Jpeg.Read(data, offset, length, out width, out height);
            if (pixels == null)
            {
                return new Bitmap(OtherImageSize, OtherImageSize, new int[OtherImageSize * OtherImageSize], Bitmap.Config.Argb8888);
            }
            return new Bitmap(width, height, pixels, Bitmap.Config.Argb8888);
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            return DecodeByteArray(data, offset, length);
        }

        /// <summary>Every drawable is a plain opaque map pin.</summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            int[] pixels = new int[PinWidth * PinHeight];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = unchecked((int)0xFFD32F2F);
            }
            return new Bitmap(PinWidth, PinHeight, pixels, Bitmap.Config.Argb8888);
        }

        public class Options
        {
            public int InTargetDensity { get; set; }
            public int InDensity { get; set; }
        }
    }
}
