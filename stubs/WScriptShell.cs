using System.IO;

// Stand-in for the WScript.Shell COM object, which Mono lacks: under Mono,
// Interaction.CreateObject("WScript.Shell") makes this class. A real shortcut is a binary .lnk;
// this one is a text file holding the four values, one a line.
namespace WScript {
    public class Shell {
        public Shortcut CreateShortcut(string path) { return new Shortcut { path = path }; }
    }

    public class Shortcut {
        internal string path;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        // Fails like the real one when the folder is missing.
        public void Save() { File.WriteAllLines(path, new string[] { TargetPath, WorkingDirectory, Description, IconLocation }); }
    }
}
