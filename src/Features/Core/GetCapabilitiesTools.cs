/*
 * Exposes a read-only tool that sends the get_capabilities command through ctx.Talsavan with an
 * empty argument object and only the optional pid as routing. The reply text comes back to the
 * caller as one text content item in a result tied to idEl.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Core;

internal static class GetCapabilitiesTools
{
    public const string IpcToolName = "get_capabilities";

    public const string McpToolName = "ixrevo_" + IpcToolName;
    public const string McpToolTitle = "Get capabilities";
    public const string McpToolDesc = "Get IxreVo system capabilities (units, coordinate system, chapter types, categories).";

    public static Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        int? pid = ToolCallContext.ExtractPid(arguments);

        return WrapTalsavanTextAsync(
            idEl, ctx, pid,
            IpcToolName,
            new { });
    }

    /// <summary>
    /// The input schema has only the properties that ToolCommon.WithPid adds to an empty
    /// dictionary, and it lists no required fields.
    /// </summary>
    public static ToolSpec GetToolSpec() => ToolCommon.ReadOnlyTool(
       name: McpToolName,
       description: McpToolDesc,
       inputSchema: Schema.Obj(ToolCommon.WithPid(new Dictionary<string, object?>()), Array.Empty<string>()),
       title: McpToolTitle
   );
    
    private static async Task<object> WrapTalsavanTextAsync(
    JsonElement idEl,
    ToolCallContext ctx,
    int? pid,
    string cmd,
    object? args,
    int? timeoutOverride = null)
    {
        // A null override falls back to ctx.DefaultTimeoutMs. HandleToolAsync never passes an
        // override, so this tool always uses the default timeout.
        int timeoutMs = timeoutOverride ?? ctx.DefaultTimeoutMs;
        string text = await ctx.Talsavan.CallAsync(pid, cmd, args, timeoutMs).ConfigureAwait(false);
        return JSonHelper.MakeResult(idEl, new { content = new[] { new { type = "text", text } } });
    }
}
