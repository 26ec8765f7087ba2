/*
 * Handles editing on the page canvas and in the side panels. It covers the right-click menu,
 * decorative items, photo frames, the thumbnail strip with its groups, and new spreads. Page
 * positions are kept in millimetres measured from the trim edge, so canvas pixels are divided by
 * Units.MmToPx and the bleed is subtracted. The reverse conversion is applied when placing
 * elements. Drag gestures share window fields: the MouseDown handlers record the starting point
 * and values and capture the mouse, the MouseMove handlers compute new values from that fixed
 * start, and the MouseUp handlers release the capture and commit only if something changed. Most
 * edits end in AfterContentChange, ItemChanged, Commit or CommitLater.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Quasatro
{
    public partial class MainWindow : Window
    {
        // ---------- sfondo della pagina, tasto destro ----------

        private void Canvas_RightClick(object sender, MouseButtonEventArgs e)
        {
            // With no canvas, or no spread chosen (index below zero), no menu is shown.
            if (spreadCanvas == null || currentSpread < 0) return;
            Point sp = e.GetPosition(spreadCanvas);
            // Converts the click to page millimetres. If MmToPx were 4 and bleed 3 mm, a click at
            // 40 px gives 40/4 - 3 = 7 mm.
            Point mm = new Point(sp.X / Units.MmToPx - project.BleedMm,
                                 sp.Y / Units.MmToPx - project.BleedMm);
            Spread s = project.Spreads[currentSpread];
            // LastOrDefault takes the match latest in list order. MoveItemZ and MoveSelectedZ
            // reorder these same lists, so the pick follows that stacking order.
            PhotoFrame f = s.Frames.LastOrDefault(c => c.Contains(mm.X, mm.Y));
            DecorItem item = s.Items.LastOrDefault(i => i.Contains(mm.X, mm.Y));

            ContextMenu menu = new ContextMenu();
            // A hit item takes the selection and gets its own section. A frame under it is then
            // not selected (see the check before SelectFrame below).
            if (item != null)
            {
                SelectItem(item);
                if (item.IsText)
                {
                    // Only text items get the style submenu. Each entry shows the preset name
                    // rendered in the family it will apply, as a preview.
                    MenuItem ig = new MenuItem { Header = "Stile Instagram", Icon = Glyph("\uE70F", 14) };
                    foreach (InstagramFont preset in DecorCatalog.InstagramFonts)
                    {
                        // The family is resolved once, when the menu is built, and that string is
                        // what the click handler later stores on the item.
                        string family = FontLibrary.FirstAvailable(preset.Alternatives, preset.Font);
                        MenuItem mi = new MenuItem { Header = new TextBlock
                        {
                            Text = preset.Name, FontFamily = FontLibrary.Resolve(family), FontSize = 15
                        }};
                        // The handler captures this iteration's item and family. An empty text
                        // gets a placeholder so the new font is visible at once.
                        mi.Click += delegate
                        {
                            item.FontFamily = family;
                            if (string.IsNullOrEmpty(item.Text)) item.Text = "Il tuo testo";
                            ItemChanged();
                        };
                        ig.Items.Add(mi);
                    }
                    menu.Items.Add(ig);
                }
                // These entries act on selectedItem, which SelectItem has just set to this item.
                menu.Items.Add(Item("\uE8C8", "Duplica", "Ctrl+D", delegate { DuplicateItem(); }));
                menu.Items.Add(Item("\uE72A", "Porta avanti", "", delegate { MoveItemZ(1); }));
                menu.Items.Add(Item("\uE72B", "Porta dietro", "", delegate { MoveItemZ(-1); }));
                menu.Items.Add(Item("\uE74D", "Elimina", "Canc", delegate { DeleteItem(); }));
                menu.Items.Add(new Separator());
            }
            // The photo section appears only for frames that hold a photo.
            if (f != null && !string.IsNullOrEmpty(f.PhotoPath))
            {
                if (item == null) SelectFrame(f);
                // Each handler calls SelectFrame again because the selection may have changed
                // between opening the menu and clicking.
                menu.Items.Add(Item("\uEB9F", "Aggiungi testo sulla foto", "",
                    delegate { SelectFrame(f); InsertTextOnSelectedPhoto(TextPreset.Plain()); }));
                menu.Items.Add(TextStylesMenu("Testo sulla foto con stile", "\uEB9F",
                    delegate(TextPreset preset) { SelectFrame(f); InsertTextOnSelectedPhoto(preset); }));
                menu.Items.Add(new Separator());
            }
            // Always offered. The handlers capture mm, so text is placed at the right-click point.
            menu.Items.Add(Item("\uE70F", "Aggiungi testo qui", "", delegate { InsertTextAt(TextPreset.Plain(), mm); }));
            menu.Items.Add(TextStylesMenu("Testo qui con stile", "\uE70F", delegate(TextPreset p) { InsertTextAt(p, mm); }));
            // Removing the photo needs a filled frame, but changing the layout is offered for any
            // frame hit, empty or not.
            if (f != null)
            {
                menu.Items.Add(new Separator());
                if (!string.IsNullOrEmpty(f.PhotoPath))
                {
                    menu.Items.Add(Item("\uE74D", "Togli la foto dalla pagina", "",
                        delegate { RemovePhotoFromSpread(s, f); AfterContentChange(); }));
                }
                menu.Items.Add(Item("\uE81E", "Cambia layout della pagina", "L",
                    delegate { NextLayout(); }));
            }
            // Handled stops the right click from reaching parent handlers after the menu opens.
            menu.PlacementTarget = spreadCanvas;
            menu.IsOpen = true;
            e.Handled = true;
        }

        // ---------- grafiche e stacchi sulla pagina ----------

        private DecorItem NewGraphicItem(GraphicDef def)
        {
            // Text "A&M" is set only when the definition uses text. The font defaults apply to
            // every graphic anyway.
            DecorItem d = new DecorItem
            {
                Kind = def.Id,
                Color = def.DefaultColor,
                Text = def.UsesText ? "A&M" : "",
                FontFamily = "Gabriola",
                FontSizePt = 40
            };
            double pw = project.PageWidthMm, ph = project.PageHeightMm;
            // These two kinds span the page minus a margin of at least 8 mm on each side. On a
            // 300×300 mm page with a 5 mm margin, m = 8, so W = H = 284.
            if (def.Id == "angoli" || def.Id == "cornice-doppia")
            {
                double m = Math.Max(project.MarginMm, 8);
                d.W = pw - 2 * m;
                d.H = ph - 2 * m;
                return d;
            }
            // Width depends on the shape: aspect below 1.2 gives 25% of the page width, wider
            // filled shapes 35%, and other wide shapes 45%. Height follows the aspect. With aspect
            // 2, not filled, on a 300 mm page: W = 135, H = 67.5.
            double wide = def.Aspect < 1.2 ? pw * 0.25 : def.Filled ? pw * 0.35 : pw * 0.45;
            if (def.Id == "polaroid") wide = pw * 0.45;
            d.W = wide;
            d.H = wide / def.Aspect;
            if (def.Id == "polaroid" || def.Id == "fumetto") d.Shadow = true;
            // Font size in points is 0.75 of the width in mm, but at least 20. A 75 mm item gets
            // 56.25.
            if (def.Id == "monogramma") d.FontSizePt = Math.Max(20, d.W * 0.75);
            return d;
        }

        private void InsertGraphic(GraphicDef def)
        {
            InsertItem(NewGraphicItem(def), null);
        }

        // ---------- menu contestuale dello stacco ----------

        private void CenterItem()
        {
            // X snaps to whichever CentersFor value is closest to the item's centre, and Y to the
            // page middle. With candidates {150, 450} and a centre at 380, the item is centred on
            // 450.
            if (selectedItem == null) return;
            double cx = selectedItem.X + selectedItem.W / 2;
            double[] c = project.CentersFor(project.Spreads[currentSpread]);
            double target = c.OrderBy(x => Math.Abs(x - cx)).First();
            selectedItem.X = target - selectedItem.W / 2;
            selectedItem.Y = project.PageHeightMm / 2 - selectedItem.H / 2;
            ItemChanged();
        }

        /// <summary>
        /// The copy is shifted 5 mm right and down so it does not hide the original. It is
        /// appended, so it becomes last in list order, and it is selected only after
        /// AfterContentChange.
        /// </summary>
        private void DuplicateItem()
        {
            if (selectedItem == null || currentSpread < 0) return;
            DecorItem copy = selectedItem.Clone();
            copy.X += 5; copy.Y += 5;
            project.Spreads[currentSpread].Items.Add(copy);
            AfterContentChange();
            SelectItem(copy);
        }

        /// <summary>
        /// Swaps the item with its neighbour at i + dir. At either end of the list nothing changes.
        /// </summary>
        private void MoveItemZ(int dir)
        {
            if (selectedItem == null || currentSpread < 0) return;
            List<DecorItem> list = project.Spreads[currentSpread].Items;
            int i = list.IndexOf(selectedItem), j = i + dir;
            if (j < 0 || j >= list.Count) return;
            list[i] = list[j];
            list[j] = selectedItem;
            ItemChanged();
        }

        /// <summary>
        /// The selection is cleared before AfterContentChange and UpdateItemPanel so neither sees
        /// the removed item.
        /// </summary>
        private void DeleteItem()
        {
            if (selectedItem == null || currentSpread < 0) return;
            project.Spreads[currentSpread].Items.Remove(selectedItem);
            selectedItem = null;
            AfterContentChange();
            UpdateItemPanel();
        }

        // ---------- trascinamento e ridimensionamento dello stacco ----------

        private void Item_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handled keeps the press from bubbling to the canvas and its handlers.
            e.Handled = true;
            Grid cell = (Grid)sender;
            DecorItem d = (DecorItem)cell.Tag;
            if (!ReferenceEquals(selectedItem, d)) SelectItem(d);
            // A double click while the text box is visible switches to editing the text and starts
            // no drag.
            if (e.ClickCount == 2 && tbItemText.Visibility == Visibility.Visible)
            {
                tbItemText.Focus();
                tbItemText.SelectAll();
                return;
            }
            // Focus returns keyboard focus to the window, so key presses are not left in the text
            // box.
            Focus();
            FrameworkElement src = e.OriginalSource as FrameworkElement;
            // A press on an element tagged "resize" starts resizing; any other part of the cell
            // starts moving.
            itemResizing = src != null && src.Tag as string == "resize";
            itemCell = cell;
            itemDragged = false;
            // The start point and rectangle stay fixed during the gesture. MouseMove always
            // computes from them, so errors do not build up across events.
            itemStart = e.GetPosition(spreadCanvas);
            itemStartRect = new Rect(d.X, d.Y, d.W, d.H);
            // Capture keeps move and up events coming to this cell even when the pointer leaves
            // it.
            cell.CaptureMouse();
        }

        private void Item_MouseMove(object sender, MouseEventArgs e)
        {
            // Ignores moves unless a gesture is active and the event comes from the cell that
            // started it.
            if (itemCell == null || !ReferenceEquals(sender, itemCell)) return;
            DecorItem d = (DecorItem)itemCell.Tag;
            Point p = e.GetPosition(spreadCanvas);
            // dx and dy are in mm. A total movement above 0.2 mm counts as a drag, and only then
            // does MouseUp commit.
            double dx = (p.X - itemStart.X) / Units.MmToPx, dy = (p.Y - itemStart.Y) / Units.MmToPx;
            if (Math.Abs(dx) + Math.Abs(dy) > 0.2) itemDragged = true;
            double px = Units.MmToPx;
            if (itemResizing)
            {
                // Width stays at least 5 mm and height at least 3 mm. With Shift, the height is
                // derived from the width to keep the starting aspect: starting at 40×20, a new
                // width of 60 gives a height of 30.
                d.W = Math.Max(5, itemStartRect.Width + dx);
                d.H = Math.Max(3, itemStartRect.Height + dy);
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) d.H = d.W * itemStartRect.Height / itemStartRect.Width;
                // Only the cell and its first child are resized live; nothing else is rebuilt
                // during the drag.
                itemCell.Width = d.W * px;
                itemCell.Height = d.H * px;
                FrameworkElement inner = (FrameworkElement)itemCell.Children[0];
                inner.Width = itemCell.Width;
                inner.Height = itemCell.Height;
            }
            else
            {
                d.X = itemStartRect.X + dx;
                d.Y = itemStartRect.Y + dy;
                // Unless Alt is held, the centre snaps within 3 mm: to the first CentersFor value
                // close enough, and vertically to the page middle. A centre at 148 next to a
                // candidate at 150 moves the item so its centre is exactly 150.
                if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0)
                {
                    double cx = d.X + d.W / 2, cy = d.Y + d.H / 2;
                    foreach (double c in project.CentersFor(project.Spreads[currentSpread]))
                        if (Math.Abs(cx - c) < 3) { d.X = c - d.W / 2; break; }
                    if (Math.Abs(cy - project.PageHeightMm / 2) < 3) d.Y = project.PageHeightMm / 2 - d.H / 2;
                }
                // Adds the bleed back and scales to pixels, the inverse of the conversion used for
                // input.
                Canvas.SetLeft(itemCell, (project.BleedMm + d.X) * px);
                Canvas.SetTop(itemCell, (project.BleedMm + d.Y) * px);
            }
        }

        /// <summary>
        /// Ignores releases when no gesture is active.
        /// </summary>
        private void Item_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (itemCell == null) return;
            itemCell.ReleaseMouseCapture();
            // The mode is copied before it is reset. A press with no drag commits nothing. A
            // resize ends with ItemChanged, a move with Commit.
            bool resized = itemResizing;
            itemCell = null;
            itemResizing = false;
            if (!itemDragged) return;
            if (resized) ItemChanged(); else Commit();
        }

        // ---------- pannello della foto selezionata ----------

        private void UpdateFramePanel()
        {
            // Visibility and the problem link are refreshed even when no frame is selected.
            framePanel.Visibility = selectedFrame != null ? Visibility.Visible : Visibility.Collapsed;
            UpdateProblemLink();
            if (selectedFrame == null) return;
            PhotoFrame f = selectedFrame;
            // While the flag is set, control change handlers reach OnFrameControlsChanged and
            // return early. This stops half-loaded values from being written back to the frame.
            suppressFrameEvents = true;
            slExposure.Value = f.Exposure;
            slContrast.Value = f.Contrast;
            slTemperature.Value = f.Temperature;
            slSaturation.Value = f.Saturation;
            chkBW.IsChecked = f.BlackWhite;
            // The combo box index is the FrameShape value, so the item order must match the enum.
            cbShape.SelectedIndex = (int)f.Shape;
            slCorner.Value = f.CornerMm;
            slBorder.Value = f.BorderMm;
            tbBorderColor.Text = f.BorderColor;
            chkShadow.IsChecked = f.Shadow;
            UpdateFrameEffectControls(f);
            suppressFrameEvents = false;
        }

        private void SetStatus(string text)
        {
            statusText.Text = text;
        }

        private void OnFrameControlsChanged()
        {
            if (suppressFrameEvents || selectedFrame == null) return;
            // fullRender compares the controls with the frame's values before the lines below
            // overwrite them, so this comparison must come first.
            PhotoFrame f = selectedFrame;
            // forma, bordo, ombra ed effetti cambiano l'impaginazione: serve ridisegnare tutto
            bool fullRender = (int)f.Shape != Math.Max(0, cbShape.SelectedIndex)
                              || f.CornerMm != slCorner.Value
                              || f.BorderMm != slBorder.Value
                              || f.BorderColor != tbBorderColor.Text.Trim()
                              || f.Shadow != (chkShadow.IsChecked == true)
                              || FrameEffectsChanged(f);
            f.Exposure = slExposure.Value;
            f.Contrast = slContrast.Value;
            f.Temperature = slTemperature.Value;
            f.Saturation = slSaturation.Value;
            f.BlackWhite = chkBW.IsChecked == true;
            // Math.Max maps SelectedIndex -1 (nothing chosen) to the first shape.
            f.Shape = (FrameShape)Math.Max(0, cbShape.SelectedIndex);
            f.CornerMm = slCorner.Value;
            f.BorderMm = slBorder.Value;
            f.BorderColor = tbBorderColor.Text.Trim();
            f.Shadow = chkShadow.IsChecked == true;
            ApplyFrameEffectControls(f);
            // A full render is needed for layout-changing edits. Otherwise only colour adjustments
            // changed: the cell tagged with this frame gets a new image source and is re-placed,
            // with no full redraw.
            if (fullRender)
            {
                RenderSpread();
            }
            else
            {
                Grid cell = frameElements.Cast<Grid>().FirstOrDefault(c => ReferenceEquals(c.Tag, f));
                Image img = cell != null ? FrameImage(cell) : null;
                if (img != null)
                {
                    img.Source = GetFrameImage(f);
                    SpreadRenderer.PlaceImage(img, f, cell.Width, cell.Height);
                }
            }
            CommitLater();
        }

        /// <summary>Ripristina le regolazioni della foto selezionata.</summary>
        private void ResetSelectedAdjustments()
        {
            if (selectedFrame == null) return;
            selectedFrame.ResetAdjustments();
            AfterContentChange();
        }

        /// <summary>
        /// style picks CopyStyleFrom, otherwise CopyAdjustmentsFrom. The copy goes to every frame
        /// on the current spread, including the selected one.
        /// </summary>
        private void CopySelectedToSpread(bool style)
        {
            if (selectedFrame == null || currentSpread < 0) return;
            foreach (PhotoFrame f in project.Spreads[currentSpread].Frames)
            {
                if (style) f.CopyStyleFrom(selectedFrame);
                else f.CopyAdjustmentsFrom(selectedFrame);
            }
            AfterContentChange();
        }

        /// <summary>
        /// Same neighbour swap as MoveItemZ, applied to the frame list.
        /// </summary>
        private void MoveSelectedZ(int dir)
        {
            if (selectedFrame == null || currentSpread < 0) return;
            List<PhotoFrame> list = project.Spreads[currentSpread].Frames;
            int i = list.IndexOf(selectedFrame), j = i + dir;
            if (j < 0 || j >= list.Count) return;
            list[i] = list[j];
            list[j] = selectedFrame;
            AfterContentChange();
        }

        private void SetBackground(string color)
        {
            if (currentSpread < 0) return;
            // The colour is checked by letting WPF parse it. On failure a status message is shown
            // and the background is left as it was; on success the string is stored as typed.
            try { ColorConverter.ConvertFromString(color); }
            catch (Exception) { SetStatus("Colore non valido: usa il formato #RRGGBB."); return; }
            project.Spreads[currentSpread].Background = color;
            AfterContentChange();
        }

        // ---------- miniature e gruppi ----------

        private void Thumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The sender's Tag holds the photo path. A double click adds the photo to the page,
            // and Ctrl toggles it in the selection.
            string path = (string)((FrameworkElement)sender).Tag;
            if (e.ClickCount == 2)
            {
                AddPhotoToCurrentSpread(path);
                return;
            }
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                if (!selectedPhotos.Remove(path)) selectedPhotos.Add(path);
                UpdateThumbSelection();
                return;
            }
            // A plain press on an unselected thumbnail makes it the only selection. A press on one
            // already selected keeps the multi-selection, so a drag can carry the whole set.
            if (!selectedPhotos.Contains(path))
            {
                selectedPhotos.Clear();
                selectedPhotos.Add(path);
                UpdateThumbSelection();
            }
            // Recorded so Thumb_MouseMove can tell when a drag starts.
            thumbDownPath = path;
            thumbDownPoint = e.GetPosition(this);
        }

        private void UpdateThumbSelection()
        {
            // Only Borders tagged with a path are updated. Unselected ones restore the brush and
            // opacity kept in their own resources under these keys.
            SolidColorBrush accent = Theme.Brush("Accent");
            foreach (object child in stripPanel.Children)
            {
                Border b = child as Border;
                if (b == null || !(b.Tag is string)) continue;
                bool sel = selectedPhotos.Contains((string)b.Tag);
                b.BorderBrush = sel ? accent : (Brush)b.Resources["normalBrush"];
                b.Opacity = sel ? 1.0 : (double)b.Resources["normalOpacity"];
            }
        }

        private void Thumb_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts once either axis reaches the system minimum distance. thumbDownPath is
            // cleared so each press starts at most one drag.
            if (e.LeftButton != MouseButtonState.Pressed || thumbDownPath == null) return;
            Vector d = e.GetPosition(this) - thumbDownPoint;
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            string path = thumbDownPath;
            thumbDownPath = null;
            // Only the pressed path travels with the drag; GroupHeader_Drop expands it to the
            // selection.
            DataObject data = new DataObject(PhotoFormat, path);
            DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy | DragDropEffects.Move);
        }

        /// <summary>
        /// Files from outside are imported. A frame dragged from the page removes its photo from
        /// the current spread, unless that frame is not on it.
        /// </summary>
        private void Strip_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                ImportFiles((string[])e.Data.GetData(DataFormats.FileDrop));
            }
            else if (e.Data.GetDataPresent(FrameFormat) && currentSpread >= 0)
            {
                PhotoFrame f = (PhotoFrame)e.Data.GetData(FrameFormat);
                Spread s = project.Spreads[currentSpread];
                if (!s.Frames.Contains(f)) return;
                RemovePhotoFromSpread(s, f);
                AfterContentChange();
            }
        }

        private void GroupHeader_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // The header's Tag is the group index. For file drops, activeGroup is set before
            // ImportFiles is called.
            int index = (int)((FrameworkElement)sender).Tag;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                activeGroup = index;
                ImportFiles((string[])e.Data.GetData(DataFormats.FileDrop));
                return;
            }
            if (!e.Data.GetDataPresent(PhotoFormat)) return;
            string path = (string)e.Data.GetData(PhotoFormat);
            // If the dragged photo is part of the selection, the whole selection moves; otherwise
            // only that photo.
            List<string> paths = selectedPhotos.Contains(path)
                ? selectedPhotos.ToList() : new List<string> { path };
            MovePhotosToGroup(paths, index);
        }

        /// <summary>
        /// Iterates project.Photos filtered by paths, so project order is kept and unknown paths
        /// are ignored. Each photo is removed from every group before being added to the target, so
        /// it ends up in exactly that one group.
        /// </summary>
        private void MovePhotosToGroup(List<string> paths, int index)
        {
            PhotoGroup target = project.Groups[index];
            foreach (string path in project.Photos.Where(paths.Contains))
            {
                foreach (PhotoGroup g in project.Groups) g.Photos.Remove(path);
                target.Photos.Add(path);
            }
            activeGroup = index;
            AfterContentChange();
        }

        private void NewGroup()
        {
            // The default name is "Gruppo" plus the next number. A blank or cancelled answer adds
            // nothing. If photos are selected, they move into the new group.
            string name = InputBox.Show(this, "Nome del nuovo gruppo:",
                "Gruppo " + (project.Groups.Count + 1));
            if (string.IsNullOrWhiteSpace(name)) return;
            project.Groups.Add(new PhotoGroup { Name = name.Trim() });
            int newIndex = project.Groups.Count - 1;
            if (selectedPhotos.Count > 0)
            {
                MovePhotosToGroup(selectedPhotos.ToList(), newIndex);
            }
            else
            {
                activeGroup = newIndex;
                AfterContentChange();
            }
        }

        /// <summary>
        /// Suddivide le foto in gruppi in base all'ora di scatto: una pausa
        /// abbastanza lunga tra due scatti apre un nuovo gruppo.
        /// </summary>
        private void GroupByTime()
        {
            // Comma or dot is accepted as the decimal sign, so "7,5" reads as 7.5. Unparsable,
            // zero or negative input cancels.
            if (project.Photos.Count == 0) return;
            string minutes = InputBox.Show(this,
                "Nuovo gruppo quando tra due scatti passano almeno (minuti):", "30");
            double gapMinutes;
            if (minutes == null || !double.TryParse(minutes.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out gapMinutes) || gapMinutes <= 0) return;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // DateTaken is read once per photo. OrderBy is stable, so equal times keep their
                // previous order, and the project's photo list is rebuilt in that order.
                var stamped = project.Photos
                    .Select(p => new { Path = p, Time = ImageLoader.DateTaken(p) })
                    .OrderBy(x => x.Time).ToList();
                // Le foto seguono l'ordine cronologico.
                project.Photos = stamped.Select(x => x.Path).ToList();
                // Existing groups and their names are discarded and rebuilt from scratch.
                project.Groups.Clear();
                PhotoGroup g = null;
                DateTime last = DateTime.MinValue;
                foreach (var x in stamped)
                {
                    // The gap is measured between consecutive shots, not from the group's start.
                    // With 30 minutes and shots at 10:00, 10:20, 10:45 and 11:20, the gaps are 20,
                    // 25 and 35, giving "Momento 1 · 10:00" with three photos and "Momento 2 ·
                    // 11:20" with one.
                    if (g == null || (x.Time - last).TotalMinutes >= gapMinutes)
                    {
                        g = new PhotoGroup
                        {
                            Name = string.Format("Momento {0} · {1:HH:mm}", project.Groups.Count + 1, x.Time)
                        };
                        project.Groups.Add(g);
                    }
                    g.Photos.Add(x.Path);
                    last = x.Time;
                }
                activeGroup = 0;
                AfterContentChange();
                SetStatus("Create " + project.Groups.Count + " gruppi in base all'ora di scatto"
                          + " (rinominali con doppio clic).");
            }
            finally { Mouse.OverrideCursor = null; }
        }

        private void RenameGroup()
        {
            // activeGroup must be a valid index into Groups.
            PhotoGroup g = project.Groups[activeGroup];
            string name = InputBox.Show(this, "Nuovo nome del gruppo:", g.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            g.Name = name.Trim();
            AfterContentChange();
        }

        private void DeleteGroup()
        {
            // At least one group must remain. Photos go to the previous group, or to the second
            // group when the first is deleted. Deleting index 3 merges into 2, which becomes
            // active. Deleting index 0 merges into 1, which becomes index 0 after the removal, and
            // activeGroup stays 0.
            if (project.Groups.Count <= 1) { SetStatus("Deve restare almeno un gruppo."); return; }
            PhotoGroup g = project.Groups[activeGroup];
            PhotoGroup target = project.Groups[activeGroup == 0 ? 1 : activeGroup - 1];
            target.Photos.AddRange(g.Photos);
            project.Groups.RemoveAt(activeGroup);
            activeGroup = Math.Max(0, activeGroup - 1);
            AfterContentChange();
        }

        // ---------- foto sulla pagina: ritaglio, spostamento, zoom ----------

        private PhotoFrame FrameOf(object sender)
        {
            return (PhotoFrame)((FrameworkElement)sender).Tag;
        }

        /// <summary>
        /// An empty frame is only selected. With Shift, a photo frame starts a drag-and-drop of the
        /// frame itself, which other frames and the strip accept. Otherwise a pan starts.
        /// </summary>
        private void Frame_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Focus();
            Grid cell = (Grid)sender;
            PhotoFrame f = FrameOf(sender);
            SelectFrame(f);
            if (string.IsNullOrEmpty(f.PhotoPath)) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                DragDrop.DoDragDrop(cell, new DataObject(FrameFormat, f), DragDropEffects.Move);
                return;
            }
            panFrame = f;
            panCell = cell;
            panStart = e.GetPosition(spreadCanvas);
            panStartX = f.PanX;
            panStartY = f.PanY;
            cell.CaptureMouse();
        }

        private void Frame_MouseMove(object sender, MouseEventArgs e)
        {
            if (panFrame == null || !ReferenceEquals(sender, panCell)) return;
            Image img = FrameImage(panCell);
            if (img == null) return;
            Point p = e.GetPosition(spreadCanvas);
            // Pan runs from -1 to 1, and range is half the image's overflow in pixels. With an
            // image 600 px wide in a 400 px cell, range is 100, so a 50 px drag adds 0.5. Axes
            // with 0.5 px of overflow or less are left unchanged.
            double rangeX = (img.Width - panCell.Width) / 2;
            double rangeY = (img.Height - panCell.Height) / 2;
            if (rangeX > 0.5) panFrame.PanX = Clamp(panStartX + (p.X - panStart.X) / rangeX, -1, 1);
            if (rangeY > 0.5) panFrame.PanY = Clamp(panStartY + (p.Y - panStart.Y) / rangeY, -1, 1);
            SpreadRenderer.PlaceImage(img, panFrame, panCell.Width, panCell.Height);
        }

        private void Frame_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (panCell == null) return;
            panCell.ReleaseMouseCapture();
            // Commits only if the pan actually changed, so a plain click commits nothing.
            bool moved = panFrame.PanX != panStartX || panFrame.PanY != panStartY;
            panFrame = null;
            panCell = null;
            if (moved) Commit();
        }

        private void Frame_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Grid cell = (Grid)sender;
            PhotoFrame f = FrameOf(sender);
            Image img = FrameImage(cell);
            if (img == null) return;
            e.Handled = true;
            // Each wheel notch multiplies or divides the zoom by 1.1, clamped to 1..6. 5.8 × 1.1 =
            // 6.38 becomes 6.
            f.Zoom = Clamp(f.Zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 1, 6);
            SpreadRenderer.PlaceImage(img, f, cell.Width, cell.Height);
            CommitLater();
        }

        /// <summary>
        /// Looks in the first Canvas child of the cell and returns that Canvas's first child when
        /// it is an Image; otherwise null.
        /// </summary>
        private static Image FrameImage(Grid cell)
        {
            foreach (object child in cell.Children)
            {
                Canvas c = child as Canvas;
                if (c != null) return c.Children.Count > 0 ? c.Children[0] as Image : null;
            }
            return null;
        }

        /// <summary>
        /// A strip photo replaces the frame's photo and resets its crop. A frame dropped on another
        /// frame swaps their photos and resets both crops. A frame dropped on itself, or any other
        /// data, is not handled.
        /// </summary>
        private void Frame_Drop(object sender, DragEventArgs e)
        {
            PhotoFrame f = FrameOf(sender);
            if (e.Data.GetDataPresent(PhotoFormat))
            {
                f.PhotoPath = (string)e.Data.GetData(PhotoFormat);
                f.ResetCrop();
            }
            else if (e.Data.GetDataPresent(FrameFormat))
            {
                PhotoFrame from = (PhotoFrame)e.Data.GetData(FrameFormat);
                if (ReferenceEquals(from, f)) return;
                string t = from.PhotoPath;
                from.PhotoPath = f.PhotoPath;
                f.PhotoPath = t;
                from.ResetCrop();
                f.ResetCrop();
            }
            else return;
            e.Handled = true;
            selectedFrame = f;
            AfterContentChange();
        }

        private void Canvas_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(PhotoFormat) || currentSpread < 0) return;
            string path = (string)e.Data.GetData(PhotoFormat);
            Point p = e.GetPosition(spreadCanvas);
            double mmX = p.X / Units.MmToPx - project.BleedMm;
            double mmY = p.Y / Units.MmToPx - project.BleedMm;
            // The new frame fits inside a box of 1/2.5 of the page, keeping the photo's aspect,
            // and is centred on the drop point. On a 300×200 mm page the box is 120×80: aspect 1.5
            // gives 120×80, and aspect 0.75 gives 60×80.
            double w = project.PageWidthMm / 2.5, h = project.PageHeightMm / 2.5;
            double aspect = ImageLoader.Aspect(path);
            if (aspect >= 1) h = w / aspect; else w = h * aspect;
            Spread s = project.Spreads[currentSpread];
            e.Handled = true;
            // Adaptive pages are re-laid out by PageDesigner with the new photo added, unless Ctrl
            // is held; in that case a free frame is placed.
            if (IsAdaptive(s) && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                List<string> all = s.PhotoPaths();
                all.Add(path);
                PageDesigner.ApplyBest(project, s, all, null);
                selectedFrame = null;
                AfterContentChange();
                return;
            }
            PhotoFrame f = new PhotoFrame
            {
                X = mmX - w / 2,
                Y = mmY - h / 2,
                W = w,
                H = h,
                PhotoPath = path
            };
            s.Frames.Add(f);
            // Clearing LayoutKey on a page that has frames makes IsAdaptive false for it from then
            // on.
            s.LayoutKey = null;
            selectedFrame = f;
            AfterContentChange();
        }

        /// <summary>Pagina da comporre con il progettista.</summary>
        private bool IsAdaptive(Spread s)
        {
            // A page is adaptive when the project setting is on, it is not the cover, and it
            // either has a LayoutKey or has no frames at all.
            return project.AdaptiveLayouts && !s.IsCover && (s.LayoutKey != null || s.Frames.Count == 0);
        }

        /// <summary>
        /// On adaptive pages the layout is rebuilt without the photo; List.Remove drops only the
        /// first match of the path. Otherwise the frame stays on the page, empty.
        /// </summary>
        private void RemovePhotoFromSpread(Spread s, PhotoFrame f)
        {
            if (IsAdaptive(s))
            {
                List<string> rest = s.PhotoPaths();
                rest.Remove(f.PhotoPath);
                PageDesigner.ApplyBest(project, s, rest, null);
            }
            else
            {
                f.PhotoPath = null;
            }
            selectedFrame = null;
        }

        private void AddSpread(bool before)
        {
            // The new spread copies the current spread's background unless the current spread is
            // the cover.
            Spread s = new Spread();
            if (currentSpread >= 0 && !project.Spreads[currentSpread].IsCover)
            {
                s.Background = project.Spreads[currentSpread].Background;
            }
            // Before inserts at the current index and after inserts at the next one. Index 0 is
            // kept for the cover when there is one. With currentSpread -1 and after, i becomes 0,
            // or 1 when there is a cover.
            int i = before ? Math.Max(0, currentSpread) : currentSpread + 1;
            if (project.Cover != null && i == 0) i = 1;
            project.Spreads.Insert(i, s);
            currentSpread = i;
            ClearSelection();
            AfterContentChange();
            SetStatus("Aggiunte le " + project.LabelFor(i).Replace("Pag.", "pagine")
                      + ": trascina qui le foto o fai doppio clic su una miniatura.");
        }
    }
}
