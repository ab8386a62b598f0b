/*
 * Drives the bridge's JSON-RPC loop by passing raw request lines to Bridge.RunLines with a fresh
 * FakeTalsavan, then checks the parsed replies. The tests cover version negotiation in initialize,
 * the advertised tool list and whether its names dispatch, refusal of tool calls before
 * initialize, protocol errors for bad tool names, silence for malformed lines and notifications,
 * and how IPC exceptions are reported. Requests that need an initialized session send Bridge.Init
 * first, so their own reply sits at index 1.
 */
using System.Text.Json;

namespace ElvoLio.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Both a matching and a foreign requested version must get back the same "2025-06-18" answer.
    /// </summary>
    [Theory]
    [InlineData("2025-06-18")]
    [InlineData("1999-01-01")]
    public async Task Initialize_negotiates_the_supported_version_and_names_the_server(string requested)
    {
        // The raw string stops after "protocolVersion": and the interpolated tail adds the quoted
        // version and two closing braces, since "}}}}" in a $-string yields "}}". For "1999-01-01"
        // the line ends "1999-01-01"}}.
        var replies = await Bridge.RunLines(new FakeTalsavan(),
            """{"jsonrpc":"2.0","id":"a","method":"initialize","params":{"clientInfo":{"name":"c","version":"1"},"protocolVersion":""" + $"\"{requested}\"}}}}");

        var reply = Assert.Single(replies);
        Assert.Equal("2.0", reply.GetProperty("jsonrpc").GetString());
        Assert.Equal("a", reply.GetProperty("id").GetString());
        var result = reply.GetProperty("result");
        Assert.Equal("2025-06-18", result.GetProperty("protocolVersion").GetString());
        Assert.Equal("IxreVo.MCP.Bridge", result.GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.False(result.GetProperty("capabilities").GetProperty("tools").GetProperty("listChanged").GetBoolean());
    }

    [Fact]
    public async Task Tools_list_names_resolve_to_their_handlers()
    {
        var list = (await Bridge.RunLines(new FakeTalsavan(), Bridge.Init, """{"jsonrpc":"2.0","id":1,"method":"tools/list"}"""))[1];
        var tools = list.GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        Assert.NotEmpty(tools);

        var lines = new List<string> { Bridge.Init };
        foreach (var tool in tools)
        {
            Assert.Equal("object", tool.GetProperty("inputSchema").GetProperty("type").GetString());
            Assert.False(string.IsNullOrEmpty(tool.GetProperty("description").GetString()));
            // Using lines.Count as the id gives ids 1, 2, 3… because Init holds slot 0. Empty
            // arguments may fail validation, but only "method not found" fails this test.
            lines.Add(Bridge.CallLine(tool.GetProperty("name").GetString()!, "{}", lines.Count));
        }
        var replies = await Bridge.RunLines(new FakeTalsavan(), lines.ToArray());

        // One reply per line shows that every listed name was answered.
        Assert.Equal(lines.Count, replies.Count);
        foreach (var reply in replies.Skip(1))
            Assert.False(reply.TryGetProperty("error", out var e) && e.GetProperty("code").GetInt32() == -32601, Bridge.Json(reply));
    }

    [Theory]
    [InlineData("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""")]
    [InlineData("""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{"name":"ixrevo_help"}}""")]
    public async Task Tools_before_initialize_are_refused(string line)
    {
        var reply = Assert.Single(await Bridge.RunLines(new FakeTalsavan(), line));
        // No Bridge.Init line is sent, so both tools/list and tools/call must be refused with
        // -32002.
        Assert.Equal(-32002, reply.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Theory]
    [InlineData("""{"name":"ixrevo_nope"}""", -32601)]
    [InlineData("""{"arguments":{}}""", -32602)]
    public async Task Tools_call_without_a_known_name_is_a_protocol_error(string @params, int code)
    {
        var replies = await Bridge.RunLines(new FakeTalsavan(), Bridge.Init,
            $$$"""{"jsonrpc":"2.0","id":1,"method":"tools/call","params":{{{@params}}}}""");
        Assert.Equal(code, replies[1].GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Bad_json_and_notifications_get_no_reply_and_the_loop_goes_on_until_exit()
    {
        // The malformed line and the id-less notification get no reply. The exit line ends the
        // loop, so ping 9 is never answered and only ids 7 and 8 come back.
        var replies = await Bridge.RunLines(new FakeTalsavan(),
            "{not json",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":7,"method":"ping"}""",
            """{"jsonrpc":"2.0","id":8,"method":"shutdown"}""",
            """{"jsonrpc":"2.0","method":"exit"}""",
            """{"jsonrpc":"2.0","id":9,"method":"ping"}""");

        Assert.Equal(new[] { 7, 8 }, replies.Select(r => r.GetProperty("id").GetInt32()));
        Assert.All(replies, r => Assert.Equal(JsonValueKind.Object, r.GetProperty("result").ValueKind));
    }

    /// <summary>
    /// Each exception type is paired with the code its tool result text must start with.
    /// </summary>
    public static IEnumerable<object[]> IpcFailures() => new[]
    {
        new object[] { new OperationCanceledException("late"), "ipc_timeout" },
        new object[] { new IOException("broken pipe"), "ipc_transport_error" },
        new object[] { new InvalidOperationException("none running"), "talsavan_unavailable" },
        new object[] { new FormatException("odd"), "tool_execution_error" },
    };

    [Theory]
    [MemberData(nameof(IpcFailures))]
    public async Task Ipc_failures_become_tool_error_results(Exception failure, string code)
    {
        var reply = await Bridge.Call(new FakeTalsavan { Throw = failure }, "ixrevo_elements_list", """{"scope":"all"}""");

        Assert.True(reply.GetProperty("result").GetProperty("isError").GetBoolean());
        // The result text starts with the error category and also carries the exception message.
        Assert.StartsWith(code, Bridge.Text(reply));
        Assert.Contains(failure.Message, Bridge.Text(reply));
    }
}
