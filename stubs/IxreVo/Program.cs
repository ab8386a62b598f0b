// A plain stand-in for the IxreVo CAD application, NOT the application. It lets the bridge's own
// code run end to end: it keeps no model and answers every command by echoing it back in the reply
// envelope the bridge reads. For viewport_screenshot_capture it writes a blank PNG to a temp file.
// Start it before the bridge: dotnet run --project stubs/IxreVo
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Text.Json;

// Same prefix as the bridge's Program.PipePrefix; the pipe is prefix + this process's pid.
const string PipePrefix = "ixrevo_mcp_";
string pipeName = PipePrefix + Environment.ProcessId;
Console.Error.WriteLine($"[IxreVo stand-in] listening on pipe {pipeName}");

// One request per connection, as TalsavanClient connects once per call. The next instance listens
// before the served one is disposed, so a client that connects meanwhile is not reset.
NamedPipeServerStream NewServer() => new(pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
var next = NewServer();
while (true)
{
    await next.WaitForConnectionAsync();
    using var pipe = next;
    next = NewServer();
    try
    {
        var sw = Stopwatch.StartNew();
        var lenBuf = new byte[4];
        await pipe.ReadExactlyAsync(lenBuf);
        var body = new byte[BitConverter.ToUInt32(lenBuf)];
        await pipe.ReadExactlyAsync(body);

        using var request = JsonDocument.Parse(body);
        string cmd = request.RootElement.GetProperty("cmd").GetString() ?? "";
        JsonElement cmdArgs = request.RootElement.GetProperty("args");
        object result = cmd == "viewport_screenshot_capture" ? Screenshot(cmdArgs) : new { cmd, args = cmdArgs };

        byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new
        {
            ok = true,
            result,
            error = (object?)null,
            context = new { time_ms = sw.ElapsedMilliseconds },
        });
        await pipe.WriteAsync(BitConverter.GetBytes((uint)reply.Length));
        await pipe.WriteAsync(reply);
        await pipe.FlushAsync();
        Console.Error.WriteLine($"[IxreVo stand-in] {cmd}");
    }
    catch (Exception e)
    {
        Console.Error.WriteLine($"[IxreVo stand-in] bad request: {e.Message}");
    }
}

// A blank white image maxWidth wide at a 16:9 viewport ratio, written as a real PNG file.
static object Screenshot(JsonElement args)
{
    int width = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("maxWidth", out var w) && w.TryGetInt32(out var mw)
        ? Math.Clamp(mw, 1, 4096) : 1280;
    int height = Math.Max(1, width * 9 / 16);
    string path = Path.Combine(Path.GetTempPath(), $"ixrevo_viewport_{Guid.NewGuid():N}.png");
    File.WriteAllBytes(path, BlankPng(width, height));
    return new { tempFilePath = path, format = "png", mimeType = "image/png", width, height };
}

static byte[] BlankPng(int width, int height)
{
    var ihdr = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
    BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
    ihdr[8] = 8; // 8-bit grayscale, no interlace

    var pixels = new MemoryStream();
    using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
    {
        var row = new byte[width + 1]; // filter byte 0, then white
        Array.Fill(row, (byte)0xFF, 1, width);
        for (int y = 0; y < height; y++)
            z.Write(row);
    }

    var png = new MemoryStream();
    png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
    Chunk(png, "IHDR", ihdr);
    Chunk(png, "IDAT", pixels.ToArray());
    Chunk(png, "IEND", Array.Empty<byte>());
    return png.ToArray();
}

static void Chunk(Stream png, string type, byte[] data)
{
    var buf = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
    png.Write(buf);
    byte[] typed = [.. type.Select(c => (byte)c), .. data];
    png.Write(typed);
    uint crc = 0xFFFFFFFF;
    foreach (byte b in typed)
    {
        crc ^= b;
        for (int k = 0; k < 8; k++)
            crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
    }
    BinaryPrimitives.WriteUInt32BigEndian(buf, ~crc);
    png.Write(buf);
}
