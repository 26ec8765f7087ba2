/*
 * Removes a per-user install of Quasatro. After an optional confirmation, it deletes the
 * shortcuts, the project file type registration and the uninstall entry, then deletes Quasatro.exe
 * from the folder this program runs from. A /quiet argument hides every dialog. The exit code is 0
 * on success, 1 on any exception and 2 when the user declines.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

internal static class Uninstall
{
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Quasatro";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    [STAThread]
    private static int Main(string[] args)
    {
        // Matches the argument "/quiet" in any letter case; all other arguments are ignored.
        bool quiet = Array.Exists(args, a => a.ToLowerInvariant() == "/quiet");

        try
        {
            if (!quiet && MessageBox.Show(
                    "Disinstallare Quasatro?\n\nI tuoi progetti e le tue foto non verranno toccati.",
                    "Quasatro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return 2;
            }

            // The app is looked for beside this executable, so the uninstaller must sit in the
            // install folder.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Scorciatoie e associazione dei file
            foreach (string lnk in new[] {
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Quasatro.lnk"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quasatro.lnk") })
            {
                if (File.Exists(lnk)) File.Delete(lnk);
            }

            // Passing false means an already-missing key is not treated as an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Quasatro.Project", false);
            bool mine;
            using (RegistryKey ext = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.albumproj"))
            {
                // Only remove the extension key while its default value still names
                // Quasatro.Project, so an association another program has since taken over is
                // left alone.
                mine = ext != null && ext.GetValue("") as string == "Quasatro.Project";
            }
            if (mine) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\.albumproj", false);

            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // Raises the shell's association-changed event so Explorer refreshes file type icons;
            // this event needs no items, so both pointers are zero.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

            string app = Path.Combine(dir, "Quasatro.exe");
            // If the delete throws, for example while the app is running, the catch returns 1 with
            // the registry already cleaned.
            if (File.Exists(app)) File.Delete(app);

            if (!quiet)
                MessageBox.Show("Quasatro è stato disinstallato.", "Quasatro",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            return 0;
        }
        catch (Exception ex)
        {
            if (!quiet)
                MessageBox.Show(ex.Message, "Quasatro", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
