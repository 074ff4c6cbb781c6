/*
 * Launcher entry point. It sets DPI awareness, then picks a mode from the arguments and the
 * executable name. Helper mode takes exactly three arguments, --apply or --remove, a root and an
 * owner process id. A helper copy is started by Helper, waits for its parent to exit, then removes
 * the install or opens the launcher for an update. Run as ZennevoSetup.exe, the root is
 * LocalApplicationData\Programs\Zennevo; otherwise it is the executable's own folder. Any
 * exception is shown in a message box and gives exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zennevo.Launcher
{
    static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        public static string Exe { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }
        /// <summary>
        /// Embedded quotes are dropped and trailing backslashes trimmed, so a backslash cannot
        /// escape the closing quote: C:\Games\Zennevo\ becomes "C:\Games\Zennevo".
        /// </summary>
        public static string Quote(string value) { return "\"" + value.Replace("\"", "").TrimEnd('\\') + "\""; }
        [DllImport("libc")]
        private static extern int chmod(string path, uint mode);
        /// <summary>Release files carry no Unix mode, so under Mono the file started is made executable (0755) first.</summary>
        public static void Start(string file, string args = "") { if (Environment.OSVersion.Platform == PlatformID.Unix) chmod(file, 493); Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) }); }
        /// <summary>Under Mono the URL is handed to xdg-open, which Mono's shell execute does not carry out.</summary>
        public static void Link(string url) { if (Environment.OSVersion.Platform == PlatformID.Unix) { Process.Start("xdg-open", url); return; } Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // Catching EntryPointNotFoundException lets startup go on where user32 has no such
                // export.
                try { SetProcessDpiAwarenessContext(new IntPtr(-4)); }
                catch (EntryPointNotFoundException) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (args.Length == 3 && (args[0] == "--apply" || args[0] == "--remove"))
                {
                    // Helper sends its own process id here, and int.Parse throws on anything else,
                    // which the outer catch reports.
                    int owner = int.Parse(args[2]);
                    // Waits up to 60 seconds for the starting launcher to exit, polling HasExited
                    // (under Mono WaitForExit returns at once for a process that is not a child).
                    // ArgumentException means that process has already gone, which is fine.
                    try { using (var p = Process.GetProcessById(owner)) if (!System.Threading.SpinWait.SpinUntil(() => p.HasExited, 60000)) throw new IOException("Close the other Zennevo launcher and try again."); } catch (ArgumentException) { }
                    UpdateEngine helper = new UpdateEngine(args[1], null);
                    if (args[0] == "--remove") { Install.Remove(helper); return 0; }
                    // Runs the launcher form on the given root with the update flag set and the
                    // fresh-install flag clear.
                    Application.Run(new LauncherForm(helper.Root, false, true));
                    return 0;
                }
                bool fresh = Path.GetFileName(Exe).Equals("ZennevoSetup.exe", StringComparison.OrdinalIgnoreCase);
                string root = fresh ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zennevo") : Path.GetDirectoryName(Exe);
                if (args.Contains("--uninstall"))
                {
                    UpdateEngine engine = new UpdateEngine(root, null);
                    if (engine.GameRunning()) throw new IOException("Close Zennevo before uninstalling.");
                    // The confirmed removal runs through a helper copy, not in this process.
                    if (MessageBox.Show("Remove Zennevo from this computer? Your online characters remain on the server. Personal files will be kept.", "Uninstall Zennevo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Helper(engine, "--remove");
                    return 0;
                }
                Application.Run(new LauncherForm(root, fresh, false));
                return 0;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Zennevo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
        /// <summary>
        /// Copies the running executable to the engine's work folder as Zennevo.Update.exe,
        /// overwriting any older copy. It then starts that copy with the command, the quoted root
        /// and this process's id, which the copy waits on before it acts.
        /// </summary>
        public static void Helper(UpdateEngine engine, string command)
        {
            string directory = Path.Combine(engine.Work, "helper");
            UpdateEngine.CheckAncestors(directory);
            Directory.CreateDirectory(directory);
            string copy = Path.Combine(directory, "Zennevo.Update.exe");
            File.Copy(Exe, copy, true);
            Start(copy, command + " " + Quote(engine.Root) + " " + Process.GetCurrentProcess().Id.ToString());
        }
    }
}
