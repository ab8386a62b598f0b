/*
 * Asks the target process for its active project state by sending the project_get command with an
 * empty argument object, then returns the reply text. HandleToolAsync reads only the pid and hands
 * off to WrapTalsavanTextAsync, which makes the call and builds the result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Project;

internal static class ProjectGetTools
{
    public const string IpcToolName = "project_get";
    public const string McpToolName = "ixrevo_project_get";
    public const string McpToolTitle = "Get active project";
    public const string McpToolDesc = "[READ] Returns active project state and file path. Use as first call to verify a project is open before any operation.";

    /// <summary>
    /// Nothing but the pid is read from the arguments, so other properties are ignored and no shape
    /// check is made.
    /// </summary>
    public static Task<object?> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);
        return WrapTalsavanTextAsync(idEl, ctx, pid, IpcToolName, new { }, ctx.DefaultTimeoutMs);
    }

    public static ToolSpec GetToolSpec()
    {
        // The schema holds only the pid property that WithPid adds.
        return ToolCommon.ReadOnlyTool(McpToolName, McpToolDesc, Schema.Obj(ToolCommon.WithPid(new Dictionary<string, object>())), title: McpToolTitle);
    }

    private static async Task<object?> WrapTalsavanTextAsync(JsonElement idEl, ToolCallContext ctx, int? pid, string cmd, object args, int? timeoutOverride = null)
    {
        // A null override falls back to ctx.DefaultTimeoutMs.
        int effectiveTimeout = timeoutOverride ?? ctx.DefaultTimeoutMs;
        string text = await ctx.Talsavan.CallAsync(pid, cmd, args, effectiveTimeout).ConfigureAwait(false);
        // The reply text is wrapped unparsed as the single text content item.
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text } } });
    }

    public static readonly string HelpShort =
    @"ixrevo_project_get
Gets active project state and path.
Input: pid?.
Output: { isOpen, path?, pid }.";

    public static readonly string HelpFull =
    @"ixrevo_project_get (full)
Returns the active project state for the target process. Read-only.

Input:
- pid: optional process id.

Output:
- isOpen: true if a project is currently open.
- path: project file path when a project is open.
- pid: resolved target process id.

Notes:
- Use this tool to check whether a project is open before calling project-dependent tools.

Errors:
- no_instance
- ambiguous_pid.";
}
