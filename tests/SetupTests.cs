/*
 * These tests drive the installer end to end. Some run Setup.exe or uninstall.exe as separate mono
 * processes and check exit codes; others run InstallForm or Setup.Main in-process and script the
 * UI through Drive. Tests share the HKCU uninstall key, the Start-menu folder, the Desktop link
 * and folders under HOME, which the constructor resets before each test. Private InstallForm
 * fields are reached by reflection, so renaming one breaks these tests at run time rather than at
 * compile time. AppQuits also proves the app was launched, since it succeeds only when something
 * answers on port 47821.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using Xunit;

// Each test starts with nothing installed. HOME is a temporary folder (see Setup.Tests.csproj):
// the registry, the Desktop and, as the working directory, the Start-menu folder live there.
public class SetupTests {
    static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    /// <summary>
    /// The installer's own assembly path; the out-of-process tests pass it to mono.
    /// </summary>
    static readonly string SetupExe = typeof(Setup).Assembly.Location;

    public SetupTests() {
        // Done before the deletes below, so StartMenuDir names the folder under Home.
        Directory.SetCurrentDirectory(Home);
        // Passing false makes a missing key no error, so a clean start also passes.
        Registry.CurrentUser.DeleteSubKeyTree(Setup.UninstallKey, false);
        if (Directory.Exists(Setup.StartMenuDir())) Directory.Delete(Setup.StartMenuDir(), true);
        File.Delete(Setup.DesktopLink());
    }

    /// <summary>
    /// Each call puts the DevLauncher folder inside a new random folder that is not created, so
    /// tests never see each other's files and the install must create the parents.
    /// </summary>
    static string NewDir() { return Path.Combine(Home, Guid.NewGuid().ToString("N"), "DevLauncher"); }

    static int Mono(string exe, string args) {
        // The path is quoted so a Home with spaces still works. WaitForExit has no timeout, so a
        // hung installer hangs the test.
        using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false })) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Looks the field up on InstallForm whatever o is, so it works only on the wizard form, never
    /// on a message box.
    /// </summary>
    static T Field<T>(object o, string name) { return (T)typeof(InstallForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

    // Runs the UI, handing the top open form to each step in turn every 100 ms until the step
    // returns true. Gives up after 30 s by closing the forms.
    static void Drive(Action run, params Func<Form, bool>[] steps) {
        // i counts completed steps; ticks caps the run at 300 × 100 ms = 30 s.
        int i = 0, ticks = 0;
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate {
            if (i == steps.Length) { t.Stop(); return; }
            // Walks backwards so the indexes stay valid if closing removes forms from the list.
            if (++ticks > 300) { t.Stop(); for (int k = Application.OpenForms.Count - 1; k >= 0; k--) Application.OpenForms[k].Close(); return; }
            // A step that returns false is retried on the next tick with whatever form is then on
            // top.
            if (Application.OpenForms.Count > 0 && steps[i](Application.OpenForms[Application.OpenForms.Count - 1])) i++;
        };
        t.Start();
        // Blocks in the message loop until the forms close; the timer ticks only while this loop
        // runs. The steps must end the UI themselves.
        run();
        t.Dispose();
        // Fails when the UI ended, or timed out, before every step returned true.
        Assert.Equal(steps.Length, i);
    }

    /// <summary>
    /// Invokes the non-public entry point in-process, wrapping args as its single string[]
    /// parameter, so its forms and message boxes are visible to Drive.
    /// </summary>
    static void Main(params string[] args) { typeof(Setup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }

    /// <summary>
    /// Returns false while the wizard is on top, so the step waits for a message box to open above
    /// it; setting DialogResult closes that modal box.
    /// </summary>
    static Func<Form, bool> Answer(DialogResult r) { return f => { if (f is InstallForm) return false; f.DialogResult = r; return true; }; }

    /// <summary>
    /// Succeeds on the first tick, so the wizard must already be the top form.
    /// </summary>
    static Func<Form, bool> Click(string button) { return f => { Field<Button>(f, button).PerformClick(); return true; }; }

    /// <summary>
    /// Extracts only the app exe from the embedded payload, which is what the registry test shows
    /// InstalledVersion needs to report a version.
    /// </summary>
    static void ExtractApp(string dir) {
        Directory.CreateDirectory(dir);
        using (ZipArchive zip = new ZipArchive(typeof(Setup).Assembly.GetManifestResourceStream("payload.zip")))
            zip.GetEntry("DevLauncher.exe").ExtractToFile(Path.Combine(dir, "DevLauncher.exe"), true);
    }

    /// <summary>
    /// Writes just the two values the installer reads back, not the full entry that AssertInstalled
    /// counts.
    /// </summary>
    static void Register(string dir, string version) {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Setup.UninstallKey)) {
            k.SetValue("InstallLocation", dir);
            k.SetValue("DisplayVersion", version);
        }
    }

    // True when a running DevLauncher answers the quit request within 10 s.
    static bool AppQuits() {
        // 50 tries at 200 ms is about 10 s. The sleep sits in the increment, so it runs only after
        // a failed try.
        for (int i = 0; i < 50; i++, Thread.Sleep(200)) {
            try {
                WebRequest r = WebRequest.Create("http://127.0.0.1:47821/api/quit");
                r.Method = "POST"; r.ContentLength = 0;
                // GetResponse throws WebException on a refused connection or an error status such
                // as 404, so reaching return means a success reply.
                using (r.GetResponse()) return true;
            } catch (WebException) { }
        }
        return false;
    }

    static void AssertInstalled(string dir, bool desktop) {
        foreach (string f in new string[] { "DevLauncher.exe", "uninstall.exe", "Guide-DevLauncher.html" }) Assert.True(File.Exists(Path.Combine(dir, f)), f);
        string[] lnk = File.ReadAllLines(Path.Combine(Setup.StartMenuDir(), "DevLauncher.lnk"));
        Assert.Equal(Path.Combine(dir, "DevLauncher.exe"), lnk[0]);
        Assert.Equal(dir, lnk[1]);
        Assert.True(File.Exists(Path.Combine(Setup.StartMenuDir(), "Guide d'utilisation.lnk")));
        Assert.Equal(desktop, File.Exists(Setup.DesktopLink()));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Setup.UninstallKey)) {
            // Pins the exact number of values, so adding or dropping one fails this check.
            Assert.Equal(13, k.GetValueNames().Length);
            Assert.Equal(dir, k.GetValue("InstallLocation"));
            Assert.Equal(Setup.Version, k.GetValue("DisplayVersion"));
            Assert.Equal("\"" + Path.Combine(dir, "uninstall.exe") + "\" /uninstall", k.GetValue("UninstallString"));
            // The cast requires the size to be stored as an integer value.
            Assert.True((int)k.GetValue("EstimatedSize") > 0);
        }
    }

    static void AssertNothingInstalled(string dir) {
        Assert.False(Directory.Exists(dir));
        Assert.False(Directory.Exists(Setup.StartMenuDir()));
        Assert.False(File.Exists(Setup.DesktopLink()));
        // OpenSubKey gives null when the key is gone.
        Assert.Null(Registry.CurrentUser.OpenSubKey(Setup.UninstallKey));
    }

    [Fact]
    public void BuildEmbedsPayloadAndLogoAndUninstallHasNoPayload() {
        Assert.NotNull(typeof(Setup).Assembly.GetManifestResourceInfo("logo.png"));
        using (ZipArchive zip = new ZipArchive(typeof(Setup).Assembly.GetManifestResourceStream("payload.zip"))) {
            foreach (string f in new string[] { "DevLauncher.exe", "uninstall.exe", "Guide-DevLauncher.html" }) Assert.NotNull(zip.GetEntry(f));
            MemoryStream uninstall = new MemoryStream();
            using (Stream s = zip.GetEntry("uninstall.exe").Open()) s.CopyTo(uninstall);
            // Loads uninstall.exe from its bytes to prove it carries no payload of its own.
            Assert.Null(Assembly.Load(uninstall.ToArray()).GetManifestResourceInfo("payload.zip"));
        }
    }

    [Fact]
    public void WizardInstallsThenOpensTheApp() {
        string dir = NewDir();
        // A leftover Desktop link must go when the desktop box is unchecked, as
        // AssertInstalled(dir, false) then checks.
        File.WriteAllText(Setup.DesktopLink(), "old");
        bool tourShown = false;
        string slide = null;
        Drive(() => Application.Run(new InstallForm(Setup.DefaultDir())),
            f => { Field<TextBox>(f, "dirBox").Text = dir; Field<CheckBox>(f, "desktopBox").Checked = false; return true; },
            Click("installBtn"),
            f => { tourShown |= Field<FeatureTour>(f, "tour").Visible; return Field<bool>(f, "done"); },
            f => { slide = Field<FeatureTour>(f, "tour").Controls[0].Text; return true; },
            // The tour stays and keeps changing after the install.
            f => Field<FeatureTour>(f, "tour").Controls[0].Text != slide,
            f => {
                Assert.True(Field<FeatureTour>(f, "tour").Visible);
                Assert.Equal("DevLauncher 1.5.0 est installé.", Field<Label>(f, "statusLbl").Text);
                Assert.Equal("Ouvrir DevLauncher", Field<Button>(f, "installBtn").Text);
                return true;
            },
            Click("installBtn"));
        // Collected on every tick while the install ran, since the tour may hide or change before
        // done is seen.
        Assert.True(tourShown);
        AssertInstalled(dir, false);
        // The second click, on the button then labelled Ouvrir DevLauncher, must have started the
        // app.
        Assert.True(AppQuits());
    }

    [Fact]
    public void WizardIgnoresEmptyFolderAndBringsThePageBackAfterAFailure() {
        string file = Path.Combine(Home, "a-file");
        File.WriteAllText(file, "");
        // With an empty folder the first click does nothing, and the tour stays hidden.
        Drive(() => Application.Run(new InstallForm("")),
            Click("installBtn"),
            f => {
                Assert.False(Field<FeatureTour>(f, "tour").Visible);
                // A folder below a file cannot be created, so the install fails.
                Field<TextBox>(f, "dirBox").Text = Path.Combine(file, "DevLauncher");
                return true;
            },
            Click("installBtn"),
            Answer(DialogResult.OK),
            f => {
                Assert.Equal("L'installation a échoué.", Field<Label>(f, "statusLbl").Text);
                Assert.False(Field<FeatureTour>(f, "tour").Visible);
                Assert.True(Field<TextBox>(f, "dirBox").Visible && Field<Button>(f, "installBtn").Visible);
                // Closing the wizard ends Application.Run.
                f.Close();
                return true;
            });
        Assert.Null(Registry.CurrentUser.OpenSubKey(Setup.UninstallKey));
    }

    [Fact]
    public void AnInstallAlreadyThereChangesTheOffer() {
        string dir = NewDir();
        ExtractApp(dir);
        // Each pair is registered version and expected button: 1.5 reads as 1.5.0, giving
        // reinstall with Open as the default; 1.4.9 is older, giving update and no Open; 1.10.0 is
        // newer, giving a plain install of 1.5.0 with Open shown.
        foreach (string[] c in new string[][] { new[] { "1.5", "Réinstaller" }, new[] { "1.4.9", "Mettre à jour" }, new[] { "1.10.0", "Installer la 1.5.0" } }) {
            Register(dir, c[0]);
            Drive(() => Application.Run(new InstallForm(Setup.DefaultDir())), f => {
                Assert.Equal(c[1], Field<Button>(f, "installBtn").Text);
                Assert.Equal(c[0] != "1.4.9", Field<Button>(f, "openBtn").Visible);
                Assert.Equal(c[0] == "1.5", f.AcceptButton == Field<Button>(f, "openBtn"));
                Assert.Equal(dir, Field<TextBox>(f, "dirBox").Text);
                f.Close();
                return true;
            });
        }
        // The open button starts the copy in the registered folder.
        Register(dir, "1.5.0");
        // Drive returns here only if the click also ends the wizard.
        Drive(() => Application.Run(new InstallForm(Setup.DefaultDir())), Click("openBtn"));
        Assert.True(AppQuits());
        // Without the exe, InstalledVersion gives null, so the offer falls back to a plain
        // install.
        File.Delete(Path.Combine(dir, "DevLauncher.exe"));
        Drive(() => Application.Run(new InstallForm(Setup.DefaultDir())), f => {
            Assert.Equal("Installer", Field<Button>(f, "installBtn").Text);
            Assert.False(Field<Button>(f, "openBtn").Visible);
            f.Close();
            return true;
        });
    }

    [Fact]
    public void UpgradeWipesOnlyAppAndRuntime() {
        string dir = NewDir();
        foreach (string sub in new string[] { "app", "runtime", "data" }) {
            Directory.CreateDirectory(Path.Combine(dir, sub));
            File.WriteAllText(Path.Combine(dir, sub, "old.txt"), "");
        }
        File.WriteAllText(Path.Combine(dir, "DevLauncher.exe"), "old");
        // The run must empty app and runtime, keep data and replace the old exe.
        Assert.Equal(0, Mono(SetupExe, "/S /D=" + dir));
        Assert.False(Directory.Exists(Path.Combine(dir, "app")));
        Assert.False(Directory.Exists(Path.Combine(dir, "runtime")));
        Assert.True(File.Exists(Path.Combine(dir, "data", "old.txt")));
        Assert.NotEqual("old", File.ReadAllText(Path.Combine(dir, "DevLauncher.exe")));
    }

    [Fact]
    public void SilentInstallTakesTheLastFolderAndFailsWithExitCode1() {
        string dir = NewDir(), first = NewDir();
        // Lower-case switches work, and the later /d wins, so the first folder is never created.
        Assert.Equal(0, Mono(SetupExe, "/s /D=" + first + " /d=" + dir));
        Assert.False(Directory.Exists(first));
        AssertInstalled(dir, true);
        string file = Path.Combine(Home, "a-file");
        File.WriteAllText(file, "");
        // A folder below a file cannot be made, which must give exit code 1.
        Assert.Equal(1, Mono(SetupExe, "/S /D=" + Path.Combine(file, "DevLauncher")));
    }

    [Fact]
    public void WizardProposesTheFolderOfTheDSwitch() {
        string proposed = null;
        // The form is closed before any install, so /tmp/x is never written.
        Drive(() => Main("/D=/tmp/x"), f => { proposed = Field<TextBox>(f, "dirBox").Text; f.Close(); return true; });
        Assert.Equal("/tmp/x", proposed);
    }

    [Fact]
    public void StopRunningAppWaitsOnlyWhenTheAppAnswered() {
        string dir = NewDir();
        ExtractApp(dir);
        using (Process app = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "DevLauncher.exe") + "\"") { UseShellExecute = false })) {
            // Waits up to about 10 s for the app's port to accept connections.
            for (int i = 0; i < 50; i++, Thread.Sleep(200))
                try { new TcpClient("127.0.0.1", 47821).Close(); break; } catch (SocketException) { }
            Stopwatch sw = Stopwatch.StartNew();
            Setup.StopRunningApp();
            // At least 2.5 s shows StopRunningApp waited after the app answered.
            Assert.True(sw.ElapsedMilliseconds >= 2500);
            Assert.True(app.WaitForExit(5000));
        }
        Stopwatch none = Stopwatch.StartNew();
        Setup.StopRunningApp();
        // With nothing listening, it must return without that wait.
        Assert.True(none.ElapsedMilliseconds < 2500);
    }

    [Fact]
    public void UninstallRemovesWhatTheInstallMade() {
        string dir = NewDir();
        Assert.Equal(0, Mono(SetupExe, "/S /D=" + dir));
        Assert.Equal(0, Mono(Path.Combine(dir, "uninstall.exe"), "/S"));
        AssertNothingInstalled(dir);
        // Nothing is installed, so the silent uninstall fails with 1; the non-silent one below
        // shows a message box instead.
        Assert.Equal(1, Mono(SetupExe, "/uninstall /S"));
        Drive(() => Main("/uninstall"), Answer(DialogResult.OK));

        Assert.Equal(0, Mono(SetupExe, "/S /D=" + dir));
        // The switch is case-insensitive, and answering No must leave everything in place.
        Drive(() => Main("/UNINSTALL"), Answer(DialogResult.No));
        AssertInstalled(dir, true);
        // Yes confirms, then OK dismisses the final notice.
        Drive(() => Main("/uninstall"), Answer(DialogResult.Yes), Answer(DialogResult.OK));
        AssertNothingInstalled(dir);
    }

    [Fact]
    public void CreditLinkCoversTheSite() {
        // The link area must cover exactly the site's name within the label text.
        LinkLabel credit = Field<LinkLabel>(new InstallForm(""), "credit");
        Assert.Equal("devlauncher-vendor.example", credit.Text.Substring(credit.LinkArea.Start, credit.LinkArea.Length));
    }

    [Fact]
    public void CompareVersionsReadsNumbersAndMissingParts() {
        // Missing parts count as 0, and parts compare as numbers, so 10 beats 9.
        Assert.Equal(0, Setup.CompareVersions("1.5", "1.5.0"));
        Assert.True(Setup.CompareVersions("1.10.0", "1.9.2") > 0);
        Assert.True(Setup.CompareVersions(null, "0.0.1") < 0);
        // A non-numeric part reads as 0, so "1.x" equals "1.0".
        Assert.Equal(0, Setup.CompareVersions("1.x", "1.0"));
    }

    [Fact]
    public void RegisteredFolderIsReusedEvenWithoutTheExe() {
        string dir = NewDir(), found;
        // Backslashes are turned into slashes so the suffix check holds on any platform.
        Assert.EndsWith("Programs/DevLauncher", Setup.DefaultDir().Replace('\\', '/'));
        Register(dir, "1.5.0");
        // A registered folder without the exe gives no version, but the folder is still returned
        // and proposed.
        Assert.Null(Setup.InstalledVersion(out found));
        Assert.Equal(dir, found);
        Assert.Equal(dir, Setup.DefaultDir());
        ExtractApp(dir);
        Assert.Equal("1.5.0", Setup.InstalledVersion(out found));
    }
}
