using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Quasatro
{
    // Motore dei layout: per ogni numero di foto un elenco fisso di modelli (griglie per pagina,
    // pagine al vivo, panorami), messi in classifica per quanto tagliano le foto date.
    //
    // Chiavi: "sinistra|destra" con una sigla per pagina, oppure "P"/"PF" (panorama sullo spread).
    //   "-" pagina vuota, "f" una foto al vivo, "h"/"v" una foto 3:2 / 2:3 al centro,
    //   "r2.1" righe da 2 e 1 foto di altezza uguale, "R2.1" righe con altezza inversa al numero
    //   di foto (la riga con meno foto è più grande), "c"/"C" lo stesso per colonne.
    public static class Layouts
    {
        const double MinCell = 5;              // casella minima in mm
        const double MinShape = 0.2;           // caselle più strette di 1:5 solo se non c'è altro

        class Template { public string Key; public List<Rect> Rects; public double Penalty; }

        // I modelli dipendono solo dal formato e dal numero di foto, non dalle foto.
        static readonly Dictionary<string, List<Template>> cache = new Dictionary<string, List<Template>>();

        // Layout per le foto date (rapporti larghezza/altezza), dal migliore (Cost più basso).
        public static List<LayoutResult> Rank(AlbumProject p, List<double> aspects)
        {
            var result = new List<LayoutResult>();
            int n = aspects == null ? 0 : aspects.Count;
            if (p == null || n == 0) return result;
            var pa = aspects.Select(a => a > 0 && !double.IsInfinity(a) ? a : 1.5).ToList();
            // Foto e caselle in ordine di forma: la più stretta nella più stretta (sort stabile).
            var pIdx = Enumerable.Range(0, n).OrderBy(i => pa[i]).ToList();
            foreach (var t in Templates(p, n))
            {
                int score = p.LayoutScore(t.Key);
                if (score < 0) continue;          // rifiutato
                var rIdx = Enumerable.Range(0, n).OrderBy(i => t.Rects[i].Width / t.Rects[i].Height).ToList();
                var order = new int[n];
                double cut = 0;
                for (int k = 0; k < n; k++)
                {
                    order[rIdx[k]] = pIdx[k];
                    double ra = t.Rects[rIdx[k]].Width / t.Rects[rIdx[k]].Height, a = pa[pIdx[k]];
                    cut += 1 - Math.Min(ra, a) / Math.Max(ra, a);   // parte della foto tagliata
                }
                double cost = cut / n + t.Penalty;
                if (score > 0) cost -= 0.1 * Math.Min(score, 5);  // preferito
                result.Add(new LayoutResult { Key = t.Key, Rects = new List<Rect>(t.Rects), Order = order.ToList(), Cost = cost });
            }
            return result.OrderBy(r => r.Cost).ThenBy(r => r.Key, StringComparer.Ordinal).ToList();
        }

        // Nome breve per la barra di stato e l'etichetta «Layout:».
        public static string FriendlyName(string key)
        {
            if (string.IsNullOrEmpty(key)) return "manuale";
            if (key == "P") return "panorama";
            if (key == "PF") return "panorama al vivo";
            var parts = key.Split('|');
            return parts.Length == 2 ? PageName(parts[0]) + " / " + PageName(parts[1]) : key;
        }

        static string PageName(string s)
        {
            switch (s)
            {
                case "-": return "pagina vuota";
                case "f": return "al vivo";
                case "h": return "orizzontale al centro";
                case "v": return "verticale al centro";
            }
            if (s.Length < 2 || "rRcC".IndexOf(s[0]) < 0) return s;
            var nums = s.Substring(1).Split('.');
            if (nums.Length == 1) return nums[0] == "1" ? "1 foto" : "fila di " + nums[0];
            string name = (char.ToLowerInvariant(s[0]) == 'r' ? "righe " : "colonne ") + string.Join("+", nums);
            return char.IsUpper(s[0]) ? name + " (proporz.)" : name;
        }

        static List<Template> Templates(AlbumProject p, int n)
        {
            string ck = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}|{4}|{5}",
                n, p.PageWidthMm, p.PageHeightMm, p.MarginMm, p.GapMm, p.BleedMm);
            if (cache.TryGetValue(ck, out var list)) return list;
            if (cache.Count > 200) cache.Clear();
            list = Build(p, n);
            cache[ck] = list;
            return list;
        }

        class PageT { public string Spec; public List<Rect> Rects; public double Penalty; }

        // Tutti i modelli per n foto, con la penalità estetica che non dipende dalle foto.
        static List<Template> Build(AlbumProject p, int n)
        {
            double W = p.PageWidthMm, H = p.PageHeightMm, M = Math.Max(0, p.MarginMm), B = Math.Max(0, p.BleedMm);
            var list = new List<Template>();
            if (W <= 0 || H <= 0) return list;
            if (n == 1)
            {
                // Una foto sulle due pagine, attraverso la piega.
                if (2 * W - 2 * M >= MinCell && H - 2 * M >= MinCell)
                    list.Add(new Template { Key = "P", Rects = new List<Rect> { new Rect(M, M, 2 * W - 2 * M, H - 2 * M) }, Penalty = 0.02 });
                list.Add(new Template { Key = "PF", Rects = new List<Rect> { new Rect(-B, -B, 2 * W + 2 * B, H + 2 * B) }, Penalty = 0.04 });
            }

            // Ripartizioni fra pagina sinistra (a) e destra (n - a): metà e metà, poi le altre.
            var splits = new List<int> { (n + 1) / 2, n / 2 };
            if (n >= 4) splits.AddRange(new[] { n / 2 - 1, (n + 1) / 2 + 1 });
            if (n >= 2) splits.AddRange(new[] { 1, n - 1 });
            if (n <= 3) splits.AddRange(new[] { 0, n });
            var pages = new Dictionary<int, List<PageT>>();
            List<PageT> PagesFor(bool right, int k)
            {
                int ix = right ? -1 - k : k;
                if (!pages.TryGetValue(ix, out var l)) pages[ix] = l = Page(p, right, k);
                return l;
            }

            double small = 0.12 * Math.Min(W, H);
            foreach (int a in splits.Distinct())
            {
                int b = n - a;
                foreach (var L in PagesFor(false, a))
                    foreach (var R in PagesFor(true, b))
                    {
                        var rects = L.Rects.Concat(R.Rects).ToList();
                        double pen = L.Penalty + R.Penalty;
                        bool vivo = L.Spec == "f" || R.Spec == "f";
                        if (a == 0 || b == 0) pen += n == 1 ? (a == 0 ? 0.08 : 0.09) : 0.3;  // pagina vuota
                        else if (vivo) pen += 0.04;
                        else
                        {
                            pen += 0.03 * Math.Max(0, Math.Abs(a - b) - n % 2);              // pagine squilibrate
                            if (L.Spec != R.Spec) pen += L.Spec[0] == R.Spec[0] ? 0.01 : 0.03;  // pagine diverse
                        }
                        // Caselle molto diverse o troppo piccole.
                        var areas = rects.Select(r => r.Width * r.Height).ToList();
                        pen += 0.04 * Math.Log(areas.Max() / areas.Min(), 2);
                        pen += 0.1 * rects.Count(r => Math.Min(r.Width, r.Height) < small) / n;
                        list.Add(new Template { Key = L.Spec + "|" + R.Spec, Rects = rects, Penalty = pen });
                    }
            }
            return list;
        }

        // Modelli per k foto su una pagina (destra: da x = W).
        static List<PageT> Page(AlbumProject p, bool right, int k)
        {
            double W = p.PageWidthMm, H = p.PageHeightMm, M = Math.Max(0, p.MarginMm), G = Math.Max(0, p.GapMm), B = Math.Max(0, p.BleedMm);
            double x0 = right ? W : 0, ix = x0 + M, iy = M, iw = W - 2 * M, ih = H - 2 * M;
            var list = new List<PageT>();
            if (k == 0) { list.Add(new PageT { Spec = "-", Rects = new List<Rect>() }); return list; }
            bool inner = iw >= MinCell && ih >= MinCell;
            if (k == 1)
            {
                // Al vivo: la pagina intera fino all'abbondanza, senza passare la piega.
                list.Add(new PageT { Spec = "f", Rects = new List<Rect> { new Rect(right ? W : -B, -B, W + B, H + 2 * B) } });
                // Una foto 3:2 o 2:3 al centro, se lascia abbastanza spazio da distinguersi.
                foreach (var (spec, ar) in new[] { ("h", 1.5), ("v", 2 / 3.0) })
                {
                    if (!inner) break;
                    double bw = Math.Min(iw, ih * ar), bh = bw / ar, cover = bw * bh / (iw * ih);
                    if (cover > 0.9 || bw < MinCell || bh < MinCell) continue;
                    list.Add(new PageT { Spec = spec, Rects = new List<Rect> { new Rect(ix + (iw - bw) / 2, iy + (ih - bh) / 2, bw, bh) }, Penalty = 0.1 * (1 - cover) });
                }
            }
            if (!inner) return list;
            var fine = new List<PageT>();
            var loose = new List<PageT>();
            foreach (var comp in Compositions(k))
                foreach (bool cols in new[] { false, true })
                {
                    // Colonne tutte uguali sono già fra le righe (una colonna, colonne da una foto, c2.2 = r2.2, c2.2.2 = r3.3).
                    if (cols && comp.All(c => c == comp[0])) continue;
                    foreach (bool weighted in new[] { false, true })
                    {
                        if (weighted && comp.All(c => c == comp[0])) continue;
                        var rects = Grid(ix, iy, iw, ih, G, comp, cols, weighted);
                        if (rects == null) continue;
                        string spec = (cols ? (weighted ? "C" : "c") : (weighted ? "R" : "r")) + string.Join(".", comp);
                        bool shaped = rects.All(r => r.Width / r.Height >= MinShape && r.Height / r.Width >= MinShape);
                        (shaped ? fine : loose).Add(new PageT { Spec = spec, Rects = rects });
                    }
                }
            list.AddRange(fine.Count > 0 ? fine : loose);
            return list;
        }

        // Righe bilanciate (da 1 a k righe, le più piene in alto o in basso) e, da 3 foto,
        // una foto sola sopra o sotto le altre.
        static List<int[]> Compositions(int k)
        {
            var seen = new HashSet<string>();
            var list = new List<int[]>();
            void Add(int[] c) { if (seen.Add(string.Join(".", c))) list.Add(c); }
            for (int r = 1; r <= k; r++)
            {
                int b = k / r, e = k % r;
                var front = Enumerable.Range(0, r).Select(i => b + (i < e ? 1 : 0)).ToArray();
                Add(front);
                Add(front.Reverse().ToArray());
            }
            if (k >= 3) { Add(new[] { 1, k - 1 }); Add(new[] { k - 1, 1 }); }
            return list;
        }

        // Righe (o colonne) di caselle uguali separate da gap; null se una casella è troppo piccola.
        static List<Rect> Grid(double x, double y, double w, double h, double gap, int[] counts, bool cols, bool weighted)
        {
            double along = cols ? w : h, across = cols ? h : w;
            double sum = counts.Sum(c => weighted ? 1.0 / c : 1.0);
            double free = along - (counts.Length - 1) * gap;
            var rects = new List<Rect>();
            double pos = 0;
            foreach (int c in counts)
            {
                double size = free * (weighted ? 1.0 / c : 1.0) / sum;
                double cell = (across - (c - 1) * gap) / c;
                if (size < MinCell || cell < MinCell) return null;
                for (int i = 0; i < c; i++)
                {
                    double q = i * (cell + gap);
                    rects.Add(cols ? new Rect(x + pos, y + q, size, cell) : new Rect(x + q, y + pos, cell, size));
                }
                pos += size + gap;
            }
            return rects;
        }
    }
}
