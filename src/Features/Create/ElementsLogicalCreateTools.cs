/*
 * Validates a request to create logical elements, rebuilds it as plain dictionaries, forwards it
 * over IPC and returns the reply as text. HandleToolAsync checks the arguments item by item,
 * copies each accepted field into a normalized dictionary and records any in-batch parent
 * reference. A depth-first walk over those references then rejects cycles before
 * ctx.Talsavan.CallAsync sends the payload. Validation stops at the first problem with an
 * invalid-params error, so no IPC call is made when any part of the request is bad. GetToolSpec
 * publishes a JSON schema for the same shape, and the help strings describe it in prose.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ElvoLio.Tools;

namespace ElvoLio.Features.Create;

internal static class ElementsLogicalCreateTools
{
    /// <summary>
    /// Name sent over IPC; the longer McpToolName is the one published in the tool spec.
    /// </summary>
    public const string IpcToolName = "elements_logical_create";
    public const string McpToolName = "ixrevo_elements_logical_create";
    public const string McpToolTitle = "Create logical elements";
    public const string McpToolDesc =
        "[MUTATION·TX] Creates geometry-less logical elements in the current chapter and anchors them " +
        "to a host or chapter container. PREREQ: read chapter skill for valid categories, containers, " +
        "hierarchy and properties. Requires open transaction (transaction_begin).";

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        // The optional process id is read here and passed unchanged as the first argument of the
        // IPC call.
        var pidOpt = ToolCallContext.ExtractPid(arguments);
        // Any chapterId, including null, is rejected because only the property's presence is
        // tested.
        if (arguments.Value.TryGetProperty("chapterId", out _))
            return JSonHelper.MakeErrorInvalidParams(idEl,
                "chapterId is not accepted by elements_logical_create; mutations use the current chapter");

        if (!arguments.Value.TryGetProperty("logicals", out var logicalsEl) ||
            logicalsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing logicals (array)");
        // An empty array is rejected separately from a missing or non-array one, so each case gets
        // its own message.
        if (logicalsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "logicals must be non-empty array");

        // Stays true when options or options.failFast is absent, and is always forwarded
        // explicitly to the engine.
        bool failFast = true;
        if (arguments.Value.TryGetProperty("options", out var optionsEl))
        {
            if (optionsEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options must be object");
            if (optionsEl.TryGetProperty("failFast", out var ffEl))
            {
                // Only JSON true or false is accepted; the string "true" or the number 1 is
                // rejected.
                if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");
                failFast = ffEl.GetBoolean();
            }
        }

        // arr and forwardParents are parallel lists: entry i of each belongs to logicals[i], and
        // bIdx tracks that index.
        var arr = new List<Dictionary<string, object?>>(logicalsEl.GetArrayLength());
        var forwardParents = new List<int?>(logicalsEl.GetArrayLength());
        int bIdx = 0;
        foreach (var item in logicalsEl.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"logicals[{bIdx}] must be object");

            // categoryId must be a JSON number that fits Int32, so 1.5 or 3000000000 is rejected.
            if (!item.TryGetProperty("categoryId", out var catEl) ||
                catEl.ValueKind != JsonValueKind.Number ||
                !catEl.TryGetInt32(out int categoryId))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"logicals[{bIdx}].categoryId must be integer");

            if (!JSonHelper.TryGetOptionalString(item, "name", out string? name,
                    out string nameErr, treatEmptyAsError: true, trim: true))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"logicals[{bIdx}].{nameErr}");

            if (!item.TryGetProperty("container", out var containerEl) || containerEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing logicals[{bIdx}].container (object)");

            bool hasHost = containerEl.TryGetProperty("hostHandle", out var hostEl);
            bool hasScope = containerEl.TryGetProperty("scope", out var scopeEl);
            // Equality catches both faults at once: both keys present or neither present.
            if (hasHost == hasScope)
                return JSonHelper.MakeErrorInvalidParams(idEl,
                    $"logicals[{bIdx}].container must contain exactly one of hostHandle or scope");

            var container = new Dictionary<string, object?>();
            if (hasHost)
            {
                // hostHandle must be a JSON integer above zero: 0, -4 and the string "5" all fail.
                if (!TryGetPositiveInt64(hostEl, out long hostHandle))
                    return JSonHelper.MakeErrorInvalidParams(idEl,
                        $"logicals[{bIdx}].container.hostHandle must be positive integer");
                container["hostHandle"] = hostHandle;
            }
            if (hasScope)
            {
                if (scopeEl.ValueKind != JsonValueKind.String)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"logicals[{bIdx}].container.scope must be string");
                // The value is trimmed before comparison, so " chapter " passes and is forwarded
                // as "chapter".
                string scope = (scopeEl.GetString() ?? string.Empty).Trim();
                if (scope != "chapter")
                    return JSonHelper.MakeErrorInvalidParams(idEl,
                        $"logicals[{bIdx}].container.scope must be \"chapter\"");
                container["scope"] = "chapter";
            }

            int? parentBatch = null;
            // An absent and an explicit null parentHandle both mean no parent, and neither is
            // forwarded.
            if (containerEl.TryGetProperty("parentHandle", out var parentEl) && parentEl.ValueKind != JsonValueKind.Null)
            {
                // The numeric form is tried first; a string such as "12" is not a number and so
                // must match the "$N" batch form or be rejected.
                if (TryGetPositiveInt64(parentEl, out long parentHandle))
                {
                    container["parentHandle"] = parentHandle;
                }
                else if (parentEl.ValueKind == JsonValueKind.String &&
                         TryParseBatchRef(parentEl.GetString(), out int parentIdx))
                {
                    // The range is checked against the whole array, so forward references work: in
                    // a four-item batch, item 0 may name "$3".
                    if (parentIdx < 0 || parentIdx >= logicalsEl.GetArrayLength())
                        return JSonHelper.MakeErrorInvalidParams(idEl,
                            $"logicals[{bIdx}].container.parentHandle batch reference out of range");
                    if (parentIdx == bIdx)
                        return JSonHelper.MakeErrorInvalidParams(idEl,
                            $"logicals[{bIdx}].container.parentHandle cannot reference itself");
                    // References are canonicalized: "$007" parses to 7 and is forwarded as "$7".
                    string canon = $"${parentIdx}";
                    container["parentHandle"] = canon;
                    // Only batch references are recorded for the cycle check, since a link to an
                    // existing handle cannot close a loop inside this batch.
                    parentBatch = parentIdx;
                }
                else
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl,
                        $"logicals[{bIdx}].container.parentHandle must be positive integer, null or \"$N\"");
                }
            }

            object? properties = null;
            if (item.TryGetProperty("properties", out var propsEl))
            {
                if (propsEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"logicals[{bIdx}].properties must be object");
                // Deserializing to object yields a boxed JsonElement, so the properties are
                // forwarded as given without the tool interpreting them.
                properties = JsonSerializer.Deserialize<object>(propsEl.GetRawText());
            }

            var it = new Dictionary<string, object?>
            {
                ["categoryId"] = categoryId,
                ["container"] = container
            };
            // A null or whitespace-only name is left out of the item rather than sent.
            if (!string.IsNullOrWhiteSpace(name)) it["name"] = name;
            if (properties != null) it["properties"] = properties;
            arr.Add(it);
            forwardParents.Add(parentBatch);
            bIdx++;
        }

        // Per-item visit state for the cycle walk: 0 not yet visited, 1 on the current path, 2
        // already proven acyclic.
        var state = new int[forwardParents.Count];
        for (int i = 0; i < forwardParents.Count; i++)
        {
            // Every index is a starting point, but items marked 2 return at once, so each parent
            // chain is walked in full only once.
            if (!VisitParentCycle(i, forwardParents, state))
                return JSonHelper.MakeErrorInvalidParams(idEl,
                    "logicals contains a cycle in container.parentHandle batch references");
        }

        // The forwarded payload holds only the normalized items and the resolved failFast; any
        // other input keys are dropped.
        var ipcArgs = new Dictionary<string, object?>
        {
            ["logicals"] = arr,
            ["options"] = new Dictionary<string, object?> { ["failFast"] = failFast }
        };

        // The engine's reply string is passed through unparsed; engine-side errors surface inside
        // it rather than as a thrown error here.
        string result = await ctx.Talsavan.CallAsync(
            pidOpt,
            IpcToolName,
            ipcArgs,
            ctx.DefaultTimeoutMs).ConfigureAwait(false);

        // The reply is wrapped as a single text content block.
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text = result } } });
    }

    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.CreateTool(McpToolName, McpToolDesc, BuildCreateLogicalElementsSchema(), McpToolTitle);
    }

    /// <summary>
    /// The schema mirrors the handler's checks; the parentHandle pattern matches what
    /// TryParseBatchRef accepts, except for indexes above int.MaxValue.
    /// </summary>
    private static JsonSchema BuildCreateLogicalElementsSchema()
    {
        var properties = new Dictionary<string, object?>
        {
            ["logicals"] = new
            {
                type = "array",
                description = "Logical elements to create in the current chapter. Category and domain compatibility are defined by the active chapter skill and validated by the engine.",
                minItems = 1,
                items = new
                {
                    type = "object",
                    properties = new Dictionary<string, object?>
                    {
                        ["categoryId"] = new { type = "integer", description = "Opaque logical element category id. Do not infer domain rules from this value." },
                        ["name"] = Schema.Str("Optional logical element name."),
                        ["container"] = new
                        {
                            type = "object",
                            description = "Logical anchor. Exactly one of hostHandle or scope:'chapter'. parentHandle is optional and may be an existing handle, null or '$N' batch reference.",
                            properties = new Dictionary<string, object?>
                            {
                                ["hostHandle"] = new { type = "integer", description = "Existing host element handle in the current chapter.", minimum = 1 },
                                ["scope"] = new { type = "string", description = "Chapter container scope.", @enum = new[] { "chapter" } },
                                ["parentHandle"] = new
                                {
                                    description = "Optional hierarchy parent. Positive handle, null, or '$N' reference to another item in this batch.",
                                    oneOf = new object[]
                                    {
                                        new { type = "integer", minimum = 1 },
                                        new { type = "string", pattern = "^\\$[0-9]+$" },
                                        new { type = "null" }
                                    }
                                }
                            }
                        },
                        ["properties"] = new { type = "object", description = "Chapter/category-specific properties, forwarded opaquely to the engine. See active chapter skill." }
                    },
                    required = new[] { "categoryId", "container" }
                }
            },
            ["options"] = new
            {
                type = "object",
                description = "Batch options.",
                properties = new Dictionary<string, object?>
                {
                    ["failFast"] = new { type = "boolean", description = "If true, abort batch on first failure.", @default = true }
                }
            }
        };
        // Only logicals is required at the top level; options may be omitted entirely.
        return Schema.Obj(ToolCommon.WithPid(properties), required: new[] { "logicals" });
    }

    /// <summary>
    /// Short help text; HelpFull below gives the field-by-field description.
    /// </summary>
    public static readonly string HelpShort =
@"ixrevo_elements_logical_create
Creates geometry-less logical elements in the current chapter. Mutation tool.
Input: logicals[], options?. No chapterId; uses current chapter.
Concept help: transactions
Output: { created[], failed[] }.";

    public static readonly string HelpFull =
@"ixrevo_elements_logical_create (full)
Creates geometry-less logical elements in the current chapter and anchors each one to a host element or to the chapter. Mutation tool. Requires transaction.

Input:
- logicals: required non-empty array of logical element definitions.
  - categoryId: required integer. Opaque to the tool; see active chapter skill.
  - name: optional logical element name.
  - container: required object.
    - hostHandle: positive integer host handle. Mutually exclusive with scope.
    - scope: string, only ""chapter"". Mutually exclusive with hostHandle.
    - parentHandle: optional positive handle, null, or ""$N"" batch reference to another logical in this request.
  - properties: optional chapter/category-specific object. Forwarded opaquely to the engine.
- options.failFast: optional bool. Default: true.
- pid: optional process id.

Output:
- created: created logical elements with input index, handle, categoryId and optional name.
- failed: per-item failures when failFast is false.

Notes:
- No chapterId is accepted. Mutations always target the current chapter.
- The tool validates structure only: JSON shape, hostHandle/scope exclusivity, parentHandle syntax/range/cycles, and properties object shape.
- Category compatibility, allowed containers, hierarchy rules, relation validity and property payload semantics are decided by the IxreVo engine and the active chapter skill.
- For transaction lifecycle, see ""transactions"".

Errors:
- invalid_args
- no_active_project
- transaction_required / engine transaction error.";

    /// <summary>
    /// Zero is assigned first so value is defined when ValueKind is not Number; 7 passes, while 0,
    /// 2.5 and values beyond Int64 fail.
    /// </summary>
    internal static bool TryGetPositiveInt64(JsonElement el, out long value)
    {
        value = 0;
        return el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out value) && value > 0;
    }

    /// <summary>
    /// Parses "$" followed by decimal digits: "$12" gives v = 1 and then 12, so index is 12. "$",
    /// "$-1", "$1a" and "$ 3" fail, and leading zeros are allowed.
    /// </summary>
    internal static bool TryParseBatchRef(string? s, out int index)
    {
        index = -1;
        // IsNullOrEmpty is tested first, so s[0] is never read on an empty string.
        if (string.IsNullOrEmpty(s) || s[0] != '$' || s.Length < 2) return false;
        long v = 0;
        for (int i = 1; i < s.Length; i++)
        {
            char c = s[i];
            if (c < '0' || c > '9') return false;
            v = v * 10 + (c - '0');
            // The limit is checked after each digit, so v never grows much past ten times
            // int.MaxValue, well within a long.
            if (v > int.MaxValue) return false;
        }
        index = (int)v;
        return true;
    }

    /// <summary>
    /// Follows one item's chain of batch parents, which is a simple path because each item has at
    /// most one. Reaching an item still marked 1 means the path has looped back on itself. For
    /// parents [1, 0], visiting 0 marks it 1, then visits 1 and marks it 1, then returns to 0,
    /// which is still 1, so the walk returns false.
    /// </summary>
    private static bool VisitParentCycle(int i, List<int?> parents, int[] state)
    {
        if (state[i] == 1) return false;
        if (state[i] == 2) return true;
        state[i] = 1;
        var p = parents[i];
        // Recursion depth can reach the batch length when items form one long chain.
        if (p != null && !VisitParentCycle(p.Value, parents, state)) return false;
        state[i] = 2;
        return true;
    }
}
