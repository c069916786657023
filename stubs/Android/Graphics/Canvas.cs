// Stand-in for Mono.Android (Android.*/Java.*) (not served): Canvas, Paint, Rect and Color; text is recorded on the bitmap, not rendered.
using System;

namespace Android.Graphics
{
    public class Canvas : IDisposable
    {
        private readonly Bitmap bitmap;

        public Canvas(Bitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            bitmap.Texts.Add(text);
        }

        public void Dispose()
        {
        }
    }

    public class Paint : IDisposable
    {
        public Paint(PaintFlags flags)
        {
        }

        public Color Color { get; set; }
        public float TextSize { get; set; }

        /// <summary>Bounds of the text as a plain font would give them: about 0.6 of the size per character, 0.7 of it high above the baseline.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            bounds.Left = 0;
            bounds.Top = -(int)Math.Round(TextSize * 0.7f);
            bounds.Right = (int)Math.Round((end - start) * TextSize * 0.6f);
            bounds.Bottom = 0;
        }

        public void Dispose()
        {
        }
    }

    [Flags]
    public enum PaintFlags
    {
        AntiAlias = 1
    }

    public class Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public int Width()
        {
            return Right - Left;
        }

        public int Height()
        {
            return Bottom - Top;
        }
    }

    public struct Color
    {
        private readonly int argb;

        private Color(int argb)
        {
            this.argb = argb;
        }

        public static Color White
        {
            get { return new Color(unchecked((int)0xFFFFFFFF)); }
        }
    }
}
