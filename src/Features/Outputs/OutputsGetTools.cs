/*
 * Validates a request to read specific outputs and forwards it as the outputs_get command over
 * ctx.Talsavan. HandleToolAsync parses an optional chapter id, the required list of (outputType,
 * outputId) pairs and an optional mode. It stops at the first invalid field with an invalid-params
 * error. The rebuilt arguments always carry outputs and mode, and carry chapterId only when it is
 * non-zero. GetToolSpec registers the tool as read-only, using the schema from BuildSchema.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Outputs;

internal static class OutputsGetTools
{
    public const string IpcToolName = "outputs_get";
    public const string McpToolName = "ixrevo_outputs_get";
    public const string McpToolTitle = "Get IxreVo output definitions";
    public const string McpToolDesc = "[READ] Reads output definitions from a chapter. PREREQ: read chapter skill for valid output values. Each requested output is identified by the pair (outputType, outputId).";

    public static async Task<object?> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // The pid is read before validation and is only used once every check below passes.
        var pid = ToolCallContext.ExtractPid(arguments);

        if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        var root = arguments.Value;

        // null means no chapter was given. A JSON null chapterId is handled the same as an absent
        // one.
        int? chapterId = null;
        if (root.TryGetProperty("chapterId", out var chapterEl) && chapterEl.ValueKind != JsonValueKind.Null)
        {
            // A non-number, a fraction such as 1.5, or a value outside int range all produce this
            // same error.
            if (chapterEl.ValueKind != JsonValueKind.Number || !chapterEl.TryGetInt32(out int cid))
                return JSonHelper.MakeErrorInvalidParams(idEl, "chapterId must be an integer");
            chapterId = cid;
        }

        if (!root.TryGetProperty("outputs", out var outputsEl) || outputsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "outputs must be an array");

        // The capacity is at least 1. An empty array is rejected only after the loop.
        var outputs = new List<Dictionary<string, object?>>(Math.Max(outputsEl.GetArrayLength(), 1));
        int index = 0;
        foreach (var outputEl in outputsEl.EnumerateArray())
        {
            if (outputEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}] must be an object");

            if (!outputEl.TryGetProperty("outputType", out var outputTypeEl) || outputTypeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputType must be a string");

            // The value is trimmed before the ordinal comparison, so " list " passes as list but
            // "List" fails.
            string outputType = (outputTypeEl.GetString() ?? string.Empty).Trim();
            if (outputType != "detail" && outputType != "list" && outputType != "sheet" && outputType != "report")
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputType must be one of: detail, list, sheet, report");

            // The string "7" fails the kind check, and 7.5 or 2147483648 fails TryGetInt32.
            if (!outputEl.TryGetProperty("outputId", out var outputIdEl) || outputIdEl.ValueKind != JsonValueKind.Number || !outputIdEl.TryGetInt32(out var outputId))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputId must be an integer");

            // Only the two identity keys are kept, so other properties of the entry are not
            // forwarded.
            outputs.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["outputType"] = outputType,
                ["outputId"] = outputId
            });

            index++;
        }

        if (outputs.Count == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "outputs must be non-empty array");

        // mode defaults to full and is always sent, so the command gets an explicit level even
        // when the caller omits it.
        string mode = "full";
        if (root.TryGetProperty("mode", out var modeEl) && modeEl.ValueKind != JsonValueKind.Null)
        {
            if (modeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be a string");

            // After trimming, an empty or whitespace-only mode becomes "" and fails the check
            // below. An absent or null mode does not fail.
            mode = (modeEl.GetString() ?? string.Empty).Trim();
            if (mode != "summary" && mode != "properties" && mode != "full")
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be one of: summary, properties, full");
        }

        var cmdArgs = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["outputs"] = outputs,
            ["mode"] = mode
        };

        // A chapterId of 0 is dropped just like an omitted one, matching the schema text that 0
        // means the current chapter. Negative values are forwarded as given.
        if (chapterId.HasValue && chapterId.Value != 0)
            cmdArgs["chapterId"] = chapterId.Value;

        // The reply text is returned unparsed, as the single text content item of the result.
        string text = await ctx.Talsavan.CallAsync(pid, IpcToolName, cmdArgs, ctx.DefaultTimeoutMs).ConfigureAwait(false);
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

    public static JsonSchema BuildSchema()
    {
        // Each entry schema requires both keys and limits outputType to the same four values the
        // handler checks.
        var outputSchema = Schema.Obj(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["outputType"] = new { type = "string", @enum = new[] { "detail", "list", "sheet", "report" } },
            ["outputId"] = new { type = "integer" }
        }, required: new[] { "outputType", "outputId" });

        var outputsArray = new
        {
            type = "array",
            minItems = 1,
            description = "Outputs to read. Identity is the pair (outputType, outputId).",
            items = outputSchema
        };

        // WithPid below adds the pid property to these. Only outputs is required.
        var props = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["chapterId"] = new { type = "integer", description = "Optional chapter id. 0 or omitted means current chapter. Non-current chapters are read-only." },
            ["outputs"] = outputsArray,
            ["mode"] = new { type = "string", @enum = new[] { "summary", "properties", "full" }, @default = "full", description = "Response detail level." }
        };

        return Schema.Obj(ToolCommon.WithPid(props), required: new[] { "outputs" });
    }

    public static readonly string HelpShort =
    @"ixrevo_outputs_get
Reads output definitions from a chapter.
Identity is (outputType, outputId).
Input: outputs[], mode?, chapterId?.
Output: { chapterId, mode, counts, items[] }.";

    public static readonly string HelpFull =
    @"ixrevo_outputs_get (full)
Reads output definitions by typed id. Read-only.

Input:
- outputs: required non-empty array of { outputType, outputId }.
- mode: optional summary | properties | full. Default: full.
- chapterId: optional int. 0 or omitted means current chapter.
- pid: optional process id.

Output:
- chapterId: resolved chapter.
- mode: resolved mode.
- counts: requested, ok, errors.
- items: one item per requested output. Each item must preserve outputType and outputId.

Notes:
- outputId is not globally unique. It is only unique within its outputType inside a chapter.
- Use read_skill('chapters/<chapter-skill>.md') first to learn valid detailTypeId and sectionTypeId values.";
}
