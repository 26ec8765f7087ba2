using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quasatro
{
    // Scrive un file Photoshop (PSD) con i livelli modificabili — per finire in InDesign, Illustrator
    // o Affinity. 8 bit per canale, RGB: i canali dei livelli arrivano già pronti dal chiamante,
    // l'immagine fusa viene compressa in PackBits riga per riga.
    public static class PsdFile
    {
        /// <summary>
        /// Writes the PSD from a finished merged image. w must equal merged's pixel width, because
        /// both the row stride here and the row buffer in WriteMerged are sized from it. h must not
        /// exceed its pixel height.
        /// </summary>
        public static void Write(string path, int w, int h, double dpi, List<PsdLayer> layers,
            BitmapSource merged)
        {
            // Conversione *a richiesta*, riga per riga: niente spread intero in memoria a 24 bit.
            BitmapSource src = merged.Format == PixelFormats.Bgr24
                ? merged : new FormatConvertedBitmap(merged, PixelFormats.Bgr24, null, 0);
            // Rows are padded to a multiple of 4 bytes. For example, 1001 pixels give 3003 bytes,
            // which round up to 3004.
            int stride = (src.PixelWidth * 3 + 3) & ~3;

            Write(path, w, h, dpi, layers, (y, line) =>
                src.CopyPixels(new Int32Rect(0, y, src.PixelWidth, 1), line, stride, 0));
        }

        /// <summary>
        /// readRowBgr is called with row indexes 0 to h − 1 in order. It must fill the first w × 3
        /// bytes of the buffer with B, G, R triples.
        /// </summary>
        public static void Write(string path, int w, int h, double dpi, List<PsdLayer> layers,
            Action<int, byte[]> readRowBgr)
        {
            // Limite del formato *classico*: oltre i 30.000 pixel per lato servirebbe il PSB.
            if (w > 30000 || h > 30000)
                throw new InvalidOperationException(
                    "Lo spread supera i 30.000 pixel ammessi dal formato PSD.");
            // Si scrive su un file temporaneo, che sostituisce quello di destinazione solo a
            // scrittura finita.
            string tmp = path + ".tmp";
            using (var fs = new BufferedStream(File.Create(tmp), 1 << 20))
            {
                // Intestazione: 26 byte fissi.
                fs.Write(System.Text.Encoding.ASCII.GetBytes("8BPS"), 0, 4);
                // Version 1 is the classic PSD. The six zero bytes are reserved.
                BE16(fs, 1); fs.Write(new byte[6], 0, 6);
                BE16(fs, 3);            // canali di *colore* della fusione: R, G, B
                // The header stores height before width.
                BE32(fs, h); BE32(fs, w);
                BE16(fs, 8); BE16(fs, 3);   // 8 bit, RGB
                BE32(fs, 0);            // sezione dei dati del modo colore: vuota

                // Risoluzione (IRB 1005): Photoshop, InDesign e Illustrator leggono la risoluzione del
                // documento da qui, in virgola fissa a 16.16 e *con due unità per asse*
                // (HResUnit 1 = pixel per pollice).
                var irb = new MemoryStream();
                irb.Write(System.Text.Encoding.ASCII.GetBytes("8BIM"), 0, 4);
                BE16(irb, 0x03ED); BE16(irb, 0);                 // risorsa 1005, stringa vuota, lunghezza pari
                BE32(irb, 16);                                  // ResolutionInfo, lunghezza di questa risorsa
                // Example: 300 dpi becomes 300 × 65536 = 19,660,800.
                int dpi16 = (int)Math.Round(dpi * 65536);
                BE32(irb, dpi16); BE16(irb, 1); BE16(irb, 2);   // risoluzione orizzontale, unità, misura
                BE32(irb, dpi16); BE16(irb, 1); BE16(irb, 2);   // e verticale
                // The resource block is 28 bytes: signature 4, id 2, name 2, length 4, data 16.
                BE32(fs, (int)irb.Length); irb.WriteTo(fs);

                // Livelli e maschere: prima la tabella dei livelli, poi tutti i canali in sequenza.
                var meta = new MemoryStream();
                // All records come before any channel data. The channel data then follows in the
                // same layer order as the records.
                BE16(meta, layers.Count);
                foreach (var l in layers) WriteRecord(meta, l);
                foreach (var l in layers)
                    foreach (var ch in l.Channels) meta.Write(ch, 0, ch.Length);
                while (meta.Length % 4 != 0) meta.WriteByte(0);          // allineamento a 4 byte
                // The outer length also covers the inner 4-byte length and the 4-byte global mask
                // length written after the layers, hence + 8.
                BE32(fs, (int)meta.Length + 8);
                BE32(fs, (int)meta.Length);                              // sezione livelli e maschere
                meta.WriteTo(fs);

                BE32(fs, 0);   // maschera globale dei livelli: nessuna

                WriteMerged(fs, w, h, readRowBgr);
            }
            // File.Move fails when the destination exists, so the old file is removed first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        static void WriteRecord(Stream s, PsdLayer l)
        {
            BE32(s, l.Top); BE32(s, l.Left); BE32(s, l.Top + l.Height); BE32(s, l.Left + l.Width);
            BE16(s, l.Channels.Length);
            for (int i = 0; i < l.Channels.Length; i++)
            { BE16(s, PsdLayer.ChannelId(i)); BE32(s, l.Channels[i].Length); }
            s.Write(System.Text.Encoding.ASCII.GetBytes("8BIMnorm"), 0, 8);
            s.WriteByte(255);  // opacità
            s.WriteByte(0);    // clipping
            s.WriteByte(0);    // flag: nessuno
            s.WriteByte(0);    // riempitivo

            // Dati aggiuntivi del livello: maschera, intervalli di fusione, nome Pascal e blocco 'luni'.
            var extra = new MemoryStream();
            BE32(extra, 0); BE32(extra, 0);               // maschera del livello e intervalli di fusione: nessuno
            byte[] ascii = System.Text.Encoding.GetEncoding(1252)
                .GetBytes(l.Name.Length > 255 ? l.Name.Substring(0, 255) : l.Name);
            int n = Math.Min(255, ascii.Length);
            extra.WriteByte((byte)n);
            extra.Write(ascii, 0, n);
            // The length byte counts toward the padding. A 6-byte name takes 7 bytes and gets one
            // zero to reach 8.
            while ((n + 1) % 4 != 0) { extra.WriteByte(0); n++; }

            // 'luni': nome del livello in UTF-16; senza, i caratteri accentati diventano "?".
            var uni = new MemoryStream();
            // This count is in UTF-16 code units, not bytes.
            BE32(uni, l.Name.Length);
            byte[] utf16 = System.Text.Encoding.BigEndianUnicode.GetBytes(l.Name);
            uni.Write(utf16, 0, utf16.Length);
            while (uni.Length % 4 != 0) uni.WriteByte(0);
            extra.Write(System.Text.Encoding.ASCII.GetBytes("8BIMluni"), 0, 8);
            BE32(extra, (int)uni.Length);
            uni.WriteTo(extra);

            // The length of the extra data comes before it and includes the 'luni' block.
            BE32(s, (int)extra.Length);
            extra.WriteTo(s);
        }

        static void WriteMerged(Stream s, int w, int h, Action<int, byte[]> readRowBgr)
        {
            int stride = (w * 3 + 3) & ~3;
            // Holds one compressed row per channel and line, in planar order: all R rows, then all
            // G, then all B. Row y of channel c sits at c × h + y.
            var rows = new byte[3 * h][];
            byte[] line = new byte[stride];
            var plane = new byte[w];
            // Le righe si leggono una alla volta e restano in memoria solo compresse: i tre canali
            // non compressi non stanno mai interi in memoria.
            for (int y = 0; y < h; y++)
            {
                readRowBgr(y, line);
                for (int c = 0; c < 3; c++)
                {
                    // The buffer is B, G, R, so PSD channel 0 (red) reads byte 2 of each pixel.
                    int src = (2 - c);   // quello del PSD (R,G,B) dal buffer in BGR
                    for (int x = 0; x < w; x++) plane[x] = line[x * 3 + src];
                    rows[c * h + y] = PackBits.Row(plane, 0, w);
                }
            }
            // The row lengths are 2-byte values, 3 × h of them, in the same order as the rows.
            BE16(s, 1);   // compressione RLE (PackBits): prima le lunghezze di tutte le righe, poi i dati
            foreach (var r in rows) BE16(s, r.Length);
            foreach (var r in rows) s.Write(r, 0, r.Length);
        }

        /// <summary>
        /// All PSD numbers are big-endian. Only the low 16 or 32 bits of v are written.
        /// </summary>
        static void BE16(Stream s, int v) { s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void BE32(Stream s, int v)
        { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    }
}
