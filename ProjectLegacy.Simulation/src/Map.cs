/*
 * Moves a walker over an integer tile grid in eight-direction steps. Movement runs a breadth-first
 * search limited to MaximumSteps, puts the walker on the destination at once, and then stays Busy
 * for ActionSeconds until Advance has used up that time. Pathfinding offers the same search with a
 * caller-supplied goal, step limit and step rule. DoubleClickTracker detects quick repeated clicks
 * on one target.
 */
namespace ProjectLegacy.Simulation;

public readonly record struct Tile(int X, int Y)
{
    /// <summary>The tile one row up (north).</summary>
    public Tile Above() => new(X, Y - 1);
}

public sealed class Movement
{
    public const int MaximumSteps = 3;
    private readonly Func<Tile, bool> isOpen;
    /// <summary>
    /// Seconds left of the current action. While this is positive the walker is Busy, so TryMove
    /// fails and SetPace throws.
    /// </summary>
    private double actionRemaining;
    public double ActionSeconds { get; private set; }
    public Tile Position { get; private set; }
    public bool Busy => actionRemaining > 0;
    public void Cancel() => actionRemaining = 0;
    public Movement(Tile start, Func<Tile, bool> isOpen, double actionSeconds = 2.5)
    {
        Position = start; this.isOpen = isOpen; ActionSeconds = actionSeconds;
    }
    public void SetPace(double seconds)
    {
        if (Busy) throw new InvalidOperationException("Moving");
        ActionSeconds = seconds;
    }
    public void Relocate(Tile tile) { Cancel(); Position = tile; }
    /// <summary>
    /// Returns the shortest route as a list from Position to destination inclusive, or null when
    /// the destination is unreachable or more than MaximumSteps steps away. The start tile is never
    /// tested with isOpen. Example: with every tile open and the walker at (0,0), (3,2) gives four
    /// tiles and (4,0) gives null.
    /// </summary>
    public List<Tile>? FindPath(Tile destination)
    {
        var parents = new Dictionary<Tile, Tile>();
        var distances = new Dictionary<Tile, int> { [Position] = 0 };
        var queue = new Queue<Tile>();
        queue.Enqueue(Position);
        while (queue.TryDequeue(out var current))
        {
            if (current == destination)
            {
                var path = new List<Tile> { current };
                while (current != Position)
                {
                    current = parents[current];
                    path.Add(current);
                }
                path.Reverse();
                return path;
            }
            if (distances[current] == MaximumSteps) continue;
            // Neighbours are queued nearest-first by Manhattan distance to the destination. A tile
            // keeps its first parent, so ties between equally short routes favour tiles heading
            // toward the target.
            foreach (var next in Enumerable.Range(-1, 3)
                .SelectMany(y => Enumerable.Range(-1, 3).Select(x => (y, x)))
                .Where(a => a.x != 0 || a.y != 0)
                .Select(a => new Tile(current.X + a.x, current.Y + a.y))
                .OrderBy(t => Math.Abs(t.X - destination.X) + Math.Abs(t.Y - destination.Y))
                .ToList())
            {
                if (distances.ContainsKey(next) || !isOpen(next)) continue;
                // A diagonal step needs both tiles sharing its corner to be open, so the walker
                // never cuts past a blocked corner.
                if (next.X != current.X && next.Y != current.Y && (!isOpen(new Tile(next.X, current.Y)) || !isOpen(new Tile(current.X, next.Y)))) continue;
                parents[next] = current;
                distances[next] = distances[current] + 1;
                queue.Enqueue(next);
            }
        }
        return null;
    }
    /// <summary>
    /// Moves the walker at once and starts the cooldown. Moving to the current tile is refused
    /// because its path has only one tile.
    /// </summary>
    public bool TryMove(Tile destination)
    {
        if (Busy) return false;
        var path = FindPath(destination);
        if (path == null || path.Count < 2) return false;
        Position = destination;
        actionRemaining = ActionSeconds;
        return true;
    }
    public void Advance(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (!Busy) return;
        actionRemaining = Math.Max(0, actionRemaining - seconds);
        // Clears floating-point residue so repeated small steps cannot leave Busy true because of
        // a tiny remainder.
        if (actionRemaining < 0.00000001) actionRemaining = 0;
    }
}
public sealed class DoubleClickTracker
{
    private string? lastTarget;
    private double lastTime;
    /// <summary>
    /// A repeat needs the same target within 0.45 s, with time not going backwards. A match clears
    /// lastTarget, so the next click starts a new pair: clicks at 1.0, 1.3, 1.5 and 1.8 return
    /// false, true, false, true.
    /// </summary>
    public bool Register(string target, double seconds)
    {
        var repeat = target == lastTarget && seconds >= lastTime && seconds - lastTime <= .45;
        lastTarget = repeat ? null : target;
        lastTime = seconds;
        return repeat;
    }

    public void Reset() => lastTarget=null;
}
public static class Pathfinding
{
    public static bool CanStep(Tile from, Tile to, Func<Tile, bool> open) => Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y)) == 1 && open(to) && (from.X == to.X || from.Y == to.Y || (open(new Tile(to.X, from.Y)) && open(new Tile(from.X, to.Y))));
    /// <summary>
    /// Unlike Movement.FindPath, this stops at the first tile that meets goal. A given canStep
    /// replaces CanStep entirely, open check included. A maximumSteps of 0 tests only the start.
    /// </summary>
    public static List<Tile>? Find(Tile start, Func<Tile, bool> goal, Func<Tile, bool> open, int maximumSteps, Func<Tile, Tile, bool>? canStep = null)
    {
        var parents = new Dictionary<Tile, Tile>();
        var distances = new Dictionary<Tile, int> { [start] = 0 };
        var queue = new Queue<Tile>();
        queue.Enqueue(start);
        while (queue.TryDequeue(out var current))
        {
            if (goal(current))
            {
                var path = new List<Tile> { current };
                while (current != start)
                {
                    current = parents[current];
                    path.Add(current);
                }
                path.Reverse();
                return path;
            }
            if (distances[current] == maximumSteps) continue;
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var next = new Tile(current.X + dx, current.Y + dy);
                    if (distances.ContainsKey(next) || !(canStep?.Invoke(current, next) ?? CanStep(current, next, open))) continue;
                    distances[next] = distances[current] + 1;
                    parents[next] = current;
                    queue.Enqueue(next);
                }
        }
        return null;
    }
}
