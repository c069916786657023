// Stand-in for mobileNSCoreLib (the maker's core library, not served): a view the person signs on; keeps the strokes as points.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace mobileNSCoreLib
{
    public class SignaturePad : ContentView
    {
        const int Margin = 10;

        readonly List<List<Point>> strokes = new List<List<Point>>();

        // A signature given back by GetPointString(), shown again on the pad.
        public string DefaultPoints
        {
            get { return GetPointString(); }
            set
            {
                strokes.Clear();
                strokes.AddRange(Parse(value));
                OnPropertyChanged();
            }
        }

        // The person draws one stroke (the device's drawing on the pad).
        public void AddStroke(IEnumerable<Point> points)
        {
            List<Point> stroke = points.ToList();
            if (stroke.Count > 0)
            {
                strokes.Add(stroke);
                OnPropertyChanged(nameof(DefaultPoints));
            }
        }

        // Strokes separated by ';', points of a stroke by ' ', each point "x,y".
        public string GetPointString()
        {
            return string.Join(";", strokes.Select(stroke => string.Join(" ", stroke.Select(p => p.X.ToString(CultureInfo.InvariantCulture) + "," + p.Y.ToString(CultureInfo.InvariantCulture)))));
        }

        // The strokes drawn black on white as a PNG, base64; empty when nothing is signed.
        public string GetBase64String()
        {
            if (strokes.Count == 0)
            {
                return string.Empty;
            }
            int width = (int)Math.Ceiling(strokes.SelectMany(s => s).Max(p => p.X)) + Margin;
            int height = (int)Math.Ceiling(strokes.SelectMany(s => s).Max(p => p.Y)) + Margin;
            SignatureImage image = new SignatureImage(Math.Max(width, 1), Math.Max(height, 1));
            foreach (List<Point> stroke in strokes)
            {
                for (int i = 0; i < stroke.Count; i++)
                {
                    Point from = stroke[Math.Max(i - 1, 0)];
                    image.DrawLine((int)Math.Round(from.X), (int)Math.Round(from.Y), (int)Math.Round(stroke[i].X), (int)Math.Round(stroke[i].Y));
                }
            }
            return Convert.ToBase64String(image.ToPng());
        }

        static IEnumerable<List<Point>> Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }
            foreach (string part in text.Split(';'))
            {
                List<Point> stroke = new List<Point>();
                foreach (string pair in part.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] xy = pair.Split(',');
                    double x, y;
                    if (xy.Length == 2
                        && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        && x >= 0 && y >= 0)
                    {
                        stroke.Add(new Point(x, y));
                    }
                }
                if (stroke.Count > 0)
                {
                    yield return stroke;
                }
            }
        }
    }
}
