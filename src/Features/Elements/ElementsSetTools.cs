/*
 * Validates the top-level options of a batch element update, filters the elements array to items
 * with a positive integer handle, and forwards everything over IPC, wrapping the raw reply as one
 * text content item. Option checks run in order and return an invalid-params error at the first
 * bad one. The element items themselves are cloned and passed on unchanged. When mode, maxItems,
 * failFast and dryRun are absent they default to "summary", 500, false and false.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Elements;

internal static class ElementsSetTools
{

    public const string IpcToolName = "elements_set";
    public const string McpToolName = "ixrevo_elements_set";
    public const string McpToolTitle = "Set elements data";
    public const string McpToolDesc = "[MUTATION·TX] Batch updates element summary, properties, labels, or geometry by handle. Partial update: only provided fields change. PREREQ: read chapter skill for writable property names. Requires open transaction (transaction_begin).";

    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);

        if (arguments is not JsonElement args || args.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        // TryReadOptionalChapterId yields either the chapter id or a ready error object, which is
        // returned as-is.
        if (!JSonHelper.TryReadOptionalChapterId(args, idEl, out var chapterId, out var errOut))
            return errOut!;

        // An empty elements array passes this check and is forwarded as an empty list.
        if (!args.TryGetProperty("elements", out var elementsEl) || elementsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "elements is required and must be an array");

        // Optional
        var mode = "summary";
        // A JSON null mode is rejected as not a string; a string mode is trimmed but stays
        // case-sensitive, so "Full" fails the check below.
        if (args.TryGetProperty("mode", out var modeEl))
        {
            if (modeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be a string");
            mode = (modeEl.GetString() ?? "summary").Trim();
        }

        if (!IsOneOf(mode, "summary", "properties", "labels", "geometry", "full"))
            return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be one of: summary, properties, labels, geometry, full");

        var maxItems = 500;
        // An out-of-range maxItems is clamped, not rejected: a read value of 0 becomes 1 and 9000
        // becomes 5000. A maxItems that is present but not accepted by TryGetInt32 is an error.
        if (JSonHelper.TryGetInt32(args, "maxItems", out var mi))
            maxItems = Math.Clamp(mi, 1, 5000);
        else if (args.TryGetProperty("maxItems", out _))
            return JSonHelper.MakeErrorInvalidParams(idEl, "maxItems must be an integer");

        // failFast defaults to false here, the opposite of the delete and relate tools, and JSON
        // null is rejected.
        var failFast = false;
        if (args.TryGetProperty("failFast", out var ffEl))
        {
            if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "failFast must be boolean");
            failFast = ffEl.GetBoolean();
        }

        // dryRun defaults to false and accepts only true or false.
        var dryRun = false;
        if (args.TryGetProperty("dryRun", out var drEl))
        {
            if (drEl.ValueKind != JsonValueKind.True && drEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "dryRun must be boolean");
            dryRun = drEl.GetBoolean();
        }

        // Items that are not objects or lack a positive integer handle are skipped with no error,
        // so the forwarded list can be shorter than the input. For example,
        // [{handle:3},{handle:0},5] forwards only the first item.
        var elements = new List<object?>();
        foreach (var it in elementsEl.EnumerateArray())
        {
            if (it.ValueKind != JsonValueKind.Object) continue;
            if (!it.TryGetProperty("handle", out var hEl) || hEl.ValueKind != JsonValueKind.Number || !hEl.TryGetInt64(out var handle) || handle <= 0)
                continue;

            // Each kept item is cloned so its element outlives the request's arguments document.
            elements.Add(it.Clone());
        }

        // All six fields are always sent, defaults included, and elements holds the cloned items
        // with every key they carried.
        var forward = new
        {
            chapterId,
            mode,
            maxItems,
            failFast,
            dryRun,
            elements
        };

        var raw = await ctx.Talsavan.CallAsync(pid, IpcToolName, forward, ctx.DefaultTimeoutMs).ConfigureAwait(false);

        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[] { new { type = "text", text = raw } }
        });
    }

    public static ToolSpec GetToolSpec()
        => ToolCommon.MutatingTool(McpToolName, McpToolDesc, BuildSetElementsDataSchema(), McpToolTitle);

    private static JsonSchema BuildSetElementsDataSchema()
    {
        // The item schema advertises additionalProperties false, but the handler forwards cloned
        // items with all their keys intact.
        var elementItem = new
        {
            type = "object",
            description = "One element update. At minimum provide handle. Other sections are optional. Properties use partial-update semantics.",
            properties = new Dictionary<string, object?>
            {
                ["handle"] = Schema.LongId("Element handle."),

                ["summary"] = new
                {
                    type = "object",
                    description = "Summary fields to set (e.g., name).",
                    properties = new Dictionary<string, object?>
                    {
                        ["name"] = Schema.Str("Element display name (optional).")
                    },
                    additionalProperties = true
                },

                ["properties"] = new
                {
                    type = "object",
                    description = "Element-specific properties to update. Partial semantics: only fields present in JSON are modified; omitted fields remain unchanged. Schema depends on element type.",
                    additionalProperties = true
                },

                ["labels"] = new { type = "object", description = "Element label data.", additionalProperties = true },

                ["geometry"] = new { type = "object", description = "Geometry update payload (future).", additionalProperties = true },

                ["extensions"] = new { type = "object", description = "Vendor/tool specific extensions (namespaced).", additionalProperties = true },
            },
            required = new[] { "handle" },
            additionalProperties = false
        };

        var properties = new Dictionary<string, object?>();

        properties["elements"] = new { type = "array", description = "Element updates.", minItems = 1, items = elementItem };

        // Per its description, 0 or omission selects the current chapter; the value itself is read
        // by TryReadOptionalChapterId.
        properties["chapterId"] = Schema.LongId("Chapter id (optional). 0/omitted => current chapter.");

        properties["mode"] = new
        {
            type = "string",
            description = "Which sections are allowed to be modified.",
            @enum = new[] { "summary", "properties", "labels", "geometry", "full" },
            @default = "summary"
        };

        properties["failFast"] = Schema.Bool("Stop on first error (optional).");

        properties["dryRun"] = Schema.Bool("Validate/plan without applying changes (optional).");

        // The advertised bounds and default match the clamp and default used in HandleToolAsync.
        properties["maxItems"] = new
        {
            type = "integer",
            description = "Max elements processed (default 500, max 5000).",
            minimum = 1,
            maximum = 5000,
            @default = 500
        };

        return Schema.Obj(
            ToolCommon.WithPid(properties),
            required: new[] { "elements" });
    }

    public static readonly string HelpShort =
        @"ixrevo_elements_set
(MUTATION) Updates element summary/properties/labels/geometry by handle.
properties uses partial-update semantics: only provided fields are modified.
Input: elements[{handle, summary?, properties?, labels?, geometry?}], failFast?.
See skills: concepts/transactions.md.";

    public static readonly string HelpFull =
        @"ixrevo_elements_set (full)
(MUTATION) For real changes, an open transaction started with transaction_begin is required.

Batch updates elements by handle. Supported sections per item:
- summary
- properties: optional chapter/category-specific properties. See ""chapters/<active-chapter>.md"".
- labels
- geometry

Input:
{elements: [
    {
      handle: number,
      summary?: object,
      properties?: object,
      labels?: object,
      geometry?: object
    }
  ],
  chapterId?: number,
  mode?: ""summary"" | ""properties"" | ""labels"" | ""geometry"" | ""full"",
  failFast?: bool,
  dryRun?: bool,
  maxItems?: integer
}

Semantics:
-properties is a partial update.
- Only fields present in properties are applied.
- Omitted fields remain unchanged.
- mode restricts which sections may be modified.

Errors: no_transaction, invalid_args, no_active_project.
Use transaction_begin before calling with dryRun=false.
See skills: concepts/transactions.md.";

    /// <summary>
    /// Uses exact string equality, so case and spacing must match; with no allowed values given it
    /// returns false.
    /// </summary>
    internal static bool IsOneOf(string v, params string[] allowed) => allowed.Any(a => a == v);
}
