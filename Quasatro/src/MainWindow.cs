/*
 * Builds and synchronises the side-panel controls for per-photo effects (opacity, feathered edges,
 * toning) and for a full-page background photo, launches layered PSD and contact-sheet exports as
 * background jobs, copies the album to another page format, and declares the window state the rest
 * of the class shares. Controls are filled from the model by the Update methods and written back
 * by the Apply and On…Changed methods. The suppress flags keep a refresh done in code from being
 * taken as a user edit. Edits to the open spread re-render it, then hand off to CommitLater. The
 * constructor wires the timers, builds the interface and only then resets history and refreshes
 * from a fresh project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Quasatro
{
    public partial class MainWindow : Window
    {
        private const string PhotoFormat = "Quasatro.Photo";
        private const string FrameFormat = "Quasatro.Frame";
        /// <summary>
        /// Filter for the save dialog in CopyToOtherFormat, so the copy is saved with the
        /// .albumproj extension.
        /// </summary>
        private const string ProjectFilter = "Progetto album (*.albumproj)|*.albumproj";
        private const int MaxPreviews = 60;
        private const string PageFormat = "Quasatro.Page";
        private const string ChevronRight = "\uE76C";

        // Sfondo foto (pagina intera) in pannello
        private Slider slFrameOpacity, slFeather, slToneAmount;
        private Slider slBgOpacity;
        private ComboBox cbTone;
        private CheckBox chkBgBW;
        private StackPanel bgPhotoPanel;
        private TextBlock bgPhotoLabel;
        /// <summary>
        /// Raised by UpdateBackgroundPhotoControls while it sets slider and checkbox values, so
        /// OnBackgroundPhotoControlsChanged ignores those changes instead of writing them back into
        /// the spread.
        /// </summary>
        private bool suppressBgEvents;
        private bool rawCodecWarningShown;

        /// <summary>Effetti della singola foto nella scheda «Pagina e foto».</summary>
        private void BuildFrameEffectControls(Panel framePanel)
        {
            framePanel.Children.Add(Label("Effetti", false));
            // The minimum of 0.05 keeps a frame from being made completely invisible with this
            // slider.
            slFrameOpacity = AddSlider(framePanel, "Opacità", 0.05, 1);
            slFrameOpacity.MouseDoubleClick += (s, e) =>
            {
                slFrameOpacity.Value = 1; // doppio clic = torna opaca
            };
            // Feather width in millimetres, from 0 (hard edge) to 30.
            slFeather = AddSlider(framePanel, "Bordi sfumati (mm)", 0, 30);
            slFeather.ToolTip = "La foto sfuma nello sfondo: con 10-20 mm si ottiene l'effetto «fusione» tipico degli album di matrimonio";

            cbTone = new ComboBox { Margin = new Thickness(0, 6, 0, 0), ToolTip = "Viraggio: colora la foto con un tono (seppia, selenio…)" };
            // The combo is filled in the same order as Tones, so a combo index is also an index
            // into Tones; ApplyFrameEffectControls treats index 0 as no toning.
            foreach (var t in Tones) cbTone.Items.Add(t.Item1);
            cbTone.SelectedIndex = 0;
            cbTone.SelectionChanged += (s, e) =>
            {
                // Scegliere un viraggio con stimolo a zero lo rende subito visibile
                if (!suppressFrameEvents && cbTone.SelectedIndex > 0 && slToneAmount.Value <= 0)
                    slToneAmount.Value = 0.8;
                else OnFrameControlsChanged();
            };
            framePanel.Children.Add(cbTone);
            slToneAmount = AddSlider(framePanel, "Intensità viraggio", 0, 1);
        }

        private void UpdateFrameEffectControls(PhotoFrame f)
        {
            slFrameOpacity.Value = f.Opacity;
            slFeather.Value = f.FeatherMm;
            // Case-insensitive lookup of the frame's colour among the combo tones; -1 when the
            // colour is not one of them.
            int tone = Array.FindIndex(Tones, t =>
                t.Item2 != null && string.Equals(t.Item2, f.ToneColor, StringComparison.OrdinalIgnoreCase));
            // A frame that has a tone whose colour is not in the list shows index 1. Example:
            // ToneColor "#112233" gives tone -1, Math.Max(1, -1) selects 1, and
            // ApplyFrameEffectControls then recognises that case and keeps the custom colour.
            cbTone.SelectedIndex = Adjustments.HasTone(f) ? Math.Max(1, tone) : 0;
            slToneAmount.Value = f.ToneAmount;
        }

        /// <summary>
        /// Tells whether the opacity or feather sliders differ from the frame, with a 0.000001
        /// tolerance for slider rounding. Tone and tone amount are not compared, so a change to
        /// those alone returns false.
        /// </summary>
        private bool FrameEffectsChanged(PhotoFrame f)
        {
            return Math.Abs(f.Opacity - slFrameOpacity.Value) > 0.000001 ||
                   Math.Abs(f.FeatherMm - slFeather.Value) > 0.000001;
        }

        private void ApplyFrameEffectControls(PhotoFrame f)
        {
            f.Opacity = slFrameOpacity.Value;
            f.FeatherMm = slFeather.Value;
            // With no selection SelectedIndex is -1; Math.Max turns it into 0, which clears the
            // tone.
            int tone = Math.Max(0, cbTone.SelectedIndex);
            if (tone == 0)
            {
                // Clearing both colour and amount leaves the frame with no toning at all.
                f.ToneColor = null;
                f.ToneAmount = 0;
            }
            else
            {
                // Mantieni un colore esistente che non è tra i toni della tendina
                bool same = cbTone.SelectedIndex == 1 && f.ToneColor != null &&
                            Array.FindIndex(Tones, t => t.Item2 == f.ToneColor) < 0;
                // Example: a frame with a custom colour opened in the panel shows index 1; if the
                // user leaves it there, same is true and the custom colour survives instead of
                // being replaced by Tones[1]. This lookup uses exact string equality, unlike the
                // case-insensitive one in UpdateFrameEffectControls.
                if (!same) f.ToneColor = Tones[tone].Item2;
                f.ToneAmount = slToneAmount.Value;
            }
        }

        /// <summary>
        /// Builds the background photo section: file label, choose/remove buttons, opacity slider
        /// and black-and-white switch, all kept in bgPhotoPanel so UpdateBackgroundPhotoControls
        /// can check that it exists.
        /// </summary>
        private void BuildBackgroundPhotoControls(Panel panel)
        {
            bgPhotoPanel = new StackPanel();
            bgPhotoPanel.Children.Add(Label("Foto di sfondo", false));
            bgPhotoLabel = new TextBlock { Foreground = Theme.Brush("TextSubtle"), FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis };
            bgPhotoPanel.Children.Add(bgPhotoLabel);
            var row = new WrapPanel();
            AddButton(row, "Usa foto selezionata", (s, e) => SetBackgroundPhoto(),
                "La foto selezionata (cornice o miniatura) riempie tutta la pagina, sotto le altre foto, in trasparenza");
            AddButton(row, "Togli", (s, e) => ClearBackgroundPhoto(), null);
            bgPhotoPanel.Children.Add(row);

            var lbl = Label("Opacità sfondo", false);
            bgPhotoPanel.Children.Add(lbl);
            // Range 0.05–1 with 0.35 as the starting value, the same default SetBackgroundPhoto
            // restores.
            slBgOpacity = new Slider { Minimum = 0.05, Maximum = 1, SmallChange = 0.01, LargeChange = 0.1, Value = 0.35 };
            slBgOpacity.ValueChanged += (s, e) =>
            {
                // The label is refreshed even while suppressBgEvents is set. InvariantCulture
                // keeps a dot as the decimal sign, and 0.## drops trailing zeros: 0.35 shows as
                // 0.35, 0.50 as 0.5, 1 as 1.
                lbl.Text = string.Format(CultureInfo.InvariantCulture, "Opacità sfondo: {0:0.##}", slBgOpacity.Value);
                OnBackgroundPhotoControlsChanged();
            };
            bgPhotoPanel.Children.Add(slBgOpacity);

            chkBgBW = new CheckBox { Content = "Sfondo in bianco e nero", Margin = new Thickness(0, 4, 0, 0) };
            // Click is used because, unlike Checked/Unchecked, WPF does not raise it when
            // IsChecked is set in code, as UpdateBackgroundPhotoControls does.
            chkBgBW.Click += (s, e) => OnBackgroundPhotoControlsChanged();
            bgPhotoPanel.Children.Add(chkBgBW);
            panel.Children.Add(bgPhotoPanel);
        }

        private void UpdateBackgroundPhotoControls(Spread s)
        {
            // Nothing to update if the background section has not been built yet.
            if (bgPhotoPanel == null) return;
            suppressBgEvents = true;
            bool has = !string.IsNullOrEmpty(s.BackgroundPhoto);
            bgPhotoLabel.Text = has ? Path.GetFileName(s.BackgroundPhoto) : "Nessuna";
            slBgOpacity.Value = s.BackgroundOpacity;
            chkBgBW.IsChecked = s.BackgroundBlackWhite;
            // Opacity and black-and-white stay disabled while the spread has no background photo.
            slBgOpacity.IsEnabled = has;
            chkBgBW.IsEnabled = has;
            suppressBgEvents = false;
        }

        private void OnBackgroundPhotoControlsChanged()
        {
            // currentSpread is -1 when no spread is open.
            if (suppressBgEvents || currentSpread < 0) return;
            Spread s = project.Spreads[currentSpread];
            // Without a background photo the settings are not stored, so a spread never keeps
            // opacity or black-and-white values for a photo it does not have.
            if (string.IsNullOrEmpty(s.BackgroundPhoto)) return;
            s.BackgroundOpacity = slBgOpacity.Value;
            s.BackgroundBlackWhite = chkBgBW.IsChecked == true;
            // Re-render first so the change is visible immediately; CommitLater follows.
            RenderSpread();
            CommitLater();
        }

        /// <summary>Usa la foto selezionata (cornice o miniatura) come sfondo della pagina.</summary>
        private void SetBackgroundPhoto()
        {
            if (currentSpread < 0)
            {
                SetStatus("Apri prima una pagina.");
                return;
            }
            // The selected frame's photo wins; otherwise the first selected thumbnail is used.
            // With several thumbnails selected, which one FirstOrDefault returns depends on
            // HashSet enumeration order.
            string path = selectedFrame != null && !string.IsNullOrEmpty(selectedFrame.PhotoPath)
                ? selectedFrame.PhotoPath
                : selectedPhotos.FirstOrDefault();
            if (path == null)
            {
                SetStatus("Seleziona una foto nella pagina o nella striscia in basso, poi premi «Usa foto selezionata».");
                return;
            }
            Spread s = project.Spreads[currentSpread];
            s.BackgroundPhoto = path;
            // A stored opacity of zero or less would make the new background invisible, so it
            // falls back to 0.35.
            if (s.BackgroundOpacity <= 0) s.BackgroundOpacity = 0.35;
            AfterContentChange();
            SetStatus("Foto di sfondo impostata: regola l'opacità nella scheda «Pagina e foto».");
        }

        private void ClearBackgroundPhoto()
        {
            if (currentSpread < 0) return;
            Spread s = project.Spreads[currentSpread];
            // Removing a background that is not set is a no-op and does not trigger
            // AfterContentChange.
            if (string.IsNullOrEmpty(s.BackgroundPhoto)) return;
            s.BackgroundPhoto = null;
            AfterContentChange();
        }

        private void ExportPsd(bool all)
        {
            // Nothing to export when the album is empty, or when a single page is wanted and none
            // is open.
            if (project.Spreads.Count == 0 || (!all && currentSpread < 0)) return;
            // Under the watermark mode PSD export is refused; after the license dialog the title
            // is refreshed, since the license may have changed there.
            if (LicenseManager.Watermark)
            {
                MessageBox.Show(this,
                    "L'esportazione in PSD a livelli è disponibile con la licenza.\n" +
                    "In prova puoi esportare in PDF, JPEG e TIFF con la filigrana.",
                    "Quasatro", MessageBoxButton.OK, MessageBoxImage.Information);
                LicenseDialogs.ShowLicense(this);
                UpdateTitle();
                return;
            }
            // Zero-based spread indexes: all of them, or just the open one.
            List<int> indexes = all
                ? Enumerable.Range(0, project.Spreads.Count).ToList()
                : new List<int> { currentSpread };
            if (!ConfirmExportQuality(indexes)) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Photoshop a livelli (*.psd)|*.psd",
                Title = all ? "Esporta l'album in PSD a livelli (un file per pagina)" : "Esporta la pagina in PSD a livelli",
                FileName = all ? SafeFileName(project.Name) : string.Format("{0}_spread{1:00}", SafeFileName(project.Name), currentSpread + 1)
            };
            if (dialog.ShowDialog(this) != true) return;
            string path = dialog.FileName;
            // indexes and path are captured by the delegate, which receives the project and a
            // progress callback from StartBackgroundJob. The completion message reports one file
            // per index.
            StartBackgroundJob("Export PSD",
                delegate(AlbumProject p, Action<int, int> progress)
                {
                    PsdExporter.ExportSpreads(p, indexes, path, progress);
                },
                string.Format("PSD a livelli creati a {0} dpi ({1} file) in {2}", Exporters.PrintDpi,
                    indexes.Count, Path.GetDirectoryName(path)));
        }

        private void ExportContactSheet()
        {
            // An empty album has no pages to put in the index.
            if (project.Spreads.Count == 0) return;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf|JPEG (*.jpg)|*.jpg",
                Title = "Indice dell'album (miniature numerate di tutte le pagine)",
                FileName = "indice_" + SafeFileName(project.Name)
            };
            if (dialog.ShowDialog(this) != true) return;
            string path = dialog.FileName;
            StartBackgroundJob("Indice",
                delegate(AlbumProject p, Action<int, int> progress)
                {
                    ContactSheet.Export(p, path, progress);
                },
                "Indice dell'album creato: " + path);
        }

        /// <summary>Genera una copia dell'album in un altro formato: nuovo file, originale intatto.</summary>
        private void CopyToOtherFormat()
        {
            if (project.Spreads.Count == 0)
            {
                SetStatus("L'album è vuoto: non c'è niente da copiare.");
                return;
            }
            // A null preset means the dialog was cancelled.
            FormatPreset target = FormatCopyDialog.Show(this, project);
            if (target == null) return;
            // The copy is built before the save dialog; if saving is cancelled or fails it is
            // discarded, and the open project is never modified.
            AlbumProject copy = FormatCopier.Copy(project, target.PageWidthMm, target.PageHeightMm,
                target.BleedMm, target.SpineMm);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = ProjectFilter,
                Title = "Salva la copia in un nuovo file (l'album attuale non cambia)",
                FileName = SafeFileName(copy.Name) + ".albumproj"
            };
            // With a saved project the dialog starts in its folder; otherwise the dialog's default
            // folder is used.
            if (projectPath != null) dialog.InitialDirectory = Path.GetDirectoryName(projectPath);
            if (dialog.ShowDialog(this) != true) return;
            try { copy.Save(dialog.FileName); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Impossibile salvare la copia:\n" + ex.Message, "Errore",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            SetStatus("Copia salvata: " + dialog.FileName);
            // ConfirmDiscard is asked only after the user chooses Yes, and the copy is opened only
            // if both agree.
            if (MessageBox.Show(this, "Copia «" + copy.Name + "» salvata.\nVuoi aprirla adesso?",
                    "Copia in altro formato", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes &&
                ConfirmDiscard())
                OpenProjectPath(dialog.FileName);
        }

        private AlbumProject project = new AlbumProject();
        private string projectPath;
        private bool dirty;
        /// <summary>
        /// -1 means no spread is open; many handlers return early on it before indexing
        /// project.Spreads.
        /// </summary>
        private int currentSpread = -1;
        private int activeGroup;
        private PhotoFrame selectedFrame;
        /// <summary>
        /// Paths of the thumbnails selected in the strip; the set keeps each path once.
        /// </summary>
        private readonly HashSet<string> selectedPhotos = new HashSet<string>();

        // Undo / redo: istantanee dell'intero progetto
        private readonly List<string> history = new List<string>();
        /// <summary>
        /// -1 means the history list holds no snapshot yet.
        /// </summary>
        private int historyIndex = -1;
        private readonly DispatcherTimer commitTimer;
        private readonly DispatcherTimer autosaveTimer;
        private bool exporting;

        // Cache immagini
        private readonly Dictionary<string, BitmapSource> thumbs = new Dictionary<string, BitmapSource>();
        private readonly Dictionary<string, BitmapSource> previews = new Dictionary<string, BitmapSource>();
        private readonly Dictionary<string, BitmapSource> adjusted = new Dictionary<string, BitmapSource>(); // anteprime con regolazioni baked
        private readonly HashSet<string> loading = new HashSet<string>();

        // Striscia
        private ListBox spreadList;
        private bool suppressListEvents;
        private StackPanel stripPanel;

        // Foglio
        private Viewbox viewbox;
        private Canvas spreadCanvas;
        private List<FrameworkElement> frameElements = new List<FrameworkElement>();

        private TextBlock statusText;
        private TextBlock layoutLabel;

        // Pannello formato / pagina
        private ComboBox cbPreset, cbShape;
        private TextBox tbName, tbPageW, tbPageH, tbBleed, tbMargin, tbGap, tbSafe, tbPerSpread, tbBackground, tbBorderColor, tbSpine, tbEmail;
        private ComboBox cbDesigns;
        private CheckBox chkAdaptive;

        // Pannello foto
        private Slider slExposure, slContrast, slTemperature, slSaturation, slCorner, slBorder;
        private CheckBox chkBW, chkShadow;
        private StackPanel framePanel;
        private bool suppressFrameEvents;

        // Panoramica / zoom pagina
        private PhotoFrame panFrame;
        private Grid panCell;
        private Point panStart;
        private double panStartX, panStartY;

        // Trascinamento in corso sulla miniatura
        private Point thumbDownPoint;
        private string thumbDownPath;

        // Inserimento guidato
        private TextBlock pagesCount;
        private FrameworkElement emptyState;
        private TabControl sideTabs;
        private DispatcherTimer pagesRefreshTimer;

        // Elementi aggiuntivi
        private DecorItem selectedItem;
        private Grid itemCell;
        private bool itemResizing, itemDragged;
        private Point itemStart;
        private Rect itemStartRect; // posizione al mousedown
        private StackPanel itemPanel, textOnlyPanel, strokePanel;
        private TextBox tbItemText;
        private ComboBox cbFont;
        private Slider slFontSize, slSpacing, slRotation, slOpacity, slStroke;
        private CheckBox chkItemBold, chkItemItalic, chkItemUpper, chkItemShadow;
        private WrapPanel itemColorRow, labelColorRow;
        private bool suppressItemEvents;
        // Stile Instagram per gli elementi testo
        private ComboBox cbIgStyle;
        private CheckBox chkItemGlow;
        public static bool SkipStartupRecovery;

        // Controlli / navigazione
        private Button problemLink;
        private int stripFilter;
        private double thumbSize = 118;
        private readonly List<Button> filterButtons = new List<Button>();
        private ScrollViewer stripScroller;
        private DispatcherTimer thumbSizeTimer;
        private double zoom = 1;
        private ScrollViewer zoomScroller;
        private Point pageDragStart;
        private int pageDragIndex = -1;
        private bool albumTabForced;

        public MainWindow()
        {
            Width = 1500;
            Height = 950;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Theme.EnsureApplied();
            // Recovery is offered at ApplicationIdle priority, so it runs after loading and layout
            // have been processed rather than during Loaded.
            Loaded += delegate { Dispatcher.BeginInvoke(new Action(OfferUnsavedRecovery), DispatcherPriority.ApplicationIdle); };
            Loaded += delegate { StartLicenseCheck(); };
            MinWidth = 1100;
            MinHeight = 700;
            Background = Theme.Brush("Bg1");
            Foreground = Theme.Brush("Text");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            FontSize = 13;
            Icon = Theme.LogoImage(true);
            Theme.DarkTitleBar(this);

            // One-shot delay: the Tick stops the timer before committing, so each start yields
            // exactly one Commit 500 ms later.
            commitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            commitTimer.Tick += delegate
            {
                commitTimer.Stop();
                Commit();
            };

            // Autosave runs every two minutes from construction for the whole life of the window.
            autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            autosaveTimer.Tick += delegate { Autosave(); };
            autosaveTimer.Start();

            BuildUi();
            KeyDown += OnKeyDown;
            Closing += OnClosing;

            // EnsureGroups runs before ResetHistory, so the starting undo snapshot reflects the
            // project after that call; the panel and views are filled only after BuildUi has run.
            project.EnsureGroups();
            ResetHistory();
            LoadSettingsIntoPanel();
            RefreshAll();
        }
    }
}
