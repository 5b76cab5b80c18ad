// Stand-in for the LINTag device: serves the device protocol (gRPC over HTTP/2 without TLS) on
// 127.0.0.1:PORT and takes firmware files by HTTP PUT /update on 127.0.0.1:UPDATE_PORT.
// Run: dotnet run --project stubs/LINTagDevice [PORT=10032] [UPDATE_PORT=10031]
using LINTagDevice;

var port = args.Length > 0 ? int.Parse(args[0]) : 10032;
var updatePort = args.Length > 1 ? int.Parse(args[1]) : 10031;
var app = DeviceServer.Build(port, updatePort);
Console.WriteLine($"LINTag device stand-in: gRPC on 127.0.0.1:{port}, firmware PUT on 127.0.0.1:{updatePort}/update");
app.Run();
