/*
 * Supplies page formats in millimetres: a fixed list built on each call, plus the user's custom
 * formats. The custom formats are stored as JSON in formati.json, in the folder that contains the
 * design library folder. LoadCustom reads that file and flags each entry as Custom, so its
 * ToString shows a star. A file that fails with a serialization, XML or cast error is renamed
 * aside and an empty list is returned. SaveCustom rewrites the whole file from the list it is
 * given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Quasatro
{
    [DataContract]
    public class FormatPreset
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public double PageWidthMm { get; set; }
        [DataMember] public double PageHeightMm { get; set; }
        [DataMember] public double BleedMm { get; set; }
        [DataMember] public double SpineMm { get; set; }
        /// <summary>
        /// Custom has no DataMember, so it is never written; LoadCustom sets it after reading.
        /// </summary>
        public bool Custom;                 // messi da parte dall'utente, non quelli di serie
        public override string ToString() => Custom ? "★ " + Name : Name;
    }

    // Formati proposti di serie + quelli «personalizzati» che l'utente mette da parte, per
    // riusarli con un clic.
    public static class FormatPresets
    {
        /// <summary>
        /// The list holds 29 entries: six squares, ten rectangles each added landscape then
        /// portrait, then two cards and an A4 magazine.
        /// </summary>
        public static List<FormatPreset> BuiltIn()
        {
            var list = new List<FormatPreset>();
            // Quadrati dal 15 × 15 (6 × 6) al 40 × 40 (16 × 16), a salti di 5.
            foreach (double sl in new double[] { 15, 20, 25, 30, 35, 40 })
                list.Add(Album(sl, sl, "quadrato"));
            // Album rettangolari, ciascuno nei due sensi (orizzontale e verticale).
            double[][] rett =
            {
                new double[]{ 20, 15 },                          //   8 × 6
                new double[]{ 25, 20 }, new double[]{ 30, 20 },  //  10 × 8,  12 × 8
                new double[]{ 30, 24 }, new double[]{ 30, 25 },  //  12 × 9½, 12 × 10
                new double[]{ 35, 25 }, new double[]{ 40, 25 },  //  14 × 10, 16 × 10
                new double[]{ 40, 30 }, new double[]{ 45, 30 },  //  16 × 12, 18 × 12
                new double[]{ 50, 35 }                           //  20 × 14
            };
            foreach (var d in rett) { list.Add(Album(d[0], d[1], "orizzontale")); list.Add(Album(d[1], d[0], "verticale")); }
            // Biglietti (10 × 15 e 15 × 15) e rivista A4.
            list.Add(new FormatPreset { Name = "Biglietto 10 × 15 cm", PageWidthMm = 100, PageHeightMm = 150, BleedMm = 3, SpineMm = 0 });
            list.Add(new FormatPreset { Name = "Biglietto 15 × 15 cm", PageWidthMm = 150, PageHeightMm = 150, BleedMm = 3, SpineMm = 0 });
            list.Add(new FormatPreset { Name = "Rivista A4 (21 × 29,7 cm)", PageWidthMm = 210, PageHeightMm = 297, BleedMm = 3, SpineMm = 4 });
            return list;
        }

        /// <summary>
        /// Centimetres become millimetres, with a 3 mm bleed and a 12 mm spine: Album(30, 20,
        /// "orizzontale") gives a 300 × 200 mm page.
        /// </summary>
        static FormatPreset Album(double wCm, double hCm, string kind) => new FormatPreset
        {
            Name = $"Album {wCm} × {hCm} cm ({kind})",
            PageWidthMm = wCm * 10, PageHeightMm = hCm * 10, BleedMm = 3, SpineMm = 12
        };

        static string FilePath => Path.Combine(Path.GetDirectoryName(DesignLibrary.Folder)!, "formati.json");

        public static List<FormatPreset> LoadCustom()
        {
            try
            {
                // A missing file is not an error: it yields an empty list, and nothing is renamed.
                if (!File.Exists(FilePath)) return new List<FormatPreset>();
                var ser = new DataContractJsonSerializer(typeof(List<FormatPreset>));
                List<FormatPreset> list;
                try
                {
                    // A null result becomes an empty list. Any exception other than the three
                    // handled types also returns an empty list but leaves the file in place.
                    using (var fs = File.OpenRead(FilePath)) list = (List<FormatPreset>)ser.ReadObject(fs) ?? new List<FormatPreset>();
                }
                catch (Exception ex)
                {
                    // Un file illeggibile si mette da parte (copia di sicurezza) e si va avanti:
                    // meglio perdere una preferenza di formato che bloccare tutti gli album.
                    if (ex is SerializationException or XmlException or InvalidCastException)
                        SetAsideCorrupted();
                    return new List<FormatPreset>();
                }
                foreach (var f in list) f.Custom = true;
                return list;
            }
            catch
            {
                // Failures outside the inner read, such as the rename itself failing, also end in
                // an empty list.
                return new List<FormatPreset>();
            }
        }

        static void SetAsideCorrupted()
        {
            string bak = FilePath + ".corrotto";
            // The backup takes the first free name: formati.json.corrotto, then .corrotto2,
            // .corrotto3 and so on.
            for (int k = 2; File.Exists(bak); k++) bak = FilePath + $".corrotto{k}";
            File.Move(FilePath, bak);
        }

        public static void SaveCustom(List<FormatPreset> list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var ser = new DataContractJsonSerializer(typeof(List<FormatPreset>));
            using var fs = File.Create(FilePath);
            // The JSON is written as UTF-8, indented with two spaces. The writer does not own the
            // stream, and File.Create truncates any previous file.
            using var w = JsonReaderWriterFactory.CreateJsonWriter(fs, Encoding.UTF8, false, true, "  ");
            ser.WriteObject(w, list); w.Flush();
        }
    }
}
