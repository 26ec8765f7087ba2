using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Quasatro
{
    /// <summary>Una cornice con la sua foto: millimetri dall'angolo rifilato in alto a sinistra
    /// dello spread; valori negativi entrano nell'abbondanza.</summary>
    [DataContract]
    public class PhotoFrame
    {
        [DataMember] public double X { get; set; }
        [DataMember] public double Y { get; set; }
        [DataMember] public double W { get; set; }
        [DataMember] public double H { get; set; }
        [DataMember] public string PhotoPath { get; set; }

        // Inquadratura: spostamento −1 … 1 (0 = centro) e ingrandimento 1 … 6.
        [DataMember] public double PanX { get; set; }
        [DataMember] public double PanY { get; set; }
        [DataMember] public double Zoom { get; set; }

        // Regolazioni non distruttive, lette da Adjustments.
        [DataMember] public double Exposure { get; set; }
        [DataMember] public double Contrast { get; set; }
        [DataMember] public double Temperature { get; set; }
        [DataMember] public double Saturation { get; set; }
        [DataMember] public bool BlackWhite { get; set; }
        [DataMember] public string ToneColor { get; set; }
        [DataMember] public double ToneAmount { get; set; }

        // Stile della cornice.
        [DataMember] public FrameShape Shape { get; set; }
        [DataMember] public double CornerMm { get; set; }
        [DataMember] public double BorderMm { get; set; }
        [DataMember] public string BorderColor { get; set; }
        [DataMember] public bool Shadow { get; set; }
        [DataMember] public double Opacity { get; set; }
        [DataMember] public double FeatherMm { get; set; }

        public PhotoFrame() { Init(); }

        /// <summary>The serializer skips constructors: members absent from an older file keep these defaults.</summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext c) { Init(); }

        void Init()
        {
            Zoom = 1;
            BorderColor = "#FFFFFF";
            Opacity = 1;
        }

        public void ResetCrop() { PanX = 0; PanY = 0; Zoom = 1; }

        public void ResetAdjustments()
        {
            Exposure = Contrast = Temperature = Saturation = 0;
            BlackWhite = false;
            ToneColor = null;
            ToneAmount = 0;
        }

        public void CopyAdjustmentsFrom(PhotoFrame f)
        {
            Exposure = f.Exposure; Contrast = f.Contrast; Temperature = f.Temperature; Saturation = f.Saturation;
            BlackWhite = f.BlackWhite; ToneColor = f.ToneColor; ToneAmount = f.ToneAmount;
        }

        /// <summary>Lo stile soltanto: mai la geometria né la foto.</summary>
        public void CopyStyleFrom(PhotoFrame f)
        {
            Shape = f.Shape; CornerMm = f.CornerMm; BorderMm = f.BorderMm; BorderColor = f.BorderColor;
            Shadow = f.Shadow; Opacity = f.Opacity; FeatherMm = f.FeatherMm;
        }

        /// <summary>Whether the point, in mm, lies inside the frame (edges included).</summary>
        public bool Contains(double x, double y) { return x >= X && x <= X + W && y >= Y && y <= Y + H; }
    }

    /// <summary>Una doppia pagina, oppure la copertina (retro, dorso, fronte).</summary>
    [DataContract]
    public class Spread
    {
        [DataMember] public List<PhotoFrame> Frames { get; set; }
        [DataMember] public List<DecorItem> Items { get; set; }
        [DataMember] public string Background { get; set; }
        [DataMember] public string BackgroundPhoto { get; set; }
        [DataMember] public double BackgroundOpacity { get; set; }
        [DataMember] public bool BackgroundBlackWhite { get; set; }
        [DataMember] public bool IsCover { get; set; }
        /// <summary>Key of the Layouts layout the page follows; null = laid out by hand.</summary>
        [DataMember] public string LayoutKey { get; set; }

        public Spread() { Init(); }

        [OnDeserializing]
        void OnDeserializing(StreamingContext c) { Init(); }

        void Init()
        {
            Frames = new List<PhotoFrame>();
            Items = new List<DecorItem>();
            Background = "#FFFFFF";
        }

        /// <summary>A new list of the frames' photos in frame order; the background photo is not among them.</summary>
        public List<string> PhotoPaths()
        {
            return Frames.Where(f => !string.IsNullOrEmpty(f.PhotoPath)).Select(f => f.PhotoPath).ToList();
        }
    }

    [DataContract]
    public class PhotoGroup
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public List<string> Photos { get; set; }

        public PhotoGroup() { Init(); }

        [OnDeserializing]
        void OnDeserializing(StreamingContext c) { Init(); }

        void Init() { Photos = new List<string>(); }
    }

    /// <summary>L'album: formato, foto importate, gruppi e spread, salvato in JSON (.albumproj).</summary>
    [DataContract]
    public class AlbumProject
    {
        [DataMember] public string Name { get; set; }
        /// <summary>One trimmed page, in mm.</summary>
        [DataMember] public double PageWidthMm { get; set; }
        [DataMember] public double PageHeightMm { get; set; }
        [DataMember] public double BleedMm { get; set; }
        [DataMember] public double SpineMm { get; set; }
        [DataMember] public double MarginMm { get; set; }
        [DataMember] public double GapMm { get; set; }
        [DataMember] public double SafeMm { get; set; }
        [DataMember] public int PhotosPerSpread { get; set; }
        [DataMember] public string PhotographerEmail { get; set; }
        [DataMember] public bool AdaptiveLayouts { get; set; }
        [DataMember] public List<string> Photos { get; set; }
        [DataMember] public List<PhotoGroup> Groups { get; set; }
        [DataMember] public List<Spread> Spreads { get; set; }
        /// <summary>Voti dei layout: −1 rifiutato, sopra 0 preferito.</summary>
        [DataMember] public Dictionary<string, int> LayoutScores { get; set; }
        /// <summary>The folder of the last Save, for finding photos moved together with the album.</summary>
        [DataMember] public string SavedFromFolder { get; set; }

        public AlbumProject() { Init(); }

        [OnDeserializing]
        void OnDeserializing(StreamingContext c) { Init(); }

        // Album 30 × 30 cm, come il preset quadrato: 3 mm di abbondanza e dorso di 12 mm.
        void Init()
        {
            Name = "Nuovo album";
            PageWidthMm = 300; PageHeightMm = 300;
            BleedMm = 3; SpineMm = 12;
            MarginMm = 10; GapMm = 5; SafeMm = 5;
            PhotosPerSpread = 4;
            AdaptiveLayouts = true;
            Photos = new List<string>();
            Groups = new List<PhotoGroup>();
            Spreads = new List<Spread>();
            LayoutScores = new Dictionary<string, int>();
        }

        /// <summary>The cover, always kept at index 0, or null.</summary>
        public Spread Cover { get { return Spreads.Count > 0 && Spreads[0].IsCover ? Spreads[0] : null; } }

        public List<Spread> InnerSpreads { get { return Spreads.Where(s => !s.IsCover).ToList(); } }

        public int LayoutScore(string key)
        {
            int v;
            return key != null && LayoutScores.TryGetValue(key, out v) ? v : 0;
        }

        public bool IsPhotoUsed(string path)
        {
            return Spreads.Any(s => s.Frames.Any(f => f.PhotoPath == path));
        }

        /// <summary>At least one group, and every imported photo in some group (the first one for strays).</summary>
        public void EnsureGroups()
        {
            if (Groups.Count == 0) Groups.Add(new PhotoGroup { Name = "Gruppo 1" });
            var grouped = new HashSet<string>(Groups.SelectMany(g => g.Photos));
            foreach (string ph in Photos)
                if (grouped.Add(ph)) Groups[0].Photos.Add(ph);
        }

        /// <summary>"Copertina", or "Pag. 1-2", "Pag. 3-4"… counting inner spreads only.</summary>
        public string LabelFor(int i)
        {
            if (Spreads[i].IsCover) return "Copertina";
            int n = Spreads.Take(i + 1).Count(s => !s.IsCover);
            return string.Format("Pag. {0}-{1}", 2 * n - 1, 2 * n);
        }

        public double SpineFor(Spread s) { return s.IsCover ? SpineMm : 0; }

        /// <summary>Left page (back cover), spine, right page (front cover).</summary>
        public double WidthFor(Spread s) { return 2 * PageWidthMm + SpineFor(s); }

        /// <summary>Horizontal snap centres: left page, gutter or spine, right page.</summary>
        public double[] CentersFor(Spread s)
        {
            double spine = SpineFor(s);
            return new[] { PageWidthMm / 2, PageWidthMm + spine / 2, PageWidthMm * 1.5 + spine };
        }

        // Built once: ToJson runs on every undo snapshot.
        static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(AlbumProject),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        public string ToJson()
        {
            using (var ms = new MemoryStream())
            {
                using (var w = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, false, true, "  "))
                {
                    Serializer.WriteObject(w, this);
                    w.Flush();
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static AlbumProject FromJson(string json)
        {
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (AlbumProject)Serializer.ReadObject(ms);
        }

        /// <summary>Writes the album and records the folder it was saved from.</summary>
        public void Save(string path)
        {
            SavedFromFolder = Path.GetDirectoryName(Path.GetFullPath(path));
            File.WriteAllText(path, ToJson(), new UTF8Encoding(false));
        }

        public static AlbumProject Load(string path)
        {
            AlbumProject p = FromJson(File.ReadAllText(path));
            // Import needs a group, and older files may lack them.
            p.EnsureGroups();
            return p;
        }
    }
}
