// Replaces the WPF render context of the OxyPlot.Wpf assembly (not served by NuGet here): draws OxyPlot.Core's
// lines, polygons and text on a WPF DrawingContext (used by the stand-in Plot control).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    internal class DrawingContextRenderContext : RenderContextBase
    {
        private readonly DrawingContext m_dc;
        private int m_clipCount;

        public DrawingContextRenderContext(DrawingContext dc)
        {
            m_dc = dc;
        }

        public override int ClipCount
        {
            get { return m_clipCount; }
        }

        private static Brush ToBrush(OxyColor color)
        {
            if (!color.IsVisible())
            {
                return null;
            }
            var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }

        private static Pen ToPen(OxyColor color, double thickness, double[] dashArray, OxyPlot.LineJoin lineJoin)
        {
            if (!color.IsVisible() || thickness <= 0)
            {
                return null;
            }
            var pen = new Pen(ToBrush(color), thickness);
            if (dashArray != null && dashArray.Length > 0)
            {
                pen.DashStyle = new DashStyle(dashArray, 0);
            }
            pen.LineJoin = lineJoin == OxyPlot.LineJoin.Round ? PenLineJoin.Round : lineJoin == OxyPlot.LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter;
            pen.Freeze();
            return pen;
        }

        private static StreamGeometry ToGeometry(IList<ScreenPoint> points, bool closed)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                for (int i = 1; i < points.Count; i++)
                {
                    ctx.LineTo(new Point(points[i].X, points[i].Y), true, false);
                }
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// edgeRenderingMode is ignored here and in DrawPolygon, so every edge is drawn as the
        /// DrawingContext draws it by default. OxyPlot's own WPF render contexts use this argument
        /// to choose aliased edges.
        /// </summary>
        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, OxyPlot.LineJoin lineJoin)
        {
            var pen = ToPen(stroke, thickness, dashArray, lineJoin);
            if (pen != null && points != null && points.Count > 1)
            {
                m_dc.DrawGeometry(null, pen, ToGeometry(points, false));
            }
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, OxyPlot.LineJoin lineJoin)
        {
            if (points != null && points.Count > 1)
            {
                m_dc.DrawGeometry(ToBrush(fill), ToPen(stroke, thickness, dashArray, lineJoin), ToGeometry(points, true));
            }
        }

        private static FormattedText Format(string text, string fontFamily, double fontSize, double fontWeight, OxyColor color)
        {
            var weight = fontWeight >= 1 && fontWeight <= 999 ? FontWeight.FromOpenTypeWeight((int)fontWeight) : System.Windows.FontWeights.Normal;
            var typeface = new Typeface(new FontFamily(string.IsNullOrEmpty(fontFamily) ? "Segoe UI" : fontFamily), FontStyles.Normal, weight, FontStretches.Normal);
            return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
                fontSize > 0 ? fontSize : 12, ToBrush(color) ?? Brushes.Black);
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotation,
            OxyPlot.HorizontalAlignment halign, OxyPlot.VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible())
            {
                return;
            }
            var formatted = Format(text, fontFamily, fontSize, fontWeight, fill);
            if (maxSize.HasValue)
            {
                formatted.MaxTextWidth = Math.Max(1, maxSize.Value.Width);
                formatted.MaxTextHeight = Math.Max(1, maxSize.Value.Height);
            }
            double dx = halign == OxyPlot.HorizontalAlignment.Center ? -formatted.Width / 2 : halign == OxyPlot.HorizontalAlignment.Right ? -formatted.Width : 0;
            double dy = valign == OxyPlot.VerticalAlignment.Middle ? -formatted.Height / 2 : valign == OxyPlot.VerticalAlignment.Bottom ? -formatted.Height : 0;
            m_dc.PushTransform(new TranslateTransform(p.X, p.Y));
            m_dc.PushTransform(new RotateTransform(rotation));
            m_dc.DrawText(formatted, new Point(dx, dy));
            m_dc.Pop();
            m_dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
            {
                return OxySize.Empty;
            }
            var formatted = Format(text, fontFamily, fontSize, fontWeight, OxyColors.Black);
            return new OxySize(formatted.Width, formatted.Height);
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            m_dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top, clippingRectangle.Width, clippingRectangle.Height)));
            m_clipCount++;
        }

        public override void PopClip()
        {
            m_dc.Pop();
            m_clipCount--;
        }
    }
}
