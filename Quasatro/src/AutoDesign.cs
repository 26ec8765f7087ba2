using System;
using System.Collections.Generic;
using System.Linq;

namespace Quasatro
{
    // Opzioni dell'impaginato automatico.
    public class AutoDesignOptions
    {
        public int TargetSpreads;        // spread da creare
        public int MaxSpreads;
        public int PhotosToPlace;        // foto da sistemare
        public DesignStyle Style;
        public int MinPhotos = 1;        // foto per pagina: minimo
        public int MaxPhotos = 4;        // e massimo
        public bool Cover = true;
        public bool UseSavedDesigns = true;   // i design salvati dall'utente, se presenti
        public bool Replace = true;      // sostituire l'impaginato corrente
    }

    public static class PageDesigner
    {
        // Applica allo spread il layout migliore per le foto date; con afterKey si passa al layout
        // che segue quello indicato nella classifica, ripartendo dal primo in fondo all'elenco.
        public static void ApplyBest(AlbumProject p, Spread s, List<string> photos, string? afterKey = null)
        {
            // With no photos the spread is emptied and unlinked from any layout.
            if (photos.Count == 0) { s.Frames.Clear(); s.LayoutKey = null; return; }

            // Le caselle già occupate, per foto: una foto che resta nello spread si porta dietro
            // regolazioni e stile della casella di prima.
            var prev = s.Frames.Where(f => !string.IsNullOrEmpty(f.PhotoPath)).GroupBy(f => f.PhotoPath!).ToDictionary(g => g.Key, g => g.First());

            var ranked = Layouts.Rank(p, photos.Select(ImageLoader.Aspect).ToList());
            // Without candidate layouts the spread stays as it was.
            if (ranked.Count == 0) return;

            int start = 0;
            if (afterKey != null)
            {
                int idx = ranked.FindIndex(r => r.Key == afterKey);
                // An unknown key restarts from the best layout. After the last layout it wraps:
                // with 5 layouts, the key at index 4 gives index 0.
                start = idx < 0 ? 0 : (idx + 1) % ranked.Count;
            }
            var pick = ranked[start];

            // Lo stile della prima casella di prima vale per le caselle nuove.
            var style = s.Frames.FirstOrDefault();
            // style is read before the frames are cleared here, so it still holds the old first
            // frame.
            s.LayoutKey = pick.Key;
            s.Frames.Clear();
            for (int i = 0; i < pick.Rects.Count; i++)
            {
                var r = pick.Rects[i];
                // Order maps each rectangle to the index of the photo it holds.
                var nf = new PhotoFrame { X = r.X, Y = r.Y, W = r.Width, H = r.Height, PhotoPath = photos[pick.Order[i]] };
                if (prev.TryGetValue(nf.PhotoPath!, out var pf)) { nf.CopyAdjustmentsFrom(pf); nf.CopyStyleFrom(pf); }
                else if (style != null) nf.CopyStyleFrom(style);
                FavorTop(nf); s.Frames.Add(nf);
            }
        }

        // Riempie le caselle date con le foto, abbinando le forme: caselle e foto ordinate per
        // rapporto d'aspetto; ritaglio azzerato, le altre regole di ogni casella restano.
        public static void FillFrames(List<PhotoFrame> frames, List<string> photos)
        {
            // Math.Max keeps a zero-height frame from dividing by zero.
            var fIdx = Enumerable.Range(0, frames.Count).OrderBy(i => frames[i].W / Math.Max(0.1, frames[i].H)).ToList();
            // Photos beyond the number of frames are left out.
            var pIdx = Enumerable.Range(0, Math.Min(photos.Count, frames.Count)).OrderBy(i => ImageLoader.Aspect(photos[i])).ToList();
            // Con meno foto che caselle, ogni foto prende la casella rimasta di forma più vicina.
            var match = fIdx.Count == pIdx.Count ? fIdx : PickClosest(frames, fIdx, photos, pIdx);
            // With equal counts the two sorted lists pair up rank by rank: the narrowest photo
            // goes in the narrowest frame.
            for (int k = 0; k < pIdx.Count; k++)
            {
                frames[match[k]].PhotoPath = photos[pIdx[k]];
                frames[match[k]].ResetCrop();
                FavorTop(frames[match[k]]);
            }
        }

        // Foto più stretta della casella (si taglia sopra e sotto): l'inquadratura verticale si
        // sposta dal centro.
        public static void FavorTop(PhotoFrame f)
        {
            if (f.PhotoPath == null || f.H <= 0) return;
            double pa = ImageLoader.Aspect(f.PhotoPath), fa = f.W / f.H;
            // The 5% margin skips near matches. For a 1.5 frame the limit is 1.425, so a 1.40
            // photo gets PanY 0.6 and a 1.45 photo does not. Non-positive aspects are ignored.
            if (pa > 0 && pa < fa * 0.95) f.PanY = 0.6;
        }

        // Per ogni foto, la casella libera con il rapporto d'aspetto più vicino.
        static List<int> PickClosest(List<PhotoFrame> frames, List<int> fIdx, List<string> photos, List<int> pIdx)
        {
            var remaining = new List<int>(fIdx);
            var match = new List<int>();
            foreach (int pi in pIdx)
            {
                double ar = ImageLoader.Aspect(photos[pi]);
                // The log of the ratio treats twice as wide and twice as narrow as equally far. On
                // a tie the earlier frame in fIdx wins.
                int fi = remaining.OrderBy(x => Math.Abs(Math.Log(frames[x].W / Math.Max(0.1, frames[x].H) / ar))).First();
                remaining.Remove(fi);
                match.Add(fi);
            }
            return match;
        }
    }
}
