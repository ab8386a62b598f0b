/*
 * Checks the shape of a batch of relation reassignments, rebuilds it from plain dictionaries and
 * lists, and forwards it over IPC, returning the raw reply as one text content item.
 * HandleToolAsync rejects any chapterId, requires a non-empty relations array and reads failFast
 * from options. It then walks each item with TryReadHandle and TryReadRelationValue, stopping at
 * the first invalid one. Only structure is checked here; relation names and their compatibility
 * are left to the receiving side. The schema and help texts describe the same contract.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Elements;

internal static class ElementsRelateTools
{

    public const string IpcToolName = "elements_relate";
    public const string McpToolName = "ixrevo_elements_relate";
    public const string McpToolTitle = "Relate elements";
    public const string McpToolDesc = "[MUTATION·TX] Reassigns named relations between existing elements in the current chapter. PREREQ: read chapter skill for valid relation names and compatibility rules. Requires open transaction (transaction_begin).";

    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // Here the object check comes before pid extraction, the reverse order of the delete and
        // set handlers.
        if (arguments is not JsonElement args || args.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        var pid = ToolCallContext.ExtractPid(arguments);

        // Any chapterId key is rejected whatever its value, even 0 or null, so relations always
        // apply to the current chapter.
        if (args.TryGetProperty("chapterId", out _))
            return JSonHelper.MakeErrorInvalidParams(idEl, "chapterId is not accepted by elements_relate; mutations use the current chapter");

        if (!args.TryGetProperty("relations", out var relationsEl) || relationsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing relations (array)");
        // Emptiness is checked up front, so [] fails before any item is inspected.
        if (relationsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "relations must be non-empty array");

        // failFast defaults to true; unlike the delete tool, options or failFast given as JSON
        // null is rejected here rather than treated as absent.
        var failFast = true;
        if (args.TryGetProperty("options", out var optionsEl))
        {
            if (optionsEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options must be object");
            if (optionsEl.TryGetProperty("failFast", out var ff))
            {
                if (ff.ValueKind != JsonValueKind.True && ff.ValueKind != JsonValueKind.False)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");
                failFast = ff.GetBoolean();
            }
        }

        // Capacity is preset to the array length because each accepted item adds exactly one
        // entry.
        var relations = new List<Dictionary<string, object?>>(relationsEl.GetArrayLength());
        var index = 0;
        foreach (var el in relationsEl.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"relations[{index}] must be object");
            // handle must be a JSON number that fits a long and is above zero: 5 passes, while 0,
            // -2 and "5" are rejected.
            if (!el.TryGetProperty("handle", out var handleEl) || !TryReadHandle(handleEl, out var handle))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"relations[{index}].handle must be positive integer");
            if (!el.TryGetProperty("set", out var setEl) || setEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"relations[{index}].set must be object");

            // Only names present in set are copied, so relations left out of set are not sent at
            // all.
            var set = new Dictionary<string, object?>();
            foreach (var prop in setEl.EnumerateObject())
            {
                // Names are checked only for blankness and are not trimmed, so " a " is forwarded
                // with its spaces.
                if (string.IsNullOrWhiteSpace(prop.Name))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"relations[{index}].set relation name must be non-empty");
                if (!TryReadRelationValue(prop.Value, out var value))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"relations[{index}].set.{prop.Name} must be positive integer, null or array of positive integers");
                // The indexer overwrites, so when a name appears twice in set, the last value
                // wins.
                set[prop.Name] = value;
            }

            relations.Add(new Dictionary<string, object?>
            {
                ["handle"] = handle,
                ["set"] = set
            });
            index++;
        }

        // failFast is always forwarded, even at its default true, unlike the delete tool, which
        // omits it then.
        var forward = new Dictionary<string, object?>
        {
            ["relations"] = relations,
            ["options"] = new Dictionary<string, object?>
            {
                ["failFast"] = failFast
            }
        };

        var raw = await ctx.Talsavan.CallAsync(pid, IpcToolName, forward, ctx.DefaultTimeoutMs).ConfigureAwait(false);

        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[] { new { type = "text", text = raw } }
        });
    }

    public static ToolSpec GetToolSpec()
        => ToolCommon.CreateTool(McpToolName, McpToolDesc, BuildRelateElementsSchema(), McpToolTitle);

    private static JsonSchema BuildRelateElementsSchema()
    {
        var properties = new Dictionary<string, object?>();

        // set is declared as a bare object; its value rules (positive handle, null or an array of
        // handles) are enforced only by TryReadRelationValue.
        properties["relations"] = new
        {
            type = "array",
            description = "Relation reassignment operations in the current chapter. Relation names and domain compatibility are defined by the active chapter skill and validated by the engine.",
            minItems = 1,
            items = new
            {
                type = "object",
                properties = new Dictionary<string, object?>
                {
                    ["handle"] = new { type = "integer", description = "Element handle whose named relations are reassigned.", minimum = 1 },
                    ["set"] = new
                    {
                        type = "object",
                        description = "Partial map: relation name -> positive handle, null, or array of positive handles. Only present keys are modified."
                    }
                },
                required = new[] { "handle", "set" }
            }
        };

        // Unlike the delete schema, options here does not forbid extra keys.
        properties["options"] = new
        {
            type = "object",
            description = "Batch options.",
            properties = new Dictionary<string, object?>
            {
                ["failFast"] = new { type = "boolean", description = "If true, abort batch on first failure.", @default = true }
            }
        };

        // pid is added through WithPid when the schema is built, and only relations is required.
        return Schema.Obj(
            ToolCommon.WithPid(properties),
            required: new[] { "relations" });
    }

    public static readonly string HelpShort =
        @"ixrevo_elements_relate
Reassigns named relations between existing elements in the current chapter. Mutation tool.
Input: relations[], options?. No chapterId; uses current chapter.
Concept help: transactions
Output: { updated[], warnings[], failed[] }.";

    public static readonly string HelpFull =
        @"ixrevo_elements_relate (full)
Reassigns named relations between existing elements in the current chapter. It does not create or delete elements. Mutation tool. Requires transaction.

Input:
- relations: required non-empty array of relation reassignment items.
  - handle: required positive integer element handle.
  - set: required object. Partial map relationName -> value.
    - value may be a positive handle, null, or an array of positive handles.
- options.failFast: optional bool. Default: true.
- pid: optional process id.

Output:
- updated: handles updated and relation keys changed.
- warnings: structural canonicalization warnings, including relationConflict where applicable.
- failed: per-item failures when failFast is false.

Notes:
- No chapterId is accepted. Mutations always target the current chapter.
- The tool validates structure only: JSON shape, handle types and relation value shape.
- Relation names, endpoint compatibility, reciprocal relation derivation and category-specific rules are decided by the IxreVo engine and the active chapter skill.
- For transaction lifecycle, see ""transactions"".

Errors:
- invalid_args
- no_active_project
- transaction_required / engine transaction error.";

    /// <summary>
    /// True only for a JSON number that parses as a 64-bit integer above zero: 7 gives 7, while 0,
    /// -1, "7" and numbers beyond long range give false. On false, value can still hold a parsed
    /// non-positive number such as -1, so callers use it only on true.
    /// </summary>
    internal static bool TryReadHandle(JsonElement el, out long value)
    {
        value = default;
        return el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out value) && value > 0;
    }

    /// <summary>
    /// Maps JSON null to null, one handle to a long and an array to a List&lt;long&gt;; any other
    /// kind, or an array with one bad item, returns false. For example, [4, 9] yields a list of 4
    /// and 9, [4, 0] fails, and [] yields an empty list.
    /// </summary>
    internal static bool TryReadRelationValue(JsonElement valueEl, out object? value)
    {
        value = null;
        // Null counts as a valid value and is forwarded as JSON null.
        if (valueEl.ValueKind == JsonValueKind.Null)
            return true;
        // The single-handle test runs before the array test; a number that fails it, such as 0,
        // reaches the final false.
        if (TryReadHandle(valueEl, out var single))
        {
            value = single;
            return true;
        }
        if (valueEl.ValueKind == JsonValueKind.Array)
        {
            var handles = new List<long>(valueEl.GetArrayLength());
            foreach (var item in valueEl.EnumerateArray())
            {
                if (!TryReadHandle(item, out var h))
                    return false;
                handles.Add(h);
            }
            value = handles;
            return true;
        }
        return false;
    }
}
