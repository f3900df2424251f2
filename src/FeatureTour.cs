using System.Drawing;
using System.Windows.Forms;

// The feature tour shown in place of the wizard page while DevLauncher installs: one feature at a
// time, the next every few seconds, back to the first after the last. Its timer ticks on the UI
// thread.
class FeatureTour : Panel {
    static readonly string[,] Slides = {
        { "Lance tes projets", "Laravel, Next.js, Nuxt, React... DevLauncher lance tes projets de développement." },
        { "Rien ne se perd", "Tes réglages, tes projets et tes sauvegardes sont conservés à chaque mise à jour." },
        { "Un guide pour démarrer", "Le guide d'utilisation de DevLauncher t'attend dans le menu Démarrer." },
        { "Tu restes libre", "Tu peux désinstaller DevLauncher à tout moment depuis Paramètres > Applications." }
    };
    Label title, text;
    Timer timer = new Timer { Interval = 4000 };
    int current;

    public FeatureTour() {
        BackColor = Color.White;
        title = new Label { ForeColor = Color.FromArgb(0x03, 0x73, 0xBB), Font = new Font("Segoe UI Semibold", 14f), AutoSize = true, Location = new Point(24, 40) };
        text = new Label { ForeColor = Color.FromArgb(0x57, 0x60, 0x6A), Location = new Point(27, 80), Size = new Size(505, 60) };
        Controls.AddRange(new Control[] { title, text });
        timer.Tick += delegate { ShowSlide((current + 1) % Slides.GetLength(0)); };
        Disposed += delegate { timer.Dispose(); };
    }

    public void Start() { ShowSlide(0); timer.Start(); }
    public void Stop() { timer.Stop(); }

    void ShowSlide(int i) { current = i; title.Text = Slides[i, 0]; text.Text = Slides[i, 1]; }
}
