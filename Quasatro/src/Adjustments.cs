/*
 * Applies per-frame photo corrections to a bitmap and reports whether a frame has any and what
 * they are. Apply converts the source to Bgra32 and maps each channel through a 256-entry table
 * that combines exposure, contrast and temperature. It then blends each pixel toward its luminance
 * for saturation and toward a tint for toning, clamping only at the end. HasAny gates Apply so
 * that untouched frames get their source back, and Signature gives a culture-independent string of
 * the same values.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Quasatro
{
    /// <summary>Regolazioni fotografiche applicate alle singole cornici del fotolibro.</summary>
    public static class Adjustments
    {
        public static bool HasAny(PhotoFrame f)
        {
            // A tone counts only when HasTone holds, so a tone color with a zero amount leaves the
            // frame unadjusted.
            return f.Exposure != 0 || f.Contrast != 0 || f.Temperature != 0 || f.Saturation != 0 || f.BlackWhite || HasTone(f);
        }

        public static bool HasTone(PhotoFrame f)
        {
            return !string.IsNullOrEmpty(f.ToneColor) && f.ToneAmount > 0;
        }

        /// <summary>Firma compatta dei livelli correnti.</summary>
        public static string Signature(PhotoFrame f)
        {
            // Invariant culture keeps the decimal separator fixed. Tone fields collapse to empty
            // and 0 when the tone is inactive, so frames that differ only in an unused tone color
            // share a signature.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                 "{0:0.###}|{1:0.###}|{2:0.###}|{3:0.###}|{4}|{5}|{6:0.###}",
                                 f.Exposure, f.Contrast, f.Temperature, f.Saturation, f.BlackWhite,
                                 HasTone(f) ? f.ToneColor : "", HasTone(f) ? f.ToneAmount : 0.0);
        }

        static readonly System.Windows.Media.Color DefaultTone = System.Windows.Media.Color.FromRgb(0x70, 0x42, 0x14);

        /// <summary>Applica i livelli al bitmap e restituisce un nuovo bitmap congelato.</summary>
        public static BitmapSource Apply(BitmapSource src, PhotoFrame f)
        {
            // Returns the very same source, not a frozen copy, when there is no bitmap or nothing
            // to do.
            if (src == null || !HasAny(f)) return src;
            var conv = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight;
            int stride = w * 4;
            var px = new byte[stride * h];
            conv.CopyPixels(px, stride, 0);

            // Exposure is in stops: 1 doubles every channel and -1 halves it.
            double gain = Math.Pow(2, f.Exposure);
            double ctr = 1 + f.Contrast;
            // Temperatura: spostamento di colore caldo/freddo (moltiplicatori su canali R/B).
            double[] lutR = BuildLut(gain * (1 + 0.12 * f.Temperature), ctr);
            double[] lutG = BuildLut(gain, ctr);
            double[] lutB = BuildLut(gain * (1 - 0.12 * f.Temperature), ctr);
            double sat = f.BlackWhite ? 0 : 1 + f.Saturation;
            bool doSat = Math.Abs(sat - 1) > 1e-6;

            // Viraggio seppia/colorato: punta le luminanze verso un colore mantenendo il tono della foto.
            bool doTone = HasTone(f);
            double tr = 1, tg = 1, tb = 1, amount = doTone ? Math.Min(1.0, f.ToneAmount) : 0;
            if (doTone)
            {
                System.Windows.Media.Color tc;
                try { tc = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(f.ToneColor); }
                catch (Exception) { tc = DefaultTone; }
                // Dividing by the tone color's luminance lets lum × tr rebuild that color at the
                // pixel's own brightness. The floor of 1 keeps a black tone from dividing by zero.
                double lum = Math.Max(1, 0.2126 * tc.R + 0.7152 * tc.G + 0.0722 * tc.B);
                tr = tc.R / lum; tg = tc.G / lum; tb = tc.B / lum;
            }

            // Rows run in parallel; each writes only its own bytes of px, and the tables are only
            // read.
            System.Threading.Tasks.Parallel.For(0, h, y =>
            {
                int row = y * stride;
                for (int i = 0; i < w; i++)
                {
                    int o = row + i * 4;
                    double b = lutB[px[o]], g = lutG[px[o + 1]], r = lutR[px[o + 2]];
                    if (doSat)
                    {
                        double lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                        r = lum + (r - lum) * sat;
                        g = lum + (g - lum) * sat;
                        b = lum + (b - lum) * sat;
                    }
                    if (doTone)
                    {
                        double lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                        // Amount is capped at 1, where the pixel becomes the tint at its own
                        // luminance.
                        r += (lum * tr - r) * amount;
                        g += (lum * tg - g) * amount;
                        b += (lum * tb - b) * amount;
                    }
                    px[o] = Clamp(b); px[o + 1] = Clamp(g); px[o + 2] = Clamp(r);
                }
            });
            var res = BitmapSource.Create(w, h, src.DpiX, src.DpiY,
                System.Windows.Media.PixelFormats.Bgra32, null, px, stride);
            res.Freeze();
            return res;
        }

        static double[] BuildLut(double gain, double contrast)
        {
            var lut = new double[256];
            for (int i = 0; i < 256; i++)
            {
                // Example with gain 2 and contrast 1.5: i = 100 gives 0.784, then (0.784 - 0.5) ×
                // 1.5 + 0.5 = 0.926, stored as 236.25. Values are left unclamped here.
                double v = i / 255.0 * gain;
                v = (v - 0.5) * contrast + 0.5;
                lut[i] = v * 255.0;
            }
            return lut;
        }

        /// <summary>
        /// Rounds half up inside the range, so 236.25 becomes 236 and 236.5 becomes 237.
        /// </summary>
        static byte Clamp(double v) { return v <= 0 ? (byte)0 : (v >= 255 ? (byte)255 : (byte)(v + 0.5)); }
    }
}
