namespace Guardian.Service;

/// <summary>How many blocked names the DNS filter has answered since the service started
/// (A queries only, so a browser's A and AAAA pair counts once).</summary>
public static class BlockCounter
{
    static long _count;

    public static void Increment() => Interlocked.Increment(ref _count);
}
