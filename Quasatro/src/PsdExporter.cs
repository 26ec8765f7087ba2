/*
 * Writes spreads as layered Photoshop files. ExportSpreads names one file per chosen spread and
 * calls WriteSpread, which renders the flattened spread and then builds a layer stack. The stack
 * holds a solid background colour, the background photo if there is one, and one layer per frame
 * and per decoration, in that order. Each layer is rendered from a throwaway spread holding only
 * that element on a transparent ground, then cropped to its visible area. PsdLayer stores four
 * PackBits-encoded channels, which PsdFile writes together with the composite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quasatro
{
    /// <summary>
    /// Esportazione delle facciate in PSD a livelli: uno sfondo pieno, la foto di sfondo e
    /// un livello per ogni cornice e ogni decorazione, più l'immagine composita.
    /// </summary>
    public static class PsdExporter
    {
        public static void ExportSpreads(AlbumProject p, IList<int> indexes, string path, Action<int, int> progress)
        {
            string dir = Path.GetDirectoryName(path);
            string baseName = Path.GetFileNameWithoutExtension(path);
            for (int n = 0; n < indexes.Count; n++)
            {
                int i = indexes[n];
                Spread s = p.Spreads[i];
                // A single index writes to the chosen path with a .psd extension. Several indexes
                // get the base name plus "copertina" for a cover, or a two-digit 1-based number,
                // so index 2 gives album_03.psd.
                string file = indexes.Count == 1 ? Path.ChangeExtension(path, ".psd")
                    : Path.Combine(dir, baseName + "_" + (s.IsCover ? "copertina" : (i + 1).ToString("00")) + ".psd");
                WriteSpread(p, s, file, Exporters.PrintDpi);
                if (progress != null) progress(n + 1, indexes.Count);
                GC.Collect();
            }
        }

        public static void WriteSpread(AlbumProject p, Spread s, string path, double dpi)
        {
            // The composite's pixel size is the bound every layer is clipped to.
            BitmapSource composite = SpreadRenderer.RenderBitmap(p, s, dpi);
            int w = composite.PixelWidth, h = composite.PixelHeight;
            var layers = new List<PsdLayer>();
            // An unparsable background colour becomes a white layer rather than an error.
            layers.Add(PsdLayer.Solid("Sfondo", w, h, ParseColor(s.Background)));

            // Each photo path is loaded at most once per spread, while adjustments are applied
            // anew for every frame, so frames sharing a photo can each keep their own settings.
            var cache = new Dictionary<string, BitmapSource>();
            Func<PhotoFrame, BitmapSource> getImage = f =>
            {
                BitmapSource img;
                if (!cache.TryGetValue(f.PhotoPath, out img))
                {
                    img = ImageLoader.Load(f.PhotoPath, 0);
                    cache[f.PhotoPath] = img;
                }
                return Adjustments.Apply(img, f);
            };

            if (!string.IsNullOrEmpty(s.BackgroundPhoto))
            {
                // This layer keeps only the background photo with its opacity and black-and-white
                // flag; the fully transparent colour adds no fill.
                var bg = new Spread
                {
                    Background = "#00000000", BackgroundPhoto = s.BackgroundPhoto,
                    BackgroundOpacity = s.BackgroundOpacity, BackgroundBlackWhite = s.BackgroundBlackWhite,
                    IsCover = s.IsCover
                };
                AddLayer(layers, p, bg, getImage, dpi, w, h, "Foto di sfondo – " + Path.GetFileName(s.BackgroundPhoto));
            }

            foreach (PhotoFrame f in s.Frames)
            {
                var only = new Spread { Background = "#00000000", IsCover = s.IsCover };
                only.Frames.Add(f);
                string name = string.IsNullOrEmpty(f.PhotoPath) ? "Cornice vuota" : Path.GetFileName(f.PhotoPath);
                AddLayer(layers, p, only, getImage, dpi, w, h, name);
            }

            foreach (DecorItem d in s.Items)
            {
                var only = new Spread { Background = "#00000000", IsCover = s.IsCover };
                only.Items.Add(d);
                // Text layers are named after their text flattened to one line, and graphics after
                // their kind.
                string name = d.IsText ? "Testo – " + (d.Text ?? "").Replace("\n", " ").Trim() : "Grafica – " + d.Kind;
                AddLayer(layers, p, only, getImage, dpi, w, h, name);
            }

            PsdFile.Write(path, w, h, dpi, layers, composite);
        }

        /// <summary>Rende da sola la facciata ridotta e ritaglia il livello sull'area occupata (con 8 mm di margine).</summary>
        static void AddLayer(List<PsdLayer> layers, AlbumProject p, Spread only,
                             Func<PhotoFrame, BitmapSource> getImage, double dpi, int w, int h, string name)
        {
            Canvas canvas = SpreadRenderer.Build(p, only, getImage, false, null);
            // The background is forced transparent so that only the element contributes pixels.
            canvas.Background = Brushes.Transparent;
            var size = new Size(canvas.Width, canvas.Height);
            // The canvas is not in a window, so layout runs by hand before any bounds are read.
            canvas.Measure(size); canvas.Arrange(new Rect(size)); canvas.UpdateLayout();

            Rect bounds = Rect.Empty;
            // The visible area is the union of each child's drawn bounds, mapped into canvas
            // coordinates so that transforms are included. An element that draws nothing produces
            // no layer.
            foreach (UIElement child in canvas.Children)
            {
                Rect b = VisualTreeHelper.GetDescendantBounds(child);
                if (!b.IsEmpty) bounds.Union(child.TransformToAncestor(canvas).TransformBounds(b));
            }
            if (bounds.IsEmpty) return;

            // The 8 mm padding is trimmed back to the canvas, so the crop never reaches outside
            // the spread.
            double pad = 8 * Units.MmToPx;
            bounds.Inflate(pad, pad);
            bounds.Intersect(new Rect(size));
            if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1) return;

            // Canvas units are 1/96 inch, so at 300 dpi the scale is 3.125 and a bound at 10.3
            // becomes pixel 32. Left and top round down, while right and bottom round up and are
            // capped at the composite size.
            double scale = dpi / 96.0;
            int left = (int)Math.Floor(bounds.X * scale);
            int top = (int)Math.Floor(bounds.Y * scale);
            int right = Math.Min(w, (int)Math.Ceiling(bounds.Right * scale));
            int bottom = Math.Min(h, (int)Math.Ceiling(bounds.Bottom * scale));
            if (right <= left || bottom <= top) return;

            // The clip is the crop size in canvas units. Shifting the holder by -left / scale puts
            // the crop's corner at the origin, so rendering at dpi yields exactly the cropped
            // pixel size.
            var clip = new Canvas { Width = (right - left) / scale, Height = (bottom - top) / scale, ClipToBounds = true };
            var holder = new Canvas { Width = canvas.Width, Height = canvas.Height };
            Canvas.SetLeft(holder, -left / scale); Canvas.SetTop(holder, -top / scale);
            holder.Children.Add(canvas);
            clip.Children.Add(holder);
            var clipSize = new Size(clip.Width, clip.Height);
            clip.Measure(clipSize); clip.Arrange(new Rect(clipSize)); clip.UpdateLayout();

            var bmp = new RenderTargetBitmap(right - left, bottom - top, dpi, dpi, PixelFormats.Pbgra32);
            bmp.Render(clip);
            PsdLayer layer = PsdLayer.FromPremultiplied(name, left, top, bmp);
            if (layer != null) layers.Add(layer);
        }

        static Color ParseColor(string c)
        {
            try { return (Color)ColorConverter.ConvertFromString(c); }
            catch (Exception) { return Colors.White; }
        }
    }

    public sealed class PsdLayer
    {
        public string Name;
        public int Left, Top, Width, Height;
        /// <summary>
        /// Each array holds encoded output from PackBits.Channel, not raw pixels.
        /// </summary>
        public byte[][] Channels;   // ordine PSD: A, R, G, B

        /// <summary>Identificativi canale PSD: -1 trasparenza, 0 R, 1 G, 2 B.</summary>
        public static short ChannelId(int i) { return Ids[i]; }
        static readonly short[] Ids = { -1, 0, 1, 2 };

        public static PsdLayer Solid(string name, int w, int h, Color c)
        {
            byte[] vals = { 255, c.R, c.G, c.B };
            var ch = new byte[4][];
            var data = new byte[w];
            for (int i = 0; i < 4; i++)
            {
                for (int x = 0; x < w; x++) data[x] = vals[i];
                // Every row is identical, so one encoded row is reused for all h rows.
                ch[i] = PackBits.Channel(data, w, h, true);
            }
            return new PsdLayer { Name = name, Left = 0, Top = 0, Width = w, Height = h, Channels = ch };
        }

        /// <summary>Dal bitmap premoltiplicato del renderer, con rimozione della premoltiplica.</summary>
        public static PsdLayer FromPremultiplied(string name, int left, int top, BitmapSource bmp)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            int stride = w * 4;
            var px = new byte[stride * h];
            // Pbgra32 bytes come as B, G, R, A, with colour already multiplied by alpha.
            bmp.CopyPixels(px, stride, 0);
            var a = new byte[w * h]; var r = new byte[w * h]; var g = new byte[w * h]; var b = new byte[w * h];
            bool any = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = y * stride + x * 4, k = y * w + x;
                    byte alpha = px[o + 3];
                    a[k] = alpha;
                    if (alpha == 0) continue;
                    any = true;
                    b[k] = Unmul(px[o], alpha); g[k] = Unmul(px[o + 1], alpha); r[k] = Unmul(px[o + 2], alpha);
                }
            // Returns null when no pixel has any alpha, and the caller then adds no layer.
            if (!any) return null;
            var chans = new[] { a, r, g, b };
            var enc = new byte[4][];
            for (int i = 0; i < 4; i++) enc[i] = PackBits.Channel(chans[i], w, h, false);
            return new PsdLayer { Name = name, Left = left, Top = top, Width = w, Height = h, Channels = enc };
        }

        static byte Unmul(byte c, byte a)
        {
            // Divides the alpha back out with rounding: c = 64 at a = 128 gives (16320 + 64) / 128
            // = 128. Opaque pixels pass through unchanged.
            return a == 255 ? c : (byte)Math.Min(255, (c * 255 + a / 2) / a);
        }
    }

    /// <summary>Compressione PackBits per righe – il formato nativo dei PSD.</summary>
    public static class PackBits
    {
        /// <summary>
        /// Output is a compression code, then every row's encoded length as big-endian 16-bit
        /// values, then the rows themselves. With sameRow, data holds a single row of w bytes.
        /// </summary>
        public static byte[] Channel(byte[] data, int w, int h, bool sameRow)
        {
            using (var ms = new MemoryStream())
            {
                WriteBE16(ms, 1);  // compressione = RLE
                var rows = new byte[h][];
                byte[] one = null;
                if (sameRow) one = Row(data, 0, w);
                for (int y = 0; y < h; y++) rows[y] = sameRow ? one : Row(data, y * w, w);
                foreach (var r in rows) WriteBE16(ms, r.Length);
                foreach (var r in rows) ms.Write(r, 0, r.Length);
                return ms.ToArray();
            }
        }

        public static byte[] Row(byte[] data, int start, int count)
        {
            var outp = new List<byte>(count / 2 + 8);
            int i = 0;
            while (i < count)
            {
                // esecuzione di valori uguali
                int run = 1;
                while (i + run < count && run < 128 && data[start + i + run] == data[start + i]) run++;
                // Runs of three or more equal bytes become a count byte 257 - run (read as the
                // signed 1 - run) followed by the byte, with at most 128 repeats. For example, 5,
                // 5, 5, 7, 8 gives 254, 5 and then the literal 1, 7, 8.
                if (run >= 3)
                {
                    outp.Add((byte)(257 - run)); outp.Add(data[start + i]); i += run;
                    continue;
                }
                // sequenza letterale finché non parte una ripetizione
                int lit = 0;
                while (i + lit < count && lit < 128)
                {
                    // A literal stops where three equal bytes begin so that they can be coded as a
                    // run; its header is its length minus 1, from 0 to 127.
                    if (i + lit + 2 < count && data[start + i + lit] == data[start + i + lit + 1] &&
                        data[start + i + lit] == data[start + i + lit + 2]) break;
                    lit++;
                }
                outp.Add((byte)(lit - 1));
                for (int k = 0; k < lit; k++) outp.Add(data[start + i + k]);
                i += lit;
            }
            return outp.ToArray();
        }

        public static void WriteBE16(Stream s, int v)
        {
            // High byte first; only the low 16 bits of v are written.
            s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }
    }
}
