/*
 * Writes real export files into temporary folders and reads the bytes back to check them. It
 * covers the PDF writer's page count, page boxes and cross-reference offsets, the PackBits row and
 * channel encoder against a local decoder, and the PSD header, layer name encodings and merged
 * image. It also checks inner page numbering and update version comparison. The PDF tests rely on
 * the writer being told its page count up front and finishing the file only when that many pages
 * were added before it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Quasatro;
using Xunit;

namespace Quasatro.Tests
{
    public class ExportWriterTests
    {
        [Fact]
        public void PdfHasEveryPageAndAnXrefPointingAtItsObjects()
        {
            string path = Path.Combine(TempDir.Make(), "album.pdf");
            byte[] jpeg = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
            using (var pdf = new PdfWriter(path, 2))
            {
                pdf.AddPage(jpeg, 40, 20, 606, 306, 3);
                pdf.AddPage(jpeg, 40, 20, 606, 306, 3);
                // The writer was opened for two pages, so a third AddPage must throw rather than
                // grow the file.
                Assert.Throws<InvalidOperationException>(() => pdf.AddPage(jpeg, 1, 1, 10, 10, 0));
            }
            byte[] bytes = File.ReadAllBytes(path);
            // Latin1 maps each byte to one character, so string positions below equal byte offsets
            // in the file.
            string text = Encoding.Latin1.GetString(bytes);
            Assert.StartsWith("%PDF-1.4\n", text);
            Assert.EndsWith("%%EOF\n", text);
            Assert.Contains("/Count 2", text);
            // Boxes are in points at 72 per inch: 606 mm is 606 / 25.4 × 72 = 1717.795, 306 mm is
            // 867.402, and the 3 mm bleed is 8.504, which the TrimBox insets from every side.
            Assert.Contains("/MediaBox [0 0 1717.795 867.402] /BleedBox [0 0 1717.795 867.402] /TrimBox [8.504 8.504 1709.291 858.898]", text);

            int xref = int.Parse(Regex.Match(text, @"startxref\n(\d+)").Groups[1].Value);
            // Nine entries: the free object 0 plus the eight objects written for the two pages.
            Assert.StartsWith("xref\n0 9\n", text.Substring(xref));
            MatchCollection entries = Regex.Matches(text.Substring(xref), @"(\d{10}) 00000 n \n");
            Assert.Equal(8, entries.Count);
            // Each in-use entry must point exactly at the start of object i+1, so a single
            // miscounted byte in the writer makes this fail.
            for (int i = 0; i < entries.Count; i++)
                Assert.StartsWith((i + 1) + " 0 obj\n", text.Substring(int.Parse(entries[i].Groups[1].Value)));
        }

        [Fact]
        public void PdfMissingPagesGetsNoTrailer()
        {
            string path = Path.Combine(TempDir.Make(), "parziale.pdf");
            // Only one of the two declared pages is added before Dispose, so the file is left
            // unfinished.
            using (var pdf = new PdfWriter(path, 2)) pdf.AddPage(new byte[] { 1 }, 1, 1, 10, 10, 0);
            Assert.DoesNotContain("trailer", File.ReadAllText(path, Encoding.Latin1));
        }

        /// <summary>
        /// Local PackBits decoder: a header read as signed n copies the next n+1 bytes literally
        /// when n is 0 to 127, otherwise repeats the single next byte 1−n times.
        /// </summary>
        static byte[] Unpack(byte[] packed)
        {
            var o = new List<byte>();
            for (int i = 0; i < packed.Length;)
            {
                int n = (sbyte)packed[i++];
                if (n >= 0) { o.AddRange(packed.Skip(i).Take(n + 1)); i += n + 1; }
                else { o.AddRange(Enumerable.Repeat(packed[i], 1 - n)); i++; }
            }
            return o.ToArray();
        }

        [Fact]
        public void PackBitsRowsDecodeBackToTheirBytes()
        {
            // 253 is −3 as a signed byte, a run of four sevens; the header 1 is a literal of the
            // two bytes 1 and 2.
            Assert.Equal(new byte[] { 253, 7, 1, 1, 2 }, PackBits.Row(new byte[] { 7, 7, 7, 7, 1, 2 }, 0, 6));
            var rnd = new Random(4);
            var data = new byte[1000];
            // About a third of the bytes are random and the rest are 9, so the encoded row mixes
            // runs and literals.
            for (int i = 0; i < data.Length; i++) data[i] = (byte)(rnd.Next(3) == 0 ? rnd.Next(256) : 9);
            // Only the 700 bytes from offset 100 are encoded, so start and length must both be
            // honoured.
            Assert.Equal(data.Skip(100).Take(700), Unpack(PackBits.Row(data, 100, 700)));
            // 300 equal bytes are more than one signed run header can count, so the encoder has to
            // emit several runs.
            Assert.Equal(Enumerable.Repeat((byte)5, 300), Unpack(PackBits.Row(Enumerable.Repeat((byte)5, 300).ToArray(), 0, 300)));

            byte[] ch = PackBits.Channel(new byte[] { 1, 2, 3, 4, 5, 6 }, 3, 2, false);
            // A 3×2 channel comes out as compression code 1 (big-endian 0,1), one big-endian byte
            // count per row (4 and 4), then each row as literal header 2 and its three bytes.
            Assert.Equal(new byte[] { 0, 1, 0, 4, 0, 4, 2, 1, 2, 3, 2, 4, 5, 6 }, ch);
        }

        [Fact]
        public void PsdHeaderLayersAndMergedImage()
        {
            // Windows-1252 is not built into .NET Core; registering the code-page provider makes
            // it available for the layer name.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string path = Path.Combine(TempDir.Make(), "pagina.psd");
            var layer = new PsdLayer { Name = "Testo – è", Left = 1, Top = 0, Width = 2, Height = 1, Channels = new byte[4][] };
            for (int i = 0; i < 4; i++) layer.Channels[i] = PackBits.Channel(new byte[] { 200, 100 }, 2, 1, false);
            // A 4×2 image with one layer; the callback fills row y with three bytes per pixel.
            PsdFile.Write(path, 4, 2, 300, new List<PsdLayer> { layer }, (y, line) =>
            {
                for (int x = 0; x < 4; x++) { line[x * 3] = 10; line[x * 3 + 1] = 20; line[x * 3 + 2] = (byte)(30 + y); }
            });

            // No temporary file may be left next to the finished one.
            Assert.False(File.Exists(path + ".tmp"));
            byte[] b = File.ReadAllBytes(path);
            Assert.Equal("8BPS", Encoding.ASCII.GetString(b, 0, 4));
            // After the signature: version 1, six reserved zeros, 3 channels, height 2 and width 4
            // as 32-bit values, depth 8 and colour mode 3, all big-endian.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0, 2, 0, 0, 0, 4, 0, 8, 0, 3 }, b.Skip(4).Take(22));
            // Layer name: Windows-1252 Pascal string and UTF-16 'luni' block.
            string latin = Encoding.Latin1.GetString(b);
            Assert.Contains("\u0009Testo \u0096 \u00e8", latin);
            Assert.Contains("8BIMluni", latin);
            // Merged image: RLE, 6 row lengths, red rows first (30 then 31), then green and blue.
            byte[] tail = b.Skip(b.Length - (2 + 12 + 6 * 2)).ToArray();
            Assert.Equal(new byte[] { 0, 1 }, tail.Take(2));
            // Each row of four equal bytes packs to 253 and the value; the callback's third byte
            // per pixel ends up in the first channel, so its line buffer is ordered blue, green,
            // red.
            Assert.Equal(new byte[] { 253, 30, 253, 31, 253, 20, 253, 20, 253, 10, 253, 10 }, tail.Skip(14));
        }

        [Fact]
        public void InnerNumbersSkipTheCover()
        {
            var p = new AlbumProject();
            p.Spreads.Add(new Spread { IsCover = true });
            p.Spreads.Add(new Spread());
            p.Spreads.Add(new Spread());
            // The cover at index 0 gets 0, and the inner spreads are numbered from 1 right after
            // it.
            Assert.Equal(new[] { 0, 1, 2 }, Enumerable.Range(0, 3).Select(i => Exporters.InnerNumber(p, i)));
        }

        /// <summary>
        /// Only the first line of the text counts, components compare as numbers so 1.10 beats 1.9,
        /// and equal, older, non-version or null text gives null.
        /// </summary>
        [Theory]
        [InlineData("1.2.0\r\nNovità", "1.0.0", "1.2.0")]
        [InlineData("1.10", "1.9", "1.10")]
        [InlineData("1.0.0", "1.0.0", null)]
        [InlineData("0.9", "1.0.0", null)]
        [InlineData("<html>", "1.0.0", null)]
        [InlineData(null, "1.0.0", null)]
        public void UpdateNeedsANewerVersionOnTheFirstLine(string text, string current, string expected)
        {
            Assert.Equal(expected, UpdateChecker.NewerVersion(text, current));
        }
    }
}
