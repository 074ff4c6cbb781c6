namespace ProjectLegacy.Game;

/// <summary>Paste support for the text boxes (Ctrl+V / Shift+Insert).</summary>
public static class ClipboardText
{
    /// <summary>The clipboard text through SDL's clipboard, or "" when it holds no text.</summary>
    public static string Read() => Sdl.ClipboardText();
}
