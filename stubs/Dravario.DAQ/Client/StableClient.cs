// Stand-in for the maker's self-reconnecting client: runs a session against Uri, and after it ends
// or fails waits a moment and runs it again; a new Uri restarts it.
using Grpc.Net.Client;

namespace Dravario.DAQ.Client;

public class StableClient(Func<GrpcChannel, Uri, CancellationToken, Task> session)
{
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private Uri? _uri;

    public static TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    public Uri? Uri
    {
        get => _uri;
        set
        {
            lock (_lock)
            {
                if (Equals(_uri, value)) return;
                _uri = value;
                _cts?.Cancel();
                _cts = null;
                if (value == null) return;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                Task.Run(() => Run(value, token));
            }
        }
    }

    private async Task Run(Uri uri, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var channel = GrpcChannel.ForAddress(uri);
                await session(channel, uri, token);
            }
            catch
            {
                // connection lost or refused: try again below
            }
            try { await Task.Delay(RetryDelay, token); }
            catch (OperationCanceledException) { }
        }
    }
}
