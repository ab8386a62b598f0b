/*
 * Validates a request to delete outputs and forwards it as the outputs_delete command over
 * ctx.Talsavan. HandleToolAsync checks the argument object and rebuilds each entry as a new
 * dictionary that holds only the trimmed outputType and the int outputId. The first validation
 * failure comes back as an invalid-params error, and the command is not called. GetToolSpec
 * registers the tool as mutating, using the schema from BuildSchema. No chapter parameter is read,
 * so the command carries outputs and, optionally, options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Outputs;

internal static class OutputsDeleteTools
{
    /// <summary>
    /// IpcToolName is the command name sent through CallAsync. McpToolName, the title and the
    /// description feed GetToolSpec.
    /// </summary>
    public const string IpcToolName = "outputs_delete";
    public const string McpToolName = "ixrevo_outputs_delete";
    public const string McpToolTitle = "Delete IxreVo output definitions";
    public const string McpToolDesc = "[MUTATION — no transaction needed] Deletes output definitions from the current chapter only. Each target output is identified by the pair (outputType, outputId).";

    public static async Task<object?> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // The pid is read from the raw arguments before any check. It is only used if every check
        // below passes.
        var pid = ToolCallContext.ExtractPid(arguments);

        if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        var root = arguments.Value;

        if (!root.TryGetProperty("outputs", out var outputsEl) || outputsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "outputs must be an array");

        // Math.Max keeps the capacity at least 1. An empty array still gets past this point and is
        // rejected only after the loop.
        var outputs = new List<Dictionary<string, object?>>(Math.Max(outputsEl.GetArrayLength(), 1));
        // index counts validated entries and names the failing position in error messages, for
        // example outputs[2] for the third element.
        int index = 0;
        foreach (var outputEl in outputsEl.EnumerateArray())
        {
            if (outputEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}] must be an object");

            if (!outputEl.TryGetProperty("outputType", out var outputTypeEl) || outputTypeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputType must be a string");

            // Trimming happens before the ordinal comparison, so " sheet " is accepted as sheet
            // but "Sheet" is rejected.
            string outputType = (outputTypeEl.GetString() ?? string.Empty).Trim();
            if (outputType != "detail" && outputType != "list" && outputType != "sheet" && outputType != "report")
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputType must be one of: detail, list, sheet, report");

            // Both checks are needed: the string "5" fails the Number kind test, while 3.5 or
            // 2147483648 is a Number that TryGetInt32 rejects.
            if (!outputEl.TryGetProperty("outputId", out var outputIdEl) || outputIdEl.ValueKind != JsonValueKind.Number || !outputIdEl.TryGetInt32(out var outputId))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputId must be an integer");

            // Each entry is rebuilt with only these two keys, so extra properties in a request
            // entry are not forwarded.
            outputs.Add(new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["outputType"] = outputType,
                ["outputId"] = outputId
            });

            index++;
        }

        if (outputs.Count == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "outputs must be non-empty array");

        // failFast defaults to true. A missing or null options object, or a null failFast, keeps
        // that default.
        bool failFast = true;
        if (root.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind != JsonValueKind.Null)
        {
            if (optionsEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");

            if (optionsEl.TryGetProperty("failFast", out var failFastEl) && failFastEl.ValueKind != JsonValueKind.Null)
            {
                if (failFastEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be a boolean");
                failFast = failFastEl.GetBoolean();
            }
        }

        var cmdArgs = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["outputs"] = outputs
        };

        // Only false is forwarded. With the default true, the options key is left out of cmdArgs
        // entirely.
        if (!failFast)
            cmdArgs["options"] = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["failFast"] = false
            };

        // The reply text is returned unparsed, as the single text content item of the result.
        string text = await ctx.Talsavan.CallAsync(pid, IpcToolName, cmdArgs, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text } } });
    }

    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.MutatingTool(
            McpToolName,
            McpToolDesc,
            BuildSchema(),
            title: McpToolTitle
        );
    }

    public static JsonSchema BuildSchema()
    {
        var outputSchema = Schema.Obj(new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["outputType"] = new { type = "string", @enum = new[] { "detail", "list", "sheet", "report" } },
            ["outputId"] = new { type = "integer" }
        }, required: new[] { "outputType", "outputId" });

        var outputsArray = new
        {
            type = "array",
            minItems = 1,
            description = "Outputs to delete from the current chapter. Identity is the pair (outputType, outputId).",
            items = outputSchema
        };

        var optionsObj = new
        {
            type = "object",
            additionalProperties = false,
            properties = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["failFast"] = new { type = "boolean", @default = true }
            }
        };

        var props = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["outputs"] = outputsArray,
            ["options"] = optionsObj
        };

        return Schema.Obj(ToolCommon.WithPid(props), required: new[] { "outputs" });
    }

    /// <summary>
    /// The output shape named in these help texts is whatever the outputs_delete command returns,
    /// because HandleToolAsync passes its text through unchanged.
    /// </summary>
    public static readonly string HelpShort =
    @"ixrevo_outputs_delete
Deletes outputs from the current chapter.
Identity is (outputType, outputId).
Input: outputs[], options?.
Output: { chapterId, counts, items[] }.";

    public static readonly string HelpFull =
    @"ixrevo_outputs_delete (full)
Deletes output definitions from the current chapter only.

Input:
- outputs: required non-empty array of { outputType, outputId }.
- options.failFast: optional bool. Default true.
- pid: optional process id.

Output:
- chapterId: current chapter.
- counts: requested, ok, errors.
- items: one result per requested output.

Notes:
- No chapterId parameter: delete only targets the current chapter.
- outputId is not globally unique; use outputType + outputId as identity.
- Dependency validation should reject deleting a detail referenced by a sheet, or a list referenced by a report.";
}
