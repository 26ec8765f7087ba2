/*
 * Prints a reduced guide of the whole album on landscape A4 sheets, with twelve spread thumbnails
 * per sheet in a 3 × 4 grid. Export works out the sheet count, asks RenderSheet for each sheet as
 * a 150 dpi bitmap, and writes it either as a JPEG page of one PDF or as its own image file.
 * RenderSheet lays out a WPF canvas in millimetres scaled by Units.MmToPx. The canvas holds a
 * title, a details line and, for each spread, a thumbnail, an outline and a caption, and is then
 * rasterized.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Quasatro
{
    /// <summary>
    /// Guida alle stampe: fogli A4 orizzontali con piccoli riquadri (aspetto reale delle
    /// pagine, rapporto giusto) così si stampa a casa/in ufficio con una normale stampante.
    /// Ogni foglio diventa un'immagine, salvata come pagina di un PDF o come file immagine.
    /// </summary>
    public static class ContactSheet
    {
        const double SheetW = 297, SheetH = 210;   // A4 orizzontale, mm
        const double Dpi = 150;                    // risoluzione dell'immagine finale
        const int Cols = 3, Rows = 4;

        public static void Export(AlbumProject p, string path, Action<int, int> progress)
        {
            int perSheet = Cols * Rows;
            // Ceiling division with a floor of one: 13 spreads give (13 + 11) / 12 = 2 sheets, and
            // an empty album still gets one blank sheet.
            int sheets = Math.Max(1, (p.Spreads.Count + perSheet - 1) / perSheet);
            bool pdf = System.IO.Path.GetExtension(path).ToLowerInvariant() == ".pdf";
            string dir = System.IO.Path.GetDirectoryName(path);
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            string ext = System.IO.Path.GetExtension(path);
            PdfWriter pw = pdf ? new PdfWriter(path, sheets) : null;
            try
            {
                for (int s = 0; s < sheets; s++)
                {
                    BitmapSource img = RenderSheet(p, s, sheets, perSheet, progress);
                    // PDF pages are JPEG data declared as 297 × 210 mm. For image output with
                    // several sheets, each file gets a 1-based suffix, so album.png becomes
                    // album_1.png, album_2.png and so on; a single sheet keeps the chosen path.
                    if (pdf) pw.AddPage(Exporters.JpegBytes(img, 88), img.PixelWidth, img.PixelHeight,
                                        SheetW, SheetH, 0);
                    else Exporters.SaveImage(img, sheets == 1 ? path
                                        : System.IO.Path.Combine(dir, name + "_" + (s + 1) + ext));
                    GC.Collect();
                }
            }
            catch
            {
                // On failure the writer is disposed and nulled so that finally does not dispose it
                // twice, and the partial PDF is deleted before rethrowing. Image files already
                // saved are kept.
                if (pw != null) { pw.Dispose(); pw = null;
                    try { File.Delete(path); } catch (Exception) { } }
                throw;
            }
            finally { if (pw != null) pw.Dispose(); }
        }

        static BitmapSource RenderSheet(AlbumProject p, int sheet, int sheets, int perSheet, Action<int, int> progress)
        {
            double mm = Units.MmToPx;
            var root = new Canvas { Width = SheetW * mm, Height = SheetH * mm, Background = Brushes.White };
            var textBrush = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x22));
            var gray = new SolidColorBrush(Color.FromRgb(0x77, 0x77, 0x77));

            // Intestazione del foglio
            var title = new TextBlock
            {
                Text = p.Name, FontFamily = new FontFamily("Palatino Linotype"),
                FontSize = 7 * mm, Foreground = textBrush
            };
            Canvas.SetLeft(title, 12 * mm); Canvas.SetTop(title, 8 * mm);
            root.Children.Add(title);
            // The details line shows the page size in cm, two faces per inner spread, the sheet
            // position and today's short date in Italian format.
            var sub = new TextBlock
            {
                Text = string.Format(CultureInfo.GetCultureInfo("it-IT"),
                    "{0:0.#} × {1:0.#} cm · {2} facciate · foglio {3} di {4} · {5:d}",
                    p.PageWidthMm / 10, p.PageHeightMm / 10, p.InnerSpreads.Count() * 2,
                    sheet + 1, sheets, DateTime.Now),
                FontSize = 3.2 * mm, Foreground = gray
            };
            Canvas.SetLeft(sub, 12 * mm); Canvas.SetTop(sub, 18 * mm);
            root.Children.Add(sub);

            // Griglia
            double headerH = 26, sideMargin = 12, colGap = 8, rowGap = 6, labelH = 6;
            // Three columns share the width left after two 12 mm side margins and two 8 mm gaps:
            // (297 - 24 - 16) / 3 ≈ 85.7 mm.
            double cell = (SheetW - 2 * sideMargin - 2 * colGap) / Cols;
            // Row height is what remains after the 26 mm header, 10 mm at the bottom and three 6
            // mm gaps, minus 6 mm for the caption: 156 / 4 - 6 = 33 mm.
            double cellH = (SheetH - headerH - 10 - (Rows - 1) * rowGap) / Rows - labelH;

            for (int k = 0; k < perSheet; k++)
            {
                int i = sheet * perSheet + k;
                if (i >= p.Spreads.Count) break;
                Spread s = p.Spreads[i];
                // The spread size includes bleed on both sides, so thumbnails show the bleed area
                // as well.
                double wmm = p.WidthFor(s) + 2 * p.BleedMm, hmm = p.PageHeightMm + 2 * p.BleedMm;
                // dimensioniamo la facciata per farla stare nel riquadro rispettando il rapporto
                double scale = Math.Min(cell / wmm, cellH / hmm);
                double pw = wmm * scale, ph = hmm * scale;
                // Since pw = wmm × scale, this equals scale × Dpi; a spread shrunk to 0.1 gives
                // 15, which is raised to 20.
                double targetPx = Math.Max(20, pw / 25.4 * Dpi / wmm * 25.4);
                var img = SpreadRenderer.RenderBitmap(p, s, targetPx);
                int col = k % Cols, row = k / Cols;
                // Thumbnails are centred horizontally in their cell and aligned to the top of
                // their row.
                double x0 = sideMargin + col * (cell + colGap) + (cell - pw) / 2;
                double y0 = headerH + row * (cellH + labelH + rowGap);

                var image = new Image
                {
                    Source = img, Width = pw * mm, Height = ph * mm, Stretch = Stretch.Fill
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                Canvas.SetLeft(image, x0 * mm); Canvas.SetTop(image, y0 * mm);
                root.Children.Add(image);
                root.Children.Add(Outline(x0, y0, pw, ph));

                // The caption counts framed photos plus one for a background photo.
                var label = new TextBlock
                {
                    Text = p.LabelFor(i) + "   ·   " +
                           (s.PhotoPaths().Count + (string.IsNullOrEmpty(s.BackgroundPhoto) ? 0 : 1)) + " foto",
                    FontSize = 3.2 * mm, Foreground = textBrush
                };
                Canvas.SetLeft(label, (sideMargin + col * (cell + colGap)) * mm);
                Canvas.SetTop(label, (y0 + ph + 1.2) * mm);
                root.Children.Add(label);
                // Progress is reported against all spreads of the album, not against the current
                // sheet.
                if (progress != null) progress(i + 1, p.Spreads.Count);
            }

            var size = new Size(root.Width, root.Height);
            // The canvas is never shown, so layout is forced by hand before it is rendered.
            root.Measure(size); root.Arrange(new Rect(size)); root.UpdateLayout();
            // At 150 dpi, 297 × 210 mm rounds to 1754 × 1240 pixels.
            int w = (int)Math.Round(SheetW / 25.4 * Dpi), h = (int)Math.Round(SheetH / 25.4 * Dpi);
            var bmp = new RenderTargetBitmap(w, h, Dpi, Dpi, PixelFormats.Pbgra32);
            bmp.Render(root);
            // Converting to Bgr24 drops the alpha channel, and the white canvas background fills
            // the sheet.
            var conv = new FormatConvertedBitmap(bmp, PixelFormats.Bgr24, null, 0);
            conv.Freeze();
            return conv;
        }

        static FrameworkElement Outline(double x, double y, double w, double h)
        {
            const double mmPx = Units.MmToPx;
            var r = new Rectangle
            {
                Width = w * mmPx, Height = h * mmPx,
                Stroke = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                StrokeThickness = 0.2 * mmPx
            };
            Canvas.SetLeft(r, x * mmPx); Canvas.SetTop(r, y * mmPx);
            return r;
        }
    }
}
