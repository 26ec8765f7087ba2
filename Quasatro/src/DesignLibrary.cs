using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Quasatro
{
    // Un impaginato salvato per riusarlo: una pagina con le sue foto segnaposto e i suoi decori,
    // un solo formato (la dimensione alla quale nasce) e niente foto.
    [DataContract]
    public class SavedDesign
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public double PageWidthMm { get; set; }
        [DataMember] public double PageHeightMm { get; set; }
        [DataMember] public Spread? Spread { get; set; }
        public int PhotoCount => Spread?.Frames.Count ?? 0;
        public override string ToString() => $"{Name}  ({PhotoCount} foto)";
    }

    public static class DesignLibrary
    {
        static string? folder;
        public static string Folder
        {
            // An assigned folder overrides the default. The portable build keeps designs next to
            // the program.
            get => folder ?? (Program.IsPortable
                ? Path.Combine(Program.AppFolder, "Design")
                : Path.Combine(Program.UserDataFolder, "Design"));
            set => folder = value;
        }

        public static List<SavedDesign> LoadAll()
        {
            var list = new List<SavedDesign>();
            if (!Directory.Exists(Folder)) return list;
            var ser = new DataContractJsonSerializer(typeof(SavedDesign));
            // Sorting by file name keeps the list order the same from one load to the next.
            foreach (var f in Directory.GetFiles(Folder, "*.design.json").OrderBy(x => x))
                try
                {
                    using var fs = File.OpenRead(f);
                    var d = (SavedDesign)ser.ReadObject(fs);
                    // Designs with no spread or a non-positive page size are dropped, because
                    // ApplyTo divides by these sizes.
                    if (d.Spread != null && d.PageWidthMm > 0 && d.PageHeightMm > 0) list.Add(d);
                }
                catch { /* un file illeggibile non blocca gli altri */ }
            return list;
        }

        public static string FileFor(string name)
        {
            // Invalid file-name characters become '_'. Names that differ only in those characters
            // share one file, and Save replaces it.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return Path.Combine(Folder, name + ".design.json");
        }

        public static void Save(SavedDesign d)
        {
            Directory.CreateDirectory(Folder);
            var ser = new DataContractJsonSerializer(typeof(SavedDesign));
            using var fs = File.Create(FileFor(d.Name));
            using var w = JsonReaderWriterFactory.CreateJsonWriter(fs, Encoding.UTF8, false, true, "  ");
            ser.WriteObject(w, d);
            w.Flush();
        }

        public static void Delete(string name)
        {
            var f = FileFor(name);
            if (File.Exists(f)) File.Delete(f);
        }

        // Spread → design: una copia "pulita" — foto tolte (restano le caselle segnaposto),
        // ritagli e regolazioni azzerati, niente copertina né chiave di layout.
        public static SavedDesign FromSpread(AlbumProject p, Spread s, string name)
        {
            // The JSON round trip gives a copy that shares nothing with the project. s must be one
            // of p.Spreads.
            var copy = AlbumProject.FromJson(p.ToJson()).Spreads[p.Spreads.IndexOf(s)];
            foreach (var f in copy.Frames) { f.PhotoPath = null; f.ResetCrop(); f.ResetAdjustments(); }
            copy.IsCover = false;
            copy.LayoutKey = null;
            return new SavedDesign { Name = name, PageWidthMm = p.PageWidthMm, PageHeightMm = p.PageHeightMm, Spread = copy };
        }

        // Design → spread: scala le caselle e i decori sul formato di destinazione (il rapporto
        // fra i due, mai assoluto — così lo stesso design vale sia per 30 × 30 sia per 40 × 30),
        // copia sfondo e stile, e poi riempie le caselle con le foto date, abbinate per forma.
        public static void ApplyTo(AlbumProject p, SavedDesign d, Spread target, List<string> photos)
        {
            // Example: a 300 × 300 mm design on a 400 × 300 mm album gives sx ≈ 1.333 and sy = 1,
            // so a frame 150 mm wide becomes 200 mm.
            double sx = p.PageWidthMm / d.PageWidthMm, sy = p.PageHeightMm / d.PageHeightMm;
            var src = d.Spread!;
            target.Background = src.Background;
            target.LayoutKey = null;      // non è una griglia delle nostre — mai ricollegabile
            target.Frames.Clear();
            foreach (var f in src.Frames)
            {
                var nf = new PhotoFrame { X = f.X * sx, Y = f.Y * sy, W = f.W * sx, H = f.H * sy };
                nf.CopyStyleFrom(f);          // lo stile, non la geometria
                target.Frames.Add(nf);
            }
            target.Items.Clear();
            foreach (var it in src.Items)
            {
                // Cloned so the target's decorations never share objects with the saved design.
                var ni = it.Clone();
                ni.X *= sx; ni.Y *= sy; ni.W *= sx; ni.H *= sy;
                target.Items.Add(ni);
            }
            // The new frames start without photos, so when there are fewer photos than frames the
            // leftovers stay empty.
            PageDesigner.FillFrames(target.Frames, photos);
        }
    }
}
