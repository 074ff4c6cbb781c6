// STAND-IN: replaces the Windows Script Host shell object ("WScript.Shell" COM class), which Mono cannot create.
// Compiled into the launcher; Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") finds it by its ProgId
// under Mono, while on Windows the same call creates the real COM object. CreateShortcut/Save write the shortcut as a
// small text file (a freedesktop-style entry) under the .lnk name instead of a binary shell link; an existing file
// is read back so TargetPath can be compared.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zennevo.Stubs
{
    [ComVisible(true), ProgId("WScript.Shell")]
    public sealed class WshShell
    {
        public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
    }

    public sealed class WshShortcut
    {
        readonly string path;
        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string Description { get; set; } = "";
        public string IconLocation { get; set; } = "";

        public WshShortcut(string path)
        {
            this.path = Path.GetFullPath(path);
            if (!File.Exists(this.path)) return;
            foreach (string line in File.ReadAllLines(this.path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (key == "X-TargetPath") TargetPath = value;
                else if (key == "Path") WorkingDirectory = value;
                else if (key == "Comment") Description = value;
                else if (key == "Icon") IconLocation = value;
            }
        }

        public void Save()
        {
            File.WriteAllText(path, "[Desktop Entry]\nType=Application\nName=" + Path.GetFileNameWithoutExtension(path) + "\nComment=" + Description
                + "\nExec=mono \"" + TargetPath + "\"\nPath=" + WorkingDirectory + "\nIcon=" + IconLocation
                + "\nX-TargetPath=" + TargetPath + "\n");
        }
    }
}
