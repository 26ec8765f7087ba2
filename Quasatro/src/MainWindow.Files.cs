/*
 * Handles the file side of the album window: opening, saving and autosaving projects, recovering
 * autosave copies, relinking photos whose files have moved, checking quality before export,
 * running exports in the background, startup license and update checks, and keyboard shortcuts.
 * Opening a project runs a fixed chain: load from disk, offer a newer autosave, install the
 * project, heal photos that moved along with the project, then ask the user to locate any that are
 * still missing. Every relink path ends in RemapPhotos, which rewrites paths in the photo list,
 * groups, frames and backgrounds. The dirty flag, projectPath and the exporting flag are shared
 * state: saving clears dirty and removes the autosave, Autosave writes only while dirty, and
 * exports work on a JSON copy of the project so the UI can keep editing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Quasatro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loads the project at path and walks the user through recovery and relinking. Any
        /// exception along the chain ends in one error box; if loading itself throws,
        /// LoadProjectObject is never reached.
        /// </summary>
        public void OpenProjectPath(string path)
        {
            try
            {
                var loaded = AlbumProject.Load(path);
                // OfferAutosaveRecovery returns either the same loaded object or a different one
                // read from the autosave, which is why ReferenceEquals below can tell which one
                // was chosen.
                var autosave = OfferAutosaveRecovery(path, loaded);
                // The project is installed under the original path even when its content came from
                // the autosave, so a later Ctrl+S overwrites the real project file.
                LoadProjectObject(autosave, path);
                if (!ReferenceEquals(autosave, loaded)) { dirty = true; UpdateTitle(); }  // non ancora salvato su disco
                // Must run after LoadProjectObject, because AutoRelinkMoved and MissingPhotos work
                // on the installed project field. It marks the project dirty itself when it
                // changes paths.
                int healed = AutoRelinkMoved(path);
                if (healed > 0) SetStatus(string.Format("{0} foto ritrovate automaticamente nella nuova posizione del progetto.", healed));
                // Counts only what automatic healing could not repair; the user can then point to
                // a folder by hand.
                int missing = MissingPhotos().Count;
                if (missing > 0 && MessageBox.Show(this,
                        string.Format("{0} foto del progetto non si trovano più nella posizione salvata\n(cartella spostata o disco scollegato).\n\nVuoi indicare dove si trovano ora?", missing),
                        "Foto mancanti", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    RelinkMissing();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile aprire il progetto:\n" + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves to the current path, or asks for one when saveAs is set or the project has never
        /// been saved. Returns true only when the file was actually written, so callers such as
        /// ConfirmDiscard can stop on false.
        /// </summary>
        bool SaveProject(bool saveAs)
        {
            // Flushes edits still waiting on the commit timer; without this the latest changes
            // would be missing from the file.
            if (commitTimer.IsEnabled) Commit();           // salva le modifiche pendenti nel progetto
            string path = projectPath;
            if (saveAs || projectPath is null)
            {
                // The suggested name comes from the project name through SafeFileName, so "Album:
                // estate." becomes "Album_ estate.albumproj".
                var dlg = new SaveFileDialog
                {
                    Filter = ProjectFilter,
                    FileName = SafeFileName(project.Name) + ".albumproj",
                    Title = "Salva progetto"
                };
                // ShowDialog returns a nullable bool; a cancelled or closed dialog gives false or
                // null, and both mean no save.
                if (dlg.ShowDialog(this) != true) return false;
                path = dlg.FileName;
            }
            try
            {
                project.Save(path);
                // Only once the new file is written, and before projectPath changes, the autosave
                // tied to the old path (or the untitled one) is removed; a failed save keeps it.
                TryDelete(AutosavePath());
                projectPath = path;
                // With projectPath now updated, this targets the autosave next to the new file and
                // clears any stale copy left there by an earlier session.
                TryDelete(AutosavePath());
                dirty = false;
                UpdateTitle();
                SetStatus("Progetto salvato: " + projectPath);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Salvataggio non riuscito:\n" + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the current project may be replaced or closed: there are no unsaved
        /// changes, the user chose No and the changes are dropped, or the user chose Yes and the
        /// save succeeded. Cancel, or a save that is cancelled or fails, returns false.
        /// </summary>
        bool ConfirmDiscard()
        {
            if (!dirty) return true;
            var r = MessageBox.Show(this, "Salvare le modifiche al progetto corrente?", "Quasatro",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (r == MessageBoxResult.Cancel) return false;
            return r != MessageBoxResult.Yes || SaveProject(false);
        }

        /// <summary>
        /// Window-closing handler. A running export and unsaved changes each give the user a chance
        /// to cancel the close. Only when both checks pass is the autosave removed, because the
        /// project has then been saved or deliberately discarded.
        /// </summary>
        void OnClosing(object sender, CancelEventArgs e)
        {
            if (exporting && MessageBox.Show(this,
                    "C'è un'esportazione in corso: chiudendo verrà interrotta. Chiudere comunque?", "Quasatro",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            if (!ConfirmDiscard()) { e.Cancel = true; return; }
            TryDelete(AutosavePath());
        }

        /// <summary>
        /// Example: a project at C:\Album\viaggio.albumproj autosaves to
        /// C:\Album\viaggio.albumproj.autosave. An untitled one goes to
        /// senza_nome.albumproj.autosave, under the Dati folder next to the program in portable
        /// mode or under the user data folder otherwise. This matches the path + ".autosave" naming
        /// that OfferAutosaveRecovery reads back.
        /// </summary>
        string AutosavePath() => (projectPath ?? (Program.IsPortable
            ? Path.Combine(Program.AppFolder, "Dati", "senza_nome.albumproj")
            : Path.Combine(Program.UserDataFolder, "senza_nome.albumproj"))) + ".autosave";

        /// <summary>
        /// Writes a copy of the project to the autosave path when there are unsaved changes. Dirty
        /// stays set, so the real file is still considered out of date.
        /// </summary>
        void Autosave()
        {
            if (!dirty) return;
            try
            {
                var auto = AutosavePath();
                // The untitled location may not exist yet, in particular the Dati folder in
                // portable mode.
                Directory.CreateDirectory(Path.GetDirectoryName(auto)!);
                project.Save(auto);
            }
            catch (Exception) { }  // l'autosalvataggio non deve mai disturbare il lavoro
        }

        /// <summary>
        /// Deletes a file if it exists and ignores every error. A null path is checked as the empty
        /// string, which File.Exists reports as absent.
        /// </summary>
        static void TryDelete(string? path) { try { if (File.Exists(path ?? "")) File.Delete(path!); } catch (Exception) { } }

        /// <summary>
        /// Shows the license status line. Then, only if the license needs checking or an update
        /// check is due, runs those checks on a background thread so the window stays responsive.
        /// Results come back through Dispatcher.BeginInvoke, because the title, status bar and
        /// message boxes belong to the UI thread.
        /// </summary>
        void StartLicenseCheck()
        {
            if (SkipStartupRecovery) return;
            SetStatus(LicenseDialogs.StatusLine());
            bool license = LicenseManager.NeedsCheck;
            bool updates = UpdateChecker.Due;
            if (!license && !updates) return;
            // IsBackground lets the process exit even while a check is still running.
            var thread = new System.Threading.Thread(() =>
            {
                if (license)
                {
                    // A failed license check is ignored here; the status line refreshed afterwards
                    // shows whatever state LicenseManager is left in.
                    try { LicenseManager.CheckNow(); } catch (Exception) { }
                }
                // A null result means there is no newer version to offer.
                string? newer = updates ? UpdateChecker.Check() : null;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateTitle();
                    SetStatus(LicenseDialogs.StatusLine());
                    if (newer is not null) ShowUpdate(newer);
                }));
            }) { IsBackground = true };
            thread.Start();
        }

        void ShowUpdate(string newer)
        {
            if (MessageBox.Show(this,
                    "È disponibile Quasatro " + newer + " (tu hai la " + Program.Version + ").\n\nAprire la pagina di download?",
                    "Aggiornamento disponibile", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                LicenseDialogs.OpenUrl(UpdateChecker.DownloadUrl);
        }

        /// <summary>
        /// Manual update check, run synchronously on the UI thread under the wait cursor. The
        /// finally block restores the cursor even if Check throws.
        /// </summary>
        void CheckUpdatesNow()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            string? newer;
            try { newer = UpdateChecker.Check(); }
            finally { Mouse.OverrideCursor = null; }
            // A null result covers both being up to date and the site being unreachable, which is
            // why the message below names both cases.
            if (newer is not null) { ShowUpdate(newer); return; }
            MessageBox.Show(this, "Hai già l'ultima versione di Quasatro, oppure il sito non è raggiungibile in questo momento.", "Quasatro");
        }

        /// <summary>Offre il recupero della copia automatica di un album mai salvato.</summary>
        void OfferUnsavedRecovery()
        {
            // Runs only for untitled sessions: with projectPath set, AutosavePath would point at
            // that project's own copy, which OfferAutosaveRecovery handles when the project is
            // opened.
            if (SkipStartupRecovery || projectPath is not null) return;
            string auto = AutosavePath();
            if (!File.Exists(auto)) return;
            var r = MessageBox.Show(this,
                string.Format("È stata trovata la copia automatica di un album non ancora salvato ({0:g}).\nProbabilmente il programma è stato chiuso senza salvare.\n\nSì = recupera l'album    No = elimina la copia    Annulla = decidi la prossima volta", File.GetLastWriteTime(auto)),
                "Recupero", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Yes loads the copy as a new untitled, dirty project. No deletes it. Cancel leaves
            // the file, so the question comes back at the next start.
            if (r == MessageBoxResult.Yes)
            {
                try { LoadProjectObject(AlbumProject.Load(auto), null); dirty = true; UpdateTitle(); SetStatus("Album recuperato: salvalo con Ctrl+S."); }
                catch (Exception ex) { MessageBox.Show(this, "Impossibile recuperare la copia:\n" + ex.Message, "Recupero"); }
            }
            else if (r == MessageBoxResult.No) TryDelete(auto);
        }

        /// <summary>
        /// Returns the project to use after opening path. It is the autosave copy only if the copy
        /// exists, is strictly newer than the project file, the user accepts it and it loads;
        /// otherwise it is the project already loaded. A copy that fails to load falls back
        /// silently to the saved file.
        /// </summary>
        AlbumProject OfferAutosaveRecovery(string path, AlbumProject loaded)
        {
            string auto = path + ".autosave";
            // Equal timestamps count as not newer, so an autosave written no later than the last
            // save is ignored.
            if (!File.Exists(auto) || File.GetLastWriteTime(auto) <= File.GetLastWriteTime(path)) return loaded;
            var r = MessageBox.Show(this,
                string.Format("Esiste una copia automatica più recente di questo progetto ({0:g}).\nProbabilmente il programma è stato chiuso senza salvare.\n\nRecuperarla?", File.GetLastWriteTime(auto)),
                "Recupero", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return loaded;
            try { return AlbumProject.Load(auto); } catch (Exception) { return loaded; }
        }

        // ---------- Ricollegamento foto ----------

        List<string> MissingPhotos() => project.Photos.Where(p => !File.Exists(p)).ToList();

        /// <summary>
        /// Asks for any image inside the folder where the missing photos now live and uses that
        /// file's folder as the search root. When nothing is missing it only reports that.
        /// </summary>
        void RelinkMissing()
        {
            var missing = MissingPhotos();
            if (missing.Count == 0) { SetStatus("Tutte le foto del progetto sono al loro posto."); return; }
            var dlg = new OpenFileDialog { Filter = ImageFilter,
                Title = string.Format("{0} foto mancanti: apri una foto qualsiasi nella cartella dove ora si trovano", missing.Count) };
            if (dlg.ShowDialog(this) != true) return;
            RelinkFrom(Path.GetDirectoryName(dlg.FileName)!);
        }

        /// <summary>
        /// Indexes every file under root by file name, ignoring case, then matches each missing
        /// photo by its bare file name. The wait cursor covers only the disk scan, which can take
        /// long on large folder trees.
        /// </summary>
        void RelinkFrom(string root)
        {
            var missing = MissingPhotos();
            Mouse.OverrideCursor = Cursors.Wait;
            var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var f in SafeEnumerateFiles(root))
                {
                    string name = Path.GetFileName(f);
                    if (!index.TryGetValue(name, out var list)) index[name] = list = new List<string>();
                    list.Add(f);
                }
            }
            finally { Mouse.OverrideCursor = null; }

            var map = new Dictionary<string, string>();
            int ambiguous = 0;
            foreach (var miss in missing)
            {
                if (!index.TryGetValue(Path.GetFileName(miss), out var candidates)) continue;
                // Drops candidates already used by the project or already claimed by an earlier
                // missing photo in this pass, so two missing entries never end up pointing at the
                // same file.
                candidates = candidates.Where(c => !project.Photos.Contains(c) && !map.ContainsValue(c)).ToList();
                string? pick = PickRelinkCandidate(miss, candidates);
                // Ambiguity is counted only when several candidates remain and PickRelinkCandidate
                // finds no clear winner. A name with no match is simply skipped.
                if (pick is not null) map[miss] = pick;
                else if (candidates.Count > 1) ambiguous++;
            }

            // When nothing could be mapped, the project is left untouched and only the status line
            // explains why.
            if (map.Count == 0)
            {
                SetStatus(ambiguous > 0
                    ? string.Format("{0} foto hanno più file con lo stesso nome in {1}: scegli una cartella più precisa.", ambiguous, root)
                    : "Nessuna delle foto mancanti è stata trovata in " + root);
                return;
            }
            RemapPhotos(map);
            SetStatus(string.Format("Ricollegate {0} foto su {1} mancanti.", map.Count, missing.Count) +
                (ambiguous > 0 ? string.Format(" {0} non ricollegate: più file con lo stesso nome, scegli una cartella più precisa.", ambiguous) : ""));
        }

        /// <summary>Tra più file con lo stesso nome sceglie quello con più cartelle in comune con il percorso originale; null se non c'è un vincitore netto.</summary>
        static string? PickRelinkCandidate(string original, List<string> candidates)
        {
            if (candidates.Count == 0) return null;
            if (candidates.Count == 1) return candidates[0];
            // più candidati: conto le cartelle finali in comune con il percorso originale (prossimità)
            var origDirs = Path.GetDirectoryName(original)!.Split('\\', '/').Reverse().ToList();
            // Scores a candidate by how many trailing folders it shares with the original,
            // comparing from the innermost folder outwards and stopping at the first difference.
            // Example: original C:\Foto\Viaggi\Mare\a.jpg scores 2 against
            // D:\Backup\Viaggi\Mare\a.jpg (Mare, Viaggi) and 1 against D:\Altro\Mare\a.jpg, so the
            // first candidate wins.
            int Score(string c)
            {
                var dirs = Path.GetDirectoryName(c)!.Split('\\', '/').Reverse().ToList();
                int s = 0;
                for (int i = 0; i < Math.Min(dirs.Count, origDirs.Count); i++)
                {
                    if (!string.Equals(dirs[i], origDirs[i], StringComparison.OrdinalIgnoreCase)) break;
                    s++;
                }
                return s;
            }
            var ranked = candidates.Select(c => new { Path = c, Score = Score(c) }).OrderByDescending(x => x.Score).ToList();
            // A winner needs a score above zero and strictly above the runner-up. A tie at the
            // top, or no shared folder at all, returns null, so the photo stays missing rather
            // than being linked to a guess.
            return ranked[0].Score > 0 && ranked[0].Score > ranked[1].Score ? ranked[0].Path : null;
        }

        /// <summary>Ripara le foto rimaste dentro al progetto quando la cartella è stata spostata insieme con il .albumproj.</summary>
        int AutoRelinkMoved(string projectFile)
        {
            // Tries up to two locations per missing photo and takes the first that exists. It then
            // rewrites all matches at once and marks the project dirty so the new paths get saved.
            // Returns how many photos were healed, or zero.
            var missing = MissingPhotos();
            if (missing.Count == 0) return 0;
            string projectDir = Path.GetDirectoryName(Path.GetFullPath(projectFile))!;
            string savedFrom  = project.SavedFromFolder;
            string projectRoot = Path.GetPathRoot(projectDir)!;
            var map = new Dictionary<string, string>();
            foreach (var miss in missing)
            {
                // 1) relativo alla cartella dove era salvato il progetto
                var candidates = new List<string>();
                if (!string.IsNullOrEmpty(savedFrom))
                {
                    // Example: a project saved from C:\Album with photo C:\Album\foto\a.jpg gives
                    // foto\a.jpg. With the project now in E:\Album, that becomes
                    // E:\Album\foto\a.jpg.
                    string? rel = RelativePath(savedFrom, miss);
                    if (rel is not null) candidates.Add(Path.GetFullPath(Path.Combine(projectDir, rel)));
                }
                // 2) lo stesso percorso assoluto sul disco dove ora si trova il progetto (unità di rete / rinominata)
                string photoRoot = Path.GetPathRoot(miss)!;
                // The second guess keeps the path but swaps the drive: C:\Album\foto\a.jpg with
                // the project on E: becomes E:\Album\foto\a.jpg. Path.GetPathRoot includes the
                // trailing separator, so the Substring keeps the rest without doubling it. This
                // guess is skipped when the photo is already on the project's drive.
                if (!string.IsNullOrEmpty(photoRoot) && !string.Equals(photoRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
                    candidates.Add(projectRoot + miss.Substring(photoRoot.Length));
                var found = candidates.FirstOrDefault(File.Exists);
                // A found file that is already in the photo list is not mapped, so the list never
                // gains a duplicate.
                if (found is not null && !project.Photos.Contains(found)) map[miss] = found;
            }
            if (map.Count == 0) return 0;
            RemapPhotos(map);
            dirty = true;  // lo spostamento va salvato
            UpdateTitle();
            return map.Count;
        }

        /// <summary>Percorso relativo di un file rispetto a una cartella, o null se sono su dischi diversi.</summary>
        static string? RelativePath(string fromFolder, string toFile)
        {
            // Builds file URIs and lets MakeRelativeUri compute the relative path. The trailing
            // backslash makes the folder count as a directory; without it, its last segment would
            // be dropped from the base. Example: C:\Album and C:\Album\foto\a b.jpg give
            // foto/a%20b.jpg, which is unescaped and turned into foto\a b.jpg.
            try
            {
                var baseUri = new Uri(fromFolder.TrimEnd('\\') + "\\");
                var fileUri = new Uri(toFile);
                if (!string.Equals(baseUri.Scheme, fileUri.Scheme, StringComparison.OrdinalIgnoreCase)) return null;
                string rel = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fileUri).ToString());
                // When the two paths share no root, MakeRelativeUri returns an absolute URI. Its
                // scheme or drive colon shows up here, so the result is rejected.
                if (rel.Contains(":")) return null;
                return rel.Replace('/', '\\');
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Replaces every old path found in map with its new one; paths not in map stay as they
        /// are.
        /// </summary>
        void RemapPhotos(Dictionary<string, string> map)
        {
            for (int i = 0; i < project.Photos.Count; i++)
                if (map.ContainsKey(project.Photos[i])) project.Photos[i] = map[project.Photos[i]];
            // Photo paths live in four places (the photo list, groups, frames and page backgrounds),
            // and all of them are remapped together.
            foreach (var g in project.Groups)
                for (int i = 0; i < g.Photos.Count; i++)
                    if (map.ContainsKey(g.Photos[i])) g.Photos[i] = map[g.Photos[i]];
            foreach (var s in project.Spreads)
            {
                foreach (var f in s.Frames)
                    if (f.PhotoPath is not null && map.ContainsKey(f.PhotoPath)) f.PhotoPath = map[f.PhotoPath];
                if (s.BackgroundPhoto is not null && map.ContainsKey(s.BackgroundPhoto)) s.BackgroundPhoto = map[s.BackgroundPhoto];
            }
            // Selection entries would otherwise name paths that no longer exist in the project.
            selectedPhotos.Clear();   // si riferivano ai vecchi percorsi
            AfterContentChange();
        }

        /// <summary>EnumerateFiles che salta le cartelle non accessibili invece di interrompersi.</summary>
        static IEnumerable<string> SafeEnumerateFiles(string root)
        {
            // Walks the folder tree depth-first with an explicit stack. A folder whose listing
            // throws, such as one without access rights, is skipped along with everything under
            // it, and the walk continues. Files are produced lazily, one folder at a time, in no
            // sorted order.
            var stack = new Stack<string>(new[] { root });
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] subdirs, files;
                try { subdirs = Directory.GetDirectories(dir); files = Directory.GetFiles(dir); }
                catch (Exception) { continue; }
                foreach (var sd in subdirs) stack.Push(sd);
                foreach (var f in files) yield return f;
            }
        }

        /// <summary>Conta le foto con risoluzione bassa o mancanti negli spread indicati e chiede conferma; true = procedere.</summary>
        bool ConfirmExportQuality(IEnumerable<int> indexes)
        {
            // Frames with no photo are left out here and counted separately as empty below;
            // indexes is enumerated again for that count.
            var frames = indexes.SelectMany(i => project.Spreads[i].Frames).Where(f => !string.IsNullOrEmpty(f.PhotoPath)).ToList();
            int missing = frames.Count(f => !File.Exists(f.PhotoPath));
            // A file that exists but that ImageLoader cannot read is reported separately from the
            // missing ones.
            int unreadable = frames.Count(f => File.Exists(f.PhotoPath) && !ImageLoader.IsReadable(f.PhotoPath!));
            // 200 dpi is the threshold below which a photo is flagged as low resolution; the same
            // number appears in the warning text.
            int low = frames.Count(f => SpreadRenderer.EffectiveDpi(f) < 200);
            int empty = indexes.Sum(i => project.Spreads[i].Frames.Count(f => string.IsNullOrEmpty(f.PhotoPath)));
            // When there are no problems of any kind, the export proceeds without a dialog.
            if (missing + unreadable + low + empty == 0) return true;
            var parts = new List<string>();
            if (missing > 0) parts.Add(string.Format("• {0} foto non trovate sul disco: verrebbero esportate vuote (usa «Ricollega foto…»)", missing));
            if (unreadable > 0) parts.Add(string.Format("• {0} foto illeggibili (file danneggiato o RAW senza codec): verrebbero esportate vuote", unreadable));
            if (empty > 0) parts.Add(string.Format("• {0} cornici vuote", empty));
            if (low > 0) parts.Add(string.Format("• {0} foto sotto {1} dpi, potrebbero risultare sgranate (segnate con ⚠)", low, 200));
            return MessageBox.Show(this, "Attenzione:\n" + string.Join("\n", parts) + "\n\nEsportare comunque?",
                "Controllo qualità", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Replaces every character not allowed in a file name with an underscore, trims spaces and
        /// trailing dots, and falls back to "album" when nothing is left, for example with a name
        /// made only of dots.
        /// </summary>
        static string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            return name.Length == 0 ? "album" : name;
        }

        /// <summary>
        /// Exports only the spread on screen; a currentSpread below zero means no spread is shown.
        /// </summary>
        void ExportCurrent()
        {
            if (currentSpread < 0) return;
            if (!ConfirmExportQuality(new[] { currentSpread })) return;
            // The suggested name ends in _copertina for the cover. Otherwise it ends in the
            // spread's inner number padded to two digits, so 3 gives _spread03.
            var dlg = new SaveFileDialog
            {
                Filter = "JPEG (*.jpg)|*.jpg|TIFF (*.tif)|*.tif|PDF (*.pdf)|*.pdf",
                Title = "Esporta spread",
                FileName = project.Spreads[currentSpread].IsCover ? SafeFileName(project.Name) + "_copertina"
                    : SafeFileName(project.Name) + "_spread" + Exporters.InnerNumber(project, currentSpread).ToString("00")
            };
            if (dlg.ShowDialog(this) != true) return;
            // indexes and path are captured by the job lambda, which runs on another thread, so
            // they are fixed here.
            var indexes = new List<int> { currentSpread };
            string path = dlg.FileName;
            StartBackgroundJob("Esportazione", (p, progress) => Exporters.ExportSpreads(p, indexes, path, false, progress),
                string.Format("Spread esportato a {0} dpi (abbondanza inclusa): {1}", Exporters.PrintDpi, path));
        }

        void ExportAll()
        {
            if (project.Spreads.Count == 0) return;
            // Covers indexes 0 through Count-1, so every spread, the cover included, is checked
            // and exported.
            var all = Enumerable.Range(0, project.Spreads.Count).ToList();
            if (!ConfirmExportQuality(all)) return;
            var dlg = new SaveFileDialog
            {
                Filter = "PDF unico (*.pdf)|*.pdf|JPEG numerati (*.jpg)|*.jpg|TIFF numerati (*.tif)|*.tif",
                Title = "Esporta album (per JPEG/TIFF verrà aggiunto il numero dello spread)",
                FileName = SafeFileName(project.Name)
            };
            if (dlg.ShowDialog(this) != true) return;
            string path = dlg.FileName;
            StartBackgroundJob("Esportazione", (p, progress) => Exporters.ExportSpreads(p, all, path, true, progress),
                string.Format("Album esportato a {0} dpi ({1} spread): {2}", Exporters.PrintDpi, all.Count, path));
        }

        /// <summary>
        /// Writes an HTML proof page; the done message tells the user to send it together with the
        /// bozza_img folder.
        /// </summary>
        void ExportProof()
        {
            if (project.Spreads.Count == 0) return;
            var dlg = new SaveFileDialog
            {
                Filter = "Pagina web (*.html)|*.html",
                Title = "Bozza per il cliente",
                FileName = "bozza_" + SafeFileName(project.Name) + ".html"
            };
            if (dlg.ShowDialog(this) != true) return;
            string path = dlg.FileName;
            StartBackgroundJob("Bozza", (p, progress) => Exporters.WriteProof(p, path, progress),
                "Bozza creata: " + path + " (invia la pagina insieme alla cartella bozza_img).");
        }

        /// <summary>Esegue il lavoro in un thread di sfondo su una copia del progetto, aggiornando lo stato nella barra.</summary>
        void StartBackgroundJob(string title, Action<AlbumProject, Action<int, int>> work, string doneMessage)
        {
            // Only one job runs at a time. The exporting flag is set on the UI thread and cleared
            // only in the callback posted at the end of the job.
            if (exporting)
            {
                SetStatus("C'è già un'esportazione in corso, attendi che finisca.");
                return;
            }
            // If the license blocks export, the license dialog is offered, and the job goes on
            // only if the block has been lifted once the dialog closes.
            if (LicenseManager.ExportBlocked)
            {
                MessageBox.Show(this, LicenseDialogs.StatusLine(), "Quasatro", MessageBoxButton.OK, MessageBoxImage.Information);
                LicenseDialogs.ShowLicense(this);
                UpdateTitle();
                if (LicenseManager.ExportBlocked) return;
            }
            if (commitTimer.IsEnabled) Commit();           // salva le modifiche pendenti nel progetto
            // A JSON round trip produces an independent copy, so the worker never reads the
            // project while the user keeps editing it on the UI thread.
            var snapshot = AlbumProject.FromJson(project.ToJson());
            exporting = true;
            SetStatus(title + " in corso…");
            var thread = new System.Threading.Thread(() =>
            {
                string? error = null;
                // Progress calls arrive on the worker thread and are posted to the UI thread for
                // the status bar, e.g. "Esportazione: spread 3 di 12…".
                try { work(snapshot, (done, total) => Dispatcher.BeginInvoke(new Action(() => SetStatus(string.Format("{0}: spread {1} di {2}…", title, done, total))))); }
                catch (Exception ex) { error = ex.Message; }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    exporting = false;
                    if (error is null) SetStatus(doneMessage);
                    else { SetStatus(title + " non riuscita."); MessageBox.Show(this, title + " non riuscita:\n" + error, "Errore", MessageBoxButton.OK, MessageBoxImage.Error); }
                }));
                // Shuts down the dispatcher belonging to this worker thread, creating it first if
                // WPF work has not already done so, so it does not outlive the job.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
            });
            // WPF requires a single-threaded apartment on threads that create its objects, and the
            // apartment must be set before Start.
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Keyboard shortcuts for the window. Checks run in order and the first match handles the
        /// key and stops, so Ctrl+Shift+S is tested before Ctrl+S and Shift+T before T. Keys typed
        /// into a TextBox are left alone.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.OriginalSource is TextBox) return;   // non rubare i tasti mentre si scrive
            bool ctrl  = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (ctrl && shift && e.Key == Key.S) { SaveProject(true); e.Handled = true; return; }
            if (ctrl && e.Key == Key.S) { SaveProject(false); e.Handled = true; return; }
            if (ctrl && e.Key == Key.N) { NewProject(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.O) { OpenProject(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.I) { ImportPhotosDialog(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.E) { ExportAll(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.Z) { Undo(); e.Handled = true; return; }
            if (ctrl && e.Key == Key.Y) { Redo(); e.Handled = true; return; }
            // L, Insert, T, F1, F11, PageDown and PageUp do not check modifiers, so they also fire
            // with Ctrl or Shift held, as long as no earlier branch has caught the key.
            if (e.Key == Key.L) { NextLayout(); e.Handled = true; return; }
            if (e.Key == Key.Insert) { AddSpread(false); e.Handled = true; return; }
            if (e.Key == Key.T && shift) { InsertTextOnSelectedPhoto(DefaultTextPreset("Instagram")); e.Handled = true; return; }
            if (e.Key == Key.T) { InsertText(DefaultTextPreset("Instagram")); e.Handled = true; return; }
            if (e.Key == Key.F1) { ShowHelp(); e.Handled = true; return; }
            if (e.Key == Key.F11) { ShowFullPreview(); e.Handled = true; return; }
            if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0)) { SetZoom(1.0); e.Handled = true; return; }
            // Each press multiplies or divides the zoom by 1.25, so 1.0 goes to 1.25 and then
            // 1.5625. Ctrl+0 returns to 1.0.
            if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add)) { SetZoom(zoom * 1.25); e.Handled = true; return; }
            if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract)) { SetZoom(zoom / 1.25); e.Handled = true; return; }
            // Key.Next and Key.Prior are PageDown and PageUp; GoToSpread receives the neighbouring
            // index even at either end.
            if (e.Key == Key.Next) { GoToSpread(currentSpread + 1); e.Handled = true; return; }
            if (e.Key == Key.Prior) { GoToSpread(currentSpread - 1); e.Handled = true; return; }
            // A selected item gets Delete and the arrow keys before a selected frame does; the
            // frame case is handled only at the end.
            if (selectedItem is not null && e.Key == Key.Delete) { DeleteItem(); e.Handled = true; return; }
            if (selectedItem is not null && ctrl && e.Key == Key.D) { DuplicateItem(); e.Handled = true; return; }
            if (selectedItem is not null && (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
                // non rubare i tasti a campi di testo o selettori mentre ci si scrive/naviga
                && !(e.OriginalSource is Slider || e.OriginalSource is ComboBox ||
                    e.OriginalSource is ListBoxItem || e.OriginalSource is ListBox))
            {
                // Each arrow press moves the item by 1 unit, or by 5 with Shift, and ItemChanged
                // follows every move.
                double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 5 : 1;   // passo 5 con Maiusc
                if (e.Key == Key.Left)  selectedItem.X -= step;
                if (e.Key == Key.Right) selectedItem.X += step;
                if (e.Key == Key.Up)    selectedItem.Y -= step;
                if (e.Key == Key.Down)  selectedItem.Y += step;
                ItemChanged();
                e.Handled = true;
                return;
            }
            // Delete on a frame with a photo removes only the photo. On an empty frame it removes
            // the frame itself, sets the spread's LayoutKey to null and clears the frame
            // selection.
            if (e.Key == Key.Delete && selectedFrame is not null && currentSpread >= 0)
            {
                if (!string.IsNullOrEmpty(selectedFrame.PhotoPath))
                    RemovePhotoFromSpread(project.Spreads[currentSpread], selectedFrame);   // togli una foto
                else
                {
                    project.Spreads[currentSpread].Frames.Remove(selectedFrame);            // togli la cornice vuota
                    project.Spreads[currentSpread].LayoutKey = null;
                    selectedFrame = null;
                }
                e.Handled = true;
                AfterContentChange();
            }
        }
    }
}
