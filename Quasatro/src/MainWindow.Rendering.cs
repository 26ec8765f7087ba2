/*
 * Builds the photo strip's thumbnails, loads thumbnails and previews on background tasks and
 * caches them, draws the current spread, and assembles the side panel for editing text and
 * graphics. Decoding runs off the UI thread behind two semaphores, and its results come back
 * through the Dispatcher into the thumbs, previews and adjusted dictionaries. The loading set,
 * keyed with a "t|" or "p|" prefix, stops the same path from being decoded twice at once. A
 * finished preview triggers RenderSpread, which rebuilds frameElements before
 * UpdateSelectionVisuals walks it. A null entry in thumbs marks a file that could not be decoded,
 * and both BuildThumb and OnThumbLoaded treat it as broken.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Quasatro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a Border tagged with the path, holding a StackPanel whose first child is a Grid
        /// whose first child is the Image. OnThumbLoaded finds the Image through exactly these
        /// indexes, so changing the nesting or the child order breaks late thumbnail updates.
        /// </summary>
        FrameworkElement BuildThumb(string path, bool used)
        {
            var image = new Image
            {
                Height = thumbSize,
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            BitmapSource src;
            // Dropping the path from thumbs, previews and the loader means a file that comes back
            // is decoded again, rather than reusing a stale bitmap or a cached null. The Image is
            // left without a source.
            if (!File.Exists(path))
            {
                thumbs.Remove(path);
                previews.Remove(path);
                ImageLoader.Forget(path);
                // resta mostrata "FILE MANCANTE" finché non torna il file
            }
            else if (thumbs.TryGetValue(path, out src))
                image.Source = src;
            else
                LoadThumbAsync(path);

            var stack = new Grid();
            stack.Children.Add(image);
            // Adds a round accent badge in the top-right corner of the Grid, over the image, for
            // photos already placed in the album.
            if (used)
            {
                var usedMark = Glyph("\uE73E", 10);
                usedMark.Foreground = Theme.Brush("OnAccent");
                usedMark.HorizontalAlignment = HorizontalAlignment.Center;
                stack.Children.Add(new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10),
                    Background = Theme.Brush("Accent"),
                    Margin = new Thickness(5),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = usedMark,
                    ToolTip = "Già usata nell'album",
                });
            }

            var panel = new StackPanel();
            panel.Children.Add(stack);
            panel.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(path),
                Foreground = Theme.Brush("TextSubtle"),
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                MaxWidth = 160,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // The && binds tighter than ||, so broken means a missing file or a thumb that is
            // cached as null. A path with no entry yet in thumbs is still loading, so it is not
            // marked broken.
            var selected = selectedPhotos.Contains(path);
            bool missing = !File.Exists(path);
            bool broken = missing || thumbs.ContainsKey(path) && thumbs[path] == null;
            if (broken)
            {
                stack.Children.Add(BrokenBadge(missing));
            }
            // The RAW tag appears only when the file decoded successfully. An unreadable RAW file
            // shows the broken badge instead.
            if (ImageLoader.IsRaw(path) && !broken)
            {
                stack.Children.Add(new Border
                {
                    Background = Theme.Alpha("Bg0", 204),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(5),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = "RAW",
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Theme.Brush("Accent")
                    }
                });
            }
            // A selected thumb gets the accent border whatever its state, so normal is only the
            // brush shown when it is not selected: red for broken thumbs and transparent
            // otherwise. The opacity follows the same rule: selected gives 1, unselected and used
            // gives 0.55, anything else gives 1.
            Brush normal = broken ? Theme.Brush("Danger") : Brushes.Transparent;
            Border border = new Border
            {
                Child = panel,
                Margin = new Thickness(4, 2, 4, 2),
                Padding = new Thickness(5),
                MinWidth = 90,
                CornerRadius = new CornerRadius(8),
                Background = Theme.Brush("Bg2"),
                Opacity = selected ? 1 : (used ? 0.55 : 1),
                BorderThickness = new Thickness(2),
                BorderBrush = selected ? Theme.Brush("Accent") : normal,
                Tag = path,
                Cursor = Cursors.Hand,
                ToolTip = missing ? "File non trovato: " + path
                    : broken ? "Formato non leggibile (file danneggiato o RAW senza codec): " + path
                    : path
            };
            // Keeps the unselected brush and opacity in the border's resources under fixed keys.
            // OnThumbLoaded overwrites normalBrush when a decode fails late.
            border.Resources["normalBrush"] = normal;
            border.Resources["normalOpacity"] = used ? 0.55 : 1.0;
            border.MouseLeftButtonDown += Thumb_MouseDown;
            border.MouseMove += Thumb_MouseMove;
            return border;
        }

        // Decodifica lontano dal thread grafico, con un limite di decodifiche contemporanee: altrimenti finché ne carica una il programma non risponde
        void LoadInBackground(string path, int maxPixel, SemaphoreSlim gate, Action<BitmapSource> done)
        {
            Task.Run(() =>
            {
                BitmapSource bmp;
                // The semaphore is taken inside the task and released in finally, so a throwing
                // Load still frees its slot. The number of decodes running at once never exceeds
                // the gate's count.
                gate.Wait();
                try { bmp = ImageLoader.Load(path, maxPixel); }
                finally { gate.Release(); }
                // The callback runs on the UI thread, so it can change the dictionaries and
                // controls directly. bmp may be null when decoding fails.
                Dispatcher.BeginInvoke((Action)(() => done(bmp)));
            });
        }

        // LRU approssimata: tolgo le prime chiavi del dizionario, tranne quelle della doppia pagina corrente
        void TrimPreviews()
        {
            // Nothing is trimmed until the count passes MaxPreviews. Below that limit every
            // decoded preview stays cached.
            if (previews.Count <= MaxPreviews) return;
            // Previews of photos on the open spread are never evicted, so the canvas being shown
            // keeps its images.
            var keep = new HashSet<string>(
                currentSpread < 0 ? new List<string>() : project.Spreads[currentSpread].PhotoPaths());
            // Removes up to Count − 30 keys in the dictionary's enumeration order, skipping kept
            // ones. For example, 45 entries with 4 on the current spread removes 15 of the other
            // 41, leaving 30. ToList is needed because removing keys while the query enumerates
            // them would throw.
            foreach (var key in previews.Keys.Where(p => !keep.Contains(p)).Take(previews.Count - 30).ToList())
                previews.Remove(key);
            adjusted.Clear(); // rifatte solo quando servono di nuovo
        }

        void LoadThumbAsync(string path)
        {
            // Add returns false when a thumbnail load for this path is already running, so a path
            // is requested at most once at a time. The prefix keeps it separate from a preview
            // load of the same file.
            if (!loading.Add("t|" + path)) return;
            LoadInBackground(path, 320, thumbGate, bmp => OnThumbLoaded(path, bmp));
        }

        void OnThumbLoaded(string path, BitmapSource bmp)
        {
            // The null result is stored too, so BuildThumb's TryGetValue finds it and shows the
            // broken state instead of starting the load again.
            loading.Remove("t|" + path);
            thumbs[path] = bmp;
            SchedulePagesRefresh(); // l'anteprima mostra quelle vere, non più i quadrati segnaposto
            // Only strip borders whose Tag equals the path are updated. Any other child is skipped
            // by the null and type checks.
            foreach (var child in stripPanel.Children)
            {
                Border b = child as Border;
                if (b != null && b.Tag is string && (string)b.Tag == path)
                {
                    Grid g = (Grid)((StackPanel)b.Child).Children[0];
                    ((Image)g.Children[0]).Source = bmp;
                    if (bmp == null)
                    {
                        // Aggiungo l'etichetta solo quando la decodifica non riesce
                        g.Children.Add(BrokenBadge(false));
                        // normalBrush is updated together with BorderBrush, so the red border is
                        // what gets read back from the resources for this thumb.
                        b.BorderBrush = Theme.Brush("Danger");
                        b.Resources["normalBrush"] = b.BorderBrush;
                        b.ToolTip = "Formato non leggibile (file danneggiato o RAW senza codec): " + path;
                    }
                }
            }
        }

        /// <summary>
        /// Red label centred over the image. The text depends on whether the file is missing or
        /// only unreadable.
        /// </summary>
        static FrameworkElement BrokenBadge(bool missing) => new TextBlock
        {
            Text = missing ? "FILE MANCANTE" : "ILLEGGIBILE",
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            Background = Theme.Brush("Danger"),
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Returns null while the preview is not cached and starts its load. The load's callback
        /// redraws the spread once the bitmap arrives.
        /// </summary>
        BitmapSource GetPreview(string path)
        {
            BitmapSource bmp;
            if (previews.TryGetValue(path, out bmp)) return bmp;
            LoadPreviewAsync(path);
            return null;
        }

        // La preview con le regolazioni già applicate, tenuta in cache per foto e firma delle regolazioni
        BitmapSource GetFrameImage(PhotoFrame f)
        {
            var src = GetPreview(f.PhotoPath);
            // Without adjustments the plain preview is returned and nothing is added to adjusted.
            // A null preview also passes straight through, so the caller sees null until loading
            // ends.
            if (src == null || !Adjustments.HasAny(f)) return src;
            // Because the key includes the adjustment signature, changing any adjustment produces
            // a new entry instead of reusing an outdated image.
            string key = f.PhotoPath + "|" + Adjustments.Signature(f);
            BitmapSource hit;
            if (adjusted.TryGetValue(key, out hit)) return hit;
            // The cache is bounded by clearing it completely once it holds more than 80 entries,
            // not by removing single entries.
            if (adjusted.Count > 80) adjusted.Clear();
            hit = Adjustments.Apply(src, f);
            adjusted[key] = hit;
            return hit;
        }

        void LoadPreviewAsync(string path)
        {
            if (!loading.Add("p|" + path)) return;
            // Previews decode at up to 1800 px behind their own gate, separate from the 320 px
            // thumbnails, so the two kinds of load do not queue behind each other.
            LoadInBackground(path, 1800, previewGate, bmp =>
            {
                loading.Remove("p|" + path);
                // Trimming runs before the insert, so right after this callback the count can be
                // MaxPreviews + 1.
                TrimPreviews();
                previews[path] = bmp;
                // While panFrame is set the spread is not rebuilt. The new preview appears at the
                // next RenderSpread.
                if (panFrame == null) RenderSpread();
            });
        }

        void RenderSpread()
        {
            // A new list is created before the empty check, so with no spread
            // UpdateSelectionVisuals and the frame panel see no elements instead of those of the
            // previous canvas.
            frameElements = new List<FrameworkElement>();
            // A negative currentSpread means no spread is open. The canvas is removed, the empty
            // state is shown and the method stops before touching project.Spreads.
            if (currentSpread < 0)
            {
                spreadCanvas = null;
                layoutLabel.Text = "Layout: –";
                viewbox.Child = null;
                emptyState.Visibility = Visibility.Visible;
                ShowAlbumTabWhileEmpty(true);
                UpdateFramePanel();
                return;
            }
            emptyState.Visibility = Visibility.Collapsed;
            ShowAlbumTabWhileEmpty(false);
            Spread spread = project.Spreads[currentSpread];
            layoutLabel.Text = "Layout: " + Layouts.FriendlyName(spread.LayoutKey)
                + (spread.LayoutKey != null && project.LayoutScore(spread.LayoutKey) > 0 ? "  ★" : "");
            tbBackground.Text = spread.Background;
            UpdateBackgroundPhotoControls(spread);

            // GetFrameImage is passed as the image source, so frames whose preview is not loaded
            // yet start their loads during the build. Build fills frameElements, which the loop
            // below and UpdateSelectionVisuals rely on.
            spreadCanvas = SpreadRenderer.Build(project, spread, GetFrameImage, true, frameElements);
            spreadCanvas.AllowDrop = true;
            spreadCanvas.Drop += Canvas_Drop;
            // Clic sul vuoto: deseleziona
            spreadCanvas.MouseLeftButtonDown += (s, e) => SelectFrame(null);
            spreadCanvas.MouseRightButtonUp += Canvas_RightClick;

            // Decoration elements, recognised by a DecorItem Tag, get only the move handlers. All
            // other elements are photo frames and also accept drops and the mouse wheel.
            foreach (FrameworkElement el in frameElements)
            {
                if (el.Tag is DecorItem)
                {
                    el.MouseLeftButtonDown += Item_MouseDown;
                    el.MouseMove += Item_MouseMove;
                    el.MouseLeftButtonUp += Item_MouseUp;
                    continue;
                }
                el.AllowDrop = true;
                el.Drop += Frame_Drop;
                el.MouseLeftButtonDown += Frame_MouseDown;
                el.MouseMove += Frame_MouseMove;
                el.MouseLeftButtonUp += Frame_MouseUp;
                el.MouseWheel += Frame_MouseWheel;
            }

            var wrapper = new Border
            {
                Child = spreadCanvas,
                Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 4, Opacity = 0.5 }
            };
            viewbox.Child = wrapper;

            // The newly built elements need their selection borders set from the current
            // selection, and the panels must show the data of the rebuilt spread.
            UpdateSelectionVisuals();
            UpdateFramePanel();
        }

        void SelectFrame(PhotoFrame f)
        {
            // Selecting a frame clears the item selection, and SelectItem does the reverse, so at
            // most one of the two is set at a time.
            selectedFrame = f;
            selectedItem = null;
            // Opens side tab 1 for a frame, while SelectItem opens tab 0. Passing null leaves the
            // tab unchanged.
            if (f != null && sideTabs != null) sideTabs.SelectedIndex = 1;
            UpdateSelectionVisuals();
            UpdateFramePanel();
            UpdateItemPanel();
        }

        void SelectItem(DecorItem item)
        {
            selectedItem = item;
            selectedFrame = null;
            if (item != null && sideTabs != null) sideTabs.SelectedIndex = 0;
            UpdateSelectionVisuals();
            UpdateFramePanel();
            UpdateItemPanel();
        }

        void UpdateSelectionVisuals()
        {
            // L'ultimo figlio è il bordo di selezione; le decorazioni hanno un secondo elemento di selezione subito prima
            foreach (Grid el in frameElements)
            {
                // The null check stops untagged elements from matching when selectedFrame or
                // selectedItem is null. The comparison is by reference.
                bool sel = el.Tag != null && (el.Tag == selectedFrame || el.Tag == selectedItem);
                Visibility v = sel ? Visibility.Visible : Visibility.Collapsed;
                el.Children[el.Children.Count - 1].Visibility = v;
                if (el.Tag is DecorItem) el.Children[el.Children.Count - 2].Visibility = v;
            }
        }

        // PANNELLO DEL TESTO / GRAFICA SELEZIONATA

        void BuildDecorPanels(StackPanel panel)
        {
            // Builds the item editor first, then the insert tiles. The control fields assigned
            // here are the ones UpdateItemPanel and OnItemControlsChanged read back.
            itemPanel = new StackPanel();
            itemPanel.Children.Add(Label("TESTO / GRAFICA SELEZIONATA", true));
            tbItemText = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 44,
                ToolTip = "Testo (Invio per andare a capo)"
            };
            tbItemText.TextChanged += (s, e) => OnItemControlsChanged();
            itemPanel.Children.Add(tbItemText);

            // Carattere, dimensione, stile e allineamento non valgono per le grafiche
            textOnlyPanel = new StackPanel();
            textOnlyPanel.Children.Add(Label("Stile Instagram", false));
            cbIgStyle = new ComboBox
            {
                ToolTip = "Applica uno degli stili di testo delle storie di Instagram (cambia carattere e impostazioni, il testo resta)"
            };
            foreach (InstagramFont f in DecorCatalog.InstagramFonts) cbIgStyle.Items.Add(f.Name);
            cbIgStyle.SelectionChanged += (s, e) =>
            {
                // suppressItemEvents blocks reactions when code changes the selection. A negative
                // index, such as when the selection is cleared, is also ignored.
                if (suppressItemEvents || selectedItem == null || cbIgStyle.SelectedIndex < 0) return;
                // The combo's indexes match DecorCatalog.InstagramFonts because the items were
                // added from that list in the same order.
                DecorCatalog.InstagramFonts[cbIgStyle.SelectedIndex].ApplyTo(selectedItem);
                ItemChanged();
                // The style changes font and settings on the item, so the panel is refreshed to
                // show the new values in the other controls.
                UpdateItemPanel();
            };
            textOnlyPanel.Children.Add(cbIgStyle);
            textOnlyPanel.Children.Add(Label("Carattere", false));
            cbFont = new ComboBox();
            foreach (var f in FontChoices()) cbFont.Items.Add(f);
            cbFont.SelectionChanged += (s, e) => OnItemControlsChanged();
            textOnlyPanel.Children.Add(cbFont);
            slFontSize = AddItemSlider(textOnlyPanel, "Dimensione (pt)", 6, 120);
            slSpacing = AddItemSlider(textOnlyPanel, "Spaziatura lettere", 0, 1);
            var styleRow = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            chkItemBold = AddCheck(styleRow, "Grassetto");
            chkItemItalic = AddCheck(styleRow, "Corsivo");
            chkItemUpper = AddCheck(styleRow, "MAIUSCOLO");
            textOnlyPanel.Children.Add(styleRow);
            var align = new WrapPanel();
            AddButton(align, "Sinistra", (s, e) => SetItemAlign(0));
            AddButton(align, "Centro", (s, e) => SetItemAlign(1));
            AddButton(align, "Destra", (s, e) => SetItemAlign(2));
            textOnlyPanel.Children.Add(align);
            textOnlyPanel.Children.Add(Label("Etichetta (sfondo stile story)", false));
            // This row allows "none": the ✕ button passes null, which clears LabelColor. The
            // colour row below passes false and has no such button.
            labelColorRow = ColorRow(c => { if (selectedItem != null) { selectedItem.LabelColor = c; ItemChanged(); } }, true);
            textOnlyPanel.Children.Add(labelColorRow);
            itemPanel.Children.Add(textOnlyPanel);

            itemPanel.Children.Add(Label("Colore", false));
            itemColorRow = ColorRow(c => { if (selectedItem != null) { selectedItem.Color = c; ItemChanged(); } }, false);
            itemPanel.Children.Add(itemColorRow);

            strokePanel = new StackPanel();
            slStroke = AddItemSlider(strokePanel, "Spessore linea (mm)", 0.1, 3);
            itemPanel.Children.Add(strokePanel);

            slRotation = AddItemSlider(itemPanel, "Rotazione (°)", -180, 180);
            slOpacity = AddItemSlider(itemPanel, "Opacità", 0.1, 1);
            var effectRow = new WrapPanel();
            chkItemShadow = AddCheck(effectRow, "Ombra");
            chkItemGlow = AddCheck(effectRow, "Neon (bagliore)");
            itemPanel.Children.Add(effectRow);
            var itemActions = new WrapPanel();
            AddButton(itemActions, "Centra nella pagina", (s, e) => CenterItem());
            AddButton(itemActions, "Duplica", (s, e) => DuplicateItem(), "Ctrl+D");
            AddButton(itemActions, "Avanti", (s, e) => MoveItemZ(1));
            AddButton(itemActions, "Dietro", (s, e) => MoveItemZ(-1));
            AddButton(itemActions, "Elimina", (s, e) => DeleteItem(), "Canc");
            itemPanel.Children.Add(itemActions);
            panel.Children.Add(itemPanel);

            panel.Children.Add(Label("INSERISCI TESTO", true));
            panel.Children.Add(Label("Clic per metterlo sul foglio. Con una foto selezionata, o col tasto destro sulla foto, va sopra l'immagine.", false));
            // Instagram per primo
            foreach (string group in new[] { "Instagram", "Story", "Luxury" })
            {
                panel.Children.Add(Label(group == "Story" ? "Etichette e dettagli story" : "Caratteri " + group, false));
                var row = new WrapPanel();
                // Each preset is applied to a fresh DecorItem only to draw its tile. The click
                // inserts the preset itself through InsertTextSmart.
                foreach (TextPreset t in DecorCatalog.Texts.Where(t => t.Group == group))
                {
                    DecorItem sample = new DecorItem();
                    t.Apply(sample);
                    row.Children.Add(Tile(sample, t.Name, (s, e) => InsertTextSmart(t)));
                }
                panel.Children.Add(row);
            }

            panel.Children.Add(Label("INSERISCI GRAFICA", true));
            foreach (string group in new[] { "Luxury", "Instagram" })
            {
                panel.Children.Add(Label("Grafiche " + group, false));
                var row = new WrapPanel();
                foreach (GraphicDef d in DecorCatalog.Graphics.Where(g => g.Group == group))
                {
                    // Graphic tiles are drawn from an item built the same way as an inserted one,
                    // so the tile matches what InsertGraphic places.
                    DecorItem sample = NewGraphicItem(d);
                    if (d.Id == "polaroid" || d.Id == "fumetto") sample.Color = "#C9CCD1"; // anteprima in grigio chiaro
                    row.Children.Add(Tile(sample, d.Name, (s, e) => InsertGraphic(d)));
                }
                panel.Children.Add(row);
            }
            UpdateItemPanel();
        }

        static IEnumerable<string> FontChoices()
        {
            // In testa i caratteri privati e quelli di Instagram, poi i classici di sistema
            List<string> all = new[] { "Palatino Linotype", "Georgia", "Constantia", "Cambria", "Garamond", "Book Antiqua", "Gabriola",
                "Segoe Script", "Ink Free", "Segoe UI Light", "Segoe UI", "Segoe UI Semibold", "Bahnschrift", "Century Gothic", "Arial", "Times New Roman" }.ToList();
            // The order is private fonts, then Instagram fonts, then the fixed list. Distinct
            // keeps the first spelling found when names differ only by case.
            all = FontLibrary.PrivateNames.Concat(DecorCatalog.InstagramFonts.Select(f => f.Font))
                .Concat(all).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var installed = new HashSet<string>(Fonts.SystemFontFamilies.Select(f => f.Source).Concat(FontLibrary.PrivateNames), StringComparer.OrdinalIgnoreCase);
            // Names that are not installed and not private are dropped, so the combo only offers
            // fonts that can be shown.
            List<string> list = all.Where(installed.Contains).ToList();
            // Una qualsiasi altra famiglia di sistema è comunque ammessa, in coda in ordine alfabetico
            list.AddRange(installed.Where(f => !list.Contains(f, StringComparer.OrdinalIgnoreCase)).OrderBy(f => f));
            return list;
        }

        // Un riquadro col disegno dell'oggetto, mappato con DecorRenderer come tutto il resto
        Button Tile(DecorItem sample, string tooltip, RoutedEventHandler click)
        {
            DecorItem m = sample.Clone(); // il clone fotografa lo stato attuale al momento della costruzione
            double w, h;
            Brush bg = Theme.Brush("Bg3");
            if (m.IsText)
            {
                m.Text = tooltip; // l'anteprima si legge, non è un campione cieco
                m.FontSizePt = 40;
                // Larghezza del riquadro dal testo reale
                double textW = m.FontSizePt * 0.3528 * tooltip.Length * (0.6 + m.Spacing) + 12;
                w = Math.Max(60, textW) * Units.MmToPx;
                h = Math.Max(24, w / Units.MmToPx / 2.6) * Units.MmToPx;
                // Il testo chiaro su bianco non si vedrebbe: sfondo scuro solo a quello
                if (m.Color != "#FFFFFF" || m.LabelColor != null)
                    bg = new SolidColorBrush(Color.FromRgb(246, 241, 231));
            }
            else { h = 40 * Units.MmToPx; w = Math.Min(80 * Units.MmToPx, h * sample.W / sample.H); }
            Button b = new Button
            {
                Width = m.IsText ? 112 : 72,
                Height = 44,
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(3),
                ToolTip = tooltip,
                Background = bg,
                Content = new Viewbox { Child = DecorRenderer.Build(m, w, h), Stretch = Stretch.Uniform }
            };
            b.Click += click;
            return b;
        }

        WrapPanel ColorRow(Action<string> pick, bool allowNone)
        {
            var row = new WrapPanel();
            if (allowNone)
            {
                var clear = new Button { Content = "✕", Width = 20, Height = 20, Margin = new Thickness(0, 0, 3, 3), ToolTip = "Nessuna etichetta", Padding = new Thickness(0) };
                clear.Click += (s, e) => pick(null);
                row.Children.Add(clear);
            }
            foreach (string c in DecorCatalog.Swatches)
            {
                // Each swatch's value is used both as its background brush and as the string
                // passed to pick.
                var b = new Button { Width = 20, Height = 20, Margin = new Thickness(0, 0, 3, 3), Background = DecorRenderer.MakeBrush(c), ToolTip = c == "oro" ? "Oro sfumato" : c };
                b.Click += (s, e) => pick(c);
                row.Children.Add(b);
            }
            return row;
        }

        Slider AddItemSlider(Panel panel, string caption, double min, double max)
        {
            var label = Label(caption, false);
            panel.Children.Add(label);
            // The steps are a fixed share of the range: 1% small and 10% large. For rotation, −180
            // to 180 gives 3.6 and 36.
            var sl = new Slider { Minimum = min, Maximum = max, SmallChange = (max - min) / 100, LargeChange = (max - min) / 10 };
            // The caption is rewritten with the value in invariant culture to at most two
            // decimals, e.g. "Opacità: 0.55". Every value change, including one set by code, also
            // calls OnItemControlsChanged.
            sl.ValueChanged += (s, e) => { label.Text = string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.##}", caption, sl.Value); OnItemControlsChanged(); };
            panel.Children.Add(sl);
            return sl;
        }

        CheckBox AddCheck(Panel row, string text)
        {
            var cb = new CheckBox { Content = text, Margin = new Thickness(0, 2, 10, 2) };
            // Click is raised by the user toggling the box, not by code setting IsChecked, so
            // filling the panel from the selected item does not report changes.
            cb.Click += (s, e) => OnItemControlsChanged();
            row.Children.Add(cb);
            return cb;
        }
    }
}
