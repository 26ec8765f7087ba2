/*
 * Builds the main window's tabbed side panel and the small widget helpers it uses, keeps an
 * undo/redo history of JSON snapshots of the project, and redraws the spread list and the photo
 * strip. Edits record a snapshot through Commit, or through CommitLater when they come in bursts.
 * Undo and Redo first flush any pending snapshot, then RestoreHistory rebuilds the project from a
 * stored snapshot and calls RefreshAll. RefreshAll pulls currentSpread and activeGroup back into
 * range before redrawing. The suppressListEvents flag keeps the spread list's own selection
 * changes from calling back into GoToSpread while the code fills or syncs it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quasatro
{
    public partial class MainWindow
    {
        /// <summary>Pannello laterale a schede per non sovraccaricare una sola colonna.
        /// Un ScrollViewer per ogni scheda, altrimenti la finestra resta più
        /// larga dello schermo e in basso perde il bordo.</summary>
        FrameworkElement BuildSidePanel()
        {
            // Album-wide settings. This panel is built first but ends up as the third tab, because
            // the tabs array below sets the order.
            var pageTab = new StackPanel { Margin = new Thickness(10) };
            pageTab.Children.Add(Label("ALBUM", true));
            pageTab.Children.Add(Label("Formato (album, biglietti, riviste, laboratori salvati)", false));
            cbPreset = new ComboBox();
            // Picking a preset only fills the text boxes; the project changes only when "Applica
            // formato" runs ApplySettings. A preset with no positive spine leaves the current
            // spine text as it is.
            cbPreset.SelectionChanged += (s, e) =>
            {
                var p = cbPreset.SelectedItem as FormatPreset;
                if (p == null) return;
                tbPageW.Text = Fmt(p.PageWidthMm);
                tbPageH.Text = Fmt(p.PageHeightMm);
                tbBleed.Text = Fmt(p.BleedMm);
                if (p.SpineMm > 0) tbSpine.Text = Fmt(p.SpineMm);
            };
            pageTab.Children.Add(cbPreset);
            RefreshPresets();
            tbName = AddField(pageTab, "Nome album (anche titolo della copertina)");
            tbPageW = AddField(pageTab, "Larghezza pagina (mm)");
            tbPageH = AddField(pageTab, "Altezza pagina (mm)");
            tbBleed = AddField(pageTab, "Abbondanza (mm)");
            tbSpine = AddField(pageTab, "Dorso della copertina (mm)");
            tbMargin = AddField(pageTab, "Margine (mm)");
            tbGap = AddField(pageTab, "Spazio tra foto (mm)");
            tbSafe = AddField(pageTab, "Zona sicura (mm)");
            tbPerSpread = AddField(pageTab, "Foto per pagina doppia (auto)");
            tbEmail = AddField(pageTab, "Tua email (per le risposte della bozza cliente)");
            // Every field above is applied together by this one button, so editing a box has no
            // effect until it is pressed.
            var applyPage = new Button { Content = "Applica formato", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(6, 3, 6, 3) };
            applyPage.Click += (s, e) => ApplySettings();
            pageTab.Children.Add(applyPage);
            var pagePresetBar = new WrapPanel();
            AddButton(pagePresetBar, "Salva come preset laboratorio…", (s, e) => SaveFormatPreset(), "Salva formato, abbondanza e dorso per riusarli negli album futuri");
            pageTab.Children.Add(pagePresetBar);

            // Tab for the selected page and frame; the frame section is inserted at its top
            // further down.
            var designTab = new StackPanel { Margin = new Thickness(10) };
            designTab.Children.Add(Label("PAGINA SELEZIONATA", true));
            layoutLabel = Label("Layout: –", false);
            designTab.Children.Add(layoutLabel);
            chkAdaptive = new CheckBox { Content = "Layout adattivi", Margin = new Thickness(0, 2, 0, 4), ToolTip = "Togliendo una foto (Canc) o aggiungendola (trascinandola sulla pagina) il layout si ricompone da solo.\nCtrl mentre trascini = cornice libera." };
            // The flag is written into the project at once, and Commit records an undo step for
            // it.
            chkAdaptive.Click += (s, e) => { project.AdaptiveLayouts = (chkAdaptive.IsChecked == true); Commit(); };
            designTab.Children.Add(chkAdaptive);
            var layoutBar = new WrapPanel();
            AddButton(layoutBar, "Cambia layout", (s, e) => NextLayout(), "Prova il prossimo layout più adatto alle foto (anche tasto L)");
            AddButton(layoutBar, "♥ Preferito", (s, e) => RateLayout(1), "Layout preferito: verrà proposto più spesso");
            AddButton(layoutBar, "Non proporre", (s, e) => RateLayout(-1), "Rifiuta il layout: non verrà più proposto");
            designTab.Children.Add(layoutBar);
            designTab.Children.Add(Label("Sfondo", false));
            var swatchBar = new WrapPanel();
            // Each swatch's click handler captures its own colour string, which is also shown as
            // the tooltip.
            foreach (var color in Swatches)
            {
                var sw = new Button
                {
                    Width = 22, Height = 22, Margin = new Thickness(0, 0, 4, 4),
                    Background = SpreadRenderer.ParseBrush(color), ToolTip = color
                };
                sw.Click += (s, e) => SetBackground(color);
                swatchBar.Children.Add(sw);
            }
            designTab.Children.Add(swatchBar);
            tbBackground = new TextBox { ToolTip = "Colore esadecimale, es. #F4EFE6 (Invio per applicare)" };
            // Only Return applies the colour, and surrounding spaces are trimmed first.
            tbBackground.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) SetBackground(tbBackground.Text.Trim()); };
            designTab.Children.Add(tbBackground);

            // Sfondo fotografico sulla pagina selezionata.
            BuildBackgroundPhotoControls(designTab);

            // Collapsible adds a titled section to designTab and returns the panel that the
            // section's controls go into.
            var designsBox = Collapsible(designTab, "I MIEI DESIGN", "Design salvati: applica, salva o elimina", false);
            designsBox.Children.Add(Label("Salva una pagina riuscita (cornici, testi, grafiche, sfondo) e riusala con altre foto.", false));
            cbDesigns = new ComboBox();
            designsBox.Children.Add(cbDesigns);
            var designBar = new WrapPanel();
            AddButton(designBar, "Applica alla pagina", (s, e) => ApplySavedDesign());
            AddButton(designBar, "Salva questa pagina…", (s, e) => SaveCurrentDesign());
            AddButton(designBar, "Elimina", (s, e) => DeleteSavedDesign());
            designsBox.Children.Add(designBar);
            // Filling the combo after it has been added lets the saved designs appear as soon as
            // the panel is built.
            RefreshDesigns();

            var coverBox = Collapsible(designTab, "COPERTINA", "Crea o apri la copertina", false);
            coverBox.Children.Add(Label("Retro, dorso e fronte. Doppio clic su una miniatura con la copertina aperta = nuova foto sul fronte.", false));
            var coverBar = new WrapPanel();
            AddButton(coverBar, "Crea / rifai copertina", (s, e) => MakeCover(), "Foto sul fronte, titolo, nome sul dorso e monogramma sul retro");
            AddButton(coverBar, "Apri copertina", (s, e) => { if (project.Cover != null) GoToSpread(0); });
            coverBox.Children.Add(coverBar);

            // Built here but placed at index 0 of designTab below, so the frame controls sit above
            // the page controls.
            framePanel = new StackPanel();
            framePanel.Children.Add(Label("CORNICE SELEZIONATA", true));
            framePanel.Children.Add(Label("Regolazioni (non distruttive)", false));
            // Every slider starts at 0, the neutral value; AddSlider wires each one to
            // OnFrameControlsChanged.
            slExposure = AddSlider(framePanel, "Esposizione", -2, 2);
            slContrast = AddSlider(framePanel, "Contrasto", -1, 1);
            slTemperature = AddSlider(framePanel, "Temperatura", -1, 1);
            slSaturation = AddSlider(framePanel, "Saturazione", -1, 1);
            chkBW = new CheckBox { Content = "Bianco e nero", Margin = new Thickness(0, 4, 0, 0) };
            chkBW.Click += (s, e) => OnFrameControlsChanged();
            framePanel.Children.Add(chkBW);
            var adjBar = new WrapPanel();
            AddButton(adjBar, "Ripristina", (s, e) => ResetSelectedAdjustments());
            AddButton(adjBar, "Applica alla pagina", (s, e) => CopySelectedToSpread(false), "Copia le regolazioni su tutte le foto dello spread");
            framePanel.Children.Add(adjBar);
            framePanel.Children.Add(Label("Stile cornice", false));
            // The three entries are added in a fixed order, so the selected index identifies the
            // shape.
            cbShape = new ComboBox();
            cbShape.Items.Add("Rettangolo");
            cbShape.Items.Add("Angoli arrotondati");
            cbShape.Items.Add("Ovale");
            cbShape.SelectionChanged += (s, e) => OnFrameControlsChanged();
            framePanel.Children.Add(cbShape);
            // Corner radius and border are in millimetres, like the other sizes in the panel.
            slCorner = AddSlider(framePanel, "Raggio angoli (mm)", 0, 40);
            slBorder = AddSlider(framePanel, "Bordo (mm)", 0, 10);
            tbBorderColor = new TextBox { ToolTip = "Colore del bordo (Invio per applicare)" };
            // As with the background box, the border colour is applied only on Return.
            tbBorderColor.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) OnFrameControlsChanged(); };
            framePanel.Children.Add(tbBorderColor);
            chkShadow = new CheckBox { Content = "Ombra", Margin = new Thickness(0, 4, 0, 0) };
            chkShadow.Click += (s, e) => OnFrameControlsChanged();
            framePanel.Children.Add(chkShadow);
            BuildFrameEffectControls(framePanel);
            var forwardBar = new WrapPanel();
            AddButton(forwardBar, "Stile a tutta la pagina", (s, e) => CopySelectedToSpread(true));
            AddButton(forwardBar, "Porta avanti", (s, e) => MoveSelectedZ(1));
            AddButton(forwardBar, "Porta dietro", (s, e) => MoveSelectedZ(-1));
            framePanel.Children.Add(forwardBar);
            // Insert rather than Add, so the frame section comes before the "PAGINA SELEZIONATA"
            // header, the background photo controls and the collapsible sections.
            designTab.Children.Insert(0, framePanel);

            var decorTab = new StackPanel { Margin = new Thickness(10) };
            BuildDecorPanels(decorTab);

            // The command cheat sheet goes at the end of the album tab, after the preset bar.
            pageTab.Children.Add(Label("COMANDI", true));
            pageTab.Children.Add(Label(
                "• Testi e grafiche: clic per inserire, trascina per spostare,\n" +
                "  quadratino blu per ridimensionare (Maiusc = proporzionale),\n" +
                "  doppio clic per scrivere, frecce per spostare di 1 mm\n" +
                "• Trascina una foto in una cornice o sullo sfondo\n" +
                "• Doppio clic miniatura: aggiungi allo spread\n" +
                "• Ctrl+clic miniature: selezione multipla\n" +
                "• Trascina miniature su un gruppo: spostale\n" +
                "• Trascina dentro la cornice: inquadra\n" +
                "• Rotella: zoom nella cornice\n" +
                "• Maiusc+trascina: scambia foto\n" +
                "• Canc: svuota/elimina cornice\n" +
                "• L: cambia layout · PagSu/PagGiù: spread\n" +
                "• Ctrl+Z / Ctrl+Y: annulla / ripeti\n" +
                "• Ctrl+S: salva", false));

            var sidePanelBg = Theme.Brush("Bg1");
            sideTabs = new TabControl
            {
                Width = 300,
                Background = sidePanelBg,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0)
            };
            // The array order is the tab order, so index 1 below is "Pagina e foto".
            var tabs = new[]
            {
                Tuple.Create("Testi e grafiche", decorTab),
                Tuple.Create("Pagina e foto", designTab),
                Tuple.Create("Album", pageTab)
            };
            foreach (var t in tabs)
            {
                // Each tab gets its own ScrollViewer with automatic vertical scrolling, so a long
                // tab scrolls instead of making the window taller.
                sideTabs.Items.Add(new TabItem
                {
                    Header = t.Item1,
                    Content = new ScrollViewer
                    {
                        Content = t.Item2,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Background = sidePanelBg
                    }
                });
            }
            sideTabs.SelectedIndex = 1; // la pagina resta la scheda di lavoro principale
            return sideTabs;
        }

        /// <summary>
        /// Adds a caption label and a slider, and keeps the label showing the current value.
        /// </summary>
        Slider AddSlider(Panel panel, string caption, double min, double max)
        {
            var label = Label(caption, false);
            panel.Children.Add(label);
            // Steps are a hundredth and a tenth of the range; for Esposizione (-2 to 2) that is
            // 0.04 and 0.4.
            var sl = new Slider
            {
                Minimum = min, Maximum = max, Value = 0,
                SmallChange = (max - min) / 100.0, LargeChange = (max - min) / 10.0
            };
            // The handler runs on every value change, including changes made in code, so setting a
            // slider to show a frame's values also calls OnFrameControlsChanged.
            sl.ValueChanged += (s, e) =>
            {
                // Invariant culture always gives a decimal point, for example "Esposizione: 1.25";
                // until the first change the label shows only the caption.
                label.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1:0.##}", caption, sl.Value);
                OnFrameControlsChanged();
            };
            // Resets to 0 when the range crosses zero, otherwise to the minimum; for every range
            // used here, such as Bordo 0–10, that is 0.
            sl.MouseDoubleClick += (s, e) => sl.Value = min < 0 ? 0 : min; // doppio clic = reimposta
            panel.Children.Add(sl);
            return sl;
        }

        /// <summary>
        /// Headers are smaller but semibold in the accent colour, and a top margin of 20 sets them
        /// apart from the section above.
        /// </summary>
        static TextBlock Label(string text, bool header)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Theme.Brush(header ? "Accent" : "TextMuted"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = header ? 11 : 12,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, header ? 20 : 6, 0, header ? 4 : 3)
            };
        }

        /// <summary>
        /// Adds a caption and a text box under it, and returns the box so the caller can keep it in
        /// a field.
        /// </summary>
        static TextBox AddField(StackPanel panel, string caption)
        {
            panel.Children.Add(Label(caption, false));
            var tb = new TextBox { Padding = new Thickness(2) };
            panel.Children.Add(tb);
            return tb;
        }

        /// <summary>
        /// A null tooltip leaves the button without one.
        /// </summary>
        static void AddButton(Panel bar, string text, RoutedEventHandler click, string tooltip = null)
        {
            var b = new Button { Content = text, Margin = new Thickness(3, 4, 3, 4), Padding = new Thickness(8, 3, 8, 3), ToolTip = tooltip };
            b.Click += click;
            bar.Children.Add(b);
        }

        static void AddMenuItem(ContextMenu menu, string text, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = text };
            item.Click += click;
            menu.Items.Add(item);
        }

        static void AddSeparator(Panel bar)
        {
            // A 1-unit-wide rectangle in the theme's Line colour serves as a divider between
            // groups of buttons.
            bar.Children.Add(new System.Windows.Shapes.Rectangle { Width = 1, Margin = new Thickness(6, 6, 6, 6), Fill = Theme.Brush("Line") });
        }

        // ---- annulla / ripeti ----

        void ResetHistory()
        {
            // The history starts with one snapshot of the current project at index 0, so Undo
            // cannot go back past the loaded state.
            history.Clear();
            history.Add(project.ToJson());
            historyIndex = 0;
        }

        void Commit()
        {
            // Stopping the timer cancels any delayed commit, since the snapshot is taken now.
            commitTimer.Stop();
            string json = project.ToJson();
            // A snapshot identical to the current entry adds no step and leaves dirty unchanged.
            if (historyIndex >= 0 && history[historyIndex] == json) return;
            // A new edit after an undo drops every later entry, so the old redo branch is lost.
            if (historyIndex < history.Count - 1) history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            history.Add(json);
            // At most 100 entries are kept: with 100 entries, adding one makes 101, the oldest is
            // removed, and the index ends at 99.
            if (history.Count > 100) history.RemoveAt(0);
            historyIndex = history.Count - 1;
            dirty = true;
            UpdateTitle();
        }

        /// <summary>
        /// Marks the project changed at once but delays the snapshot; each call restarts
        /// commitTimer, so a burst of edits such as a slider drag becomes one step, and a running
        /// timer means a snapshot is still pending.
        /// </summary>
        void CommitLater()
        {
            dirty = true;
            UpdateTitle();
            commitTimer.Stop();
            commitTimer.Start();
        }

        void Undo()
        {
            // The pending edit is saved as its own step first; without this, stepping back would
            // skip it or drop it.
            if (commitTimer.IsEnabled) Commit();
            RestoreHistory(historyIndex - 1);
        }

        void Redo() { if (commitTimer.IsEnabled) Commit(); RestoreHistory(historyIndex + 1); }

        void RestoreHistory(int index)
        {
            // Out-of-range indexes are ignored, so Undo at the first entry and Redo at the last do
            // nothing.
            if (index < 0 || index >= history.Count) return;
            historyIndex = index;
            // The project is rebuilt from JSON, so the old frame and item objects no longer belong
            // to it; that is why the selection is cleared.
            project = AlbumProject.FromJson(history[index]);
            selectedFrame = null;
            selectedItem = null;
            UpdateItemPanel();
            // The title shows the changed mark after any undo or redo, even one that returns to
            // the saved state.
            dirty = true;
            // The settings text boxes are reloaded so they match the restored project.
            LoadSettingsIntoPanel();
            RefreshAll();
        }

        // ---- aggiornamento ----

        void AfterContentChange()
        {
            // The snapshot is taken before the views are rebuilt.
            Commit();
            RefreshSpreadList();
            RefreshStrip();
            RenderSpread();
        }

        void RefreshAll()
        {
            // With spreads present, an out-of-range index is clamped: with 5 spreads, 7 becomes 4
            // and -1 becomes 0; with none it becomes -1.
            if (project.Spreads.Count == 0) currentSpread = -1;
            else if (currentSpread < 0 || currentSpread >= project.Spreads.Count)
                currentSpread = Math.Min(Math.Max(currentSpread, 0), project.Spreads.Count - 1);
            // An out-of-range active group falls back to 0.
            if (activeGroup >= project.Groups.Count) activeGroup = 0;
            RefreshSpreadList();
            RefreshStrip();
            RenderSpread();
            UpdateTitle();
        }

        void UpdateTitle()
        {
            // Title parts: version, a portable tag, a trial tag when unlicensed, the album name,
            // "*" when dirty and the file path when there is one.
            Title = "Quasatro " + Program.Version + (Program.IsPortable ? " portable" : "") +
                (LicenseManager.Status != LicenseStatus.Licensed ? " (versione di prova)" : "") +
                " — " + project.Name + (dirty ? " *" : "") + (projectPath != null ? "  (" + projectPath + ")" : "");
        }

        void RefreshSpreadList()
        {
            // Refilling the list and setting SelectedIndex would otherwise raise SelectionChanged
            // and call GoToSpread, which clears the selection.
            suppressListEvents = true;
            spreadList.Items.Clear();
            for (int i = 0; i < project.Spreads.Count; i++)
            {
                var s = project.Spreads[i];
                // A page is flagged if any frame is below 200 dpi or has a photo path that cannot
                // be read.
                bool warn = s.Frames.Any(f => SpreadRenderer.EffectiveDpi(f) < 200 ||
                    (!string.IsNullOrEmpty(f.PhotoPath) && !ImageLoader.IsReadable(f.PhotoPath)));
                spreadList.Items.Add(PageThumb(s, project.LabelFor(i), warn));
            }
            spreadList.SelectedIndex = currentSpread;
            suppressListEvents = false;
            int pages = project.InnerSpreads.Count();
            // Counts single pages from inner spreads only: 12 spreads give "24 facciate", and none
            // gives empty text.
            pagesCount.Text = pages == 0 ? "" : string.Format("{0} facciate", pages * 2);
        }

        FrameworkElement PageThumb(Spread s, string label, bool warn)
        {
            // On a cache miss the thumbnail starts an async load if the file exists and draws the
            // frame without a photo for now; a cached null also draws no photo; a cached image
            // gets the frame's adjustments applied so the thumbnail matches the edits.
            var canvas = SpreadRenderer.Build(project, s,
                f =>
                {
                    BitmapSource src;
                    if (!thumbs.TryGetValue(f.PhotoPath, out src))
                    {
                        if (File.Exists(f.PhotoPath)) LoadThumbAsync(f.PhotoPath);
                        return null;
                    }
                    return src == null ? null : Adjustments.Apply(src, f);
                }, false, null);
            // The Viewbox scales the whole page down uniformly to the 78-unit height.
            var thumb = new Border
            {
                Child = new Viewbox { Child = canvas, Stretch = Stretch.Uniform },
                Height = 78, HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = .5 }
            };
            var row = new DockPanel { Margin = new Thickness(2, 6, 2, 0) };
            // Docked right before the label is added, so the label fills the remaining space.
            var count = new TextBlock { Text = s.PhotoPaths().Count + " foto", FontSize = 11, Foreground = Theme.Brush("TextSubtle") };
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
            if (warn)
            {
                var w = Glyph("\uE7BA", 12); // avviso
                w.Foreground = Theme.Brush("Danger");
                w.Margin = new Thickness(0, 0, 6, 0);
                w.ToolTip = "Foto in bassa risoluzione, mancanti o illeggibili in questa pagina";
                DockPanel.SetDock(w, Dock.Left);
                row.Children.Add(w);
            }
            row.Children.Add(new TextBlock { Text = label, FontSize = 12 });
            return new StackPanel { Children = { thumb, row } };
        }

        /// <summary>
        /// Debounces list rebuilds: the timer is created on first use, and each call restarts it,
        /// so a burst of calls gives one RefreshSpreadList 400 ms after the last.
        /// </summary>
        void SchedulePagesRefresh()
        {
            if (pagesRefreshTimer == null)
            {
                pagesRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                pagesRefreshTimer.Tick += (s, e) => { pagesRefreshTimer.Stop(); RefreshSpreadList(); };
            }
            pagesRefreshTimer.Stop();
            pagesRefreshTimer.Start();
        }

        void SpreadList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while the code is filling the list, and when the selection is cleared, for
            // example by Items.Clear.
            if (suppressListEvents || spreadList.SelectedIndex < 0) return;
            GoToSpread(spreadList.SelectedIndex);
        }

        void ClearSelection()
        {
            selectedFrame = null;
            selectedItem = null;
            UpdateItemPanel();
        }

        /// <summary>
        /// Out-of-range indexes are ignored; the selection is cleared because it belongs to the
        /// previous spread.
        /// </summary>
        void GoToSpread(int index)
        {
            if (index < 0 || index >= project.Spreads.Count) return;
            currentSpread = index;
            selectedFrame = null;
            selectedItem = null;
            UpdateItemPanel();
            // Syncing the list is suppressed so that it does not call back into this method.
            suppressListEvents = true;
            spreadList.SelectedIndex = index;
            spreadList.ScrollIntoView(spreadList.SelectedItem);
            suppressListEvents = false;
            RenderSpread();
        }

        void RefreshStrip()
        {
            stripPanel.Children.Clear();
            // "used" counts photos in all groups, including those the strip filter hides, so the
            // status total does not depend on the filter.
            int used = 0;
            for (int g = 0; g < project.Groups.Count; g++)
            {
                var group = project.Groups[g];
                stripPanel.Children.Add(BuildGroupHeader(g));
                foreach (var p in group.Photos)
                {
                    bool u = project.IsPhotoUsed(p);
                    if (u) used++;
                    if (!PassesStripFilter(p, u)) continue;
                    stripPanel.Children.Add(BuildThumb(p, u));
                }
            }
            // Counts low-resolution frames across every spread; the same 200 dpi threshold flags
            // pages in the spread list.
            int lowRes = project.Spreads.Sum(s => s.Frames.Count(f => SpreadRenderer.EffectiveDpi(f) < 200));
            // Placeholder {8} follows the page count and gives the spread count, plus "+
            // copertina" when a cover exists.
            string msg = string.Format("{0} foto, {1} usate · {2} gruppi · {3} pagine ({8}) · formato {4}×{5} mm, abbondanza {6} mm{7}",
                project.Photos.Count, used, project.Groups.Count, project.InnerSpreads.Count() * 2,
                Fmt(project.PageWidthMm), Fmt(project.PageHeightMm), Fmt(project.BleedMm),
                lowRes > 0 ? string.Format("  ·  ⚠ {0} foto sotto {1} dpi", lowRes, 200d) : "",
                project.InnerSpreads.Count() + " doppie" + (project.Cover != null ? " + copertina" : ""));
            SetStatus(msg + (MissingPhotos().Count > 0 ? string.Format("  ·  ⚠ {0} foto mancanti (Ricollega foto…)", MissingPhotos().Count) : ""));
        }

        /// <summary>
        /// Builds the vertical, rotated header of one group; the active group is drawn in the
        /// accent colour.
        /// </summary>
        FrameworkElement BuildGroupHeader(int index)
        {
            var group = project.Groups[index];
            bool active = index == activeGroup;
            var title = new TextBlock
            {
                Text = group.Name.ToUpperInvariant() + "  ·  " + group.Photos.Count,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                Foreground = active ? Theme.Brush("OnAccent") : Theme.Brush("TextMuted"),
                LayoutTransform = new RotateTransform(-90),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var head = new Border
            {
                Child = title,
                Width = 28,
                Margin = new Thickness(index == 0 ? 0 : 12, 2, 6, 2),
                CornerRadius = new CornerRadius(14),
                Background = active ? Theme.Brush("Accent") : Theme.Brush("Bg3"),
                BorderBrush = active ? Theme.Brush("Accent") : Theme.Brush("Line"),
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                AllowDrop = true,
                Tag = index,
                ToolTip = "Gruppo «" + group.Name + "»: clic per attivarlo (le foto importate vanno qui), doppio clic per rinominare, trascina qui le foto per spostarle"
            };
            // A click makes the group active and rebuilds the strip to restyle the headers; a
            // double click renames it instead.
            head.MouseLeftButtonDown += (s, e) =>
            {
                activeGroup = index;
                if (e.ClickCount == 2) RenameGroup();
                else RefreshStrip();
            };
            head.Drop += GroupHeader_Drop;
            return head;
        }
    }
}
