// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): plain bookkeeping, not the real product.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte { ByBlock = 0xC0, ByLayer = 0xC1, ByColor = 0xC2, ByAci = 0xC3, ByPen = 0xC4, Foreground = 0xC5, None = 0xC8 }

    public sealed class Color : IEquatable<Color>
    {
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        readonly byte _r, _g, _b;
        Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; _r = r; _g = g; _b = b; }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, Nearest(red, green, blue), red, green, blue);
        static short Nearest(int r, int g, int b) { short best = 1; int d0 = int.MaxValue; for (short i = 1; i < 256; i++) { var c = Aci(i); int d = (c.R - r) * (c.R - r) + (c.G - g) * (c.G - g) + (c.B - b) * (c.B - b); if (d < d0) { d0 = d; best = i; } } return best; }
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer || index == 256) return new Color(ColorMethod.ByLayer, 256, 255, 255, 255);
            if (method == ColorMethod.ByBlock || index == 0) return new Color(ColorMethod.ByBlock, 0, 255, 255, 255);
            var c = Aci(index); return new Color(ColorMethod.ByAci, index, c.R, c.G, c.B);
        }

        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(255, _r, _g, _b);
        public string ColorNameForDisplay => IsByLayer ? "ByLayer" : IsByBlock ? "ByBlock" : IsByAci ? (ColorIndex >= 1 && ColorIndex <= 7 ? AciNames[ColorIndex] : ColorIndex.ToString()) : $"{_r},{_g},{_b}";
        static readonly string[] AciNames = { "", "red", "yellow", "green", "cyan", "blue", "magenta", "white" };

        // The AutoCAD colour index palette: 1-9 fixed, 10-249 hue rows, 250-255 greys.
        static System.Drawing.Color Aci(short i)
        {
            int[][] basic = { new[] { 0, 0, 0 }, new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 }, new[] { 0, 0, 255 }, new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            if (i >= 1 && i <= 9) return System.Drawing.Color.FromArgb(basic[i][0], basic[i][1], basic[i][2]);
            if (i >= 250 && i <= 255) { int g = new[] { 51, 80, 105, 130, 190, 255 }[i - 250]; return System.Drawing.Color.FromArgb(g, g, g); }
            if (i < 10 || i > 255) return System.Drawing.Color.Black;
            double hue = (i / 10 - 1) * 15.0, v = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[(i % 10) / 2], s = i % 2 == 0 ? 1.0 : 0.5;
            double c = v * s, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = v - c, r = 0, gg = 0, b = 0;
            if (hue < 60) { r = c; gg = x; } else if (hue < 120) { r = x; gg = c; } else if (hue < 180) { gg = c; b = x; } else if (hue < 240) { gg = x; b = c; } else if (hue < 300) { r = x; b = c; } else { r = c; b = x; }
            return System.Drawing.Color.FromArgb((int)Math.Round((r + m) * 255), (int)Math.Round((gg + m) * 255), (int)Math.Round((b + m) * 255));
        }

        public bool Equals(Color o) => o != null && ColorMethod == o.ColorMethod && ColorIndex == o.ColorIndex && _r == o._r && _g == o._g && _b == o._b;
        public override bool Equals(object o) => Equals(o as Color);
        public override int GetHashCode() => ((int)ColorMethod << 24) ^ (ColorIndex << 16) ^ (_r << 8) ^ _g ^ (_b << 4);
        public override string ToString() => ColorNameForDisplay;
    }

    public enum TransparencyMethod { ByLayer = 0, ByBlock = 1, ByAlpha = 2, ErrorValue = 3 }

    public struct Transparency
    {
        public TransparencyMethod TransparencyMethod { get; }
        public byte Alpha { get; }
        public Transparency(byte alpha) { Alpha = alpha; TransparencyMethod = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod method) { Alpha = 255; TransparencyMethod = method; }
    }
}
