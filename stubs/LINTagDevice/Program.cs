// Stand-in for the LINTag device: serves the device protocol (gRPC over HTTP/2 without TLS) on
// 127.0.0.1:PORT and takes firmware files by HTTP PUT /update on 127.0.0.1:UPDATE_PORT.
// Run: dotnet run --project stubs/LINTagDevice [PORT=10032] [UPDATE_PORT=10031]
using Dravario.Proto.DAQ.LINTagV1;
using Grpc.Core;
using LINTagDevice;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var port = args.Length > 0 ? int.Parse(args[0]) : 10032;
var updatePort = args.Length > 1 ? int.Parse(args[1]) : 10031;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(System.Net.IPAddress.Loopback, port, o => o.Protocols = HttpProtocols.Http2);
    k.Listen(System.Net.IPAddress.Loopback, updatePort, o => o.Protocols = HttpProtocols.Http1);
});
builder.Services.AddGrpc();
var device = new SimulatedDevice();
builder.Services.AddSingleton(device);

var app = builder.Build();
app.MapGrpcService<DeviceService>();
app.MapPut("/update", async (HttpRequest request) =>
{
    var size = 0L;
    var buffer = new byte[81920];
    int read;
    while ((read = await request.Body.ReadAsync(buffer)) > 0) size += read;
    return Results.Text($"received {size} bytes");
});
device.Start(app.Lifetime.ApplicationStopping);
Console.WriteLine($"LINTag device stand-in: gRPC on 127.0.0.1:{port}, firmware PUT on 127.0.0.1:{updatePort}/update");
app.Run();

internal class DeviceService(SimulatedDevice device) : Dravario.Proto.DAQ.LINTagV1.LINTagDevice.LINTagDeviceBase
{
    public override async Task StreamState(StateRequest request, IServerStreamWriter<State> responseStream, ServerCallContext context)
    {
        await foreach (var state in device.SubscribeStates(context.CancellationToken).ReadAllAsync(context.CancellationToken))
            await responseStream.WriteAsync(state);
    }

    public override Task<UpdateReply> Update(Settings request, ServerCallContext context)
    {
        device.Update(request);
        return Task.FromResult(new UpdateReply());
    }

    public override async Task StreamTags(TagRequest request, IServerStreamWriter<TagPack> responseStream, ServerCallContext context)
    {
        await foreach (var pack in device.SubscribeTags(context.CancellationToken).ReadAllAsync(context.CancellationToken))
            await responseStream.WriteAsync(pack);
    }
}
