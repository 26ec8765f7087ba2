/*
 * Builds the cover spread of an album and the monogram text for it. Create lays the cover out as
 * one strip in millimetres: the back board runs from 0 to W, the spine from W to W + spine, and
 * the front board from W + spine onward. On it Create places the front photo, a front title, an
 * optional spine title and a monogram on the back board. Initials derives the monogram text from
 * the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasatro
{
    public static class CoverDesigner
    {
        public static Spread Create(AlbumProject p, string frontPhoto)
        {
            double W = p.PageWidthMm, H = p.PageHeightMm;   // formato: quello *rifilato*
            // Positions use the trimmed size. Bleed is added only where the front photo must run
            // past the trim: its width W + bleed reaches the outer edge, and its height H +
            // 2·bleed, starting at -bleed, covers top and bottom.
            double bleed = p.BleedMm, spine = p.SpineMm;

            var s = new Spread { IsCover = true, Background = "#F6F1E7" };

            // La foto di copertina, al vivo sul piatto anteriore (a destra del dorso).
            if (!string.IsNullOrEmpty(frontPhoto))
                s.Frames.Add(new PhotoFrame
                {
                    X = W + spine, Y = -bleed, W = W + bleed, H = H + 2 * bleed,
                    PhotoPath = frontPhoto
                });

            string title = string.IsNullOrWhiteSpace(p.Name) ? "Il nostro album" : p.Name.Trim();
            // The front font size is W/9 clamped to 14–36 pt. A 300 mm page gives 33.3 pt, a 150
            // mm page 16.7 pt, and a 400 mm page is capped at 36.
            var frontTitle = new DecorItem
            {
                Text = title, FontFamily = "Palatino Linotype",
                FontSizePt = Math.Max(14, Math.Min(36, W / 9)), Uppercase = true, Spacing = 0.28,
                Color = string.IsNullOrEmpty(frontPhoto) ? "oro" : "#FFFFFF",
                Shadow = !string.IsNullOrEmpty(frontPhoto)
            };
            // 0.3528 converts points to millimetres, so the box is two lines tall: 33.3 pt gives
            // about 23.5 mm.
            frontTitle.W = W * 0.85; frontTitle.H = frontTitle.FontSizePt * 0.3528 * 2;
            frontTitle.X = W + spine + (W - frontTitle.W) / 2;
            frontTitle.Y = H * 0.74 - frontTitle.H / 2;
            s.Items.Add(frontTitle);

            // The spine title appears only on spines of at least 6 mm. Its size is 42% of the
            // spine width turned into points and clamped to 6–14 pt, so a 12 mm spine gives 14.3
            // pt, capped at 14.
            if (spine >= 6)
            {
                // Il titolo sul dorso, ruotato di 90°.
                var spineTitle = new DecorItem
                {
                    Text = title, FontFamily = "Palatino Linotype", Uppercase = true, Spacing = 0.2,
                    Color = "#3A3A3A", FontSizePt = Math.Max(6, Math.Min(14, spine * 0.42 / 0.3528)),
                    Rotation = 90
                };
                spineTitle.W = H * 0.7; spineTitle.H = spine * 0.85;
                spineTitle.X = W + spine / 2 - spineTitle.W / 2;
                spineTitle.Y = H / 2 - spineTitle.H / 2;
                s.Items.Add(spineTitle);
            }

            double mono = W * 0.28;
            s.Items.Add(new DecorItem
            {
                Kind = "monogramma", Color = "oro", Text = Initials(title),
                FontFamily = "Gabriola", FontSizePt = Math.Max(20, mono * 0.75),
                X = W / 2 - mono / 2, Y = H / 2 - mono / 2, W = mono, H = mono,
                StrokeMm = 0.5
            });
            return s;
        }

        // Le iniziali del titolo: la coppia («Anna & Marco», o «Anna & Marco Visconti»), oppure,
        // senza coppia, le iniziali delle prime due parole che non sono parole comuni della
        // ricorrenza; se non ce n'è nessuna, un cuore.
        static readonly HashSet<string> NotNames = new(StringComparer.OrdinalIgnoreCase)
        { "album", "nuovo", "nuova", "matrimonio", "nozze", "sposi", "wedding", "book", "photo", "foto",
          "fotografico", "il", "lo", "la", "i", "gli", "le", "di", "del", "della", "dei", "degli",
          "delle", "e", "ed", "the", "of", "and", "battesimo", "comunione", "cresima", "compleanno",
          "anniversario", "festa", "giorno", "nostro", "nostra", "love", "story" };

        public static string Initials(string title)
        {
            // & and + are padded into separate tokens, so "Anna&Marco" splits into Anna, &, Marco.
            // A null title gives no words.
            var w = (title ?? "").Replace("&", " & ").Replace("+", " & ").Split(new[] { ' ', ',', '-', '–', '·' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Only inner words can act as connectors, so each one has a word on both sides. The
            // first &, e or ed whose neighbours start with a letter and are not common words wins:
            // "Anna e Marco Visconti" gives A&M.
            for (int i = 1; i < w.Count - 1; i++)
            {
                var word = w[i].ToLowerInvariant();
                if (word == "&" || word == "e" || word == "ed")
                {
                    var a = w[i - 1]; var b = w[i + 1];
                    if (char.IsLetter(a[0]) && char.IsLetter(b[0]) && !NotNames.Contains(a) && !NotNames.Contains(b))
                        return $"{char.ToUpperInvariant(a[0])}&{char.ToUpperInvariant(b[0])}";
                }
            }
            // Without a couple, the first two letter-initial words outside NotNames are used,
            // compared case-insensitively. "Battesimo di Luca" gives L, while "Il nostro album"
            // leaves no words and gives the heart.
            var names = w.Where(x => char.IsLetter(x[0]) && !NotNames.Contains(x)).Take(2).ToList();
            if (names.Count == 0) return "♥";
            var first = char.ToUpperInvariant(names[0][0]).ToString();
            return names.Count == 1 ? first : $"{first}&{char.ToUpperInvariant(names[1][0])}";
        }
    }
}
