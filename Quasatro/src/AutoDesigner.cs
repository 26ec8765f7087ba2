using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasatro
{
    /// <summary>
    /// Lays out the project's groups on new inner spreads, applies the style and optionally
    /// rebuilds the cover.
    /// </summary>
    public static class AutoDesigner
    {
        // Impagina automaticamente le foto dei gruppi, con MinPhotos/MaxPhotos
        // come intervallo di foto per pagina.
        public static void Run(AlbumProject p, AutoDesignOptions o,
                               IList<SavedDesign> designs)
        {
            ApplyStyleSettings(p, o.Style);
            int min, max;
            EffectiveRange(o.Style, o.MinPhotos, o.MaxPhotos, out min, out max);

            // Only inner spreads are removed, so any cover survives unless the cover step replaces
            // it.
            if (o.Replace) p.Spreads.RemoveAll(s => !s.IsCover);

            // Per gruppo, senza quelle gia in pagina quando non si ripianifica tutto.
            List<List<string>> groups = p.Groups
                .Select(g => g.Photos.Where(ph => o.Replace || !p.IsPhotoUsed(ph)).ToList())
                .Where(g => g.Count > 0).ToList();
            int available = groups.Sum(g => g.Count);

            // Con un tetto alle pagine si sceglie quante foto mettere in pagina.
            int room = int.MaxValue;
            if (o.MaxSpreads > 0)
            {
                // Existing inner spreads use up the page cap; room is never negative.
                room = Math.Max(0, o.MaxSpreads - p.InnerSpreads.Count());
                int want = o.PhotosToPlace > 0
                    ? Math.Min(o.PhotosToPlace, Math.Min(available, room * max))
                    : SuggestedPhotos(available, room, min, max);
                // Photos are trimmed only when fewer than available are wanted; otherwise groups
                // stay whole.
                if (want < available) groups = PickPhotos(groups, want);
                available = groups.Sum(g => g.Count);
            }
            if (available > 0)
            {
                // With no explicit target, pages get the middle of the range, e.g. 30 photos with
                // min 2 and max 4 give 10 spreads.
                int target = o.TargetSpreads > 0 ? o.TargetSpreads : (int)Math.Ceiling(available / ((min + max) / 2.0));
                target = Math.Min(target, room);

                // Ogni gruppo e spezzato nelle sue pagine; dentro il gruppo ogni
                // pagina prende foto consecutive.
                var placed = new List<List<string>>();
                foreach (var g in groups)
                {
                    // minChunks keeps every page at or under max and maxChunks keeps pages at or
                    // over min where possible; the group's proportional share is clamped between
                    // them, and minChunks wins if they conflict. E.g. 10 photos with min 2 and max 4
                    // give 3 to 5 pages.
                    int minChunks = (int)Math.Ceiling(g.Count / (double)max);
                    int maxChunks = Math.Max(1, g.Count / min);
                    int share = (int)Math.Round(g.Count / (double)available * target);
                    int chunks = Math.Max(minChunks, Math.Min(maxChunks, Math.Max(1, share)));
                    placed.AddRange(Split(g, chunks));
                }

                // Se le pagine superano il tetto si ridistribuiscono tutte le foto in fila.
                if (placed.Count > room)
                    placed = Split(placed.SelectMany(c => c).ToList(), room);

                var library = designs ?? new List<SavedDesign>();
                int step = 0;
                foreach (var chunk in placed)
                {
                    var sp = new Spread();
                    var fits = o.UseSavedDesigns
                        ? library.Where(d => d.PhotoCount == chunk.Count).ToList()
                        : new List<SavedDesign>();
                    // step only advances when a saved design fits, so fitting spreads alternate
                    // between a saved design and an automatic layout, cycling through fits.
                    if (fits.Count > 0 && step++ % 2 == 0)
                        DesignLibrary.ApplyTo(p, fits[(step / 2) % fits.Count], sp, chunk);
                    else
                        PageDesigner.ApplyBest(p, sp, chunk);
                    ApplyStyle(sp, o.Style);
                    p.Spreads.Add(sp);
                }
            }

            if (o.Cover)
            {
                // The first readable photo across all groups goes to the cover; it is null if none
                // is readable.
                string coverPhoto = p.Groups.SelectMany(g => g.Photos).FirstOrDefault(ph => ImageLoader.IsReadable(ph));
                p.Spreads.RemoveAll(s => s.IsCover);
                p.Spreads.Insert(0, CoverDesigner.Create(p, coverPhoto));
            }
        }

        // Lo stile minimale limita le pagine a due foto.
        public static void EffectiveRange(DesignStyle style, int minPhotos, int maxPhotos,
                                          out int min, out int max)
        {
            // min is at least 1 and max at least min. Minimal then caps max at 2 and lowers min to
            // match, e.g. 3 to 5 becomes 2 to 2.
            min = Math.Max(1, minPhotos);
            max = Math.Max(min, maxPhotos);
            if (style == DesignStyle.Minimal) max = Math.Min(max, 2);
            min = Math.Min(min, max);
        }

        // Quante foto mettere in pagina quando non e l'utente a deciderlo:
        // la media dell'intervallo per pagina, entro minimo e massimo.
        public static int SuggestedPhotos(int available, int sheets, int min, int max)
        {
            if (sheets <= 0 || available <= 0) return 0;
            // E.g. 4 sheets with min 2 and max 4 give 12, clamped to 8 to 16 and then to the
            // photos available.
            int dose = (int)Math.Round(sheets * (min + max) / 2.0, MidpointRounding.AwayFromZero);
            return Math.Min(available, Math.Max(sheets * min, Math.Min(sheets * max, dose)));
        }

        // Sceglie count foto ripartendole fra i gruppi in proporzione alla loro
        // dimensione; ogni gruppo ne riceve almeno una se il budget lo consente.
        public static List<List<string>> PickPhotos(List<List<string>> groups, int count)
        {
            int availableTotal = groups.Sum(g => g.Count);
            // The largest-remainder split below hands out the quotas, e.g. groups of 5, 3 and 2
            // with count 6 get 3, 2 and 1.
            if (count >= availableTotal) return groups;
            var quota = new int[groups.Count];
            if (count >= groups.Count)
            {
                for (int i = 0; i < groups.Count; i++) quota[i] = 1;
                int rest = count - groups.Count;
                int restTotal = availableTotal - groups.Count;
                var exact = groups.Select(g => restTotal == 0 ? 0 : (g.Count - 1.0) * rest / restTotal).ToArray();
                for (int i = 0; i < groups.Count; i++) quota[i] += (int)Math.Floor(exact[i]);
                foreach (int i in Enumerable.Range(0, groups.Count)
                                            .OrderByDescending(i => exact[i] - Math.Floor(exact[i])))
                {
                    if (quota.Sum() >= count) break;
                    // A quota never exceeds its group's size.
                    if (quota[i] < groups[i].Count) quota[i]++;
                }
            }
            else foreach (int i in Enumerable.Range(0, groups.Count).OrderByDescending(i => groups[i].Count).Take(count))
                quota[i] = 1;

            var chosen = new List<List<string>>();
            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                if (quota[i] == 0) continue;
                // Foto prese a intervalli regolari dentro il gruppo.
                chosen.Add(Enumerable.Range(0, quota[i]).Select(
                    k => g[(int)((k + 0.5) * g.Count / quota[i])]).ToList());
            }
            return chosen;
        }

        /// <summary>
        /// Splits items into n consecutive chunks whose sizes differ by at most one, e.g. 10 into 3
        /// gives 4, 3, 3.
        /// </summary>
        public static List<List<string>> Split(List<string> items, int n)
        {
            // n is clamped so no chunk is empty, but an empty list still gives one empty chunk.
            n = Math.Max(1, Math.Min(n, items.Count));
            var chunks = new List<List<string>>();
            int start = 0;
            for (int i = 0; i < n; i++)
            {
                int size = items.Count / n + (i < items.Count % n ? 1 : 0);
                chunks.Add(items.Skip(start).Take(size).ToList());
                start += size;
            }
            return chunks;
        }

        static void ApplyStyleSettings(AlbumProject p, DesignStyle style)
        {
            // Margins and gaps are only ever raised, e.g. Luxury on a 300 mm short side gives at
            // least 18 mm.
            double side = Math.Min(p.PageWidthMm, p.PageHeightMm);
            switch (style)
            {
                case DesignStyle.Luxury:
                    p.MarginMm = Math.Max(p.MarginMm, side * 0.06);
                    p.GapMm = Math.Max(p.GapMm, 5.0);
                    break;
                case DesignStyle.Minimal:
                    p.MarginMm = Math.Max(p.MarginMm, side * 0.09);
                    p.GapMm = Math.Max(p.GapMm, 8.0);
                    break;
                case DesignStyle.Instagram:
                    p.GapMm = Math.Max(p.GapMm, 5.0);
                    break;
            }
        }

        static void ApplyStyle(Spread s, DesignStyle style)
        {
            switch (style)
            {
                case DesignStyle.Luxury:
                    s.Background = "#F6F1E7";
                    break;
                case DesignStyle.Minimal:
                    s.Background = "#FFFFFF";
                    break;
                case DesignStyle.Instagram:
                    s.Background = "#FFFFFF";
                    foreach (PhotoFrame f in s.Frames)
                    {
                        // Frames with a negative X or Y keep their shape and shadow.
                        if (f.X < 0 || f.Y < 0) continue;
                        f.Shape = FrameShape.Rounded;
                        f.CornerMm = 4.0;
                        f.Shadow = true;
                    }
                    break;
            }
        }
    }
}
