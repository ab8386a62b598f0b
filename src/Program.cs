using System.Text.Json;
using ElvoLio.Rpc;
using ElvoLio.Talsavan;

namespace ElvoLio;

/// <summary>
/// Arranque: stdin/stdout llevan el protocolo MCP; los logs van a stderr.
/// </summary>
internal static class Program
{
    /// <summary>IxreVo listens on the pipe named by this prefix plus its pid.</summary>
    public const string PipePrefix = "ixrevo_mcp_";
    private const int DefaultTimeoutMs = 30000;

    public static async Task Main()
    {
        var talsavan = new TalsavanClient(PipePrefix, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // The same skills folder next to the binary that ReadSkillTools reads.
        var systemPrompt = SkillsLoader.LoadSystemPrompt(Path.Combine(AppContext.BaseDirectory, "skills"));
        var dispatcher = new RpcDispatcher(talsavan, DefaultTimeoutMs, systemPrompt);
        await new RpcServer(dispatcher).RunAsync(Console.In, Console.Out);
    }
}
