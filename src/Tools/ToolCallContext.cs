/*
 * Bundles the pipe client and the default timeout handed to every tool handler, plus a helper that
 * reads an optional pid from tool arguments.
 */
using System.Text.Json;
using ElvoLio.Talsavan;

namespace ElvoLio.Tools;

/// <summary>
/// Contexto compartido inyectado en cada handler de herramienta.
/// </summary>
internal sealed class ToolCallContext
{
    public ITalsavanClient Talsavan { get; }
    public int DefaultTimeoutMs { get; }

    public ToolCallContext(ITalsavanClient talsavan, int defaultTimeoutMs)
    {
        Talsavan = talsavan;
        DefaultTimeoutMs = defaultTimeoutMs;
    }

    public static int? ExtractPid(JsonElement? arguments)
    {
        // Yields a pid only for a positive 32-bit integer; "pid": 0, "pid": "12" and 3.5 all give
        // null, which ResolvePidOrThrow treats as automatic selection.
        if (arguments is JsonElement a &&
            a.ValueKind == JsonValueKind.Object &&
            a.TryGetProperty("pid", out var p) &&
            p.ValueKind == JsonValueKind.Number &&
            p.TryGetInt32(out int pid) && pid > 0)
        {
            return pid;
        }
        return null;
    }
}
