// Stand-in for the maker's LINTag v1 client: a control connection (state stream, updates) and a data
// connection (tag stream), each a StableClient.
using System.Threading.Channels;
using Dravario.DAQ.Client;
using Dravario.Proto.DAQ.LINTagV1;
using Grpc.Core;
using Grpc.Net.Client;

namespace Dravario.DAQ.LINTagV1;

public interface IClient
{
    /// <summary>Each device state, on the synchronization context that created the client.</summary>
    event EventHandler<State> StateReceived;

    /// <summary>Each pack of tags, on the receiving thread.</summary>
    event EventHandler<DataPack> DataReceived;

    /// <summary>The device address when the control connection comes up, null when it is lost.</summary>
    event EventHandler<Uri?> ClientConnected;

    bool ControlConnected { get; }

    /// <summary>Sends settings to the device; before a connection they wait for it.</summary>
    void Update(Settings settings);
}

public class Client : IClient
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly Channel<Settings> _updates = Channel.CreateUnbounded<Settings>();

    public Client()
    {
        ControlClient = new StableClient(RunControl);
        DataClient = new StableClient(RunData);
    }

    public event EventHandler<State>? StateReceived;
    public event EventHandler<DataPack>? DataReceived;
    public event EventHandler<Uri?>? ClientConnected;

    public StableClient ControlClient { get; }
    public StableClient DataClient { get; }
    public bool ControlConnected { get; private set; }

    public void Update(Settings settings) => _updates.Writer.TryWrite(settings.Clone());

    private void Raise(Action raise)
    {
        if (_context == null) raise();
        else _context.Post(_ => raise(), null);
    }

    private async Task RunControl(GrpcChannel channel, Uri uri, CancellationToken token)
    {
        var device = new LINTagDevice.LINTagDeviceClient(channel);
        // What was updated while no connection was held goes first, so the first state has it.
        while (_updates.Reader.TryPeek(out var pending))
        {
            await device.UpdateAsync(pending, cancellationToken: token);
            _updates.Reader.TryRead(out _);
        }
        using var stream = device.StreamState(new StateRequest(), cancellationToken: token);
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        Task? sender = null;
        try
        {
            await foreach (var state in stream.ResponseStream.ReadAllAsync(token))
            {
                if (sender == null)
                {
                    ControlConnected = true;
                    Raise(() => ClientConnected?.Invoke(this, uri));
                    sender = SendUpdates(device, session.Token);
                }
                Raise(() => StateReceived?.Invoke(this, state));
            }
        }
        finally
        {
            session.Cancel();
            if (sender != null)
            {
                ControlConnected = false;
                Raise(() => ClientConnected?.Invoke(this, null));
            }
        }
    }

    private async Task SendUpdates(LINTagDevice.LINTagDeviceClient device, CancellationToken token)
    {
        try
        {
            while (await _updates.Reader.WaitToReadAsync(token))
            {
                var settings = await _updates.Reader.ReadAsync(token);
                await device.UpdateAsync(settings, cancellationToken: token);
            }
        }
        catch (Exception)
        {
            // the session ended; later updates wait for the next one
        }
    }

    private async Task RunData(GrpcChannel channel, Uri uri, CancellationToken token)
    {
        var device = new LINTagDevice.LINTagDeviceClient(channel);
        using var stream = device.StreamTags(new TagRequest(), cancellationToken: token);
        await foreach (var pack in stream.ResponseStream.ReadAllAsync(token))
            DataReceived?.Invoke(this, new DataPack(pack.Tags.Memory));
    }
}
