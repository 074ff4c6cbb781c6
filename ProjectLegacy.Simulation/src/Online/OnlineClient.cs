/*
 * Checks that the server's release matches this client, and queues game commands for a consumer
 * loop. Producers call Enqueue from any thread. A consumer awaits WaitForWorkAsync, then takes
 * commands in arrival order with TakeBatch. RequestDrain, IsDrained and ResumeAfterDrain let a
 * caller wait for the queue to empty. The two records carry a frame revision with an optional full
 * JSON object and optional path-based changes.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace ProjectLegacy.Simulation.Online;

public static class ClientRelease
{
    public const string Version = "2026.11.02.1";
    public const string DownloadUrl = "https://downloads.example/download.html";

    public static string UpdateMessage(string required) =>
        $"Client update required ({required}). Download the latest client from downloads.example/download.html.";

    /// <summary>
    /// A game mismatch or a blank version throws a plain InvalidOperationException. Only a version
    /// or protocol mismatch throws ClientUpdateRequiredException, whose message names the server's
    /// required version.
    /// </summary>
    public static void Verify(ServerRelease server)
    {
        if (server.Game != "Zennevo" || string.IsNullOrWhiteSpace(server.ClientVersion))
            throw new InvalidOperationException("The server could not confirm its client version. Please try again shortly.");
        if (server.ClientVersion != Version || server.Protocol != 3)
            throw new ClientUpdateRequiredException(UpdateMessage(server.ClientVersion));
    }
}

public sealed record ServerRelease(string Game, int Protocol, string ClientVersion);

public sealed class ClientUpdateRequiredException : InvalidOperationException
{
    public ClientUpdateRequiredException(string message) : base(message) { }
}

public sealed class CommandOutbox
{
    private readonly ConcurrentQueue<GameCommand> commands=new();
    /// <summary>
    /// Capped at one permit, this acts as a wake flag rather than a counter. Signal releases only
    /// when the flag is unset, and swallows the SemaphoreFullException raised when two threads race
    /// to set it.
    /// </summary>
    private readonly SemaphoreSlim wake=new(0,1);
    private int drainRequested;

    public int Count=>commands.Count;
    public bool DrainRequested=>Volatile.Read(ref drainRequested)!=0;
    public bool IsDrained=>DrainRequested&&commands.IsEmpty;

    public void Enqueue(GameCommand command)
    {
        commands.Enqueue(command);
        Signal();
    }

    private void Signal()
    {
        if(wake.CurrentCount!=0) return;
        try { wake.Release(); }
        catch(SemaphoreFullException) { }
    }

    public void RequestDrain()
    {
        Volatile.Write(ref drainRequested,1);
        Signal();
    }

    public void ResumeAfterDrain()=>Volatile.Write(ref drainRequested,0);

    public GameCommand[] TakeBatch(int maximum=16)
    {
        if(maximum<=0) throw new ArgumentOutOfRangeException(nameof(maximum));
        var batch=new List<GameCommand>(Math.Min(maximum,commands.Count));
        while(batch.Count<maximum&&commands.TryDequeue(out var command)) batch.Add(command);
        // Clears the wake flag after taking commands. Commands left beyond maximum are still
        // picked up, because WaitForWorkAsync checks the queue before it blocks.
        wake.Wait(0);
        return batch.ToArray();
    }

    public async Task WaitForWorkAsync(TimeSpan idleInterval,CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Returns after idleInterval even with no work, and returns at once while a drain is
        // requested.
        if(!DrainRequested&&commands.IsEmpty) await wake.WaitAsync(idleInterval,cancellation).ConfigureAwait(false);
    }

    public void Clear()
    {
        while(commands.TryDequeue(out _)) { }
        wake.Wait(0);
    }
}

public sealed record FrameChange(string[] Path,JsonNode? Value,bool Remove=false,int Start=-1,int Delete=0);
public sealed record FrameUpdate(long Revision,long Baseline,JsonObject? Full,FrameChange[]? Changes);
