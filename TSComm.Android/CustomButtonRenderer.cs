/*
 * Draws the CustomButton itself on the Android canvas instead of letting the native child draw, in
 * either a raised style (rounded body over a blurred, offset shadow) or a flat style (plain
 * rectangle with shadowed text), chosen by the element's ButtonStyle. ChildDrawableStateChanged
 * records the pressed state in _isOnDown and invalidates the view, so the next DrawChild pass adds
 * a translucent dark overlay while the button is held. Every Paint is created per draw call and
 * disposed before the draw method returns.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content;
using Android.Views;
using Android.Graphics;

using _OS = System.Environment;
using Android.OS;
using Android.App;

[assembly: ExportRenderer(typeof(TSComm.CustomButton), typeof(TSComm.Android.CustomButtonRenderer))]
namespace TSComm.Android
{
    class CustomButtonRenderer : ButtonRenderer
    {
        /// <summary>
        /// Set by ChildDrawableStateChanged and read by both draw methods; true only while the
        /// child reports Pressed.
        /// </summary>
        bool _isOnDown;

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            // OldElement is null on first attachment, so the layer type is set once rather than on
            // every element swap.
            if (e.OldElement == null)
            {
                if (Build.VERSION.SdkInt < BuildVersionCodes.JellyBeanMr2)
                {
                    // On versions below JellyBeanMr2 the view is rendered with a software layer,
                    // so the drawing here, including the blur mask filter, goes through software
                    // rendering.
                    SetLayerType(LayerType.Software, null);
                }
            }
        }

        // Tracks whether the button is pressed and redraws it, so the draw
        // functions below can add the pressed overlay.
        public override void ChildDrawableStateChanged(global::Android.Views.View child)
        {
            base.ChildDrawableStateChanged(child);
            if (child.Pressed)
            {
                this._isOnDown = true;
                Invalidate();
            }
            else
            {
                this._isOnDown = false;
                Invalidate();
            }
        }

        protected override bool DrawChild(Canvas canvas, global::Android.Views.View child, long drawingTime)
        {
            // For Raised and Flat the native child is never drawn; only the custom drawing
            // appears. Any other style value falls through to the default child drawing.
            switch (((CustomButton)Element).ButtonStyle)
            {
                case ButtonStyle.Raised:
                    return DrawRaisedButton(canvas);
                case ButtonStyle.Flat:
                    return DrawFlatButton(canvas);
            }

            return base.DrawChild(canvas, child, drawingTime);
        }

        bool DrawRaisedButton(Canvas canvas)
        {
            var button = (CustomButton)Element;
            var metrics = Context.Resources.DisplayMetrics;


            Paint paint = new Paint();
            paint.Color = button.BackgroundColor.ToAndroid();
            paint.AntiAlias = true;

            Paint backgroundPremultipliedPaint = new Paint();
            backgroundPremultipliedPaint.Color = global::Android.Graphics.Color.Argb(50, 0, 0, 0);
            backgroundPremultipliedPaint.AntiAlias = true;

            Paint outlinePaint = new Paint();
            outlinePaint.SetStyle(Paint.Style.Stroke);
            outlinePaint.Color = button.BackgroundColor.ToAndroid();
            outlinePaint.AntiAlias = true;

            Paint shadowPaint = new Paint();
            shadowPaint.SetStyle(Paint.Style.Fill);
            shadowPaint.Color = global::Android.Graphics.Color.Argb(150, 0, 0, 0);
            BlurMaskFilter maskFilter = new BlurMaskFilter(2, BlurMaskFilter.Blur.Normal);
            shadowPaint.SetMaskFilter(maskFilter);
            shadowPaint.AntiAlias = true;

            Paint textPaint = new Paint();
            // Converts the element font size to pixels with the screen density plus 0.5; for
            // example, size 14 at density 2 gives 28.5.
            textPaint.TextSize = (float)(button.FontSize * metrics.Density) + 0.5f;
            textPaint.Color = button.TextColor.ToAndroid();
            textPaint.SetTypeface(button.FontAttributes == FontAttributes.Bold ? Typeface.DefaultBold : Typeface.Default);
            textPaint.AntiAlias = true;

            float x = (Width - textPaint.MeasureText(button.Text)) / 2;
            Paint.FontMetrics textMetrics = textPaint.GetFontMetrics();
            // Centres the text vertically from the font metrics; with Height 100, Ascent -30 and
            // Descent 8 this gives 50 + 19 - 8 = 61 as the baseline.
            float y = Height / 2 + (textMetrics.Descent - textMetrics.Ascent) / 2 - textMetrics.Descent;

            float elevation = 8f;
            // The body stops elevation pixels above the bottom, and the shadow starts elevation
            // pixels down and stops elevation/2 above the bottom; with Height 60 the body spans 0
            // to 52 and the shadow spans 8 to 56, so the shadow shows below the body.
            RectF topRectangle = new RectF(0, 0, Width, Height - elevation);
            RectF backgroundRectangle = new RectF(0, elevation, Width, Height - elevation / 2);
            float cornerRadius = button.BorderRadius * metrics.Density;
            // The shadow is drawn first so the body painted next covers all of it except the lower
            // edge.
            canvas.DrawRoundRect(backgroundRectangle, cornerRadius, cornerRadius, shadowPaint);

            canvas.DrawRoundRect(topRectangle, cornerRadius, cornerRadius, paint);

            // The baseline is raised by half the elevation so the text stays centred on the
            // shorter body rectangle rather than on the full view height.
            canvas.DrawText(button.Text, x, y - (elevation / 2), textPaint);

            canvas.DrawRoundRect(topRectangle, cornerRadius, cornerRadius, outlinePaint);

            if (_isOnDown)
            {
                // The overlay is drawn last so it darkens the body, text and outline alike.
                canvas.DrawRoundRect(topRectangle, cornerRadius, cornerRadius, backgroundPremultipliedPaint);
            }

            paint.Dispose();
            outlinePaint.Dispose();
            shadowPaint.Dispose();
            backgroundPremultipliedPaint.Dispose();
            textPaint.Dispose();

            return true;
        }

        bool DrawFlatButton(Canvas canvas)
        {
            var button = (CustomButton)Element;
            var metrics = Context.Resources.DisplayMetrics;

            Paint paint = new Paint();
            paint.Color = button.BackgroundColor.ToAndroid();
            paint.AntiAlias = true;

            Paint backgroundPremultipliedPaint = new Paint();
            backgroundPremultipliedPaint.Color = global::Android.Graphics.Color.Argb(50, 0, 0, 0);
            backgroundPremultipliedPaint.AntiAlias = true;

            Paint outlinePaint = new Paint();
            outlinePaint.SetStyle(Paint.Style.Stroke);
            outlinePaint.Color = button.BackgroundColor.ToAndroid();
            outlinePaint.AntiAlias = true;

            Paint textPaint = new Paint();
            textPaint.TextSize = (float)(button.FontSize * metrics.Density) + 0.5f;
            textPaint.Color = button.TextColor.ToAndroid();
            textPaint.SetTypeface(button.FontAttributes == FontAttributes.Bold ? Typeface.DefaultBold : Typeface.Default);
            textPaint.SetShadowLayer(2, 2, 2, global::Android.Graphics.Color.Argb(150, 0, 0, 0));
            textPaint.AntiAlias = true;

            float x = (Width - textPaint.MeasureText(button.Text)) / 2;
            Paint.FontMetrics textMetrics = textPaint.GetFontMetrics();
            float y = Height / 2 + (textMetrics.Descent - textMetrics.Ascent) / 2 - textMetrics.Descent;

            // The flat style uses the full view bounds with square corners and no elevation, so
            // the text is not offset.
            RectF topRectangle = new RectF(0, 0, Width, Height);
            canvas.DrawRect(topRectangle, paint);

            canvas.DrawText(button.Text, x, y, textPaint);
            canvas.DrawRect(topRectangle, outlinePaint);

            if (_isOnDown)
            {
                canvas.DrawRect(topRectangle, backgroundPremultipliedPaint);
            }

            paint.Dispose();
            outlinePaint.Dispose();
            backgroundPremultipliedPaint.Dispose();
            textPaint.Dispose();

            return true;
        }
    }


}
