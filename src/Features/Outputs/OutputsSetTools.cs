/*
 * Creates or updates output definitions in the current chapter. It validates a batch of output
 * objects and an optional options block, then forwards them over IPC under IpcToolName. Each
 * output object is copied whole into a dictionary, so unknown fields pass through; only outputType
 * is checked and normalized. Options are forwarded only when they differ from their defaults.
 * GetToolSpec registers the tool as mutating, with a schema matching these checks, and the help
 * strings describe the (outputType, outputId) identity.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Outputs;

internal static class OutputsSetTools
{
    public const string IpcToolName = "outputs_set";
    public const string McpToolName = "ixrevo_outputs_set";
    public const string McpToolTitle = "Create or update IxreVo output definitions";
    public const string McpToolDesc =
        "[MUTATION — no transaction needed] PREREQ: read chapter skill for valid output values. " +
        "Creates or updates output definitions in the current chapter only. " +
        "Identity is the pair (outputType, outputId). outputType is required for both create and update.";

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);
        if (arguments is null || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        var args = arguments.Value;
        if (!args.TryGetProperty("outputs", out var outputsEl) || outputsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "outputs must be an array");

        var outputs = new List<Dictionary<string, object?>>(Math.Max(outputsEl.GetArrayLength(), 1));
        // index advances only after an item passes, so it always equals the position of the item
        // being checked. It appears in each error message, as in outputs[2].outputType.
        var index = 0;
        foreach (var outputEl in outputsEl.EnumerateArray())
        {
            if (outputEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}] must be an object");

            // The raw JSON is deserialized into a dictionary whose object values are JsonElement
            // instances. Every field of the item, including unknown ones, is therefore forwarded
            // as the client sent it.
            var output = JsonSerializer.Deserialize<Dictionary<string, object?>>(outputEl.GetRawText());
            if (output is null)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}] is invalid");

            if (!outputEl.TryGetProperty("outputType", out var outputTypeEl) ||
                outputTypeEl.ValueKind != JsonValueKind.String)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputType must be a string");
            }

            // Trimming before the check lets " list " pass as list. The comparison is
            // case-sensitive, so List is rejected.
            var outputType = (outputTypeEl.GetString() ?? string.Empty).Trim();
            if (outputType != "detail" && outputType != "list" && outputType != "sheet" && outputType != "report")
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, $"outputs[{index}].outputType must be one of: detail, list, sheet, report");
            }

            // The trimmed string replaces the deserialized value, so IPC receives the normalized
            // outputType.
            output["outputType"] = outputType;
            outputs.Add(output);
            index++;
        }

        // Checked after the loop because an empty array skips the loop entirely; an invalid item
        // has already returned before this point.
        if (outputs.Count == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "outputs must be non-empty array");

        // These values match the schema defaults: dryRun false, failFast true, and maxItems unset.
        var dryRun = false;
        var failFast = true;
        int? maxItems = null;

        // An options value of JSON null is treated as absent, and so is a null for each option
        // inside it. Keys other than the three below are not examined here.
        if (args.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind != JsonValueKind.Null)
        {
            if (optionsEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");

            if (optionsEl.TryGetProperty("dryRun", out var dryRunEl) && dryRunEl.ValueKind != JsonValueKind.Null)
            {
                if (dryRunEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.dryRun must be a boolean");
                dryRun = dryRunEl.GetBoolean();
            }

            if (optionsEl.TryGetProperty("failFast", out var failFastEl) && failFastEl.ValueKind != JsonValueKind.Null)
            {
                if (failFastEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be a boolean");
                failFast = failFastEl.GetBoolean();
            }

            if (optionsEl.TryGetProperty("maxItems", out var maxItemsEl) && maxItemsEl.ValueKind != JsonValueKind.Null)
            {
                // The value must be a whole number that fits in an int and is above zero, so 0, -3
                // and 2.5 are all rejected.
                if (maxItemsEl.ValueKind != JsonValueKind.Number || !maxItemsEl.TryGetInt32(out var parsedMaxItems) || parsedMaxItems <= 0)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.maxItems must be a positive integer");
                maxItems = parsedMaxItems;
            }
        }

        // The ordinal comparer keeps key matching case-sensitive, as JSON property names are.
        var requestArgs = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["outputs"] = outputs
        };

        // Only non-default options are forwarded. For example, dryRun false with failFast true and
        // no maxItems sends no options key at all, while failFast false alone sends { failFast:
        // false }.
        if (dryRun || !failFast || maxItems.HasValue)
        {
            var options = new Dictionary<string, object?>(StringComparer.Ordinal);
            if (dryRun) options["dryRun"] = true;
            if (!failFast) options["failFast"] = false;
            if (maxItems.HasValue) options["maxItems"] = maxItems.Value;
            requestArgs["options"] = options;
        }

        var ipcResp =
            await ctx.Talsavan.CallAsync(pid, IpcToolName, requestArgs, ctx.DefaultTimeoutMs)
                .ConfigureAwait(false);

        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[] { new { type = "text", text = ipcResp } }
        });
    }

    public static ToolSpec GetToolSpec()
    {
        // Registered through MutatingTool rather than the DestructiveTool used by the delete tool.
        return ToolCommon.MutatingTool(McpToolName, McpToolDesc, BuildSchema(), McpToolTitle);
    }

    public static JsonSchema BuildSchema()
    {
        // Items allow extra properties, so fields beyond outputId and outputType pass validation,
        // while options rejects unknown keys. outputType is the only required item field, and
        // omitting outputId means create.
        var props = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["outputs"] = new
            {
                type = "array",
                minItems = 1,
                description =
                    "Outputs to create or update in the current chapter. " +
                    "outputType is always required. If outputId is present, update the typed output; otherwise create a new one.",
                items = new
                {
                    type = "object",
                    additionalProperties = true,
                    properties = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["outputId"] = new { type = "integer", description = "Existing output id within outputType. Omit to create." },
                        ["outputType"] = new { type = "string", @enum = new[] { "detail", "list", "sheet", "report" } }
                    },
                    required = new[] { "outputType" }
                }
            },
            ["options"] = new
            {
                type = "object",
                additionalProperties = false,
                properties = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["dryRun"] = new { type = "boolean", @default = false },
                    ["failFast"] = new { type = "boolean", @default = true },
                    ["maxItems"] = new { type = "integer", minimum = 1 }
                }
            }
        };

        return Schema.Obj(ToolCommon.WithPid(props, null), new[] { "outputs" });
    }

    public static readonly string HelpShort =
@"ixrevo_outputs_set
Creates or updates outputs in the current chapter.
Identity is (outputType, outputId).
Input: outputs[], options?.
Output: { chapterId, dryRun, counts, items[] }.";

    /// <summary>
    /// The notes here state that outputType cannot change after creation and that outputId is
    /// unique only within its outputType.
    /// </summary>
    public static readonly string HelpFull =
@"ixrevo_outputs_set (full)
Creates or updates output definitions in the current chapter only.

Input:
- outputs: required non-empty array of output objects.
  - outputType is always required.
  - outputId omitted => create.
  - outputId present => update typed output (outputType, outputId).
- options.dryRun: optional bool. Default false.
- options.failFast: optional bool. Default true.
- options.maxItems: optional positive int.
- pid: optional process id.

Notes:
- No chapterId parameter: write operations only target the current chapter.
- outputId is not globally unique; use outputType + outputId as identity.
- outputType is immutable after creation.
- detail and list are chapter-specific primitives.
- sheet composes detail outputs; report composes list outputs.";
}
