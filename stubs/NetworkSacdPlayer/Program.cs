// Stands in for a compatible network Blu-ray player running the SACD ripping server, a device that cannot be had:
// it serves the SACD disc image named on the command line, sector by sector, over the server's protocol
// (SacdServerProtocol) on loopback, one client at a time, on the port it prints (2002, or the second argument).
// Type localhost:PORT as the player address in the app's Network SACD dialog.
using System.Net;
using System.Net.Sockets;
using static LosslessExtract.Core.Services.Network.SacdServerProtocol;

if (args.Length == 0 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/NetworkSacdPlayer -- disc.iso [port]");
    return 1;
}
var listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : DefaultPort);
listener.Start();
Console.WriteLine($"Serving {args[0]} as a network SACD player on localhost:{((IPEndPoint)listener.LocalEndpoint).Port}");

while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    await using var disc = File.OpenRead(args[0]);
    var stream = new BufferedStream(client.GetStream());
    Console.WriteLine($"{client.Client.RemoteEndPoint} connected");
    try
    {
        Message request;
        do
        {
            request = await ReadAsync(stream);
            byte[]? data = null;
            long result = 0;
            if (request.Type == Size)
                result = disc.Length / SectorSize;
            else if (request.Type == Read)
            {
                // At most 500 sectors at once (the data field's limit); a read past the disc's end answers what is left
                // of it, and none left is a failure (-1).
                data = new byte[Math.Clamp(disc.Length / SectorSize - request.Value, 0, Math.Min((long)request.Count, 500)) * SectorSize];
                disc.Position = request.Value * SectorSize;
                await disc.ReadExactlyAsync(data);
                result = data.Length > 0 ? data.Length / SectorSize : -1;
                if (data.Length == 0) data = null;
            }
            await WriteReplyAsync(stream, request.Type, result, data);
        } while (request.Type != Close);
        Console.WriteLine("Disc closed");
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException)
    {
        Console.WriteLine($"Client gone: {ex.Message}");
    }
}
