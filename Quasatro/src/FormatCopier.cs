/*
 * Builds a resized copy of an album for new page, bleed and spine sizes, leaving the source
 * untouched by working on a JSON round-trip. Every frame edge and decoration centre is moved
 * through AxisMap, which scales each zone of a spread (outer bleed, left page, spine, right page)
 * by that zone's own ratio. Lengths without a position, such as corners, borders, text size and
 * margins, use the smaller of the two page ratios, so sx 1.5 and sy 1.2 give 1.2.
 */
using System;

namespace Quasatro
{
    /// <summary>
    /// Riproduce un fotolibro in un altro formato: ogni facciata viene ridisegnata nel nuovo
    /// formato scalando le zone lungo i propri assi (abbondanza, pagine, dorso), insieme a
    /// margini, spaziature, cornici e decorazioni.
    /// </summary>
    public static class FormatCopier
    {
        public static AlbumProject Copy(AlbumProject src, double pageW, double pageH, double bleed, double spine)
        {
            AlbumProject p = AlbumProject.FromJson(src.ToJson());
            double sx = pageW / src.PageWidthMm, sy = pageH / src.PageHeightMm;
            double sMin = Math.Min(sx, sy);

            foreach (Spread s in p.Spreads)
            {
                // Horizontally a spread is two pages around a spine. Only covers get the target
                // spine; other spreads map theirs to 0.
                var axisX = new AxisMap(src.PageWidthMm, src.SpineFor(s), src.BleedMm,
                                        pageW, s.IsCover ? spine : 0, bleed, true);
                var axisY = new AxisMap(src.PageHeightMm, 0, src.BleedMm, pageH, 0, bleed, false);
                foreach (PhotoFrame f in s.Frames)
                {
                    double l = axisX.Map(f.X), r = axisX.Map(f.X + f.W);
                    double t = axisY.Map(f.Y), b = axisY.Map(f.Y + f.H);
                    // Frames map both edges, so they stretch with the zones; a width or height
                    // that would fall below 1 mm is held at 1.
                    f.X = l; f.W = Math.Max(1, r - l);
                    f.Y = t; f.H = Math.Max(1, b - t);
                    f.CornerMm *= sMin; f.BorderMm *= sMin; f.FeatherMm *= sMin;
                }
                foreach (DecorItem d in s.Items)
                {
                    // Decorations move only their centre and are then resized around it by sMin,
                    // so they keep their proportions under a non-uniform change.
                    double cx = axisX.Map(d.X + d.W / 2), cy = axisY.Map(d.Y + d.H / 2);
                    d.W *= sMin; d.H *= sMin; d.FontSizePt *= sMin; d.StrokeMm *= sMin;
                    d.X = cx - d.W / 2; d.Y = cy - d.H / 2;
                }
            }

            p.PageWidthMm = pageW; p.PageHeightMm = pageH; p.BleedMm = bleed; p.SpineMm = spine;
            p.MarginMm *= sMin; p.GapMm *= sMin; p.SafeMm *= sMin;
            p.Name = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1:0.#}×{2:0.#})",
                                   src.Name, pageW / 10.0, pageH / 10.0);
            return p;
        }

        struct AxisMap
        {
            readonly double page, spine, bleed;
            readonly double page2, spine2, bleed2;
            readonly bool twoPages;

            public AxisMap(double page, double spine, double bleed, double page2, double spine2,
                           double bleed2, bool twoPages)
            {
                this.page = page; this.spine = spine; this.bleed = bleed;
                this.page2 = page2; this.spine2 = spine2; this.bleed2 = bleed2;
                this.twoPages = twoPages;
            }

            public double Map(double v)
            {
                double scale = page2 / page;
                double total = twoPages ? 2 * page + spine : page;
                double total2 = twoPages ? 2 * page2 + spine2 : page2;
                // Example with page 200, spine 10 and bleed 3 mapped to 300, 15 and 5: -3 → -5,
                // 100 → 150, 205 → 307.5, and 260 → 315 + 50 × 1.5 = 390. With zero source bleed,
                // both outer zones use the page ratio instead.
                if (v < 0) return bleed > 0 ? v * bleed2 / bleed : v * scale;
                // Beyond the far edge, the excess is scaled like bleed from the new total, so 412
                // in a 410 mm spread becomes 615 + 2 × 5 / 3 ≈ 618.3.
                if (v > total) return total2 + (bleed > 0 ? (v - total) * bleed2 / bleed : (v - total) * scale);
                if (!twoPages || v <= page) return v * scale;
                if (v < page + spine) return page2 + (spine > 0 ? (v - page) * spine2 / spine : 0);
                return page2 + spine2 + (v - page - spine) * scale;
            }
        }
    }
}
