using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;

namespace Quasatro
{
    /// <summary>Tema scuro dell'interfaccia: colori per nome, stili di base dei controlli, icona e barra del titolo.</summary>
    public static class Theme
    {
        private static readonly Dictionary<string, Color> colors = new Dictionary<string, Color>
        {
            { "Bg0", Rgb(0x141517) },        // il più scuro: barra dei menu, vista pagina, stato
            { "Bg1", Rgb(0x1B1C1F) },        // finestra e pannelli
            { "Bg2", Rgb(0x232428) },        // campi e miniature
            { "Bg3", Rgb(0x2D2F34) },        // pulsanti
            { "Text", Rgb(0xE8E6E1) },
            { "TextMuted", Rgb(0xA9A69F) },
            { "TextSubtle", Rgb(0x85827B) },
            { "Accent", Rgb(0xC9A46A) },     // oro caldo
            { "OnAccent", Rgb(0x1A1A1A) },   // testo scuro sull'oro e sui menu chiari di sistema
            { "Line", Rgb(0x3A3C42) },
            { "Danger", Rgb(0xD9534F) }
        };
        private static bool applied;

        private static Color Rgb(int rgb)
        {
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        /// <summary>Pennello (congelato) del colore del tema con quel nome.</summary>
        public static SolidColorBrush Brush(string name)
        {
            return Alpha(name, colors[name].A);
        }

        /// <summary>Il colore del tema con la trasparenza indicata (0 = invisibile, 255 = pieno).</summary>
        public static SolidColorBrush Alpha(string name, byte alpha)
        {
            Color c = colors[name];
            c.A = alpha;
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>Mette una sola volta pennelli e stili del tema tra le risorse dell'applicazione.</summary>
        public static void EnsureApplied()
        {
            if (applied || Application.Current == null) return;
            applied = true;
            ResourceDictionary res = Application.Current.Resources;
            foreach (string name in colors.Keys) res[name] = Brush(name);
            SolidColorBrush text = Brush("Text"), dark = Brush("OnAccent"), line = Brush("Line");

            // Le finestre di dialogo semplici (new Window) prendono lo stesso fondo scuro
            Add(res, typeof(Window), Control.BackgroundProperty, Brush("Bg1"), Control.ForegroundProperty, text);
            Add(res, typeof(TextBox), Control.BackgroundProperty, Brush("Bg2"), Control.ForegroundProperty, text,
                Control.BorderBrushProperty, line, TextBoxBase.CaretBrushProperty, text,
                TextBoxBase.SelectionBrushProperty, Brush("Accent"));
            Add(res, typeof(CheckBox), Control.ForegroundProperty, text);
            Add(res, typeof(RadioButton), Control.ForegroundProperty, text);
            Add(res, typeof(TabControl), Control.ForegroundProperty, text);
            Add(res, typeof(ListBox), Control.BackgroundProperty, Brush("Bg1"), Control.ForegroundProperty, text,
                Control.BorderBrushProperty, line);
            // Il sistema disegna chiari la casella chiusa e l'elenco aperto del ComboBox: testo scuro
            Add(res, typeof(ComboBox), Control.ForegroundProperty, dark, Control.BorderBrushProperty, line);
            Add(res, typeof(ComboBoxItem), Control.ForegroundProperty, dark);
            Add(res, typeof(Menu), Control.BackgroundProperty, Brushes.Transparent, Control.ForegroundProperty, text);
            // Anche i sottomenu e i menu contestuali di sistema sono chiari: testo scuro, tranne le voci della barra
            Style menuItem = Make(typeof(MenuItem), Control.ForegroundProperty, dark);
            foreach (MenuItemRole role in new[] { MenuItemRole.TopLevelHeader, MenuItemRole.TopLevelItem })
            {
                var top = new Trigger { Property = MenuItem.RoleProperty, Value = role };
                top.Setters.Add(new Setter(Control.ForegroundProperty, text));
                menuItem.Triggers.Add(top);
            }
            res[typeof(MenuItem)] = menuItem;

            // Pulsante: il modello di sistema passa all'azzurro chiaro al passaggio del mouse e
            // renderebbe illeggibile il testo chiaro, quindi un modello semplice con bordo oro
            Style button = Make(typeof(Button), Control.BackgroundProperty, Brush("Bg3"), Control.ForegroundProperty, text,
                Control.BorderBrushProperty, line, Control.BorderThicknessProperty, new Thickness(1),
                Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center,
                Control.VerticalContentAlignmentProperty, VerticalAlignment.Center,
                Control.TemplateProperty, ButtonTemplate());
            button.Triggers.Add(When(UIElement.IsMouseOverProperty, true, Control.BorderBrushProperty, Brush("Accent")));
            button.Triggers.Add(When(Button.IsPressedProperty, true, Control.BackgroundProperty, Brush("Bg2")));
            button.Triggers.Add(When(UIElement.IsEnabledProperty, false, UIElement.OpacityProperty, 0.45));
            res[typeof(Button)] = button;

            // Schede: il modello di sistema ha la scheda attiva bianca; qui la scheda attiva è sottolineata in oro.
            // Il Foreground della scheda resta chiaro perché passa anche al contenuto.
            Add(res, typeof(TabItem), Control.ForegroundProperty, text, FrameworkElement.CursorProperty,
                System.Windows.Input.Cursors.Hand, Control.TemplateProperty, TabItemTemplate());
        }

        // Le risorse dell'applicazione sigillano lo stile appena salvato: i trigger vanno aggiunti prima
        private static void Add(ResourceDictionary res, Type type, params object[] pairs)
        {
            res[type] = Make(type, pairs);
        }

        private static Style Make(Type type, params object[] pairs)
        {
            var style = new Style(type);
            for (int i = 0; i < pairs.Length; i += 2)
                style.Setters.Add(new Setter((DependencyProperty)pairs[i], pairs[i + 1]));
            return style;
        }

        private static Trigger When(DependencyProperty property, object value, DependencyProperty target, object to, string targetName = null)
        {
            var t = new Trigger { Property = property, Value = value };
            t.Setters.Add(targetName == null ? new Setter(target, to) : new Setter(target, to, targetName));
            return t;
        }

        private static ControlTemplate ButtonTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            border.AppendChild(content);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        private static ControlTemplate TabItemTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border), "bd");
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 2));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 7, 10, 5));
            var header = new FrameworkElementFactory(typeof(ContentPresenter), "cp");
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(TextElement.ForegroundProperty, Brush("TextMuted"));
            border.AppendChild(header);
            var template = new ControlTemplate(typeof(TabItem)) { VisualTree = border };
            template.Triggers.Add(When(UIElement.IsMouseOverProperty, true, TextElement.ForegroundProperty, Brush("Text"), "cp"));
            Trigger selected = When(TabItem.IsSelectedProperty, true, TextElement.ForegroundProperty, Brush("Accent"), "cp");
            selected.Setters.Add(new Setter(Border.BorderBrushProperty, Brush("Accent"), "bd"));
            template.Triggers.Add(selected);
            return template;
        }

        /// <summary>Icona della finestra disegnata nel codice: un album aperto su un quadrato arrotondato.
        /// dark = per fondi scuri (quadrato oro, pagine scure); altrimenti i colori si invertono.</summary>
        public static ImageSource LogoImage(bool dark)
        {
            SolidColorBrush bg = Brush(dark ? "Accent" : "Bg0"), ink = Brush(dark ? "OnAccent" : "Accent");
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(bg, null, new RectangleGeometry(new Rect(0, 0, 64, 64), 14, 14)));
            // Due pagine affiancate con una foto ciascuna, la seconda più piccola
            g.Children.Add(new GeometryDrawing(ink, null, new RectangleGeometry(new Rect(10, 17, 21, 30), 2, 2)));
            g.Children.Add(new GeometryDrawing(ink, null, new RectangleGeometry(new Rect(33, 17, 21, 30), 2, 2)));
            g.Children.Add(new GeometryDrawing(bg, null, new RectangleGeometry(new Rect(14, 21, 13, 22))));
            g.Children.Add(new GeometryDrawing(bg, null, new RectangleGeometry(new Rect(37, 25, 13, 10))));
            var image = new DrawingImage(g);
            image.Freeze();
            return image;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        /// <summary>Barra del titolo scura tramite DWM (Windows 10 e 11); dove non c'è non fa nulla.</summary>
        public static void DarkTitleBar(Window window)
        {
            if (!OperatingSystem.IsWindows()) return;
            window.SourceInitialized += delegate
            {
                try
                {
                    IntPtr hwnd = new WindowInteropHelper(window).Handle;
                    int on = 1;
                    // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE; le versioni di Windows 10 prima della 20H1 usano 19
                    if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0)
                        DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
                }
                catch (Exception) { }   // dwmapi assente: resta la barra di sistema
            };
        }
    }
}
