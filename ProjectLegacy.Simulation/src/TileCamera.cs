/*
 * Converts between world tiles and pixels for a 9-by-7 view of 80-pixel cells. Origin places
 * Center in the fifth column and fourth row.
 */
namespace ProjectLegacy.Simulation;

public readonly record struct TileCamera(Tile Center)
{
    public const int Columns = 9;
    public const int Rows = 7;
    public const int CellSize = 80;

    public Tile Origin => new(Center.X - 4, Center.Y - 3);
    /// <summary>
    /// Integer division truncates toward zero, so pixel values from -79 to -1 map to the origin's
    /// cell rather than the one before it.
    /// </summary>
    public Tile ToWorld(int pixelX, int pixelY) =>
        new(Origin.X + pixelX / CellSize, Origin.Y + pixelY / CellSize);
    public (int PixelX, int PixelY) ToPixels(Tile tile) =>
        ((tile.X - Origin.X) * CellSize, (tile.Y - Origin.Y) * CellSize);
    public bool Contains(Tile tile) =>
        tile.X >= Origin.X && tile.X < Origin.X + Columns &&
        tile.Y >= Origin.Y && tile.Y < Origin.Y + Rows;
}
