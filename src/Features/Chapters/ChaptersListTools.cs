/*
 * Lists chapter ids by sending the "chapters_list" command with empty arguments to the Talsavan
 * client and returning its JSON text unchanged in a single text content item. Only the optional
 * pid is read from the arguments, and no other input is validated. GetToolSpec publishes a
 * read-only tool whose schema holds only what ToolCommon.WithPid adds to an empty property set.
 */
using System.Text.Json;
using ElvoLio.Talsavan;
using ElvoLio.Tools;

namespace ElvoLio.Features.Chapters;

internal static class ChaptersListTools
{
    public const string IpcToolName = "chapters_list";

    public const string McpToolName = "ixrevo_chapters_list";
    public const string McpToolTitle = "List chapters";
    public const string McpToolDesc =
        "[READ] Returns all chapter ids in the active project. Follow with chapters_get(mode=summary) to identify chapter types and names.";

    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);

        // An empty anonymous object is sent, so any other properties in arguments are ignored
        // rather than rejected.
        var resultJson = await ctx.Talsavan.CallAsync(
                pid, IpcToolName,
                new { },
                ctx.DefaultTimeoutMs)
            .ConfigureAwait(false);

        return JSonHelper.MakeResult(idEl, new { content = new[] { new { type = "text", text = resultJson } } });
    }

    
    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.ReadOnlyTool(
            name: McpToolName,
            description: McpToolDesc,
            inputSchema: Schema.Obj(ToolCommon.WithPid(new Dictionary<string, object?>()), Array.Empty<string>()),
            title: McpToolTitle);
    }
    public static readonly string HelpShort = """
ixrevo_chapters_list
Lists chapter ids of the active project.
Input: pid?
Output: { chapterIds[] }.
""";

    public static readonly string HelpFull = """
ixrevo_chapters_list (full)
Returns the list of chapter ids of the active project. Read-only.

Input:
- pid: optional process id.

Output:
- chapterIds: array of chapter ids (int[]).

Notes:
- Use together with "chapters_get" to retrieve chapter data.

Errors:
- no_instance
- no_active_project.
""";
}
