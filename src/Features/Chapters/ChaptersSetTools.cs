/*
 * Validates a batch chapter update request, sends it to the Talsavan client as the "chapters_set"
 * command, and returns the reply JSON text unchanged. HandleToolAsync first rejects any top-level
 * property outside a fixed allow-list and any attempt to change the current chapter. It then reads
 * mode, maxItems, failFast and dryRun, and finally checks each chapters[] item and rebuilds it as
 * a dictionary holding chapterId plus the sections given. Any failure returns an invalid-params
 * error before anything is sent. GetToolSpec publishes a mutating tool, and the help strings set
 * out the write rules per mode.
 */
using System.Text.Json;
using ElvoLio.Talsavan;
using ElvoLio.Tools;

namespace ElvoLio.Features.Chapters;

internal static class ChaptersSetTools
{
    public const string IpcToolName = "chapters_set";

    public const string McpToolName = "ixrevo_chapters_set";
    public const string McpToolTitle = "Set chapters data";
    public const string McpToolDesc =
        "[MUTATION — no transaction needed] Updates chapter state (visible/solid/color), summary, or properties. Partial update: only provided fields change. Summary/properties only writable for the current chapter.";

    /// <summary>
    /// Unlike the get tool, unknown properties are rejected both at the top level and inside each
    /// item, so a misspelled field fails instead of being dropped.
    /// </summary>
    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);

        if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        var a = arguments.Value;

        // Rechazo explícito del cambio de capítulo actual
        foreach (var prop in a.EnumerateObject())
        {
            // These two names are tested before the allow-list so they get this specific message
            // rather than the generic unsupported-property one.
            if (prop.Name is "activeChapterId" or "currentChapterId")
                return JSonHelper.MakeErrorInvalidParams(idEl, "Changing the current chapter is not supported by MCP; use the IxreVo UI.");

            // Allowed top-level names. For example, {"chapters":[...],"force":true} fails on
            // force.
            if (prop.Name is not ("pid" or "chapters" or "mode" or "maxItems" or "failFast" or "dryRun"))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"arguments contains unsupported property: {prop.Name}");
        }

        // An empty array passes this check and the loop below, and is then sent with no items.
        if (!a.TryGetProperty("chapters", out var chaptersEl) || chaptersEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "chapters is required and must be an array");

        // Defaults to "state". The value is trimmed and matched exactly, as in the get tool,
        // against the four write modes.
        var mode = "state";
        if (a.TryGetProperty("mode", out var modeEl))
        {
            if (modeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be a string");

            mode = (modeEl.GetString() ?? "state").Trim();
        }

        // The chosen mode is sent along with the items. This method does not compare it with the
        // sections each item carries.
        if (!IsOneOf(mode, "state", "summary", "properties", "full"))
            return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be one of: state, summary, properties, full");

        // Clamped the same way as in chapters_get: 0 becomes 1 and 9000 becomes 5000. The number
        // of items is not cut here.
        var maxItems = 500;
        if (JSonHelper.TryGetInt32(a, "maxItems", out var maxItemsVal))
            maxItems = Math.Clamp(maxItemsVal, 1, 5000);
        else if (a.TryGetProperty("maxItems", out _))
            return JSonHelper.MakeErrorInvalidParams(idEl, "maxItems must be an integer");

        // failFast and dryRun default to false. When present, each must be JSON true or false, so
        // the string "true" or the number 1 is rejected.
        var failFast = false;
        if (a.TryGetProperty("failFast", out var ffEl))
        {
            if (ffEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return JSonHelper.MakeErrorInvalidParams(idEl, "failFast must be boolean");

            failFast = ffEl.GetBoolean();
        }

        var dryRun = false;
        if (a.TryGetProperty("dryRun", out var drEl))
        {
            if (drEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return JSonHelper.MakeErrorInvalidParams(idEl, "dryRun must be boolean");

            dryRun = drEl.GetBoolean();
        }

        // Each validated item becomes a dictionary, so only chapterId and the sections actually
        // present are serialized in the payload.
        var outItems = new List<object>();

        // Items are checked in order, and the first bad item rejects the whole batch, so a partly
        // valid batch is never sent.
        foreach (var item in chaptersEl.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "each chapters[] item must be an object");

            // Item-level names are checked first, so an item with an extra field fails even when
            // its chapterId is valid.
            foreach (var prop in item.EnumerateObject())
            {
                // The same current-chapter guard as at the top level, applied to each item.
                if (prop.Name is "activeChapterId" or "currentChapterId")
                    return JSonHelper.MakeErrorInvalidParams(idEl, "Changing the current chapter is not supported by MCP; use the IxreVo UI.");

                if (prop.Name is not ("chapterId" or "state" or "summary" or "properties"))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"chapters[] contains unsupported property: {prop.Name}");
            }

            // chapterId must be a JSON number that fits in an Int32 and is above zero. The string
            // "5", 0, 1.5 and 3000000000 all fail.
            if (!item.TryGetProperty("chapterId", out var idProp) ||
                idProp.ValueKind != JsonValueKind.Number ||
                !idProp.TryGetInt32(out var chapterId) ||
                chapterId <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, "each chapters[] item must contain chapterId (positive integer)");

            // Set once state, summary or properties is found. chapterId alone is not a valid
            // update.
            var hasAny = false;

            var obj = new Dictionary<string, object?>
            {
                ["chapterId"] = chapterId
            };

            // state is the only section whose keys are checked: only visible, solid and color
            // pass. Their values, including the color format, are not checked in this method.
            if (item.TryGetProperty("state", out var stateEl))
            {
                if (stateEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "chapters[].state must be an object");
                foreach (var prop in stateEl.EnumerateObject())
                {
                    // state.current would change the current chapter, so it gets the same specific
                    // rejection as the top-level names.
                    if (prop.Name == "current")
                        return JSonHelper.MakeErrorInvalidParams(idEl, "Changing the current chapter is not supported by MCP; use the IxreVo UI.");

                    if (prop.Name is not ("visible" or "solid" or "color"))
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"chapters[].state contains unsupported property: {prop.Name}");
                }

                // Cloning makes a JsonElement that does not depend on the request document.
                obj["state"] = stateEl.Clone();
                hasAny = true;
            }

            // summary and properties only need to be objects. Their contents are sent as given,
            // whatever keys they hold.
            if (item.TryGetProperty("summary", out var sumEl))
            {
                if (sumEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "chapters[].summary must be an object");

                obj["summary"] = sumEl.Clone();
                hasAny = true;
            }

            if (item.TryGetProperty("properties", out var propEl))
            {
                if (propEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "chapters[].properties must be an object");

                obj["properties"] = propEl.Clone();
                hasAny = true;
            }

            // For example, {"chapterId":4} alone fails here, while {"chapterId":4,"state":{}}
            // passes, because an empty state object still counts.
            if (!hasAny)
                return JSonHelper.MakeErrorInvalidParams(idEl, "each chapters[] item must contain at least one of: state, summary, properties");

            outItems.Add(obj);
        }

        // Sends the normalized values (defaults filled in, mode trimmed, maxItems clamped)
        // together with the rebuilt items.
        var resultJson = await ctx.Talsavan.CallAsync(
                pid, IpcToolName,
                new { mode, maxItems, failFast, dryRun, chapters = outItems },
                ctx.DefaultTimeoutMs)
            .ConfigureAwait(false);

        // The reply is wrapped unchanged as a single text item, without being parsed.
        return JSonHelper.MakeResult(idEl, new { content = new[] { new { type = "text", text = resultJson } } });
    }

    
    public static ToolSpec GetToolSpec()
    {
        // Registered through ToolCommon.MutatingTool, unlike the read-only get and list tools.
        return ToolCommon.MutatingTool(
            name: McpToolName,
            description: McpToolDesc,
            inputSchema: BuildSetChaptersDataSchema(),
            title: McpToolTitle);
    }

    private static JsonSchema BuildSetChaptersDataSchema()
    {
        // Per-item schema. state sets additionalProperties to false, matching the handler's key
        // check, while summary and properties allow any keys, as the handler does.
        var chapterUpdateProps = new Dictionary<string, object?>
        {
            ["chapterId"] = Schema.LongId("Chapter id."),

            ["state"] = new
            {
                type = "object",
                description = "Chapter visual state patch. Can be written for any chapter.",
                properties = new Dictionary<string, object?>
                {
                    ["visible"] = Schema.Bool("Chapter visibility."),
                    ["solid"] = Schema.Bool("Chapter solid mode."),
                    ["color"] = new
                    {
                        type = "string",
                        description = "Chapter color as '#RRGGBB'."
                    },
                },
                additionalProperties = false
            },

            ["summary"] = new
            {
                type = "object",
                description = "Chapter summary patch. Writable only for current chapter.",
                additionalProperties = true
            },

            ["properties"] = new
            {
                type = "object",
                description = "Chapter-specific properties patch. Writable only for current chapter. Partial semantics: only provided fields are modified.",
                additionalProperties = true
            }
        };

        // Top-level schema. Its mode enum, maxItems bounds and boolean flags mirror the handler's
        // checks and must stay in step with them.
        var props = new Dictionary<string, object?>
        {
            ["chapters"] = new
            {
                type = "array",
                description = "Chapter updates.",
                minItems = 1,
                items = new
                {
                    type = "object",
                    description = "One chapter update. At minimum provide chapterId and one section. Summary/properties use partial-update semantics.",
                    properties = chapterUpdateProps,
                    required = new[] { "chapterId" },
                    additionalProperties = false
                }
            },

            ["mode"] = new
            {
                type = "string",
                description = "Which sections are allowed to be modified.",
                @enum = new[] { "state", "summary", "properties", "full" },
                @default = "state"
            },

            ["failFast"] = Schema.Bool("Stop on first error."),
            ["dryRun"]   = Schema.Bool("Validate without applying changes."),

            ["maxItems"] = new
            {
                type = "integer",
                description = "Max chapters processed (default 500, max 5000).",
                minimum = 1,
                maximum = 5000,
                @default = 500
            }
        };

        // The props pass through ToolCommon.WithPid, and chapters is the only name listed as
        // required.
        return Schema.Obj(ToolCommon.WithPid(props), new[] { "chapters" });
    }
    /// <summary>
    /// The current-chapter write rules stated in these help texts are not checked by this handler.
    /// </summary>
    public static readonly string HelpShort = """
ixrevo_chapters_set
Updates chapter data by id. Mutation tool.
Input: chapters[], mode?, failFast?, dryRun?, maxItems?.
Concept help: chapters_set.modes
Output: { ok }.
""";

    public static readonly string HelpFull = """
ixrevo_chapters_set (full)
Updates chapter data for the requested chapter ids. Mutation tool.

Input:
- chapters: required non-empty array of chapter updates.
  - chapterId: required positive chapter id.
  - state: optional object. Chapter visual state patch.
    - visible?: bool
    - solid?: bool
    - color?: string (for example "#RRGGBB")
  - summary: optional object. Chapter summary patch.
  - properties: optional object. Chapter-specific properties patch.
- mode: optional write mode. Default: "state". See concept help "chapters_set.modes".
- failFast: optional bool. Default: false.
- dryRun: optional bool. Default: false. Validate without applying changes.
- maxItems: optional limit for processed chapters. Default: 500. Maximum: 5000.
- pid: optional process id.

Output:
- ok: true if the set request was accepted.

Notes:
- Each chapters[] item must contain chapterId and at least one of: state, summary, properties.
- state can be written for any chapter.
- summary and properties can be written only for the current chapter.
- summary and properties use partial-update semantics: only provided fields are modified.
- properties is chapter-specific. See "chapters/<active-chapter>.md".

Errors:
- invalid_args
- no_active_project.
""";

    /// <summary>
    /// Mode help referred to by the "Concept help" line in HelpShort.
    /// </summary>
    public static readonly string ChaptersSetModesShort = """
chapters_set.modes
Controls which chapter sections may be modified by chapters_set.
Modes: state|summary|properties|full.
""";

    public static readonly string ChaptersSetModesFull = """
chapters_set.modes (full)
Use the narrowest mode that satisfies the request.

Allowed modes:
- state: only state updates are allowed.
- summary: only summary updates are allowed.
- properties: only properties updates are allowed. See "chapters/<chapter>.md".
- full: state, summary, and properties updates are allowed.

Write semantics:
- state can be written for any chapter.
- summary can be written only for the current chapter.
- properties can be written only for the current chapter.
- summary and properties use partial-update semantics: only provided fields are modified.
""";

        /// <summary>
        /// The same exact, case-sensitive match as in ChaptersGetTools.
        /// </summary>
        internal static bool IsOneOf(string v, params string[] allowed) =>
        allowed.Any(a => a == v);
}
