/*
 * Checks the private static MeasureBody, invoked by reflection with a one-byte-per-pixel alpha
 * buffer, the sheet width and a facing, against a sheet where stacked opaque rectangles form a
 * figure; the returned profile's properties are read back by name, so a renamed property fails at
 * the reflection call rather than at compile time.
 */
using System.Reflection;
using Microsoft.Xna.Framework;

namespace ProjectLegacy.Game.Tests;

/// <summary>
/// WatchpostGame.MeasureBody (WatchpostGame.Rig.cs, private static, reached by reflection): the body
/// read from an identity sheet's alpha.
/// </summary>
public class RigMeasurementTests
{
    const int SheetWidth = 1536, SheetHeight = 1024;
    static readonly MethodInfo Measure = typeof(WatchpostGame).GetMethod("MeasureBody", BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// A null buffer goes with a width of 0, so the width argument is never a row stride into an
    /// array that does not exist.
    /// </summary>
    static object Body(byte[]? alpha, int facing) => Measure.Invoke(null, [alpha, alpha is null ? 0 : SheetWidth, facing])!;
    static T Get<T>(object profile, string name) => (T)profile.GetType().GetProperty(name)!.GetValue(profile)!;

    /// <summary>Opaque rectangles drawn into facing 0 (the top-left 384x512 frame).</summary>
    static byte[] Sheet(params Rectangle[] parts)
    {
        // Row-major, index y * 1536 + x; every pixel starts at 0, so only the drawn rectangles are
        // opaque.
        var alpha = new byte[SheetWidth * SheetHeight];
        foreach (var part in parts)
            for (var y = part.Top; y < part.Bottom; y++)
                for (var x = part.Left; x < part.Right; x++) alpha[y * SheetWidth + x] = 255;
        return alpha;
    }

    [Fact]
    public void ADrawnBodyIsMeasuredAtItsNeckWaistAndLegs()
    {
        // The rectangles are (x, y, width, height); the strip at x 200–230 from y 100 gives Neck
        // 215 and NeckY 100, and the last block at x 170–260 from y 250 gives Waist 215, WaistY
        // 250, Width 90 and Legs equal to that block, while the wider 160-pixel block above it
        // sets none of these.
        var body = Body(Sheet(new(180, 40, 60, 60), new(200, 100, 30, 25), new(140, 125, 160, 105), new(170, 230, 100, 20), new(170, 250, 90, 220)), 0);
        Assert.Equal((215f, 100), (Get<float>(body, "Neck"), Get<int>(body, "NeckY")));
        Assert.Equal((215f, 250, 90f), (Get<float>(body, "Waist"), Get<int>(body, "WaistY"), Get<float>(body, "Width")));
        Assert.Equal(new Rectangle(170, 250, 90, 220), Get<Rectangle>(body, "Legs"));
    }
}
