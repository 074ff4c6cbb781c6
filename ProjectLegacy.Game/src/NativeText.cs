using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectLegacy.Game;

/// <summary>
/// Text drawn at device-pixel size with FontStashSharp from the TrueType font shipped in
/// Content/. Get renders one line into a white, premultiplied texture that callers tint through
/// the SpriteBatch colour and draw at 1/UiScale; each (text, size) is rendered once and kept while
/// it is used, and textures left unused for a while are freed at the end of a frame.
/// </summary>
public sealed class NativeText : IDisposable
{
    /// <summary>A texture not asked for during this many frames is disposed.</summary>
    private const int KeepFrames = 120;
    private readonly GraphicsDevice device;
    private readonly FontSystem fonts = new();
    private readonly SpriteBatch batch;
    private readonly Dictionary<(string Text, int Size), (RenderTarget2D Texture, long Used)> cache = [];
    private long frame;

    public NativeText(GraphicsDevice device)
    {
        this.device = device;
        fonts.AddFont(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Content", "DejaVuSans.ttf")));
        batch = new SpriteBatch(device);
    }

    /// <summary>The advance width of the text in device pixels at the given pixel size.</summary>
    public float MeasureWidth(string text, float pixelSize) => fonts.GetFont(pixelSize).MeasureString(text).X;

    /// <summary>
    /// The line as a white texture one line high. It may be called while another SpriteBatch is
    /// open on the current render target: that batch draws at its End, and the render targets,
    /// viewport and scissor rectangle in use are restored here.
    /// </summary>
    public Texture2D Get(string text, int pixelSize)
    {
        if (cache.TryGetValue((text, pixelSize), out var entry))
        {
            cache[(text, pixelSize)] = (entry.Texture, frame);
            return entry.Texture;
        }
        var font = fonts.GetFont(pixelSize);
        int width = Math.Max(1, (int)Math.Ceiling(font.MeasureString(text).X)), height = Math.Max(1, font.LineHeight);
        var texture = new RenderTarget2D(device, width, height);
        var targets = device.GetRenderTargets();
        var viewport = device.Viewport;
        var scissor = device.ScissorRectangle;
        device.SetRenderTarget(texture);
        device.Clear(Color.Transparent);
        batch.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp);
        batch.DrawString(font, text, Vector2.Zero, Color.White);
        batch.End();
        if (targets.Length == 0) device.SetRenderTarget(null); else device.SetRenderTargets(targets);
        device.Viewport = viewport;
        device.ScissorRectangle = scissor;
        cache[(text, pixelSize)] = (texture, frame);
        return texture;
    }

    public void BeginFrame() => frame++;

    /// <summary>Frees the textures no frame has asked for lately; this frame's batches are drawn by now.</summary>
    public void EndFrame()
    {
        foreach (var key in cache.Where(pair => frame - pair.Value.Used > KeepFrames).Select(pair => pair.Key).ToArray())
        {
            cache[key].Texture.Dispose();
            cache.Remove(key);
        }
    }

    public void Dispose()
    {
        foreach (var entry in cache.Values) entry.Texture.Dispose();
        cache.Clear();
        batch.Dispose();
        fonts.Dispose();
    }
}
