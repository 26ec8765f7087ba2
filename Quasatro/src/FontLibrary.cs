/*
 * Turns font names into WPF FontFamily objects, preferring fonts stored in a Fonts folder under
 * the application folder over system fonts. That folder is scanned once on first use, and the
 * result is cached with case-insensitive names. FirstAvailable uses the same lookup to pick the
 * first installed name from a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace Quasatro
{
    public static class FontLibrary
    {
        static Dictionary<string, FontFamily> privateFonts;
        /// <summary>
        /// Any exception during the scan is swallowed and the dictionary built so far is cached, so
        /// a failed scan is never retried.
        /// </summary>
        static Dictionary<string, FontFamily> Private
        {
            get
            {
                if (privateFonts != null) return privateFonts;
                var d = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string f = Path.Combine(Program.AppFolder, "Fonts");
                    if (Directory.Exists(f))
                        foreach (var fam in Fonts.GetFontFamilies(new Uri(f + Path.DirectorySeparatorChar)))
                        {
                            // Fonts are keyed by their first family name, or by Source if there is
                            // none; on a duplicate name the first font found is kept.
                            string n = fam.FamilyNames.Values.FirstOrDefault() ?? fam.Source;
                            if (!d.ContainsKey(n)) d[n] = fam;
                        }
                }
                catch (Exception) { }
                return privateFonts = d;
            }
        }

        public static IEnumerable<string> PrivateNames { get { return Private.Keys; } }

        public static FontFamily Resolve(string name)
        {
            FontFamily f;
            if (!string.IsNullOrEmpty(name) && Private.TryGetValue(name, out f)) return f;
            // A name that is not a bundled font is passed to WPF unchanged; a null or empty name
            // gives Segoe UI.
            return new FontFamily(string.IsNullOrEmpty(name) ? "Segoe UI" : name);
        }

        public static bool IsAvailable(string name)
        {
            if (Private.ContainsKey(name)) return true;
            return Fonts.SystemFontFamilies.Any(x => string.Equals(x.Source, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// With preferred {"A","B"} and only B installed, this returns "B"; if none is found, the
        /// fallback is returned without being checked.
        /// </summary>
        public static string FirstAvailable(string[] preferred, string fallback)
        {
            foreach (var f in preferred)
                if (IsAvailable(f)) return f;
            return fallback;
        }
    }
}
