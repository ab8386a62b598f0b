namespace ElvoLio;

/// <summary>
/// Logs to stderr only, because stdout carries the protocol.
/// </summary>
internal static class McpLogger
{
    public static void Error(string message)
    {
        try { Console.Error.WriteLine($"[IxreVo.MCP.Bridge] {message}"); } catch { }
    }
}
