/*
 * Installs the program per user from a zip embedded in its own executable, through a wizard window
 * or silently, and hands off to the uninstaller when asked or when no payload is embedded. Main
 * reads the arguments and picks the path, and both install paths run InstallForm.DoInstall.
 * DoInstall asks a running instance to quit, clears the old app and runtime folders, extracts the
 * payload, creates shortcuts and writes the per-user uninstall registry entry. DefaultDir and
 * InstalledVersion read that same key back, so a later run reuses the folder and can tell a repair
 * from an upgrade or a downgrade. The wizard installs on a background thread and posts progress
 * and the result back to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Net;
using Microsoft.Win32;
using System.Windows.Forms;

// DevLauncher Setup. A single EXE carrying the app (zip payload embedded)
// that runs in EITHER mode:
//   - default        : graphical wizard
//   - no payload     : the uninstaller
//   - /S             : silent mode
// It deliberately does NOT require administrator rights: it installs per-user in
// %LOCALAPPDATA%\Programs\DevLauncher rather than under Program Files.
static class Setup {
    public const string AppName = "DevLauncher";
    public const string Version = "1.5.0";              // also the version of this Setup
    public const string Publisher = "Altadex Solution";
    public const string Website = "https://devlauncher-vendor.example";
    /// <summary>
    /// Key under HKEY_CURRENT_USER that DoInstall writes and that DefaultDir and InstalledVersion
    /// read. It is the only record of where and which version is installed.
    /// </summary>
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DevLauncher";

    // Usage:
    //   Setup.exe                -> wants to install: opens the wizard
    //   Setup.exe /S             -> silent install
    //   Setup.exe /D=<dir>       -> install into a specific folder
    //   Setup.exe /uninstall     -> uninstall (silent with /S)
    // Rules: /uninstall ALWAYS wins, and an executable without the embedded payload
    // (uninstall.exe) always uninstalls.
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Arguments may come in any order and unknown ones are ignored. /D= takes the rest of the
        // argument verbatim, so a folder with spaces must be quoted as one argument. If /D=
        // appears twice, the last one wins.
        bool wantUninstall = false, silent = false;
        string customDir = null;
        foreach (string a in args) {
            if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) wantUninstall = true;
            else if (a.Equals("/S", StringComparison.OrdinalIgnoreCase)) silent = true;
            else if (a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) customDir = a.Substring(3);
        }
        // Without the installer payload embedded, this executable can only uninstall.
        if (Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") == null)
            wantUninstall = true;

        // The uninstall path returns before any install code runs, so /uninstall overrides /S and
        // /D=.
        if (wantUninstall) {
            Uninstaller.Run(silent);
            return;
        }

        // The wizard only receives the folder as the initial text of its folder box; the user can
        // still change it.
        if (!silent) {
            Application.Run(new InstallForm(customDir ?? DefaultDir()));
        } else {
            // Silent install always creates the desktop shortcut, discards progress and never
            // launches the app. Any exception ends the process with exit code 1; success returns
            // normally with code 0.
            try { InstallForm.DoInstall(customDir ?? DefaultDir(), true, delegate(string t, int p) { }); }
            catch (Exception) { Environment.Exit(1); }
        }
    }

    public static string DefaultDir() {
        // Upgrade-aware: reuse the existing install folder when DevLauncher
        // is already installed, otherwise propose a fresh per-user folder.
        string saved = null;
        // OpenSubKey returns null when the key is absent, as on a first install, so the code falls
        // through to the default folder.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            if (k != null) saved = k.GetValue("InstallLocation") as string;
        if (!string.IsNullOrEmpty(saved)) return saved;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\DevLauncher");
    }
    // Returns the installed DevLauncher version, or null when it is not installed or its exe is missing.
    public static string InstalledVersion(out string dir) {
        // dir is set first so the out parameter is assigned on every path. It can end up non-null
        // while the method returns null, when the registry names a folder that no longer holds the
        // exe.
        dir = null;
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
            if (key == null) return null;
            dir = key.GetValue("InstallLocation") as string;
            string regVer = key.GetValue("DisplayVersion") as string;
            return (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "DevLauncher.exe"))) ? regVer : null;
        }
    }
    // Simple dotted-version comparison: negative if a < b.
    public static int CompareVersions(string a, string b) {
        // A null version counts as "0", and missing or non-numeric parts count as 0. Example:
        // "1.4.2" against "1.5.0" is equal at part 0, then 4 - 5 gives -1. "1.5" against "1.5.0"
        // returns 0.
        string[] pa = (a ?? "0").Split('.'), pb = (b ?? "0").Split('.');
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++) {
            int x = 0, y = 0;
            if (i < pa.Length) int.TryParse(pa[i], out x);
            if (i < pb.Length) int.TryParse(pb[i], out y);
            if (x != y) return x - y;
        }
        return 0;
    }
    public static string DesktopLink() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk"); }
    /// <summary>
    /// SpecialFolder.Programs is the current user's Start Menu Programs folder, so no shared
    /// location is touched.
    /// </summary>
    public static string StartMenuDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName); }

    public static void StopRunningApp() {
        // Courteous: ask the running instance to quit, then give it time to exit.
        try {
            // Posts a small JSON body to a fixed local endpoint with a 3-second timeout. If
            // nothing is listening, the connection fails, the catch swallows it, and the install
            // continues without waiting.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:47821/api/quit");
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 3000;
            byte[] body = Encoding.UTF8.GetBytes("{\"args\":[]}");
            req.ContentLength = body.Length; using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            using (req.GetResponse()) { }
            // The pause happens only after a successful response, giving the instance time to exit
            // and release its files before they are deleted.
            Thread.Sleep(2500);
        } catch (Exception) { }
    }

    // Shortcuts through WScript.Shell (COM), no NuGet/C# dependency needed.
    public static void CreateShortcut(string lnk, string target, string workDir, string description) {
        // Late binding through CreateObject and InvokeMember avoids a compile-time COM interop
        // reference. It does need the Microsoft.VisualBasic assembly.
        object sh = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        Type t = sh.GetType();
        object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
        Type st = sc.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
        // ",0" selects the first icon embedded in the target file.
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
        // Nothing is written to disk until Save runs; the properties set above only live on the
        // COM object.
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
    }

    /// <summary>
    /// Recurses into every subfolder and throws if dir is missing; DoInstall calls it only after
    /// creating the folder. Integer division truncates, so 1500 bytes reports 1.
    /// </summary>
    public static long DirSizeKb(string dir) {
        long total = 0;
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) total += new FileInfo(f).Length;
        return total / 1024;
    }
}

// The installer UI - same brand colors as the app.
class InstallForm : Form {
    /// <summary>
    /// Accent colours the buttons and the link; Green, Yellow and Red fill the three segments of
    /// the header stripe.
    /// </summary>
    static readonly Color Accent = Color.FromArgb(0x03, 0x73, 0xBB), Green = Color.FromArgb(0x00, 0xA6, 0x51), Yellow = Color.FromArgb(0xF7, 0x94, 0x1D), Red = Color.FromArgb(0xED, 0x1C, 0x24);

    TextBox dirBox;
    CheckBox desktopBox, launchBox;
    Button installBtn, browseBtn, cancelBtn, openBtn;
    ProgressBar progress;
    Label statusLbl, infoLbl;
    Panel body;
    FeatureTour tour;
    /// <summary>
    /// Wizard-page controls hidden while installing and shown again on failure. launchBox and
    /// credit are handled separately because launchBox is reused on the finished page.
    /// </summary>
    Control[] formControls;
    LinkLabel credit;
    /// <summary>
    /// Once set, the main button's click goes to Finish instead of Install.
    /// </summary>
    bool done;
    /// <summary>
    /// Filled by InstalledVersion in the constructor and used by the Open button; it stays null
    /// when nothing is registered.
    /// </summary>
    string installedDir;

    public InstallForm(string dir) {
        Text = "Installation de DevLauncher " + Setup.Version;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 380); Font = new Font("Segoe UI", 9.5f); BackColor = Color.White;
        // If icon extraction fails, the form keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

        // Header
        Panel header = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.White };
        PictureBox logo = new PictureBox { Location = new Point(22, 16), Size = new Size(56, 56), SizeMode = PictureBoxSizeMode.Zoom };
        // The logo is optional: a missing resource or unreadable image leaves the picture box
        // empty.
        try { Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"); if (s != null) logo.Image = Image.FromStream(s); } catch (Exception) { }
        Label title = new Label { Text = "DevLauncher", ForeColor = Color.FromArgb(0x1D, 0x21, 0x25), Font = new Font("Segoe UI Semibold", 17f), AutoSize = true, Location = new Point(88, 14) };
        Label sub = new Label { Text = "par Altadex Solution · Lance tes projets Laravel, Next.js, Nuxt, React...", ForeColor = Color.FromArgb(0x57, 0x60, 0x6A), AutoSize = true, Location = new Point(91, 50) };
        Panel stripe = new Panel { Dock = DockStyle.Bottom, Height = 4 };
        stripe.Paint += delegate(object o, PaintEventArgs e) {
            // The stripe is split into thirds, and the last segment takes the remainder. At width
            // 560, w is 186, so the segments are 186, 186 and 188 pixels.
            int w = stripe.Width / 3;
            using (SolidBrush b1 = new SolidBrush(Green)) e.Graphics.FillRectangle(b1, 0, 0, w, 4);
            using (SolidBrush b2 = new SolidBrush(Yellow)) e.Graphics.FillRectangle(b2, w, 0, w, 4);
            using (SolidBrush b3 = new SolidBrush(Red)) e.Graphics.FillRectangle(b3, 2 * w, 0, stripe.Width - 2 * w, 4);
        };
        header.Controls.AddRange(new Control[] { logo, title, sub, stripe });

        // Body - wizard page (destination + options) and the installing/done feature tour
        body = new Panel { Location = new Point(0, 92), Size = new Size(560, 230) };
        Label dirLabel = new Label { Text = "Dossier d'installation :", AutoSize = true, Location = new Point(24, 22) };
        dirBox = new TextBox { Text = dir, Location = new Point(27, 46), Width = 405 };
        browseBtn = new Button { Text = "Parcourir...", Location = new Point(440, 44), Width = 92, Height = 27 };
        // The app name is appended to the chosen folder, so picking D:\Tools yields
        // D:\Tools\DevLauncher.
        browseBtn.Click += delegate {
            using (FolderBrowserDialog f = new FolderBrowserDialog { Description = "Choisis le dossier d'installation" })
                if (f.ShowDialog(this) == DialogResult.OK) dirBox.Text = Path.Combine(f.SelectedPath, Setup.AppName);
        };
        desktopBox = new CheckBox { Text = "Créer un raccourci sur le Bureau", Checked = true, AutoSize = true, Location = new Point(27, 88) };
        launchBox = new CheckBox { Text = "Lancer DevLauncher à la fin de l'installation", Checked = true, AutoSize = true, Location = new Point(27, 114) };
        infoLbl = new Label { Text = "Aucun droit administrateur n'est nécessaire. Un raccourci est ajouté au menu Démarrer,\net DevLauncher pourra être désinstallé depuis Paramètres > Applications.", ForeColor = Color.FromArgb(0x6E, 0x74, 0x84), AutoSize = true, Location = new Point(24, 150) };
        progress = new ProgressBar { Location = new Point(27, 188), Width = 505, Height = 14, Visible = false };
        // The tour sits at the top of the body over the wizard controls and stays hidden until
        // Install brings it to the front.
        tour = new FeatureTour { Location = new Point(0, 0), Size = new Size(560, 178), Visible = false };
        credit = new LinkLabel { Text = "© 2026 Altadex Solution · Lanmenix OBNOFEN · devlauncher-vendor.example", AutoSize = true, Location = new Point(24, 208), LinkColor = Accent, ForeColor = Color.FromArgb(0x8B, 0x93, 0x9C) };
        // Only the site name inside the credit text is clickable.
        credit.LinkArea = new LinkArea(credit.Text.IndexOf("devlauncher-vendor.example"), "devlauncher-vendor.example".Length);
        credit.LinkClicked += delegate { try { Process.Start(Setup.Website); } catch (Exception) { } };
        formControls = new Control[] { dirLabel, dirBox, browseBtn, desktopBox, infoLbl };
        body.Controls.AddRange(new Control[] { dirLabel, dirBox, browseBtn, desktopBox, launchBox, infoLbl, progress, credit, tour });

        // Buttons bar
        Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.FromArgb(0xF4, 0xF6, 0xFB) };
        statusLbl = new Label { AutoSize = true, Location = new Point(24, 21), ForeColor = Color.FromArgb(0x5A, 0x60, 0x70) };
        installBtn = new Button { Text = "Installer", Width = 110, Height = 32, Location = new Point(312, 13), BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        installBtn.FlatAppearance.BorderSize = 0;
        cancelBtn = new Button { Text = "Annuler", Width = 100, Height = 32, Location = new Point(432, 13) };
        cancelBtn.Click += delegate { Close(); };
        // One button serves both stages: Install before completion, Finish after it.
        installBtn.Click += delegate { if (done) Finish(); else Install(); };
        openBtn = new Button { Text = "Ouvrir DevLauncher", Width = 132, Height = 32, Location = new Point(172, 13), BackColor = Accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Visible = false };
        openBtn.FlatAppearance.BorderSize = 0;
        // Detect an existing install: same version = "reinstall/repair", older = upgrade, newer = offer
        string exVer = Setup.InstalledVersion(out installedDir);
        // exVer is null when nothing is installed or the exe is gone, which leaves the
        // first-install texts and the default Install button.
        if (exVer != null) {
            int cmp = Setup.CompareVersions(exVer, Setup.Version);
            if (cmp == 0) {
                infoLbl.Text = "DevLauncher " + exVer + " est déjà installé sur ce PC.\nTu peux l'ouvrir, ou le réinstaller pour le réparer (tes réglages sont conservés).";
                installBtn.Text = "Réinstaller";
                installBtn.BackColor = SystemColors.Control; installBtn.ForeColor = SystemColors.ControlText; installBtn.FlatStyle = FlatStyle.Standard;
                // Making Open the accept button means Enter opens the existing copy instead of
                // reinstalling. The fallback below assigns installBtn only when this did not
                // happen.
                openBtn.Visible = true; AcceptButton = openBtn;
            } else if (cmp < 0) {
                infoLbl.Text = "La version " + exVer + " est installée : elle sera mise à jour vers la " + Setup.Version + ".\nTes réglages, tes projets et tes sauvegardes sont conservés.";
                installBtn.Text = "Mettre à jour";
            } else {
                infoLbl.Text = "Une version plus récente (" + exVer + ") est déjà installée.\nContinuer remplacera DevLauncher par la version " + Setup.Version + ".";
                // The button is widened and moved left to fit the longer label, and the Open
                // button shifts left with it.
                installBtn.Text = "Installer la " + Setup.Version; installBtn.Width = 130; installBtn.Left = 292;
                openBtn.Visible = true; openBtn.Left = 152;
            }
        }
        // Launch returns silently when installedDir is null, which can only happen when the button
        // was never shown.
        openBtn.Click += delegate { Launch(installedDir); Close(); };
        bar.Controls.AddRange(new Control[] { statusLbl, openBtn, installBtn, cancelBtn });

        Controls.Add(body); Controls.Add(header); Controls.Add(bar);
        if (AcceptButton == null) AcceptButton = installBtn;
    }

    static void Launch(string dir) {
        if (string.IsNullOrEmpty(dir)) return;
        // Start failures are swallowed, so a missing exe simply does nothing.
        try { Process.Start(new ProcessStartInfo { FileName = Path.Combine(dir, "DevLauncher.exe"), WorkingDirectory = dir }); } catch (Exception) { }
    }

    /// <summary>
    /// Only enabled state and the progress bar change here; button visibility is handled by the
    /// callers.
    /// </summary>
    void SetBusy(bool busy) { installBtn.Enabled = cancelBtn.Enabled = browseBtn.Enabled = dirBox.Enabled = desktopBox.Enabled = launchBox.Enabled = !busy; progress.Visible = busy; }

    void Install() {
        // A blank folder makes the click do nothing. No other validation happens before
        // installing.
        string dir = dirBox.Text.Trim();
        if (dir.Length == 0) return;
        // The checkbox is read on the UI thread before the worker starts, because the worker must
        // not touch controls.
        bool desktop = desktopBox.Checked;
        // Switch the body into the installing feature tour
        foreach (Control c in formControls) c.Visible = false;
        launchBox.Visible = false; credit.Visible = false;
        tour.Visible = true; tour.BringToFront(); tour.Start();
        SetBusy(true);
        // Hiding the buttons and the window's close box keeps the user from closing or restarting
        // mid-install.
        installBtn.Visible = cancelBtn.Visible = openBtn.Visible = false; ControlBox = false;
        statusLbl.Text = "Fermeture de DevLauncher s'il est ouvert...";
        // IsBackground keeps this thread from holding the process open. Any exception is turned
        // into a message and posted, with the folder, to Installed on the UI thread.
        new Thread(delegate() {
            string error = null;
            try { DoInstall(dir, desktop, Report); } catch (Exception ex) { error = ex.Message; }
            BeginInvoke((MethodInvoker)delegate { Installed(dir, error); });
        }) { IsBackground = true }.Start();
    }

    void Report(string text, int percent) {
        // The value is clamped because ProgressBar.Value throws outside its default 0 to 100
        // range.
        BeginInvoke((MethodInvoker)delegate { statusLbl.Text = text; progress.Value = Math.Max(0, Math.Min(100, percent)); });
    }

    public static void DoInstall(string dir, bool desktop, Action<string, int> report) {
        // The running app is stopped first so its files are not locked when the old folders are
        // deleted.
        Setup.StopRunningApp();
        Directory.CreateDirectory(dir);
        // Only the app and runtime subfolders are wiped. Anything else in the install folder
        // stays, and is replaced only where the payload has a file at the same path.
        foreach (string sub in new string[] { "app", "runtime" }) {
            string p = Path.Combine(dir, sub);
            if (Directory.Exists(p)) Directory.Delete(p, true);   // clean previous version (upgrade safe)
        }

        report("Copie des fichiers...", 5);
        using (Stream zip = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read)) {
            // Extraction spans 5 to 85 percent. With 40 entries, after 20 files the bar reads 5 +
            // 20*80/40 = 45. Max(1, total) prevents division by zero on an empty archive.
            int done = 0, total = archive.Entries.Count;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string dest = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                if (!dest.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                // Entries ending in a slash are folders. They are created but not counted in done,
                // so the bar stops short of 85 when the archive lists folders.
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Overwrite is true, so files kept from a previous install are replaced.
                entry.ExtractToFile(dest, true);
                done++; report("Copie des fichiers... " + entry.Name, 5 + (done * 80 / Math.Max(1, total)));
            }
        }

        report("Création des raccourcis...", 88);
        string exe = Path.Combine(dir, "DevLauncher.exe");
        Directory.CreateDirectory(Setup.StartMenuDir());
        // The Start Menu shortcut is created on every install, whatever the checkboxes say.
        Setup.CreateShortcut(Path.Combine(Setup.StartMenuDir(), Setup.AppName + ".lnk"), exe, dir, "Lancer tes projets de développement");
        string guide = Path.Combine(dir, "Guide-DevLauncher.html");
        // The guide shortcut appears only when the payload contained that HTML file.
        if (File.Exists(guide)) Setup.CreateShortcut(Path.Combine(Setup.StartMenuDir(), "Guide d'utilisation.lnk"), guide, dir, "Guide d'utilisation de DevLauncher");
        // With the box unchecked, any desktop shortcut from an earlier install is removed, so the
        // desktop matches the latest choice.
        if (desktop) Setup.CreateShortcut(Setup.DesktopLink(), exe, dir, "Lancer tes projets de développement");
        else if (File.Exists(Setup.DesktopLink())) File.Delete(Setup.DesktopLink());

        report("Enregistrement dans Windows...", 95);
        // CreateSubKey opens the key if it already exists, so every install overwrites these
        // values, including the version that InstalledVersion later reports.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Setup.UninstallKey)) {
            key.SetValue("DisplayName", Setup.AppName);
            key.SetValue("DisplayVersion", Setup.Version);
            key.SetValue("Publisher", Setup.Publisher);
            key.SetValue("URLInfoAbout", Setup.Website);
            key.SetValue("HelpLink", "https://github.com/example-author");
            key.SetValue("Comments", "Conçu et développé par Lanmenix OBNOFEN - Altadex Solution");
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("InstallLocation", dir);
            // Points Windows at an uninstall.exe that must come from the payload. Main sends it to
            // the uninstall path through /uninstall and, without an embedded payload, regardless
            // of arguments.
            key.SetValue("UninstallString", "\"" + Path.Combine(dir, "uninstall.exe") + "\" /uninstall");
            // EstimatedSize is in kilobytes as a DWORD, so the long from DirSizeKb is cast to int.
            key.SetValue("EstimatedSize", (int)Setup.DirSizeKb(dir), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The date is the local date in yyyyMMdd form.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        }
        report("Terminé", 100);
    }

    void Installed(string dir, string error) {
        SetBusy(false);
        if (error != null) {
            // On failure the wizard page is restored so the user can change the folder and retry.
            tour.Stop(); tour.Visible = false;
            foreach (Control c in formControls) c.Visible = true;
            launchBox.Visible = true; credit.Visible = true; installBtn.Visible = cancelBtn.Visible = true; ControlBox = true;
            statusLbl.Text = "L'installation a échoué.";
            MessageBox.Show(this, "L'installation a échoué :\n" + error, "DevLauncher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The remaining steps turn the form into the finished page.
        done = true;
        statusLbl.Text = "DevLauncher " + Setup.Version + " est installé.";
        ControlBox = true;
        installBtn.BackColor = Accent; installBtn.ForeColor = Color.White; installBtn.FlatStyle = FlatStyle.Flat;
        installBtn.Width = 150; installBtn.Left = 382;
        installBtn.Text = launchBox.Checked ? "Ouvrir DevLauncher" : "Terminer";
        // Keeps the button label in step with the checkbox. This is attached only after a
        // successful install, which happens at most once per form.
        launchBox.CheckedChanged += delegate { installBtn.Text = launchBox.Checked ? "Ouvrir DevLauncher" : "Terminer"; };
        installBtn.Visible = true; installBtn.Focus();
        cancelBtn.Visible = false; dirBox.Enabled = browseBtn.Enabled = desktopBox.Enabled = false; progress.Visible = false;
        // launchBox reappears where the progress bar was, now as the "open now" choice.
        launchBox.Location = new Point(27, 192); launchBox.Text = "Ouvrir DevLauncher maintenant"; launchBox.Enabled = true; launchBox.Visible = true;
        // Tag carries the installed folder to Finish, which runs from a later click.
        Tag = dir;
    }

    void Finish() {
        // The app launches only if the box is still checked when the button is clicked.
        if (launchBox.Checked) Launch((string)Tag);
        Close();
    }
}
