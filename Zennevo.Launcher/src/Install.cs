/*
 * Installs and uninstalls Zennevo for the current user: it creates shortcuts through the
 * WScript.Shell COM object, writes the Add/Remove Programs entry under HKCU, and undoes both.
 * Remove works under the engine lock and deletes only what the installation record lists and still
 * matches, then the shortcuts and registry entry that point at this root, and the receipt last.
 * Every COM object is released in a finally block, so a failed save or load does not leave it
 * alive.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zennevo.Launcher
{
    static class Install
    {
        private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zennevo";
        /// <summary>
        /// Creates the folder first because the menu shortcut sits in its own Zennevo subfolder,
        /// which may not exist yet. The target and icon both point at root's Zennevo.exe, with icon
        /// index 0.
        /// </summary>
        public static void Shortcut(string path, string root)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic shortcut = null;
            try
            {
                shortcut = shell.CreateShortcut(path);
                shortcut.TargetPath = Path.Combine(root, "Zennevo.exe");
                shortcut.WorkingDirectory = root;
                shortcut.Description = "Zennevo · A visual MUD";
                shortcut.IconLocation = Path.Combine(root, "Zennevo.exe") + ",0";
                shortcut.Save();
            }
            finally
            {
                if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut);
                if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
            }
        }
        static string Desktop { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Zennevo.lnk"); } }
        // Mono has no Programs folder (""): the per-user applications folder stands in for it.
        static string Menu { get { string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs); return Path.Combine(programs.Length > 0 ? programs : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications"), "Zennevo", "Zennevo.lnk"); } }

        /// <summary>
        /// Each flag is handled on its own, so either shortcut can be made without the other.
        /// </summary>
        public static void Shortcuts(string root, bool desktop, bool menu)
        {
            if (desktop) Shortcut(Desktop, root);
            if (menu) Shortcut(Menu, root);
        }

        /// <summary>
        /// Writes to HKCU, so no elevation is needed. The uninstall command is the quoted
        /// Zennevo.exe path plus --uninstall, which Main handles. NoModify and NoRepair are stored
        /// as DWORD 1, which hides those buttons.
        /// </summary>
        public static void Register(string root, string version)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue("DisplayName", "Zennevo — Echoes of the Veil");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "Zennevo");
                key.SetValue("InstallLocation", root);
                key.SetValue("DisplayIcon", Path.Combine(root, "Zennevo.exe"));
                key.SetValue("UninstallString", Program.Quote(Path.Combine(root, "Zennevo.exe")) + " --uninstall");
                key.SetValue("URLInfoAbout", "https://game-portal.example");
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
        }

        /// <summary>
        /// CreateShortcut on an existing .lnk loads it. The file is deleted only when its target is
        /// this root's Zennevo.exe, compared without case, so a shortcut to another install is left
        /// alone.
        /// </summary>
        static void RemoveShortcut(string path, string root)
        {
            if (!File.Exists(path)) return;
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic shortcut = null;
            try { shortcut = shell.CreateShortcut(path); if (string.Equals((string)shortcut.TargetPath, Path.Combine(root, "Zennevo.exe"), StringComparison.OrdinalIgnoreCase)) File.Delete(path); }
            finally { if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.FinalReleaseComObject(shortcut); if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// Refuses while the game runs, and lets the engine Recover before it reads the record. A
        /// null record stops the removal before any file is touched.
        /// </summary>
        public static void Remove(UpdateEngine engine)
        {
            using (engine.Lock())
            {
                if (engine.GameRunning()) throw new IOException("Close the game before uninstalling.");
                engine.Recover();
                ReleaseManifest installed = engine.ReadInstalled();
                if (installed == null) throw new IOException("No verified installation record was found. No files were removed.");
                foreach (ReleaseFile file in installed.Files)
                {
                    string path = engine.Target(file.Path);
                    // A file is kept if it is marked Preserve or no longer Matches its record, so
                    // files the user changed stay in place.
                    if (File.Exists(path) && !file.Preserve && UpdateEngine.Matches(path, file)) File.Delete(path);
                }
                RemoveShortcut(Desktop, engine.Root);
                RemoveShortcut(Menu, engine.Root);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    if (key != null && String.Equals(key.GetValue("InstallLocation") as string, engine.Root, StringComparison.OrdinalIgnoreCase)) { key.Close(); Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false); }
                // The receipt goes last, so if a step above throws, the record is still there for
                // another attempt.
                string receipt = Path.Combine(engine.Root, ".zennevo-installed.json");
                UpdateEngine.CheckAncestors(receipt);
                File.Delete(receipt);
            }
            MessageBox.Show("Zennevo has been uninstalled. Your online characters are safe. Any personal settings and remaining files were kept in the installation folder.", "Zennevo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
