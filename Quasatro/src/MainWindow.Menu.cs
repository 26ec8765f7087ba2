/*
 * Builds the main window's menu bar and keeps the side panel for the selected decoration item (a
 * text or a graphic) in step with that item. UpdateItemPanel copies the item's properties into the
 * controls and OnItemControlsChanged copies them back; the shared suppressItemEvents flag keeps
 * the first from triggering the second. Every edit ends in ItemChanged, which redraws the spread,
 * restores the item selection and schedules a commit. New texts are sized by NewText from a
 * preset, then placed and selected by InsertItem, either on the sheet or over a photo frame. Menu
 * entries wrap window commands in click delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Quasatro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the panel only while an item is selected. Text controls appear for text items and
        /// for graphics whose definition uses text, and stroke controls only for graphics that
        /// define a stroke. suppressItemEvents is true while the controls are filled, so
        /// OnItemControlsChanged returns early instead of writing half-updated control values back
        /// into the item.
        /// </summary>
        private void UpdateItemPanel()
        {
            if (itemPanel == null) return;
            DecorItem it = selectedItem;
            itemPanel.Visibility = it != null ? Visibility.Visible : Visibility.Collapsed;
            if (it == null) return;
            // Text items have no graphic definition, so g stays null and the stroke panel is
            // hidden.
            GraphicDef g = it.IsText ? null : DecorCatalog.Graphic(it.Kind);
            bool hasText = it.IsText || (g != null && g.UsesText);
            suppressItemEvents = true;
            tbItemText.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            textOnlyPanel.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            strokePanel.Visibility = (g != null && g.Stroke != null) ? Visibility.Visible : Visibility.Collapsed;
            tbItemText.Text = it.Text;
            // The font is matched case-insensitively against the combo's strings. If nothing
            // matches, the selection becomes null and OnItemControlsChanged then leaves the item's
            // font unchanged.
            cbFont.SelectedItem = cbFont.Items.Cast<string>()
                .FirstOrDefault(f => String.Equals(f, it.FontFamily, StringComparison.OrdinalIgnoreCase));
            slFontSize.Value = it.FontSizePt;
            slSpacing.Value = it.Spacing;
            chkItemBold.IsChecked = it.Bold;
            chkItemItalic.IsChecked = it.Italic;
            chkItemUpper.IsChecked = it.Uppercase;
            chkItemShadow.IsChecked = it.Shadow;
            chkItemGlow.IsChecked = it.Glow;
            // The Instagram style index is found by exact match on either the style's main font or
            // one of its alternatives. If no style matches, FindIndex gives -1 and the combo shows
            // no selection.
            cbIgStyle.SelectedIndex = DecorCatalog.InstagramFonts.FindIndex(
                x => x.Font == it.FontFamily || x.Alternatives.Contains(it.FontFamily));
            slStroke.Value = it.StrokeMm;
            slRotation.Value = it.Rotation;
            slOpacity.Value = it.Opacity;
            // Turned back off only after every control is set, so later user edits are written to
            // the item again.
            suppressItemEvents = false;
        }

        /// <summary>
        /// Copies every control into the selected item in one pass, even when only one control
        /// changed. It does nothing while the panel is being filled or when no item is selected.
        /// </summary>
        private void OnItemControlsChanged()
        {
            if (suppressItemEvents || selectedItem == null) return;
            DecorItem it = selectedItem;
            it.Text = tbItemText.Text;
            // A null font selection, for example a family missing from the list, keeps the item's
            // current font.
            if (cbFont.SelectedItem != null) it.FontFamily = (string)cbFont.SelectedItem;
            it.FontSizePt = slFontSize.Value;
            it.Spacing = slSpacing.Value;
            // A checkbox that is unchecked or indeterminate both count as false.
            it.Bold = chkItemBold.IsChecked == true;
            it.Italic = chkItemItalic.IsChecked == true;
            it.Uppercase = chkItemUpper.IsChecked == true;
            it.Shadow = chkItemShadow.IsChecked == true;
            it.Glow = chkItemGlow.IsChecked == true;
            it.StrokeMm = slStroke.Value;
            it.Rotation = slRotation.Value;
            it.Opacity = slOpacity.Value;
            ItemChanged();
        }

        /// <summary>
        /// RenderSpread runs first, and the item selection is restored after it. The frame
        /// selection is cleared so that only the item is selected. CommitLater runs last, so it
        /// sees the item after the edit.
        /// </summary>
        private void ItemChanged()
        {
            DecorItem sel = selectedItem;
            RenderSpread();
            selectedItem = sel;                 // il re-disegno non deve staccare la selezione
            selectedFrame = null;
            UpdateSelectionVisuals();
            CommitLater();
        }

        /// <summary>
        /// Align takes 0, 1 or 2, matching left, centre and right in the Testo menu.
        /// </summary>
        private void SetItemAlign(int align)
        {
            if (selectedItem == null) return;
            selectedItem.Align = align;
            ItemChanged();
        }

        /// <summary>
        /// Creates a spread first when none is current, so an insert always has a target page.
        /// Without centerMm, the centre is the third value from CentersFor horizontally and half
        /// the page height vertically.
        /// </summary>
        private void InsertItem(DecorItem item, Point? centerMm = null)
        {
            if (currentSpread < 0) { project.Spreads.Add(new Spread()); currentSpread = project.Spreads.Count - 1; }
            Spread sp = project.Spreads[currentSpread];
            Point c = centerMm ?? new Point(project.CentersFor(sp)[2], project.PageHeightMm / 2);
            // Offsets by half the item's size so its centre lands on c. For example, W 60 and H 20
            // with c at (150, 100) give X 120 and Y 90.
            item.X = c.X - item.W / 2;
            item.Y = c.Y - item.H / 2;
            sp.Items.Add(item);
            AfterContentChange();
            SelectItem(item);
            // Focusing the text box and selecting its text lets the user overwrite the preset text
            // straight away.
            if (item.IsText) { tbItemText.Focus(); tbItemText.SelectAll(); }
        }

        /// <summary>
        /// Estimates the text box size in millimetres from the preset. 0.3528 is the number of
        /// millimetres in one point. For example, 24 pt with a longest line of 10 characters and
        /// spacing 0 gives 8.47 × 10 × 0.62 + 12 ≈ 64.5 mm.
        /// </summary>
        private DecorItem NewText(TextPreset preset, double maxWidthMm)
        {
            DecorItem d = new DecorItem();
            preset.Apply(d);
            string[] lines = d.Text.Split('\n');
            // String.Split always returns at least one element, so Max has input. The floor of 1
            // still gives an empty text the width of one character.
            int longest = Math.Max(1, lines.Max(l => l.Length));
            double approxW = d.FontSizePt * 0.3528 * longest * (0.62 + d.Spacing) + 12;
            // When the estimate is too wide, the font shrinks by the same ratio. With a 50 mm
            // limit, 24 pt becomes about 18.6 pt and the width is capped at 50 mm.
            if (approxW > maxWidthMm) { d.FontSizePt *= maxWidthMm / approxW; approxW = maxWidthMm; }
            // The width is never below 30 mm, even when maxWidthMm is smaller, as it can be for a
            // narrow frame.
            d.W = Math.Max(30, Math.Min(maxWidthMm, approxW));
            // Height uses a line height of 1.6 times the font size plus 6 mm. One line at 24 pt
            // gives about 19.5 mm, and the floor is 8 mm.
            d.H = Math.Max(8, lines.Length * d.FontSizePt * 0.3528 * 1.6 + 6);
            return d;
        }

        private void InsertText(TextPreset preset)
        {
            // The width limit is 90% of the page width. No centre is passed, so InsertItem uses
            // its default page position.
            InsertItem(NewText(preset, project.PageWidthMm * 0.9));
        }

        private void InsertTextAt(TextPreset preset, Point mm)
        {
            // Same sizing as InsertText, but the item is centred on the given point in
            // millimetres.
            InsertItem(NewText(preset, project.PageWidthMm * 0.9), mm);
        }

        // Testo messo sopra una specifica foto (zona bassa, pronto da scrivere).
        private void InsertTextOnFrame(TextPreset preset, PhotoFrame f)
        {
            // The width limit is 85% of the frame width. NewText still enforces its 30 mm minimum,
            // so on a narrow frame the text can be wider than the frame.
            DecorItem d = NewText(preset, f.W * 0.85);
            // Presets with no label colour and no glow get white text with a shadow so they stand
            // out over the photo.
            if (d.LabelColor == null && !d.Glow) { d.Color = "#FFFFFF"; d.Shadow = true; }
            // The text centre sits at 78% of the frame height.
            double cy = f.Y + f.H * 0.78;
            // The clamp keeps the text's bottom edge 2 mm inside the frame. For a frame with Y 0
            // and H 100, a 30 mm tall text stays centred at 78, while a 50 mm tall text moves up
            // to 73.
            cy = Math.Min(cy, f.Y + f.H - d.H / 2 - 2);
            InsertItem(d, new Point(f.X + f.W / 2, cy));
            SetStatus("Testo inserito sulla foto: scrivi il tuo testo nel pannello a destra, trascinalo per spostarlo.");
        }

        // Se c'è una foto selezionata, il testo va subito sopra; altrimenti sul foglio.
        private void InsertTextSmart(TextPreset preset)
        {
            // A selected frame with no photo path counts as no photo, so the text goes on the
            // sheet instead.
            if (selectedFrame != null && !String.IsNullOrEmpty(selectedFrame.PhotoPath))
                InsertTextOnFrame(preset, selectedFrame);
            else
                InsertText(preset);
        }

        /* Testi predefiniti: Instagram / Story (etichetta) / Luxury */
        private static TextPreset DefaultTextPreset(string group)
        {
            // The catalog must hold at least one preset of the group, because First throws
            // otherwise.
            return DecorCatalog.Texts.First(t => t.Group == group);
        }

        /// <summary>
        /// Builds one submenu per group: Instagram, Story and Luxury. Each preset is applied to a
        /// scratch DecorItem only to read its font, weight and style, so each entry's header is
        /// shown in the look the preset produces. Clicking an entry passes that preset to action.
        /// </summary>
        private MenuItem TextStylesMenu(string header, string glyph, Action<TextPreset> action)
        {
            MenuItem sub = new MenuItem { Header = header, Icon = Glyph(glyph, 14) };
            ((TextBlock)sub.Icon).Foreground = Theme.Brush("Accent");
            foreach (string group in new[] { "Instagram", "Story", "Luxury" })
            {
                MenuItem g = new MenuItem { Header = group == "Story" ? "Etichette story" : "Stili " + group };
                foreach (TextPreset preset in DecorCatalog.Texts.Where(t => t.Group == group))
                {
                    DecorItem d = new DecorItem();
                    preset.Apply(d);
                    MenuItem mi = new MenuItem
                    {
                        Header = new TextBlock
                        {
                            Text = preset.Name,
                            FontFamily = FontLibrary.Resolve(d.FontFamily),
                            FontSize = 15,
                            FontStyle = d.Italic ? FontStyles.Italic : FontStyles.Normal,
                            FontWeight = d.Bold ? FontWeights.Bold : FontWeights.Normal
                        }
                    };
                    // In C# the foreach variable is fresh on each pass, so each click delegate
                    // keeps its own preset.
                    mi.Click += delegate { action(preset); };
                    g.Items.Add(mi);
                }
                sub.Items.Add(g);
            }
            return sub;
        }

        // Barra dei menu: File · Modifica · Foto · Pagina · Inserisci · Testo · Esporta · Aiuto
        private Menu BuildMenuBar()
        {
            // Menus are added in the order File, Modifica, Foto, Pagina, Inserisci, Testo,
            // Esporta, Aiuto. In WPF, the underscore in each header marks the next letter as the
            // Alt access key.
            Menu m = new Menu
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            /* File */
            MenuItem file = MenuHeader("_File");
            file.Items.Add(Item("\uE710", "Nuovo album", "Ctrl+N", delegate { NewProject(); }));
            file.Items.Add(Item("\uE8C8", "Nuovo da modello…", "", delegate { NewFromTemplate(); }));
            file.Items.Add(Item("\uE8E5", "Apri…", "Ctrl+O", delegate { OpenProject(); }));
            file.Items.Add(new Separator());
            file.Items.Add(Item("\uE74E", "Salva", "Ctrl+S", delegate { SaveProject(false); }));
            file.Items.Add(Item("\uE74E", "Salva con nome…", "Ctrl+Maiusc+S", delegate { SaveProject(true); }));
            file.Items.Add(Item("\uE8C8", "Copia in altro formato (album genitori)…", "", delegate { CopyToOtherFormat(); }));
            file.Items.Add(new Separator());
            file.Items.Add(Item("\uE749", "Esporta album per la stampa…", "Ctrl+E", delegate { ExportAll(); }));
            file.Items.Add(Item("\uE7C3", "Esporta pagina corrente…", "", delegate { ExportCurrent(); }));
            file.Items.Add(new Separator());
            file.Items.Add(Item("\uE72B", "Esci", "Alt+F4", delegate { Close(); }));
            m.Items.Add(file);

            /* Modifica */
            MenuItem edit = MenuHeader("_Modifica");
            edit.Items.Add(Item("\uE7A7", "Annulla", "Ctrl+Z", delegate { Undo(); }));
            edit.Items.Add(Item("\uE7A6", "Ripeti", "Ctrl+Y", delegate { Redo(); }));
            edit.Items.Add(new Separator());
            edit.Items.Add(Item("\uE8C8", "Duplica elemento selezionato", "Ctrl+D", delegate { DuplicateItem(); }));
            edit.Items.Add(Item("\uE74D", "Elimina selezione", "Canc", delegate { DeleteSelection(); }));
            m.Items.Add(edit);

            /* Foto */
            MenuItem photo = MenuHeader("F_oto");
            photo.Items.Add(Item("\uEB9F", "Importa foto…", "Ctrl+I", delegate { ImportPhotosDialog(); }));
            photo.Items.Add(Item("\uE71B", "Ricollega foto spostate…", "", delegate { RelinkMissing(); }));
            photo.Items.Add(new Separator());
            photo.Items.Add(Item("\uE823", "Raggruppa per orario…", "", delegate { GroupByTime(); }));
            photo.Items.Add(Item("\uE710", "Nuovo gruppo…", "", delegate { NewGroup(); }));
            photo.Items.Add(Item("\uE70F", "Rinomina gruppo…", "", delegate { RenameGroup(); }));
            photo.Items.Add(Item("\uE74D", "Elimina gruppo", "", delegate { DeleteGroup(); }));
            m.Items.Add(photo);

            /* Pagina */
            MenuItem page = MenuHeader("_Pagina");
            page.Items.Add(Item("\uE945", "Design automatico…", "", delegate { ShowAutoDesign(); }));
            page.Items.Add(Item("\uE8A9", "Riempimento automatico", "", delegate { AutoFill(); }));
            page.Items.Add(Item("\uE72C", "Ricrea tutti i layout", "", delegate { RelayoutAll(); }));
            page.Items.Add(new Separator());
            page.Items.Add(Item("\uE710", "Aggiungi pagina", "Ins", delegate { AddSpread(false); }));
            page.Items.Add(Item("\uE8C8", "Duplica pagina", "", delegate { DuplicateSpread(); }));
            page.Items.Add(Item("\uE81E", "Cambia layout", "L", delegate { NextLayout(); }));
            page.Items.Add(Item("\uE72B", "Sposta indietro", "", delegate { MoveSpread(-1); }));
            page.Items.Add(Item("\uE72A", "Sposta avanti", "", delegate { MoveSpread(1); }));
            page.Items.Add(Item("\uE74D", "Elimina pagina", "", delegate { DeleteSpread(); }));
            page.Items.Add(new Separator());
            page.Items.Add(Item("\uE734", "Crea / rifai copertina", "", delegate { MakeCover(); }));
            page.Items.Add(new Separator());
            page.Items.Add(Item("\uEB9F", "Foto selezionata come sfondo", "", delegate { SetBackgroundPhoto(); }));
            page.Items.Add(Item("\uE74D", "Togli foto di sfondo", "", delegate { ClearBackgroundPhoto(); }));
            m.Items.Add(page);

            /* Inserisci */
            MenuItem insert = MenuHeader("_Inserisci");
            // These two entries use the first Instagram preset. "Testo sul foglio" always places
            // the text on the sheet. "Testo sulla foto" requires a selected photo and shows a
            // status message instead when there is none.
            insert.Items.Add(Item("\uE70F", "Testo sul foglio", "T", delegate { InsertText(DefaultTextPreset("Instagram")); }));
            insert.Items.Add(Item("\uEB9F", "Testo sulla foto selezionata", "Maiusc+T", delegate { InsertTextOnSelectedPhoto(DefaultTextPreset("Instagram")); }));
            insert.Items.Add(new Separator());
            insert.Items.Add(TextStylesMenu("Testo sul foglio con stile", "\uE70F", p => InsertText(p)));
            insert.Items.Add(TextStylesMenu("Testo sulla foto con stile", "\uEB9F", p => InsertTextOnSelectedPhoto(p)));
            insert.Items.Add(new Separator());
            // One submenu of graphics per group, Luxury first. Each entry inserts its own
            // GraphicDef, kept in the delegate per loop pass.
            foreach (string group in new[] { "Luxury", "Instagram" })
            {
                MenuItem g = new MenuItem { Header = "Grafiche " + group, Icon = Glyph("\uE734", 14) };
                ((TextBlock)g.Icon).Foreground = Theme.Brush("Accent");
                foreach (GraphicDef def in DecorCatalog.Graphics.Where(x => x.Group == group))
                {
                    MenuItem mi = new MenuItem { Header = def.Name };
                    mi.Click += delegate { InsertGraphic(def); };
                    g.Items.Add(mi);
                }
                insert.Items.Add(g);
            }
            m.Items.Add(insert);

            /* Testo (stile Instagram del testo selezionato) */
            MenuItem text = MenuHeader("_Testo");
            MenuItem igFonts = new MenuItem { Header = "Stile Instagram del testo selezionato", Icon = Glyph("\uE70F", 14) };
            ((TextBlock)igFonts.Icon).Foreground = Theme.Brush("Accent");
            // Each Instagram style entry shows its name in a font resolved through FontLibrary
            // from the style's alternatives and main font. Clicking it applies the style to the
            // selected item.
            foreach (InstagramFont font in DecorCatalog.InstagramFonts)
            {
                MenuItem mi = new MenuItem
                {
                    Header = new TextBlock
                    {
                        Text = font.Name,
                        FontFamily = FontLibrary.Resolve(FontLibrary.FirstAvailable(font.Alternatives, font.Font)),
                        FontSize = 15,
                        FontStyle = font.Italic ? FontStyles.Italic : FontStyles.Normal,
                        FontWeight = font.Bold ? FontWeights.Bold : FontWeights.Normal
                    }
                };
                mi.Click += delegate { ApplyToSelectedText(it => font.ApplyTo(it)); };
                igFonts.Items.Add(mi);
            }
            text.Items.Add(igFonts);
            MenuItem align = new MenuItem { Header = "Allineamento" };
            // The values 0, 1 and 2 match the labels left, centre and right, and are the same
            // values SetItemAlign stores.
            foreach (Tuple<string, int> a in new[] { Tuple.Create("A sinistra", 0), Tuple.Create("Al centro", 1), Tuple.Create("A destra", 2) })
            {
                MenuItem mi = new MenuItem { Header = a.Item1 };
                mi.Click += delegate { ApplyToSelectedText(it => it.Align = a.Item2); };
                align.Items.Add(mi);
            }
            text.Items.Add(align);
            text.Items.Add(new Separator());
            // These entries toggle a flag on the selected item. ApplyToSelectedText shows a status
            // message instead when nothing is selected.
            text.Items.Add(Item("\uE734", "Ombra sì/no", "", delegate { ApplyToSelectedText(it => it.Shadow = !it.Shadow); }));
            text.Items.Add(Item("\uE734", "Neon sì/no", "", delegate { ApplyToSelectedText(it => it.Glow = !it.Glow); }));
            text.Items.Add(Item("\uE70F", "MAIUSCOLO sì/no", "", delegate { ApplyToSelectedText(it => it.Uppercase = !it.Uppercase); }));
            // Toggles the label between a fixed colour and null. Null means no label, which is
            // also how InsertTextOnFrame reads it.
            text.Items.Add(Item("\uE70F", "Etichetta story sì/no", "", delegate { ApplyToSelectedText(it => it.LabelColor = it.LabelColor == null ? "#E1306C" : null); }));
            text.Items.Add(new Separator());
            text.Items.Add(Item("\uE8A9", "Centra nella pagina", "", delegate { CenterItem(); }));
            text.Items.Add(Item("\uE72A", "Porta avanti", "", delegate { MoveItemZ(1); }));
            text.Items.Add(Item("\uE72B", "Porta dietro", "", delegate { MoveItemZ(-1); }));
            m.Items.Add(text);

            /* Esporta */
            MenuItem exp = MenuHeader("_Esporta");
            exp.Items.Add(Item("\uE749", "Album per la stampa (PDF / JPEG / TIFF)…", "", delegate { ExportAll(); }));
            exp.Items.Add(Item("\uE7C3", "Pagina corrente…", "", delegate { ExportCurrent(); }));
            exp.Items.Add(Item("\uE81E", "Album in PSD a livelli…", "", delegate { ExportPsd(true); }));
            exp.Items.Add(Item("\uE81E", "Pagina corrente in PSD a livelli…", "", delegate { ExportPsd(false); }));
            exp.Items.Add(Item("\uE8A9", "Indice dell'album (miniature)…", "", delegate { ExportContactSheet(); }));
            exp.Items.Add(new Separator());
            exp.Items.Add(Item("\uE890", "Bozza per il cliente…", "", delegate { ExportProof(); }));
            exp.Items.Add(Item("\uE786", "Slideshow con musica…", "", delegate { ExportSlideshow(); }));
            exp.Items.Add(Item("\uE72D", "Carosello e storie Instagram…", "", delegate { ExportSocialDialog(); }));
            m.Items.Add(exp);

            /* Aiuto */
            MenuItem help = MenuHeader("_Aiuto");
            help.Items.Add(Item("\uE890", "Comandi e scorciatoie", "F1", delegate { ShowHelp(); }));
            help.Items.Add(new Separator());
            help.Items.Add(Item("\uE734", "Licenza…", "", delegate { LicenseDialogs.ShowLicense(this); UpdateTitle(); }));
            help.Items.Add(Item("\uE890", "Contratto di licenza (EULA)", "", delegate { LicenseDialogs.ShowEula(this); }));
            help.Items.Add(new Separator());
            help.Items.Add(Item("\uE786", "Cerca aggiornamenti", "", delegate { CheckUpdatesNow(); }));
            // The entry starts from the saved setting. Because IsCheckable is set, WPF flips
            // IsChecked before Click runs, so the handler saves the new state.
            MenuItem autoUpd = new MenuItem { Header = "Controlla gli aggiornamenti all'avvio", IsCheckable = true, IsChecked = AppSettings.Current.CheckUpdates };
            autoUpd.Click += delegate { AppSettings.Current.CheckUpdates = autoUpd.IsChecked; AppSettings.Current.Save(); };
            help.Items.Add(autoUpd);
            help.Items.Add(Item("\uE734", "Informazioni su Quasatro", "", delegate { LicenseDialogs.ShowAbout(this); }));
            m.Items.Add(help);

            return m;
        }

        private static MenuItem MenuHeader(string header)
        {
            return new MenuItem { Header = header };
        }

        /// <summary>
        /// Unlike InsertTextSmart, this never falls back to the sheet: without a selected photo it
        /// only shows a status message.
        /// </summary>
        private void InsertTextOnSelectedPhoto(TextPreset preset)
        {
            if (selectedFrame == null || String.IsNullOrEmpty(selectedFrame.PhotoPath))
            {
                SetStatus("Seleziona prima una foto con un clic (oppure usa il tasto destro direttamente sulla foto).");
                return;
            }
            InsertTextOnFrame(preset, selectedFrame);
        }

        /// <summary>
        /// Applies an arbitrary change to the selected item, then redraws. It refreshes the panel
        /// afterwards so the controls show the changed values; UpdateItemPanel's suppression flag
        /// keeps that refresh from being written back.
        /// </summary>
        private void ApplyToSelectedText(Action<DecorItem> change)
        {
            if (selectedItem == null) { SetStatus("Seleziona prima un testo con un clic."); return; }
            change(selectedItem);
            ItemChanged();
            UpdateItemPanel();
        }

        /// <summary>
        /// A selected item takes priority over a selected frame. A frame that holds a photo goes
        /// through RemovePhotoFromSpread. An empty frame is removed directly, which also clears the
        /// spread's LayoutKey and the frame selection.
        /// </summary>
        private void DeleteSelection()
        {
            if (selectedItem != null) { DeleteItem(); return; }
            if (selectedFrame != null && currentSpread >= 0)
            {
                Spread sp = project.Spreads[currentSpread];
                if (!String.IsNullOrEmpty(selectedFrame.PhotoPath)) RemovePhotoFromSpread(sp, selectedFrame);
                else { sp.Frames.Remove(selectedFrame); sp.LayoutKey = null; selectedFrame = null; }
                AfterContentChange();
            }
        }

        private void ShowHelp()
        {
            // Selects the third side tab, which the status message names as the Album tab.
            sideTabs.SelectedIndex = 2;
            SetStatus("I comandi e le scorciatoie sono in fondo alla scheda Album.");
        }
    }
}
