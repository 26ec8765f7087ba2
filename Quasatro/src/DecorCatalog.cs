/*
 * Holds a static catalog of decorative items, namely text presets and vector ornaments, each
 * tagged with a group name. Each ornament is a GraphicDef whose Stroke and/or Fill delegate builds
 * a WPF Geometry for a requested width and height. Most of these delegates parse a path drawn in
 * its own coordinates and pass it through Fit, which scales it and centres it in the box. The leaf
 * and sparkle helpers build one GeometryGroup from several transformed copies of a basic shape.
 * Text presets call Set to write the common text fields of a DecorItem, and some then set extra
 * fields. Static initializers build both lists once, so InstagramFonts must be initialised before
 * BuildTexts reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Quasatro
{
    // Catalogo degli ornamenti decorativi: categorie del dominio del matrimonio
    // (tema Luxury) e dei formati social (tema Instagram), stili di testo e di
    // titolo predefiniti, e il generatore della geometria di ogni ornamento.
    public static class DecorCatalog
    {
        /// <summary>
        /// Group names written into GraphicDef.Group and TextPreset.Group; Story is used only by
        /// text presets.
        /// </summary>
        public const string Luxury = "Luxury";
        public const string Instagram = "Instagram";
        public const string Story = "Story";

        /// <summary>
        /// Heart outline drawn in a 200×170 box with its tip at (100,170); the stroked and the
        /// filled heart both use it.
        /// </summary>
        private const string HeartPath =
            "M100,170 C40,120 0,90 0,50 C0,20 25,0 50,0 C75,0 92,15 100,35 " +
            "C108,15 125,0 150,0 C175,0 200,20 200,50 C200,90 160,120 100,170 Z";

        /// <summary>
        /// Font styles that BuildTexts turns into one Instagram text preset each, in this order,
        /// with Sample as the preset's text.
        /// </summary>
        public static readonly List<InstagramFont> InstagramFonts = new List<InstagramFont>
        {
            new InstagramFont { Name="Classico",            Font="Segoe UI",             Bold=true,    Sample="Il nostro giorno", Alternatives=new[]{"Inter","Montserrat"} },
            new InstagramFont { Name="Moderno",             Font="Bahnschrift",          Upper=true,   Spacing=0.12, Sample="Just married", Alternatives=new[]{"Montserrat"} },
            new InstagramFont { Name="Neon",                Font="Segoe Script",         Bold=true,    Glow=true, Sample="per sempre", Alternatives=new[]{"Pacifico","Yellowtail"} },
            new InstagramFont { Name="Macchina da scrivere",Font="Courier New",          Bold=true,    Sample="14.10.2026", Alternatives=new[]{"Courier Prime","Special Elite"} },
            new InstagramFont { Name="Forte",               Font="Impact",               Italic=true,  Upper=true, Sample="Sì, lo voglio", Alternatives=new[]{"Bebas Neue","Oswald"} },
            new InstagramFont { Name="Elegante",            Font="Sitka Display",                      Sample="Anna & Marco", Alternatives=new[]{"Playfair Display"} },
            new InstagramFont { Name="Letteratura",         Font="Palatino Linotype",    Italic=true,  Sample="c'era una volta", Alternatives=new[]{"Lora","Cormorant"} },
            new InstagramFont { Name="Editoriale",          Font="Rockwell",             Bold=true,    Sample="Wedding day", Alternatives=new[]{"Roboto Slab"} },
            new InstagramFont { Name="Poster",              Font="Impact",               Upper=true,   Spacing=0.04, Sample="Best day", Alternatives=new[]{"Anton","Bebas Neue"} },
            new InstagramFont { Name="Firma",               Font="Brush Script MT",                    Sample="Anna e Marco", Alternatives=new[]{"Great Vibes","Dancing Script"} },
            new InstagramFont { Name="Fumetto",             Font="Comic Sans MS",        Bold=true,    Sample="che festa!", Alternatives=new[]{"Comfortaa","Baloo 2"} },
            new InstagramFont { Name="Deco",                Font="Century Gothic",       Upper=true,   Spacing=0.30, Sample="Save the date", Alternatives=new[]{"Poiret One"} },
            new InstagramFont { Name="A mano",              Font="Ink Free",                           Sample="che giornata!", Alternatives=new[]{"Caveat","Permanent Marker"} },
        };

        /// <summary>
        /// Colour strings offered as swatches: hex values plus the "oro" token, which ornaments
        /// also use as DefaultColor.
        /// </summary>
        public static readonly string[] Swatches =
        {
            "oro", "#B08D57", "#D8C3A5", "#1A1A1A", "#FFFFFF", "#F6F1E7",
            "#E8B4B8", "#9CAF88", "#E1306C", "#833AB4", "#F77737", "#405DE6"
        };

        /// <summary>
        /// Built after InstagramFonts because static initializers run in textual order and
        /// BuildTexts reads that list; moving this above it would make BuildTexts see null.
        /// </summary>
        public static readonly List<TextPreset> Texts = BuildTexts();
        /// <summary>
        /// The delegates built here read LaurelBounds and WreathBounds only when they are invoked,
        /// so those fields being initialised later in the file does no harm.
        /// </summary>
        public static readonly List<GraphicDef> Graphics = BuildGraphics();

        /// <summary>
        /// Fixed fitting boxes shared by a branch line and its leaves; if each geometry were fitted
        /// to its own bounds, the two would scale differently and the leaves would drift off the
        /// line.
        /// </summary>
        private static readonly Rect LaurelBounds = new Rect(0, 10, 200, 70);
        private static readonly Rect WreathBounds = new Rect(-118, -118, 236, 236);

        /// <summary>
        /// Makes the item a text item and overwrites only these seven fields; Italic, LineHeight,
        /// LabelColor and any other field keep the values the item already holds, so presets set
        /// those afterwards.
        /// </summary>
        private static void Set(DecorItem t, string text, string font, double pt, string color,
                                double spacing = 0, bool upper = false)
        {
            t.Kind = DecorItem.TextKind;
            t.Text = text;
            t.FontFamily = font;
            t.FontSizePt = pt;
            t.Color = color;
            t.Spacing = spacing;
            t.Uppercase = upper;
        }

        /// <summary>
        /// Linear search by exact, case-sensitive Id; returns null for an unknown id and the first
        /// entry if an id were repeated.
        /// </summary>
        public static GraphicDef Graphic(string id)
        {
            return Graphics.FirstOrDefault(g => g.Id == id);
        }

        // ------------------------------------------------------------------
        // Catalogo ornamenti (geometrie normalizzate)
        // ------------------------------------------------------------------

        private static List<GraphicDef> BuildGraphics()
        {
            // Delegates take the target width and height and return a fresh geometry each call;
            // uniform fitting keeps proportions, while uniform: false stretches a shape to fill
            // the whole box.
            return new List<GraphicDef>
            {
                new GraphicDef { Id="divisore-rombo", Name="Divisore con rombo", Group=Luxury, Aspect=10, DefaultColor="oro",
                    Stroke=(w,h)=>Fit(Geometry.Parse(
                        "M0,10 L82,10 M118,10 L200,10 M100,3 L107,10 L100,17 L93,10 Z " +
                        "M88,10 m-1.2,0 a1.2,1.2 0 1,0 2.4,0 a1.2,1.2 0 1,0 -2.4,0 " +
                        "M112,10 m-1.2,0 a1.2,1.2 0 1,0 2.4,0 a1.2,1.2 0 1,0 -2.4,0"), w, h) },

                new GraphicDef { Id="divisore-volute", Name="Divisore a volute", Group=Luxury, Aspect=6, DefaultColor="oro",
                    Stroke=(w,h)=>Fit(Geometry.Parse(
                        "M0,20 L68,20 C80,20 84,9 92,9 C99,9 100,18 94,20 C90,21 88,17 91,15 " +
                        "M200,20 L132,20 C120,20 116,9 108,9 C101,9 100,18 106,20 C110,21 112,17 109,15 " +
                        "M100,25 L103,29 L100,33 L97,29 Z"), w, h) },

                new GraphicDef { Id="angoli", Name="Angoli ornamentali", Group=Luxury, Aspect=1, DefaultColor="oro",
                    Stroke=(w,h)=>{
                        // Sizes scale with the shorter side: for a 500×500 box L = 80, r = 11.2
                        // and inset = 49.6.
                        double L = Math.Min(w,h)*0.16, r = L*0.14, inset = L*0.62;
                        var g = new GeometryGroup();
                        var corners = new[] { new Point(0,0), new Point(w,0), new Point(0,h), new Point(w,h) };
                        foreach (var c in corners) {
                            // The arm is drawn for the top-left corner, and these signs mirror it
                            // horizontally and/or vertically so it points inward at the other
                            // three corners.
                            double sx = c.X == 0 ? 1 : -1, sy = c.Y == 0 ? 1 : -1;
                            // The path is an outer L of arm length L, an inner L offset by r that
                            // ends at inset, and a dot at (2.4r, 2.4r) built from two half-circle
                            // arcs of radius 0.35r; invariant culture keeps '.' as the decimal
                            // point, which path syntax needs.
                            var arm = Geometry.Parse(string.Format(CultureInfo.InvariantCulture,
                                "M0,{0} L0,0 L{0},0 M{1},{2} L{1},{1} L{2},{1} M{3},{3} m-{4},0 a{4},{4} 0 1,0 {5},0 a{4},{4} 0 1,0 -{5},0",
                                L, r, inset, r*2.4, r*0.35, r*0.7));
                            // The transform goes on a clone, which stays modifiable even if the
                            // parsed geometry is frozen.
                            arm = arm.Clone();
                            // The matrix flips with sx, sy and moves the arm's origin onto the
                            // corner point c.
                            arm.Transform = new MatrixTransform(sx, 0, 0, sy, c.X, c.Y);
                            g.Children.Add(arm);
                        }
                        return g;
                    } },

                new GraphicDef { Id="cornice-doppia", Name="Cornice doppia", Group=Luxury, Aspect=0.8, DefaultColor="oro",
                    Stroke=(w,h)=>{
                        // The inner rectangle sits 2.5% of the shorter side inside the outer one;
                        // Math.Max stops the size going negative in tiny boxes, since Rect rejects
                        // negative sizes.
                        double inset = Math.Min(w,h)*0.025;
                        return new GeometryGroup { Children = {
                            new RectangleGeometry(new Rect(0,0,w,h)),
                            new RectangleGeometry(new Rect(inset, inset, Math.Max(0,w-2*inset), Math.Max(0,h-2*inset)))
                        }};
                    } },

                new GraphicDef { Id="monogramma", Name="Monogramma", Group=Luxury, Aspect=1, DefaultColor="oro", UsesText=true,
                    Stroke=(w,h)=>{
                        // Two concentric rings at 98% and 88% of half the shorter side, centred in
                        // the box.
                        double r = Math.Min(w,h)/2;
                        return new GeometryGroup { Children = {
                            new EllipseGeometry(new Point(w/2,h/2), r*0.98, r*0.98),
                            new EllipseGeometry(new Point(w/2,h/2), r*0.88, r*0.88)
                        }};
                    } },

                new GraphicDef { Id="ramo-alloro", Name="Ramo d'alloro", Group=Luxury, Aspect=2.6, DefaultColor="oro",
                    Stroke=(w,h)=>Fit(Geometry.Parse("M10,62 C60,44 120,34 190,36"), w, h, LaurelBounds),
                    Fill=(w,h)=>Fit(LaurelLeaves(), w, h, LaurelBounds) },

                new GraphicDef { Id="corona-alloro", Name="Corona d'alloro", Group=Luxury, Aspect=1, DefaultColor="oro",
                    Stroke=(w,h)=>Fit(Geometry.Parse(
                        "M-34.2,94 A100,100 0 0,1 -50,-86.6 M34.2,94 A100,100 0 0,0 50,-86.6"), w, h, WreathBounds),
                    Fill=(w,h)=>Fit(WreathLeaves(), w, h, WreathBounds) },

                new GraphicDef { Id="anelli", Name="Fedi intrecciate", Group=Luxury, Aspect=1.6, DefaultColor="oro",
                    Stroke=(w,h)=>{
                        // Two radius-30 circles with centres 38 apart overlap by 22 units, and
                        // their joint bounds of 98×60 are what Fit scales.
                        var g = new GeometryGroup { Children = {
                            new EllipseGeometry(new Point(-19,0), 30, 30),
                            new EllipseGeometry(new Point(19,0), 30, 30)
                        }};
                        return Fit(g, w, h);
                    } },

                new GraphicDef { Id="cuore-linea", Name="Cuore a linea", Group=Luxury, Aspect=1.15, DefaultColor="oro",
                    Stroke=(w,h)=>Fit(Geometry.Parse(HeartPath), w, h) },

                new GraphicDef { Id="stelle", Name="Stelle", Group=Luxury, Aspect=1.4, DefaultColor="oro",
                    Stroke=(w,h)=>Fit(Sparkles(), w, h) },

                // ---------------- Tema Instagram ----------------

                new GraphicDef { Id="pennellata", Name="Pennellata", Group=Instagram, Aspect=5.8, DefaultColor="#E8B4B8", Filled=true,
                    Fill=(w,h)=>Fit(Geometry.Parse(
                        "M5,30 C30,8 90,12 150,10 C200,8 240,14 290,12 C298,14 300,24 292,30 " +
                        "C260,40 200,38 150,42 C100,46 40,48 12,44 C2,42 0,36 5,30 Z"), w, h, uniform: false) },

                new GraphicDef { Id="sticker-cuore", Name="Cuore", Group=Instagram, Aspect=1.15, DefaultColor="#E1306C", Filled=true,
                    Fill=(w,h)=>Fit(Geometry.Parse(HeartPath), w, h) },

                new GraphicDef { Id="scintille", Name="Scintille", Group=Instagram, Aspect=1.4, DefaultColor="#F77737", Filled=true,
                    Fill=(w,h)=>Fit(Sparkles(), w, h) },

                new GraphicDef { Id="freccia", Name="Freccia a mano", Group=Instagram, Aspect=2, DefaultColor="#1A1A1A",
                    Stroke=(w,h)=>Fit(Geometry.Parse(
                        "M10,70 C40,20 80,90 110,50 C130,25 150,40 170,30 M156,20 L171,30 L158,43"), w, h) },

                new GraphicDef { Id="sottolineatura", Name="Sottolineatura", Group=Instagram, Aspect=9, DefaultColor="#E1306C",
                    Stroke=(w,h)=>Fit(Geometry.Parse(
                        "M0,10 C15,0 30,20 45,10 C60,0 75,20 90,10 C105,0 120,20 135,10 C150,0 165,20 180,10"), w, h, uniform: false) },

                new GraphicDef { Id="cerchio-mano", Name="Cerchio a mano", Group=Instagram, Aspect=1.7, DefaultColor="#E1306C",
                    Stroke=(w,h)=>Fit(Geometry.Parse(
                        "M20,55 C10,20 80,5 140,12 C200,20 205,70 150,88 C100,104 30,95 15,62 C8,45 30,25 60,20"), w, h, uniform: false) },

                new GraphicDef { Id="fumetto", Name="Fumetto", Group=Instagram, Aspect=1.6, DefaultColor="#FFFFFF", Filled=true,
                    Fill=(w,h)=>Fit(new CombinedGeometry(GeometryCombineMode.Union,
                        new RectangleGeometry(new Rect(0,0,200,110), 30, 30),
                        Geometry.Parse("M40,100 L28,140 L84,104 Z")), w, h) },

                new GraphicDef { Id="polaroid", Name="Cornice polaroid", Group=Instagram, Aspect=0.83, DefaultColor="#FFFFFF", Filled=true,
                    Fill=(w,h)=>{
                        // Side and top margins are 6% of the width and the bottom margin is 24%;
                        // for w = 300 the hole is at (18,18) with width 264 and height h − 90.
                        double pad = w*0.06, bottom = w*0.24;
                        // anello pieno = area esterna meno area interna
                        return new CombinedGeometry(GeometryCombineMode.Exclude,
                            new RectangleGeometry(new Rect(0,0,w,h)),
                            new RectangleGeometry(new Rect(pad, pad, Math.Max(0,w-2*pad), Math.Max(0,h-pad-bottom))));
                    } },
            };
        }

        /// <summary>
        /// Uses one four-point star drawn in a 100×100 box for all three sparkles.
        /// </summary>
        private static Geometry Sparkles()
        {
            var g = new GeometryGroup();
            var src = Geometry.Parse(
                "M50,0 C54,36 64,46 100,50 C64,54 54,64 50,100 C46,64 36,54 0,50 C36,46 46,36 50,0 Z");
            // Each row is x offset, y offset and size in percent; together the stars span about
            // 150×102 before Fit rescales them.
            double[][] stars = { new[] { 0.0, 0, 100 }, new[] { 105.0, 5, 45 }, new[] { 95.0, 70, 32 } };
            foreach (var s in stars)
            {
                var c = src.Clone();
                // The uniform scale k is applied first and the offset after, so each star's
                // top-left corner lands on its offset.
                double k = s[2] / 100.0;
                c.Transform = new MatrixTransform(k, 0, 0, k, s[0], s[1]);
                g.Children.Add(c);
            }
            return g;
        }

        // Foglie d'alloro lungo la curva del ramo, una a ogni posizione.
        private static Geometry LaurelLeaves()
        {
            // These are the same four control points as the branch path drawn by the ramo-alloro
            // Stroke, so the leaves sit on that curve.
            var g = new GeometryGroup();
            var p0 = new Point(10, 62);
            var p1 = new Point(60, 44);
            var p2 = new Point(120, 34);
            var p3 = new Point(190, 36);
            int count = 11;
            for (int i = 0; i < count; i++)
            {
                // t runs from 0.08 to 0.93 in steps of 0.085, which keeps the leaves off both
                // ends, where a separate tip leaf is added.
                double t = 0.08 + i * 0.085;
                var pt = Bezier(p0, p1, p2, p3, t);
                // The direction from the point to one a little further along (t + 0.01)
                // approximates the tangent angle, in degrees.
                var next = Bezier(p0, p1, p2, p3, t + 0.01);
                double tangent = Math.Atan2(next.Y - pt.Y, next.X - pt.X) * 180 / Math.PI;
                // alterna le foglie sopra e sotto il ramo
                double side = (i % 2 == 0) ? -1 : 1;
                // Leaves shrink towards the tip, from 0.972 of full size at t = 0.08 to about 0.67
                // at t = 0.93.
                double scale = 1 - t * 0.35;
                g.Children.Add(Leaf(pt, tangent + side * 38, 13 * scale, 4.6 * scale));
            }
            // foglia finale in punta al ramo
            g.Children.Add(Leaf(Bezier(p0, p1, p2, p3, 1.0), -2, 12, 4.4));
            return g;
        }

        // Corona: due rami speculari di foglie lungo il cerchio.
        private static Geometry WreathLeaves()
        {
            var g = new GeometryGroup();
            foreach (int side in new[] { -1, 1 })
            {
                for (int i = 0; i < 12; i++)
                {
                    // Angles run from 24° to 145° in 11° steps, measured from the bottom of the
                    // circle; these lie inside the 20° to 150° span of the two arcs drawn by the
                    // Stroke.
                    double deg = (24 + i * 11) * Math.PI / 180;
                    // With radius 100, sin gives the horizontal offset, flipped by side for the
                    // mirrored branch, and cos gives the vertical one; at 24° this is (±40.7,
                    // 91.4).
                    var pt = new Point(side * 100 * Math.Sin(deg), 100 * Math.Cos(deg));
                    // Derivative of the point with respect to the angle, (side·cos, −sin), turned
                    // into a direction in degrees so each leaf follows the circle.
                    double tangent = Math.Atan2(-Math.Sin(deg), side * Math.Cos(deg)) * 180 / Math.PI;
                    double alt = (i % 2 == 0) ? -1 : 1;
                    // Each step is 3% smaller, so the twelfth leaf on a side is 0.67 of full size.
                    double scale = 1 - i * 0.03;
                    g.Children.Add(Leaf(pt, tangent + alt * 38, 15 * scale, 5 * scale));
                }
            }
            return g;
        }

        private static Geometry Leaf(Point at, double angleDeg, double length, double width)
        {
            // The ellipse is centred one length ahead of the origin, so the leaf's base is at the
            // origin and it reaches 2 × length along its axis; rotating before translating pivots
            // it on that base.
            var e = new EllipseGeometry(new Point(length, 0), length, width);
            var tf = new TransformGroup();
            tf.Children.Add(new RotateTransform(angleDeg));
            tf.Children.Add(new TranslateTransform(at.X, at.Y));
            e.Transform = tf;
            return e;
        }

        private static Point Bezier(Point a, Point b, Point c, Point d, double t)
        {
            // Cubic Bézier in Bernstein form: t = 0 gives a and t = 1 gives d.
            double u = 1 - t;
            return new Point(
                u * u * u * a.X + 3 * u * u * t * b.X + 3 * u * t * t * c.X + t * t * t * d.X,
                u * u * u * a.Y + 3 * u * u * t * b.Y + 3 * u * t * t * c.Y + t * t * t * d.Y);
        }

        // Riporta la geometria (riferita ai propri limiti) dentro il riquadro w×h;
        // con fattore uniforme le curve restano proporzionate.
        private static Geometry Fit(Geometry source, double w, double h, Rect? bounds = null, bool uniform = true)
        {
            var g = source.Clone();
            // Explicit bounds let several geometries share one frame; otherwise the clone's own
            // bounds are used.
            Rect b = bounds ?? g.Bounds;
            // Degenerate bounds, such as a straight horizontal line, would divide by zero, so the
            // clone is returned unscaled.
            if (b.Width <= 0 || b.Height <= 0) return g;
            double sx = w / b.Width, sy = h / b.Height;
            // Uniform mode takes the smaller factor so the shape fits inside: for HeartPath's
            // 200×170 in a 115×100 box, sx = 0.575 and sy ≈ 0.588, so both become 0.575.
            if (uniform) sx = sy = Math.Min(sx, sy);
            // These offsets centre the scaled bounds and remove their origin; in that heart
            // example ox = 0 and oy = (100 − 97.75) / 2 ≈ 1.13.
            double ox = (w - b.Width * sx) / 2 - b.X * sx;
            double oy = (h - b.Height * sy) / 2 - b.Y * sy;
            var tf = new TransformGroup();
            // A transform the source already had is applied first, so the fit works on the
            // transformed shape, whose bounds were measured above.
            if (g.Transform != null && !g.Transform.Value.IsIdentity) tf.Children.Add(g.Transform);
            tf.Children.Add(new MatrixTransform(sx, 0, 0, sy, ox, oy));
            g.Transform = tf;
            return g;
        }

        // ------------------------------------------------------------------
        // Stili di testo e preset di titolo
        // ------------------------------------------------------------------

        private static List<TextPreset> BuildTexts()
        {
            // Presets write to an existing DecorItem through Apply and do not create one.
            var list = new List<TextPreset>
            {
                new TextPreset { Name="Titolo luxury", Group=Luxury, Apply=t =>
                    Set(t, "ANNA & MARCO", "Palatino Linotype", 30, "oro", spacing: 0.32, upper: true) },
                new TextPreset { Name="Corsivo elegante", Group=Luxury, Apply=t =>
                    Set(t, "Per sempre", "Gabriola", 46, "#3A3A3A") },
                new TextPreset { Name="Sottotitolo serif", Group=Luxury, Apply=t =>
                    Set(t, "il giorno più bello", "Constantia", 12, "#B08D57", spacing: 0.40, upper: true) },
                new TextPreset { Name="Data minimal", Group=Luxury, Apply=t =>
                    Set(t, "14 · 10 · 2026", "Segoe UI Light", 11, "#1A1A1A", spacing: 0.5) },
                new TextPreset { Name="Citazione classica", Group=Luxury, Apply=t => {
                    // Set writes the text fields first and the italic style and line height
                    // follow, because Set does not touch them.
                    Set(t, "“L'amore non guarda con gli occhi,\nma con l'anima.”", "Georgia", 13, "#3A3A3A");
                    t.Italic = true;
                    t.LineHeight = 1.15; } },

                new TextPreset { Name="Etichetta story", Group=Story, Apply=t => {
                    // LabelColor is set after Set, which leaves it unchanged.
                    Set(t, "just married ✦", "Segoe UI Semibold", 16, "#FFFFFF");
                    t.LabelColor = "#E1306C"; } },
                new TextPreset { Name="Etichetta chiara", Group=Story, Apply=t => {
                    Set(t, "best day ever", "Segoe UI Semibold", 16, "#1A1A1A");
                    t.LabelColor = "#FFFFFF"; } },
                new TextPreset { Name="Etichetta velata", Group=Story, Apply=t => {
                    Set(t, "il nostro sì", "Segoe UI Semibold", 16, "#FFFFFF");
                    t.LabelColor = "#99000000"; } },
                new TextPreset { Name="Hashtag", Group=Story, Apply=t =>
                    Set(t, "#AnnaEMarco2026", "Segoe UI Semibold", 14, "#C13584") },
                new TextPreset { Name="Didascalia", Group=Story, Apply=t =>
                    Set(t, "Amalfi · giugno 2026", "Segoe UI", 10, "#1A1A1A", spacing: 0.05) },
            };

            // Un titolo predefinito per ogni carattere Instagram.
            list.AddRange(InstagramFonts.Select(f => new TextPreset
            {
                Name = f.Name,
                Group = Instagram,
                Apply = t =>
                {
                    // Glow fonts get a different text colour from the rest.
                    Set(t, f.Sample, f.Font, f.SizePt, f.Glow ? "#FF7EDB" : "#1A1A1A");
                    // Runs after Set, so any field ApplyTo writes replaces what Set just put
                    // there.
                    f.ApplyTo(t);
                }
            }));
            return list;
        }
    }
}
