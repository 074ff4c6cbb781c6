using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace ProjectLegacy.Game;

/// <summary>
/// Where the window may go on the desktop. The usable display rectangle (the desktop minus
/// taskbars and panels) comes from SDL, which MonoGame DesktopGL already loads and initialises.
/// </summary>
public static class DesktopLayout
{
    /// <summary>
    /// Windows scales windows of DPI-unaware programs; like the launcher, the game asks for
    /// per-monitor awareness (context -4) before any window exists. Other systems have no such
    /// switch.
    /// </summary>
    public static void EnableNativeDpi()
    {
        if (OperatingSystem.IsWindows()) SetProcessDpiAwarenessContext(new IntPtr(-4));
    }

    /// <summary>
    /// The usable area of the first display; when SDL cannot tell, the whole display of the
    /// given size.
    /// </summary>
    public static Rectangle WorkArea(int displayWidth, int displayHeight)
    {
        if (Sdl.UsableBounds(out var area) && area.Width > 0 && area.Height > 0) return area;
        return new Rectangle(0, 0, displayWidth, displayHeight);
    }

    /// <summary>One line of display facts for the smoke window report.</summary>
    public static string NativeWindowReport()
    {
        string dpi = Sdl.DisplayDpi(out float ddpi) ? $"display DPI {ddpi:0.#} (scale {ddpi / 96f:0.00})" : "display DPI unknown";
        string area = Sdl.UsableBounds(out var bounds) ? $"usable bounds {bounds}" : "usable bounds unknown";
        return $"Native window: {RuntimeInformation.OSDescription}; {dpi}; {area}; per-monitor DPI awareness: {OperatingSystem.IsWindows()}.";
    }

    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
}

/// <summary>
/// The few SDL2 calls the game makes itself. MonoGame ships SDL2 under a platform file name,
/// so the import name "SDL2" is resolved to that file.
/// </summary>
internal static class Sdl
{
    private const string Library = "SDL2";

    static Sdl() => NativeLibrary.SetDllImportResolver(typeof(Sdl).Assembly, Resolve);

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name != Library) return IntPtr.Zero;
        string file = OperatingSystem.IsWindows() ? "SDL2.dll" : OperatingSystem.IsMacOS() ? "libSDL2-2.0.0.dylib" : "libSDL2-2.0.so.0";
        return NativeLibrary.TryLoad(file, assembly, path, out var handle) ? handle : IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SdlRect { public int X, Y, W, H; }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SDL_GetDisplayUsableBounds(int displayIndex, out SdlRect rect);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SDL_GetDisplayDPI(int displayIndex, out float ddpi, out float hdpi, out float vdpi);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr SDL_GetClipboardText();

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SDL_free(IntPtr memory);

    /// <summary>False when SDL reports an error (a non-zero result).</summary>
    public static bool UsableBounds(out Rectangle area)
    {
        bool known = SDL_GetDisplayUsableBounds(0, out var rect) == 0;
        area = new Rectangle(rect.X, rect.Y, rect.W, rect.H);
        return known;
    }

    public static bool DisplayDpi(out float ddpi)
    {
        return SDL_GetDisplayDPI(0, out ddpi, out _, out _) == 0;
    }

    /// <summary>The clipboard as UTF-8 text; SDL allocates the copy and it is freed here.</summary>
    public static string ClipboardText()
    {
        IntPtr text = SDL_GetClipboardText();
        try { return text == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(text) ?? ""; }
        finally { if (text != IntPtr.Zero) SDL_free(text); }
    }
}
