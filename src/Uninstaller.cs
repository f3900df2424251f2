using System;
using System.IO;
using Microsoft.Win32;
using System.Windows.Forms;

// Undoes what InstallForm.DoInstall made: shortcuts, the install folder and the registry entry.
// Silent (/S), it asks nothing and any failure ends with exit code 1.
static class Uninstaller {
    public static void Run(bool silent) {
        string dir;
        Setup.InstalledVersion(out dir);
        if (string.IsNullOrEmpty(dir)) {
            if (silent) Environment.Exit(1);
            MessageBox.Show("DevLauncher n'est pas installé sur ce PC.", "DevLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!silent && MessageBox.Show("Veux-tu vraiment désinstaller DevLauncher ?\nLe dossier " + dir + " sera supprimé.", "DevLauncher", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try {
            // A running DevLauncher.exe keeps its files locked.
            Setup.StopRunningApp();
            if (Directory.Exists(Setup.StartMenuDir())) Directory.Delete(Setup.StartMenuDir(), true);
            if (File.Exists(Setup.DesktopLink())) File.Delete(Setup.DesktopLink());
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Registry.CurrentUser.DeleteSubKeyTree(Setup.UninstallKey, false);
        } catch (Exception ex) {
            if (silent) Environment.Exit(1);
            MessageBox.Show("La désinstallation a échoué :\n" + ex.Message, "DevLauncher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (!silent) MessageBox.Show("DevLauncher a été désinstallé.", "DevLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
