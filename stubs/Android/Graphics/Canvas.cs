// Stand-in for Mono.Android (Android.*/Java.*) (not served): Canvas, Paint, Rect and Color; circles are filled in the bitmap's
// pixels, text is recorded on the bitmap, not rendered.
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

        /// <summary>Fills the pixels whose centres lie in the circle with the paint's colour.</summary>
        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            for (int y = Math.Max(0, (int)(cy - radius)); y < Math.Min(bitmap.Height, (int)Math.Ceiling(cy + radius)); y++)
            {
                for (int x = Math.Max(0, (int)(cx - radius)); x < Math.Min(bitmap.Width, (int)Math.Ceiling(cx + radius)); x++)
                {
                    float dx = x + 0.5f - cx;
                    float dy = y + 0.5f - cy;
                    if (dx * dx + dy * dy <= radius * radius)
                    {
                        bitmap.SetPixel(x, y, paint.Color.ToArgb());
                    }
                }
            }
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

        /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
        public static Color ParseColor(string colorString)
        {
            int argb = Convert.ToInt32(colorString.TrimStart('#'), 16);
            return new Color(colorString.Length == 7 ? unchecked((int)0xFF000000) | argb : argb);
        }

        public int ToArgb()
        {
            return argb;
        }
    }
}
