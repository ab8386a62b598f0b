/*
 * Forwards a listing request as the outputs_list command over ctx.Talsavan after checking two
 * optional filters, chapterId and outputType. An invalid value stops with an invalid-params error.
 * Valid values are copied into args only when they narrow the request, so a call with no filters
 * sends an empty dictionary. GetToolSpec registers the tool as read-only, with a schema that
 * requires no property.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Outputs;

internal static class OutputsListTools
{
    public const string IpcToolName = "outputs_list";
    public const string McpToolName = "ixrevo_outputs_list";
    public const string McpToolTitle = "List IxreVo output definitions";
    public const string McpToolDesc = "[READ] Lists output definitions available in a chapter. PREREQ: read chapter skill for valid output values. Output identity is the pair (outputType, outputId) because ids can repeat across output types.";

    public static async Task<object?> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // The pid is read before validation and is only used if the checks below pass.
        var pid = ToolCallContext.ExtractPid(arguments);

        if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        var root = arguments.Value;

        int? chapterId = null;
        // A JSON null chapterId counts as absent. A fraction or an out-of-range number fails
        // TryGetInt32.
        if (root.TryGetProperty("chapterId", out var chapterEl) && chapterEl.ValueKind != JsonValueKind.Null)
        {
            if (chapterEl.ValueKind != JsonValueKind.Number || !chapterEl.TryGetInt32(out var cid))
                return JSonHelper.MakeErrorInvalidParams(idEl, "chapterId must be an integer");
            chapterId = cid;
        }

        string? outputType = null;
        if (root.TryGetProperty("outputType", out var outputTypeEl) && outputTypeEl.ValueKind != JsonValueKind.Null)
        {
            if (outputTypeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "outputType must be a string");
            outputType = (outputTypeEl.GetString() ?? string.Empty).Trim();
            // An empty trimmed string skips the enum check: "  " trims to "", passes here, and is
            // then set to null, which acts like no filter.
            if (outputType.Length > 0 && outputType != "detail" && outputType != "list" && outputType != "sheet" && outputType != "report")
                return JSonHelper.MakeErrorInvalidParams(idEl, "outputType must be one of: detail, list, sheet, report");
            // Only an empty value reaches this reset, because any other non-enum value has already
            // returned an error.
            if (string.IsNullOrWhiteSpace(outputType))
                outputType = null;
        }

        var args = new Dictionary<string, object?>(StringComparer.Ordinal);
        // A chapterId of 0 or none is left out, so the command gets no chapterId. Other values,
        // including negative ones, are sent.
        if (chapterId.HasValue && chapterId.Value != 0)
            args["chapterId"] = chapterId.Value;
        if (!string.IsNullOrWhiteSpace(outputType))
            args["outputType"] = outputType;

        // The reply text is passed through unparsed, as one text content item.
        string text = await ctx.Talsavan.CallAsync(pid, IpcToolName, args, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text } } });
    }

    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.ReadOnlyTool(
            McpToolName,
            McpToolDesc,
            BuildSchema(),
            title: McpToolTitle
        );
    }

    private static JsonSchema BuildSchema()
    {
        var props = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["chapterId"] = new { type = "integer", description = "Optional chapter id. 0 or omitted means current chapter. Non-current chapters are read-only." },
            ["outputType"] = new
            {
                type = "string",
                @enum = new[] { "detail", "list", "sheet", "report" },
                description = "Optional type filter. Output ids are only unique within each outputType."
            }
        };

        // No required list is given, so every property, including the pid added by WithPid, is
        // optional.
        return Schema.Obj(ToolCommon.WithPid(props));
    }

    public static readonly string HelpShort =
    @"ixrevo_outputs_list
Lists outputs in a chapter.
Identity is (outputType, outputId).
Input: chapterId?, outputType?.
Output: { chapterId, items[] }.";

    public static readonly string HelpFull =
    @"ixrevo_outputs_list (full)
Lists output definitions already present in a chapter. Read-only.

Input:
- chapterId: optional int. 0 or omitted means current chapter.
- outputType: optional filter: detail | list | sheet | report.
- pid: optional process id.

Output:
- chapterId: resolved chapter.
- items: output summaries. Each item must include outputType and outputId because ids may repeat across output types and chapters.

Notes:
- Use read_skill('chapters/<chapter-skill>.md') first to learn valid detailTypeId and sectionTypeId values.
- detail and list are primitive outputs.
- sheet references detail outputs.
- report references list outputs.";
}
