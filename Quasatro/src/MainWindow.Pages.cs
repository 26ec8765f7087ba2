/*
 * Implements the main window's page and album commands: adding, duplicating, deleting and
 * reordering spreads, choosing and rating layouts, auto-filling and redesigning the album, editing
 * the page format, managing saved designs and format presets, building the cover, exporting a
 * slideshow or social images, importing photos, and loading projects. Most commands change
 * `project` and `currentSpread` and then call ClearSelection and AfterContentChange. A
 * `currentSpread` of -1 means no spread is open, and most commands return early in that case.
 * Layout choice goes through ApplyBestLayout to PageDesigner, and covers are rebuilt by
 * CoverDesigner. Format edits rescale existing geometry using the old page sizes before the new
 * sizes are stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Quasatro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Inserts a copy of the open spread right after it and makes the copy current. The copy
        /// comes from a project rebuilt from the serialized JSON, not from the live spread object.
        /// A cover is never duplicated.
        /// </summary>
        private void DuplicateSpread()
        {
            if (currentSpread < 0 || project.Spreads[currentSpread].IsCover) return;
            var copy = AlbumProject.FromJson(project.ToJson()).Spreads[currentSpread];
            project.Spreads.Insert(currentSpread + 1, copy);
            currentSpread++;
            ClearSelection();
            AfterContentChange();
        }

        /// <summary>
        /// Asks for confirmation only when the spread has photos or other items; an empty spread is
        /// removed without a prompt.
        /// </summary>
        private void DeleteSpread()
        {
            if (currentSpread < 0) return;
            var s = project.Spreads[currentSpread];
            bool hasPhotos = s.PhotoPaths().Count > 0;
            bool content = hasPhotos || s.Items.Count > 0;
            if (content && MessageBox.Show(this,
                string.Format(hasPhotos
                    ? "Eliminare «{0}» con le sue foto?\n(Le foto restano nella striscia in basso; puoi anche annullare con Ctrl+Z.)"
                    : "Eliminare «{0}» con i suoi testi e le sue grafiche?\n(Puoi anche annullare con Ctrl+Z.)", project.LabelFor(currentSpread)),
                "Elimina pagina", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            project.Spreads.RemoveAt(currentSpread);
            // Clamps the index after removing the last spread, so the new last spread becomes
            // current. If no spreads remain, this sets it to -1, the "nothing open" value.
            if (currentSpread >= project.Spreads.Count) currentSpread = project.Spreads.Count - 1;
            ClearSelection();
            AfterContentChange();
        }

        /// <summary>
        /// Swaps the open spread with the one `dir` places away; for example, spread 3 with dir -1
        /// trades places with spread 2, which becomes current. Out-of-range targets are ignored.
        /// Neither side of the swap may be a cover, so a cover never moves this way.
        /// </summary>
        private void MoveSpread(int dir)
        {
            int to = currentSpread + dir;
            if (currentSpread < 0 || to < 0 || to >= project.Spreads.Count) return;
            if (project.Spreads[currentSpread].IsCover || project.Spreads[to].IsCover) return;
            var s = project.Spreads[currentSpread];
            project.Spreads[currentSpread] = project.Spreads[to];
            project.Spreads[to] = s;
            currentSpread = to;
            AfterContentChange();
        }

        private void AddPhotoToCurrentSpread(string path)
        {
            // With no spread open, an empty spread is appended so the photo has somewhere to go.
            if (currentSpread < 0)
            {
                project.Spreads.Add(new Spread());
                currentSpread = project.Spreads.Count - 1;
            }
            var spread = project.Spreads[currentSpread];
            // On the cover, the photo does not join a layout: the whole cover is rebuilt around
            // this path and replaces the old one in place.
            if (spread.IsCover)
            {
                project.Spreads[currentSpread] = CoverDesigner.Create(project, path); // regenerate
                ClearSelection();
                AfterContentChange();
                return;
            }
            var photos = spread.PhotoPaths();
            photos.Add(path);
            // Recomputes the layout for the enlarged photo list. A null afterKey, which all
            // callers here except NextLayout pass, asks for a fresh best layout.
            ApplyBestLayout(spread, photos, null);
            selectedFrame = null;
            AfterContentChange();
        }

        private void ApplyBestLayout(Spread s, List<string> photos, string afterKey)
        {
            PageDesigner.ApplyBest(project, s, photos, afterKey);
        }

        /// <summary>
        /// Re-lays the open spread's photos, passing its current LayoutKey as afterKey, which no
        /// other caller here does. Covers and spreads without photos only get a status message.
        /// </summary>
        private void NextLayout()
        {
            if (currentSpread < 0) return;
            var s = project.Spreads[currentSpread];
            if (s.IsCover) { SetStatus("Per la copertina usa «Rifai copertina» nella scheda Pagina e foto."); return; }
            var photos = s.PhotoPaths();
            if (photos.Count == 0) { SetStatus("Lo spread non contiene foto."); return; }
            ApplyBestLayout(s, photos, s.LayoutKey);
            selectedFrame = null;
            AfterContentChange();
        }

        private void RateLayout(int vote)
        {
            if (currentSpread < 0) return;
            string key = project.Spreads[currentSpread].LayoutKey;
            // A null LayoutKey marks a hand-made layout, which has no score to change.
            if (key == null) { SetStatus("Questo spread ha un layout manuale."); return; }
            if (vote > 0)
            {
                // A like adds one to the stored score but never leaves it below 1. For example, 3
                // becomes 4, 0 becomes 1, and a rejected -1 also becomes 1.
                project.LayoutScores[key] = Math.Max(1, project.LayoutScore(key) + 1);
                AfterContentChange();
                SetStatus("Layout «" + Layouts.FriendlyName(key) + "» tra i preferiti.");
            }
            else
            {
                // A dislike pins the score at -1 and at once moves to another layout. The status
                // set here runs after NextLayout, so it replaces any message NextLayout set.
                project.LayoutScores[key] = -1;
                NextLayout();
                SetStatus("Layout «" + Layouts.FriendlyName(key) + "» rifiutato: non verrà più proposto.");
            }
        }

        /// <summary>
        /// Places every imported photo not yet used in the album, in group order. First it fills
        /// empty frames in existing non-cover spreads. Then it spreads what is left over new
        /// spreads, one group at a time, so a new spread never mixes groups. Afterwards the first
        /// spread that received a photo becomes current.
        /// </summary>
        private void AutoFill()
        {
            var queue = new Queue<string>(project.Groups.SelectMany(g => g.Photos).Where(p => !project.IsPhotoUsed(p)));
            if (queue.Count == 0) { SetStatus("Tutte le foto importate sono già nell'album."); return; }
            int firstNew = -1;
            // 1) fill empty frames in existing spreads
            for (int s = 0; s < project.Spreads.Count && queue.Count > 0; s++)
            {
                if (project.Spreads[s].IsCover) continue;
                foreach (var f in project.Spreads[s].Frames)
                {
                    // Skips frames that already hold a photo. Once the queue is empty it also
                    // skips the rest, since the outer loop only checks queue size between spreads.
                    if (!string.IsNullOrEmpty(f.PhotoPath) || queue.Count == 0) continue;
                    f.PhotoPath = queue.Dequeue();
                    f.ResetCrop();
                    if (firstNew < 0) firstNew = s;
                }
            }
            // 2) build new spreads per group
            int per = Math.Max(1, project.PhotosPerSpread);
            // Built after the first phase, so it holds only photos that phase 1 could not place.
            var queueSet = new HashSet<string>(queue);
            foreach (var g in project.Groups)
            {
                var photos = g.Photos.Where(queueSet.Contains).ToList();
                if (photos.Count == 0) continue;
                // Ceiling division gives the fewest spreads that keep each at or under `per`
                // photos. For example, 7 photos with per = 3 need 3 spreads.
                int spreads = (photos.Count + per - 1) / per;
                int idx = 0;
                for (int k = 0; k < spreads; k++)
                {
                    // Shares photos as evenly as possible, with the first spreads taking the
                    // remainder. For example, 7 photos over 3 spreads gives 7/3 = 2 each, plus 1
                    // extra for k = 0 only (7 % 3 = 1), so the counts are 3, 2 and 2.
                    int count = photos.Count / spreads + (k < photos.Count % spreads ? 1 : 0);
                    var s = new Spread();
                    ApplyBestLayout(s, photos.Skip(idx).Take(count).ToList(), null);
                    idx += count;
                    project.Spreads.Add(s);
                    if (firstNew < 0) firstNew = project.Spreads.Count - 1;
                }
            }
            // If nothing was placed anywhere, firstNew is still -1, and this falls back to spread
            // 0.
            currentSpread = Math.Max(0, firstNew);
            ClearSelection();
            AfterContentChange();
        }

        /// <summary>
        /// Recomputes the best layout for every inner spread that holds photos and leaves empty
        /// spreads as they are. The cover is then rebuilt from its first photo, or from null if it
        /// has none. The rebuilt cover is written to index 0.
        /// </summary>
        private void RelayoutAll()
        {
            foreach (var s in project.InnerSpreads)
            {
                var photos = s.PhotoPaths();
                if (photos.Count > 0) ApplyBestLayout(s, photos, null);
            }
            if (project.Cover != null)
            {
                var first = project.Cover.PhotoPaths().FirstOrDefault();
                project.Spreads[0] = CoverDesigner.Create(project, first);
            }
            ClearSelection();
            AfterContentChange();
            SetStatus("Layout ricalcolati per tutti gli spread.");
        }

        // --------------------------------------------------------- format panel

        private void LoadSettingsIntoPanel()
        {
            // Copies the project's settings into the format panel's text boxes. Numbers use Fmt,
            // in invariant culture, so TryNum in ApplySettings can read them back.
            tbName.Text = project.Name;
            tbPageW.Text = Fmt(project.PageWidthMm);
            tbPageH.Text = Fmt(project.PageHeightMm);
            tbBleed.Text = Fmt(project.BleedMm);
            tbMargin.Text = Fmt(project.MarginMm);
            tbGap.Text = Fmt(project.GapMm);
            tbSafe.Text = Fmt(project.SafeMm);
            tbPerSpread.Text = project.PhotosPerSpread.ToString(CultureInfo.InvariantCulture);
            tbSpine.Text = Fmt(project.SpineMm);
            tbEmail.Text = project.PhotographerEmail ?? "";
            chkAdaptive.IsChecked = project.AdaptiveLayouts;
            // Clears the preset selection, so the combo box does not claim the loaded values match
            // a preset.
            cbPreset.SelectedIndex = -1;
        }

        /// <summary>
        /// Validates every format field together; one bad value rejects the whole change. The caps
        /// for margin, safe zone and gap follow the shorter page side. For example, with a 300×200
        /// mm page, margin and safe zone may be up to 50 mm and the gap up to 20 mm.
        /// </summary>
        private void ApplySettings()
        {
            double pw = 0, ph = 0, bleed = 0, margin = 0, gap = 0, safe = 0, spine = 0;
            int perSpread = 0;
            bool ok = TryNum(tbPageW, out pw) && TryNum(tbPageH, out ph) && TryNum(tbBleed, out bleed)
                   && TryNum(tbMargin, out margin) && TryNum(tbGap, out gap) && TryNum(tbSafe, out safe)
                   && TryNum(tbSpine, out spine)
                   && int.TryParse(tbPerSpread.Text, out perSpread)
                   && pw >= 50 && ph >= 50 && pw <= 1000 && ph <= 1000
                   && bleed >= 0 && bleed <= 20 && margin >= 0 && margin <= Math.Min(pw, ph) / 4
                   && gap >= 0 && gap <= Math.Min(pw, ph) / 10 && safe >= 0 && safe <= Math.Min(pw, ph) / 4
                   && perSpread >= 1 && perSpread <= 30 && spine >= 0 && spine <= 100;
            if (!ok)
            {
                MessageBox.Show(this, "Controlla i valori (in mm):\n• pagina tra 50 e 1000\n• abbondanza tra 0 e 20\n"
                    + "• dorso tra 0 e 100\n• margine e zona sicura fino a 1/4 del lato corto\n"
                    + "• spazio tra foto fino a 1/10 del lato corto\n• foto per pagina tra 1 e 30",
                    "Impostazioni", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // A change under 0.01 mm counts as no change, so round-tripping through the
            // two-decimal text does not trigger a relayout prompt.
            bool formatChanged = Math.Abs(pw - project.PageWidthMm) > 0.01 || Math.Abs(ph - project.PageHeightMm) > 0.01
                              || Math.Abs(spine - project.SpineMm) > 0.01;
            // rescale existing content to the new page format
            double sx = pw / project.PageWidthMm, sy = ph / project.PageHeightMm;
            // The rescale reads the old project sizes through sx and sy, so it must run before the
            // new sizes are assigned below. It runs on every apply; with the size unchanged, both
            // factors are 1. For example, a width going from 300 to 200 mm gives sx = 2/3, and a
            // frame at X = 150 moves to 100.
            foreach (var s in project.InnerSpreads)
            {
                foreach (var f in s.Frames) { f.X *= sx; f.W *= sx; f.Y *= sy; f.H *= sy; }
                foreach (var d in s.Items) { d.X *= sx; d.W *= sx; d.Y *= sy; d.H *= sy; }
            }
            if (project.Cover != null)
                RescaleCover(project.Cover, project.PageWidthMm, project.SpineMm, pw, spine, sy);

            project.Name = string.IsNullOrWhiteSpace(tbName.Text) ? "Album" : tbName.Text.Trim();
            project.PageWidthMm = pw; project.PageHeightMm = ph; project.BleedMm = bleed;
            project.MarginMm = margin; project.GapMm = gap; project.SafeMm = safe;
            project.SpineMm = spine; project.PhotosPerSpread = perSpread;
            project.PhotographerEmail = tbEmail.Text.Trim();

            // Relayout is optional. Declining keeps the proportionally scaled frames, which may no
            // longer fit the layouts exactly.
            if (formatChanged && project.Spreads.Count > 0 &&
                MessageBox.Show(this, "Il formato è cambiato. Vuoi riadattare tutte le pagine e la copertina al nuovo formato?\n(Le foto restano le stesse; i layout vengono ricalcolati.)",
                    "Nuovo formato", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                RelayoutAll();
            }
            else
            {
                AfterContentChange();
                if (formatChanged && project.Cover != null)
                    SetStatus("Formato cambiato: pagine e copertina (retro, dorso, fronte) riscalate al nuovo formato. Controlla la copertina.");
            }
        }

        // Rescale a cover after a page/spine resize. The cover is laid out as back half →
        // spine → front half; each element is mapped into the new geometry by the part its
        // centre lies in. Vertical items (rotation ±90°) centred on the spine stay centred on it.
        private static void RescaleCover(Spread cover, double oldPage, double oldSpine, double newPage, double newSpine, double sy)
        {
            // Both halves of the cover scale with the page width. The spine scales with its own
            // ratio, and a zero old spine leaves spine content unscaled.
            double sx = newPage / oldPage;
            double ss = oldSpine > 0 ? newSpine / oldSpine : 1;

            // Map one element's x position and width through the cover geometry; heights are
            // handled by the callers.
            //   back half  (centre < oldPage)            scaled by sx
            //   spine                                     scaled by ss (wider elements keep their width)
            //   front half (centre > oldPage + oldSpine)  scaled by sx
            Func<double, double, double[]> mapWidthX = (x, w) =>
            {
                // The element's horizontal centre decides which part of the cover it belongs to.
                // An element straddling a fold follows the part that holds its centre.
                double mid = x + w / 2;
                if (mid < oldPage) return new[] { x * sx, w * sx };
                // Spine example: old page 300 mm with a 20 mm spine, new page 200 mm with a 30 mm
                // spine, so ss = 1.5. An element at x = 305, w = 10 has its centre at 310, on the
                // spine. It moves to 200 + 5 × 1.5 = 207.5 and its width becomes 15. An element
                // wider than 30 mm (1.5 × the old spine) keeps its width.
                if (mid <= oldPage + oldSpine) return new[] { newPage + (x - oldPage) * ss, w * (w > oldSpine * 1.5 ? 1 : ss) };
                // Front half example, with the same sizes: x = 330, w = 100 has its centre at 380.
                // It is offset from the new front's start: 200 + 30 + (330 − 320) × 2/3 ≈ 236.7,
                // with width ≈ 66.7.
                return new[] { newPage + newSpine + (x - oldPage - oldSpine) * sx, w * sx };
            };

            foreach (var f in cover.Frames)
            {
                var nx = mapWidthX(f.X, f.W);
                f.X = nx[0]; f.W = nx[1];
                f.Y *= sy; f.H *= sy;
            }
            foreach (var d in cover.Items)
            {
                // Counts an item as vertical when its rotation is within 1° of +90 or -90 degrees.
                bool vertical = Math.Abs(Math.Abs(d.Rotation) - 90) < 1.0;
                double cx = d.X + d.W / 2, cy = d.Y + d.H / 2;
                if (vertical && cx >= oldPage && cx <= oldPage + oldSpine)
                {
                    // a vertical element on the spine: recentred on the new spine
                    double newCx = newPage + (cx - oldPage) * ss, newCy = cy * sy;
                    d.W *= sy;             // the width of a rotated element runs along y
                    // For a rotated item, the stored height runs across the spine, so it follows
                    // the spine's ratio rather than the page height.
                    d.H *= ss;
                    d.X = newCx - d.W / 2;
                    d.Y = newCy - d.H / 2;
                }
                else
                {
                    // everything else: width through the same map, height scaled by sy
                    var nx = mapWidthX(d.X, d.W);
                    d.X = nx[0]; d.W = nx[1];
                    d.Y *= sy; d.H *= sy;
                }
            }
        }

        /// <summary>
        /// Fills the preset list with the built-in presets first, then the saved custom ones.
        /// </summary>
        private void RefreshPresets()
        {
            cbPreset.Items.Clear();
            foreach (var p in FormatPresets.BuiltIn().Concat(FormatPresets.LoadCustom()))
                cbPreset.Items.Add(p);
        }

        /// <summary>
        /// Saves the typed page size, bleed and spine as a named custom preset. It only checks that
        /// the fields parse as numbers, not the ranges ApplySettings enforces. An existing custom
        /// preset with exactly the same trimmed name is replaced.
        /// </summary>
        private void SaveFormatPreset()
        {
            double w, h, b, s;
            if (!TryNum(tbPageW, out w) || !TryNum(tbPageH, out h) || !TryNum(tbBleed, out b) || !TryNum(tbSpine, out s))
            { SetStatus("Controlla i valori del formato prima di salvarlo."); return; }
            // The suggested name shows the size in centimetres, from mm / 10. For example, 300×200
            // mm is shown as 30×20.
            string name = InputBox.Show(this, "Nome del preset (es. «Laboratorio X – 30×30 lay-flat»):",
                string.Format("Laboratorio {0}×{1} cm", Fmt(w / 10), Fmt(h / 10)));
            if (string.IsNullOrWhiteSpace(name)) return;
            var custom = FormatPresets.LoadCustom();
            custom.RemoveAll(x => x.Name == name.Trim());
            custom.Add(new FormatPreset { Name = name.Trim(), PageWidthMm = w, PageHeightMm = h, BleedMm = b, SpineMm = s });
            try
            {
                FormatPresets.SaveCustom(custom);
                RefreshPresets();
                SetStatus("Preset salvato: lo trovi nell'elenco dei formati con la stellina.");
            }
            catch (Exception ex) { MessageBox.Show(this, "Impossibile salvare il preset:\n" + ex.Message, "Errore"); }
        }

        // --------------------------------------------- my design templates

        private void RefreshDesigns()
        {
            // Reloads the saved designs and selects the first one, so ApplySavedDesign has a
            // target without an extra click.
            cbDesigns.Items.Clear();
            foreach (var d in DesignLibrary.LoadAll()) cbDesigns.Items.Add(d);
            if (cbDesigns.Items.Count > 0) cbDesigns.SelectedIndex = 0;
        }

        /// <summary>
        /// Saves the open non-cover spread as a named design. The suggested name counts frames. It
        /// asks before replacing a design whose file already exists.
        /// </summary>
        private void SaveCurrentDesign()
        {
            if (currentSpread < 0 || project.Spreads[currentSpread].IsCover)
            { SetStatus("Apri una pagina (non la copertina) da salvare come design."); return; }
            var spread = project.Spreads[currentSpread];
            if (spread.Frames.Count == 0 && spread.Items.Count == 0)
            { SetStatus("La pagina è vuota."); return; }

            string suggested = string.Format("Design {0} foto", spread.Frames.Count);
            string name = InputBox.Show(this, "Nome del design:", suggested);
            if (string.IsNullOrWhiteSpace(name)) return;
            // Detects a name clash through the design's file path, so the check matches what Save
            // would write to.
            if (File.Exists(DesignLibrary.FileFor(name.Trim())) &&
                MessageBox.Show(this, "Esiste già un design chiamato «" + name.Trim() + "».\nSostituirlo con questa pagina?",
                    "I miei design", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                DesignLibrary.Save(DesignLibrary.FromSpread(project, spread, name.Trim()));
                RefreshDesigns();
                SetStatus("Design «" + name.Trim() + "» salvato: lo userà anche il Design automatico.");
            }
            catch (Exception ex) { MessageBox.Show(this, "Impossibile salvare il design:\n" + ex.Message, "Errore"); }
        }

        /// <summary>
        /// Applies the selected saved design to the open spread's current photos. If the spread has
        /// more photos than the design has frames, the status reports how many were left over. For
        /// example, 5 photos on a 3-frame design leaves 2 over.
        /// </summary>
        private void ApplySavedDesign()
        {
            var design = cbDesigns.SelectedItem as SavedDesign;
            if (design == null || currentSpread < 0 || project.Spreads[currentSpread].IsCover) return;
            var spread = project.Spreads[currentSpread];
            var photos = spread.PhotoPaths();
            DesignLibrary.ApplyTo(project, design, spread, photos);
            ClearSelection();
            AfterContentChange();
            if (photos.Count > design.PhotoCount)
                SetStatus(string.Format("Il design ha {0} cornici: {1} foto sono tornate libere nella striscia.",
                    design.PhotoCount, photos.Count - design.PhotoCount));
        }

        private void DeleteSavedDesign()
        {
            var design = cbDesigns.SelectedItem as SavedDesign;
            if (design == null) return;
            // Deletes only after a Yes, then reloads the list so the deleted entry disappears.
            if (MessageBox.Show(this, "Eliminare il design «" + design.Name + "»?", "I miei design",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            DesignLibrary.Delete(design.Name);
            RefreshDesigns();
        }

        /// <summary>
        /// Builds or rebuilds the cover and opens it. The cover always sits at index 0, replacing
        /// an existing cover or being inserted before all spreads.
        /// </summary>
        private void MakeCover()
        {
            // The photo is chosen in order of preference: the existing cover's first photo, then
            // the first selected strip photo, then the first readable imported photo in group
            // order. If none qualifies, it stays null and the cover is built without one.
            string photo = null;
            if (project.Cover != null)
                photo = project.Cover.PhotoPaths().FirstOrDefault();
            if (photo == null && selectedPhotos.Count > 0)
                photo = selectedPhotos.First();
            if (photo == null)
                photo = project.Groups.SelectMany(g => g.Photos).FirstOrDefault(ImageLoader.IsReadable);
            var cover = CoverDesigner.Create(project, photo);
            if (project.Cover != null) project.Spreads[0] = cover; else project.Spreads.Insert(0, cover);
            currentSpread = 0;
            ClearSelection();
            AfterContentChange();
            SetStatus("Copertina pronta: modifica titolo e testi con un clic, cambia la foto del fronte con un doppio clic su una miniatura.");
        }


        // ------------------------------------------------------- auto design

        private void ShowAutoDesign()
        {
            if (project.Photos.Count == 0) { SetStatus("Importa prima le foto."); return; }
            var opts = AutoDesignDialog.Show(this, project);
            if (opts == null) return;
            // A pending timed commit is flushed before the automatic design rewrites the project,
            // so edits made just before it are not mixed into the result.
            if (commitTimer.IsEnabled) Commit();
            // Shows a wait cursor during the synchronous run; the finally block restores it even
            // if the run throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                AutoDesigner.Run(project, opts, DesignLibrary.LoadAll());
                // After the automatic run, opens the first spread, or none if the run left the
                // album empty.
                currentSpread = project.Spreads.Count > 0 ? 0 : -1;
                ClearSelection();
                LoadSettingsIntoPanel();
                AfterContentChange();
                // Counts distinct photos, so a photo used on two spreads counts once. Pages are
                // reported as two per sheet.
                int spreads = project.InnerSpreads.Count(), photos = project.InnerSpreads.SelectMany(s => s.PhotoPaths()).Distinct().Count(),
                    total = project.Groups.Sum(g => g.Photos.Count);
                SetStatus(string.Format("Album impaginato: {0} fogli ({1} pagine){2}, {3} foto inserite su {4}. Ritocca quello che vuoi: L cambia layout, Canc toglie una foto.",
                    spreads, spreads * 2, project.Cover != null ? " più la copertina" : "", photos, total));
            }
            finally { Mouse.OverrideCursor = null; }
        }

        // --------------------------------------------------------- social / slideshow

        // how long every page shows: seconds, or — when a tempo is typed in BPM — 8 beats
        private static bool TryParseSlideDuration(string input, out double sec)
        {
            // Reads a per-page duration, accepting a decimal comma. For example, "3,5" becomes 3.5
            // seconds. A value ending in "bpm" is converted to the length of 8 beats: 96 bpm gives
            // 8 × 60 / 96 = 5 seconds, and 120 bpm gives 4 seconds. Tempos outside 30–300 and
            // durations outside 0.5–600 s are rejected.
            sec = 0;
            string s = (input ?? "").Trim().ToLowerInvariant().Replace(',', '.');
            if (s.EndsWith("bpm"))
            {
                double bpm;
                if (!double.TryParse(s.Replace("bpm", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out bpm)
                    || bpm < 30 || bpm > 300) return false;
                sec = 8 * 60.0 / bpm;
                return true;
            }
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out sec)
                && sec >= 0.5 && sec <= 600;
        }

        private void ExportSlideshow()
        {
            double sec;
            if (project.Spreads.Count == 0) return;
            string ask = "5";
            // Re-asks until the input parses. Each prompt is prefilled with the last attempt, and
            // cancelling, which returns null, aborts the export.
            while (true)
            {
                ask = InputBox.Show(this, "Durata di ogni pagina in secondi (oppure scrivi i BPM della musica seguiti da «bpm», es. «96 bpm»: ogni pagina dura 8 battiti):", ask);
                if (ask == null) return;
                if (TryParseSlideDuration(ask, out sec)) break;
                MessageBox.Show(this, "Valore non valido: «" + ask.Trim() + "».\n\nScrivi i secondi per pagina, da 0,5 a 600 (es. «5» oppure «3,5»),\noppure i BPM della musica, da 30 a 300, seguiti da «bpm» (es. «96 bpm»).",
                    "Slideshow", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            string music = null;
            if (MessageBox.Show(this, "Vuoi aggiungere una musica (MP3, M4A, WAV)?", "Slideshow", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var od = new Microsoft.Win32.OpenFileDialog { Filter = "Audio|*.mp3;*.m4a;*.aac;*.wav;*.ogg", Title = "Scegli la musica" };
                if (od.ShowDialog(this) == true) music = od.FileName;
            }
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Pagina web (*.html)|*.html",
                Title = "Salva lo slideshow",
                FileName = "slideshow_" + SafeFileName(project.Name) + ".html"
            };
            if (sfd.ShowDialog(this) != true) return;
            string path = sfd.FileName;
            // The lambda captures path, music and sec, so the background job uses the values
            // chosen in these dialogs.
            StartBackgroundJob("Slideshow", (p, progress) => Exporters.WriteSlideshow(p, path, music, sec, progress),
                "Slideshow creato: apri " + path + " nel browser (tieni insieme la cartella slideshow_img).");
        }

        private void ExportSocialDialog()
        {
            if (!project.InnerSpreads.Any()) return;
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Cartella|*.cartella",
                Title = "Scegli dove creare la cartella dei contenuti social",
                FileName = "social_" + SafeFileName(project.Name)
            };
            if (sfd.ShowDialog(this) != true) return;
            // The save dialog is used as a folder picker. Stripping the placeholder extension from
            // the chosen file name gives the folder to create.
            string folder = Path.Combine(Path.GetDirectoryName(sfd.FileName),
                Path.GetFileNameWithoutExtension(sfd.FileName));
            StartBackgroundJob("Contenuti social", (p, progress) => Exporters.ExportSocial(p, folder, progress),
                "Contenuti social creati in " + folder + " (carosello_XX_a/b = slide del carosello, storia_XX = storie 1080×1920).");
        }

        // --------------------------------------------------------- helpers

        private static bool TryNum(TextBox tb, out double value)
        {
            // Accepts a decimal comma or point by converting commas before parsing in invariant
            // culture. For example, "2,5" becomes 2.5.
            return double.TryParse(tb.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
        /// <summary>
        /// Writes at most two decimals and drops trailing zeros. For example, 297.0 becomes "297"
        /// and 2.5 becomes "2.5".
        /// </summary>
        private static string Fmt(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        private static double Clamp(double v, double min, double max) { return v < min ? min : (v > max ? max : v); }

        // ----------------------------------------------------- import / project io

        private void ImportPhotosDialog()
        {
            // Lets the user pick several image files and passes them to ImportFiles.
            var ofd = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = ImageFilter, Title = "Importa foto" };
            if (ofd.ShowDialog(this) == true) ImportFiles(ofd.FileNames);
        }

        /// <summary>
        /// Expands folders into their files and adds new images, sorted case-insensitively by path,
        /// to the active group. Files without an image extension, and paths already in the project,
        /// are skipped. The RAW count in the status covers every RAW file dropped, including
        /// duplicates that were skipped.
        /// </summary>
        private void ImportFiles(IEnumerable<string> items)
        {
            var files = new List<string>();
            foreach (var item in items)
            {
                if (Directory.Exists(item)) files.AddRange(SafeEnumerateFiles(item));
                else files.Add(item);
            }
            // Clamps the active group index, so a stale index past the end falls back to the last
            // group.
            var group = project.Groups[Math.Min(activeGroup, project.Groups.Count - 1)];
            int added = 0;
            foreach (var f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (!ImageExtensions.Contains(ext)) continue;
                if (project.Photos.Contains(f)) continue;
                project.Photos.Add(f);
                group.Photos.Add(f);
                added++;
            }
            // Commits only when something was actually added, so an import of nothing adds no
            // commit.
            if (added > 0) Commit();
            RefreshStrip();
            int raw = files.Count(ImageLoader.IsRaw);
            // The new message is put in front of the current status text rather than replacing it.
            SetStatus(string.Format("Importate {0} foto nel gruppo «{1}»{2}. ", added, group.Name, raw > 0 ? string.Format(" ({0} RAW)", raw) : "") + statusText.Text);
            CheckRawCodec(files.Where(ImageLoader.IsRaw).ToList());
        }

        // RAW decoding needs the free Microsoft «Raw Image Extension» codec; without it Windows
        // shows nothing and Quasatro looks broken, so warn once per session and offer the store page.
        private void CheckRawCodec(List<string> raws)
        {
            // Runs the warning at most once per session, and only when RAW files were imported.
            if (rawCodecWarningShown || raws.Count == 0) return;
            // Probing at most three files keeps the check quick. If any of them opens, a codec is
            // taken to be present.
            if (raws.Take(3).Any(ImageLoader.IsReadable)) return; // codec already installed
            rawCodecWarningShown = true;
            if (MessageBox.Show(this,
                "Windows non riesce ad aprire questi file RAW.\n\n" +
                "Installa l'estensione gratuita di Microsoft «Estensione Immagini RAW» (Raw Image Extension): " +
                "dopo l'installazione Quasatro aprirà CR2, CR3, NEF, ARW, DNG, RAF, ORF, RW2 e altri.\n\n" +
                "Aprire ora la pagina nel Microsoft Store?",
                "Foto RAW", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try
                {
                    // Opens the store page through the shell. A launch failure is reduced to a
                    // status hint instead of an error.
                    Process.Start(new ProcessStartInfo { FileName = "ms-windows-store://pdp/?ProductId=9NCTDW2W1BH8", UseShellExecute = true });
                }
                catch (Exception) { SetStatus("Cerca «Estensione Immagini RAW» nel Microsoft Store."); }
            }
        }

        /// <summary>
        /// Makes a project current and resets all per-project UI state: spread, group, selections
        /// and history. The project is assigned before the panel and views refresh, so they read
        /// the new data.
        /// </summary>
        private void LoadProjectObject(AlbumProject p, string path)
        {
            project = p;
            projectPath = path;
            dirty = false;
            currentSpread = project.Spreads.Count > 0 ? 0 : -1;
            activeGroup = 0;
            ClearSelection();
            selectedPhotos.Clear();
            ResetHistory();
            LoadSettingsIntoPanel();
            RefreshAll();
        }

        private void NewProject()
        {
            // Each project-replacing command first asks whether to discard unsaved changes, and
            // stops on refusal.
            if (!ConfirmDiscard()) return;
            var p = new AlbumProject();
            p.EnsureGroups();
            LoadProjectObject(p, null);
        }

        /// <summary>
        /// Starts a new album from an existing one's structure. It keeps spreads, frames, items and
        /// settings, and removes every photo reference, crop and adjustment. projectPath is left
        /// null, so the new album is not tied to the template's file.
        /// </summary>
        private void NewFromTemplate()
        {
            if (!ConfirmDiscard()) return;
            var ofd = new Microsoft.Win32.OpenFileDialog { Filter = ProjectFilter, Title = "Scegli l'album da usare come modello" };
            if (ofd.ShowDialog(this) != true) return;
            try
            {
                var t = AlbumProject.Load(ofd.FileName);
                t.Name = "Nuovo album da " + Path.GetFileNameWithoutExtension(ofd.FileName);
                // keep pages, layouts, cover, colours and formats — drop all photos and images
                t.Photos.Clear();
                foreach (var g in t.Groups) g.Photos.Clear();
                foreach (var s in t.Spreads)
                    foreach (var f in s.Frames)
                    {
                        f.PhotoPath = null;
                        f.ResetCrop();
                        f.ResetAdjustments();
                    }
                foreach (var s in t.Spreads) s.BackgroundPhoto = null;
                LoadProjectObject(t, null);
                // Set after LoadProjectObject, which clears it, so the unsaved template-based
                // album is treated as changed.
                dirty = true;
                UpdateTitle();
                SetStatus("Modello caricato: importa le nuove foto e premi «Riempimento automatico».");
            }
            catch (Exception ex) { MessageBox.Show(this, "Impossibile aprire il modello:\n" + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Asks for a project file and hands the chosen path to OpenProjectPath; cancelling leaves
        /// the current project untouched.
        /// </summary>
        private void OpenProject()
        {
            if (!ConfirmDiscard()) return;
            var ofd = new Microsoft.Win32.OpenFileDialog { Filter = ProjectFilter, Title = "Apri progetto" };
            if (ofd.ShowDialog(this) != true) return;
            OpenProjectPath(ofd.FileName);
        }
    }
}
