/*
 * Runs TalsavanClient against a real NamedPipeServerStream in byte mode. The pipe is named by the
 * client's prefix plus the number passed to CallAsync. Frames are a 4-byte BitConverter length
 * followed by UTF-8 JSON. A GUID in each prefix keeps pipe names from clashing between runs.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ElvoLio.Talsavan;

namespace ElvoLio.Tests;

public class TalsavanClientTests
{
    /// <summary>
    /// With camelCase, the anonymous Handles and Name members arrive as "handles" and "name" under
    /// args.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    [Fact]
    public async Task CallAsync_frames_the_request_in_bytes_and_returns_the_whole_reply()
    {
        string prefix = $"test_{Guid.NewGuid():N}_";
        // Non-ASCII text makes the byte count differ from the char count, so a length taken from
        // chars would cut the body short.
        const string reply = """{"ok":true,"result":{"name":"año ñandú"}}""";
        using var server = new NamedPipeServerStream(prefix + 77, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serverTask = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var len = new byte[4];
            await server.ReadExactlyAsync(len);
            // BitConverter reads the length in machine byte order, which is the same order the
            // client is expected to write it in.
            var body = new byte[BitConverter.ToUInt32(len)];
            await server.ReadExactlyAsync(body);
            var replyBytes = Encoding.UTF8.GetBytes(reply);
            await server.WriteAsync(BitConverter.GetBytes((uint)replyBytes.Length));
            await server.WriteAsync(replyBytes);
            // The server hands back the request text so it can be checked after the client
            // returns.
            return Encoding.UTF8.GetString(body);
        });

        var client = new TalsavanClient(prefix, CamelCase);
        string text = await client.CallAsync(77, "elements_get", new { Handles = new[] { 5 }, Name = "ñ" }, 5000);

        Assert.Equal(reply, text);
        using var request = JsonDocument.Parse(await serverTask);
        Assert.Equal("elements_get", request.RootElement.GetProperty("cmd").GetString());
        Assert.Equal("ñ", request.RootElement.GetProperty("args").GetProperty("name").GetString());
        Assert.Equal(5, request.RootElement.GetProperty("args").GetProperty("handles")[0].GetInt32());
    }

    [Fact]
    public async Task CallAsync_against_a_server_that_never_answers_is_cancelled_within_the_timeout()
    {
        string prefix = $"test_{Guid.NewGuid():N}_";
        // This server never reads or writes, so only the 300 ms timeout can end the call.
        using var server = new NamedPipeServerStream(prefix + 78, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The accept may never complete (a busy machine can cancel the connect first); disposing
        // server ends it. The bound makes a CallAsync that ignored its timeout fail, not hang.
        _ = server.WaitForConnectionAsync();

        var client = new TalsavanClient(prefix, CamelCase);
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.CallAsync(78, "ping", new { }, 300).WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
