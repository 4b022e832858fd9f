// Stand-in for Android.Graphics, Android.Widget and Android.Webkit of Mono.Android: paints and a
// Canvas that keeps what is drawn on it, so the text screen can read it back.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int argb) { Argb32 = argb; }
        internal readonly int Argb32;
        public static Color Transparent => new Color(0);
        public static Color Argb(int alpha, int red, int green, int blue) => new Color(alpha << 24 | red << 16 | green << 8 | blue);
        public override string ToString() => "#" + Argb32.ToString("X8");
    }

    public class MaskFilter : Java.Lang.Object { }

    public class BlurMaskFilter : MaskFilter
    {
        public enum Blur { Normal }
        public BlurMaskFilter(float radius, Blur style) { Radius = radius; }
        internal readonly float Radius;
    }

    public class Typeface : Java.Lang.Object
    {
        internal readonly bool Bold;
        Typeface(bool bold) { Bold = bold; }
        public static Typeface Default { get; } = new Typeface(false);
        public static Typeface DefaultBold { get; } = new Typeface(true);
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public float Left, Top, Right, Bottom;
        public override string ToString() => $"{Left:0},{Top:0},{Right:0},{Bottom:0}";
    }

    public class Paint : Java.Lang.Object
    {
        public enum Style { Fill, Stroke }

        public class FontMetrics
        {
            public float Ascent, Descent;
        }

        internal Style PaintStyle = Style.Fill;
        internal MaskFilter Mask;
        internal Typeface Face = Typeface.Default;
        internal bool Shadow;

        public Color Color { get; set; }
        public bool AntiAlias { get; set; }
        public float TextSize { get; set; } = 12;

        public void SetStyle(Style style) => PaintStyle = style;
        public MaskFilter SetMaskFilter(MaskFilter filter) => Mask = filter;
        public Typeface SetTypeface(Typeface typeface) => Face = typeface;
        /// <summary>
        /// Only whether the radius is above zero is kept in this stub; the offsets and the shadow
        /// colour are ignored, unlike Android, which draws the shadow with them.
        /// </summary>
        public void SetShadowLayer(float radius, float dx, float dy, Color shadowColor) => Shadow = radius > 0;

        /// <summary>A monospaced face: each character is half the text size wide.</summary>
        public float MeasureText(string text) => (text ?? string.Empty).Length * TextSize / 2;

        public FontMetrics GetFontMetrics() => new FontMetrics { Ascent = -TextSize * 0.93f, Descent = TextSize * 0.24f };

        internal string Describe() => (PaintStyle == Style.Stroke ? "outline " : Mask is BlurMaskFilter ? "shadow " : string.Empty) + Color;
    }

    /// <summary>Keeps each drawing call as a line of text.</summary>
    public class Canvas : Java.Lang.Object
    {
        public readonly List<string> Drawn = new List<string>();

        /// <summary>
        /// The corner radii are left out of the record, so rounded rectangles of different radii
        /// read the same.
        /// </summary>
        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) => Drawn.Add($"roundrect({rect}) {paint.Describe()}");
        public void DrawRect(RectF rect, Paint paint) => Drawn.Add($"rect({rect}) {paint.Describe()}");
        /// <summary>
        /// The x and y positions are not recorded, unlike Android, which places the text there, so
        /// only the text and its paint can be read back.
        /// </summary>
        public void DrawText(string text, float x, float y, Paint paint)
            => Drawn.Add($"text \"{text}\" {paint.Color}{(paint.Face.Bold ? " bold" : string.Empty)}{(paint.Shadow ? " shadowed" : string.Empty)}");
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object { }

    public class GradientDrawable : Drawable
    {
        internal Color Color;
        public void SetColor(Color color) => Color = color;
        public override string ToString() => Color.ToString();
    }
}

namespace Android.Widget
{
    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }

        public override void Draw(Android.Graphics.Canvas canvas) => canvas.Drawn.Add($"text \"{Text}\"");
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }
}

namespace Android.Webkit
{
    public class WebSettings : Java.Lang.Object
    {
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }

        public override string ToString()
            => $"zoom {(BuiltInZoomControls ? "on" : "off")}, zoom buttons {(DisplayZoomControls ? "shown" : "hidden")}, {(LoadWithOverviewMode && UseWideViewPort ? "page fits width" : "actual size")}";
    }

    public class WebView : Android.Views.View
    {
        public WebView(Context context) : base(context) { }
        public WebSettings Settings { get; } = new WebSettings();
    }
}
