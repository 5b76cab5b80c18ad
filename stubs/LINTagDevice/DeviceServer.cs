// Stand-in for the LINTag device: the server around SimulatedDevice, bound to 127.0.0.1 only.
using Dravario.Proto.DAQ.LINTagV1;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace LINTagDevice;

public static class DeviceServer
{
    /// <summary>The device protocol on port (HTTP/2) and the firmware upload on updatePort (HTTP/1.1).</summary>
    public static WebApplication Build(int port, int updatePort)
    {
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
        return app;
    }

    private class DeviceService(SimulatedDevice device) : Dravario.Proto.DAQ.LINTagV1.LINTagDevice.LINTagDeviceBase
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
}
