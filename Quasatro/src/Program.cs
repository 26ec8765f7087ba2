using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;

namespace Quasatro
{
    /// <summary>Avvio del programma: cartelle, versione e finestra principale.</summary>
    public static class Program
    {
        /// <summary>La cartella del programma.</summary>
        public static readonly string AppFolder = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>Versione portable: un file «portable» accanto al programma.</summary>
        public static readonly bool IsPortable = File.Exists(Path.Combine(AppFolder, "portable"));

        /// <summary>Dati dell'utente: Dati accanto al programma in portable, altrimenti %APPDATA%\Quasatro.</summary>
        public static readonly string UserDataFolder = IsPortable
            ? Path.Combine(AppFolder, "Dati")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quasatro");

        /// <summary>La versione dell'assembly, es. «1.0.0».</summary>
        public static readonly string Version = (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);

        [STAThread]
        public static void Main(string[] args)
        {
            // PsdFile scrive i nomi dei livelli in Windows-1252.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var app = new Application();
            var window = new MainWindow();
            // Il file passato dall'associazione .albumproj si apre a finestra caricata.
            if (args.Length > 0 && File.Exists(args[0]))
                window.Loaded += delegate { window.OpenProjectPath(args[0]); };
            app.Run(window);
        }
    }
}
