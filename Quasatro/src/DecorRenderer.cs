using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Quasatro
{
    // ------------------------ Render dei decori ------------------------
    /// <summary>Brush da scheda: #rrggbb fisso o "oro".</summary>
    public static class DecorRenderer
    {
        public static Brush MakeBrush(string color)
        {
            if (color == "oro")
            {
                var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(140, 107, 63), 0.0));
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(230, 207, 139), 0.45));
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(184, 147, 82), 0.7));
                grad.GradientStops.Add(new GradientStop(Color.FromRgb(140, 107, 63), 1.0));
                grad.Freeze();
                return grad;
            }
            return SpreadRenderer.ParseBrush(color);
        }

        public static double PtToDip(double pt) { return pt * 96.0 / 72.0; }

        public static FrameworkElement Build(DecorItem item, double w, double h)
        {
            var panel = new Grid
            {
                Width = w,
                Height = h,
                Background = Brushes.Transparent,
                Opacity = Math.Max(0.05, Math.Min(1.0, item.Opacity))
            };
            Brush brush = MakeBrush(item.Color);
            if (item.IsText)
            {
                Brush tb = brush;
                if (item.Glow && brush is SolidColorBrush sc)
                {
                    Color c = sc.Color;
                    tb = new SolidColorBrush(Color.FromRgb(
                        (byte)(c.R + (255 - c.R) * 0.75),
                        (byte)(c.G + (255 - c.G) * 0.75),
                        (byte)(c.B + (255 - c.B) * 0.75)));
                }
                panel.Children.Add(new SpacedText(item, tb));
            }
            else
            {
                GraphicDef def = DecorCatalog.Graphic(item.Kind);
                if (def != null)
                {
                    if (def.Fill != null)
                        panel.Children.Add(new Path { Data = def.Fill(w, h), Fill = brush });
                    if (def.Stroke != null)
                        panel.Children.Add(new Path
                        {
                            Data = def.Stroke(w, h),
                            Stroke = brush,
                            StrokeThickness = Math.Max(0.1, item.StrokeMm) * Units.MmToPx,
                            StrokeStartLineCap = PenLineCap.Round,
                            StrokeEndLineCap = PenLineCap.Round,
                            StrokeLineJoin = PenLineJoin.Round
                        });
                    if (def.UsesText)
                    {
                        DecorItem t = item.Clone();
                        t.Align = 1;
                        panel.Children.Add(new SpacedText(t, brush)
                        {
                            Margin = new Thickness(w * 0.15, h * 0.15, w * 0.15, h * 0.15)
                        });
                    }
                }
            }

            if (item.Glow)
            {
                var glow = brush as SolidColorBrush;
                panel.Effect = new DropShadowEffect
                {
                    Color = glow != null ? glow.Color : Color.FromRgb(255, 126, 219),
                    ShadowDepth = 0,
                    Opacity = 1,
                    BlurRadius = Math.Max(5, PtToDip(item.FontSizePt) * 0.32)
                };
            }
            else if (item.Shadow)
                panel.Effect = new DropShadowEffect { BlurRadius = 3 * Units.MmToPx, ShadowDepth = 0.8 * Units.MmToPx, Opacity = 0.45 };
            if (item.Rotation != 0)
            {
                panel.RenderTransformOrigin = new Point(0.5, 0.5);
                panel.RenderTransform = new RotateTransform(item.Rotation);
            }
            return panel;
        }
    }

    /// <summary>Testo centrato con lettere distanziate e righe a capo.</summary>
    public class SpacedText : FrameworkElement
    {
        readonly DecorItem item;
        readonly Brush brush;

        public SpacedText(DecorItem item, Brush brush)
        {
            this.item = item;
            this.brush = brush;
            IsHitTestVisible = false;
        }

        FormattedText Format(string s, Typeface tf, double size)
        {
            return new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, tf, size, brush);
        }

        protected override void OnRender(DrawingContext dc)
        {
            string content = item.Text ?? "";
            if (item.Uppercase) content = content.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
            string[] lines = content.Replace("\r", "").Split('\n');
            double fontDip = DecorRenderer.PtToDip(Math.Max(1, item.FontSizePt));
            var tf = new Typeface(
                FontLibrary.Resolve(item.FontFamily),
                item.Italic ? FontStyles.Italic : FontStyles.Normal,
                item.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
            double extra = item.Spacing * fontDip;
            Brush label = string.IsNullOrEmpty(item.LabelColor) ? null : DecorRenderer.MakeBrush(item.LabelColor);

            var widths = new double[lines.Length];
            var heights = new double[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                FormattedText whole = Format(lines[i].Length == 0 ? " " : lines[i], tf, fontDip);
                heights[i] = whole.Height * Math.Max(0.5, item.LineHeight);
                widths[i] = lines[i].Length == 0 ? 0 : whole.WidthIncludingTrailingWhitespace + extra * (lines[i].Length - 1);
                if (extra != 0)
                {
                    double total = 0;
                    foreach (char ch in lines[i])
                        total += Format(ch.ToString(), tf, fontDip).WidthIncludingTrailingWhitespace;
                    widths[i] = total + extra * Math.Max(0, lines[i].Length - 1);
                }
            }

            double pad = label != null ? fontDip * 0.45 : 0;
            double vpad = label != null ? fontDip * 0.12 : 0;
            double blockHeight = heights.Sum() + vpad * 2 * lines.Length;
            double y = (ActualHeight - blockHeight) / 2;
            for (int i = 0; i < lines.Length; i++)
            {
                double x = item.Align == 0 ? pad
                    : item.Align == 2 ? ActualWidth - widths[i] - pad
                    : (ActualWidth - widths[i]) / 2;
                y += vpad;
                if (label != null && lines[i].Length > 0)
                    dc.DrawRoundedRectangle(label, null,
                        new Rect(x - pad, y - vpad, widths[i] + pad * 2, heights[i] + vpad * 2),
                        fontDip * 0.25, fontDip * 0.25);
                if (extra == 0)
                    dc.DrawText(Format(lines[i], tf, fontDip), new Point(x, y));
                else
                    foreach (char ch in lines[i])
                    {
                        FormattedText ft = Format(ch.ToString(), tf, fontDip);
                        dc.DrawText(ft, new Point(x, y));
                        // avanzamento per carattere: stessa metrica della misurazione
                        x += ft.WidthIncludingTrailingWhitespace + extra;
                    }
                y += heights[i] + vpad;
            }
        }
    }
}
