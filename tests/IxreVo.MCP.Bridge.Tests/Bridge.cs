using System.Text.Json;
using ElvoLio.Rpc;
using ElvoLio.Talsavan;

namespace ElvoLio.Tests;

/// <summary>
/// Fake IxreVo for the tests: records each command with its arguments serialized as the real
/// client sends them (camelCase), and answers Reply.
/// </summary>
internal sealed class FakeTalsavan : ITalsavanClient
{
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string Reply { get; set; } = """{"ok":true,"result":{"done":true},"error":null}""";
    public Exception? Throw { get; set; }
    public List<(string Cmd, JsonElement Args, int TimeoutMs)> Calls { get; } = new();

    public Task<string> CallAsync(int? pid, string cmd, object args, int timeoutMs)
    {
        if (Throw != null)
            throw Throw;
        Calls.Add((cmd, JsonSerializer.SerializeToElement(args, CamelCase), timeoutMs));
        return Task.FromResult(Reply);
    }

    public int ResolvePidOrThrow(int? pid) => pid ?? 4242;
}

/// <summary>
/// Drives the bridge as Program joins it: RpcServer over an RpcDispatcher, lines in, lines out.
/// </summary>
internal static class Bridge
{
    public const string Init = """{"jsonrpc":"2.0","id":0,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""";

    public static async Task<List<JsonElement>> RunLines(ITalsavanClient talsavan, params string[] lines)
    {
        var prompt = SkillsLoader.LoadSystemPrompt(Path.Combine(AppContext.BaseDirectory, "skills"));
        var dispatcher = new RpcDispatcher(talsavan, 30000, prompt);
        var output = new StringWriter();
        await new RpcServer(dispatcher).RunAsync(new StringReader(string.Join("\n", lines)), output);
        return output.ToString()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement.Clone())
            .ToList();
    }

    public static string CallLine(string tool, string argumentsJson, int id = 1) =>
        $$$"""{"jsonrpc":"2.0","id":{{{id}}},"method":"tools/call","params":{"name":"{{{tool}}}","arguments":{{{argumentsJson}}}}}""";

    /// <summary>initialize, then one tools/call; returns the tools/call reply.</summary>
    public static async Task<JsonElement> Call(ITalsavanClient talsavan, string tool, string argumentsJson = "{}") =>
        (await RunLines(talsavan, Init, CallLine(tool, argumentsJson)))[^1];

    public static string Text(JsonElement reply, int index = 0) =>
        reply.GetProperty("result").GetProperty("content")[index].GetProperty("text").GetString()!;

    /// <summary>
    /// Calls a forwarding tool with good input: asserts one IPC command and the reply passed on as
    /// text content, and returns the arguments sent.
    /// </summary>
    public static async Task<JsonElement> Forwarded(string tool, string argumentsJson, string ipcCmd)
    {
        var fake = new FakeTalsavan();
        var reply = await Call(fake, tool, argumentsJson);
        Assert.Equal(fake.Reply, Text(reply));
        var call = Assert.Single(fake.Calls);
        Assert.Equal(ipcCmd, call.Cmd);
        return call.Args;
    }

    /// <summary>Asserts a -32602 reply whose detail starts with <paramref name="detail"/>, and that nothing was sent.</summary>
    public static async Task Invalid(string tool, string argumentsJson, string detail)
    {
        var fake = new FakeTalsavan();
        var reply = await Call(fake, tool, argumentsJson);
        var error = reply.GetProperty("error");
        Assert.Equal(-32602, error.GetProperty("code").GetInt32());
        Assert.StartsWith(detail, error.GetProperty("data").GetString());
        Assert.Empty(fake.Calls);
    }

    /// <summary>The inputSchema of every tool in tools/list, by tool name.</summary>
    public static async Task<Dictionary<string, JsonElement>> ListedSchemas()
    {
        var list = (await RunLines(new FakeTalsavan(), Init, """{"jsonrpc":"2.0","id":1,"method":"tools/list"}"""))[1];
        return list.GetProperty("result").GetProperty("tools").EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!, t => t.GetProperty("inputSchema"));
    }

    /// <summary>Compact JSON of an element, for whole-value comparisons.</summary>
    public static string Json(JsonElement el) => JsonSerializer.Serialize(el);
}
