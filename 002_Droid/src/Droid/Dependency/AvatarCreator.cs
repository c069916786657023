using System.IO;
using Android.Content.Res;
using Android.Graphics;
using teltaRia.Core.Utils;
using Application = Android.App.Application;

namespace teltaRia.Droid.Dependency
{
    public class AvatarCreator : IAvatarCreator
    {
        static readonly string[] colors = { "#F44336", "#E91E63", "#9C27B0", "#3F51B5", "#2196F3", "#009688", "#4CAF50", "#FF9800", "#795548", "#607D8B" };

        // A round image of one colour per text with the text (a name's first letters) in white, as PNG.
        public byte[] CreateAvatar(string Text)
        {
            Resources resources = Application.Context.Resources;
            float scale = resources.DisplayMetrics.Density;
            int size = (int)(48 * scale);
            string initials = (Text ?? "").Trim().ToUpper();
            int colorIndex = 0;
            foreach (char c in initials)
            {
                colorIndex += c;
            }

            Bitmap bitmap = Bitmap.CreateBitmap(size, size, Bitmap.Config.Argb8888);
            using (Canvas canvas = new Canvas(bitmap))
            {
                using (Paint paint = new Paint(PaintFlags.AntiAlias))
                {
                    paint.Color = Color.ParseColor(colors[colorIndex % colors.Length]);
                    canvas.DrawCircle(size / 2f, size / 2f, size / 2f, paint);

                    paint.Color = Color.White;
                    paint.TextSize = 18 * scale;
                    Rect bounds = new Rect();
                    paint.GetTextBounds(initials, 0, initials.Length, bounds);
                    canvas.DrawText(initials, (size - bounds.Width()) / 2, (size + bounds.Height()) / 2, paint);
                }
            }

            byte[] img;
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Compress(Bitmap.CompressFormat.Png, 100, ms);
                img = ms.ToArray();
            }
            bitmap.Recycle();
            return img;
        }
    }
}
