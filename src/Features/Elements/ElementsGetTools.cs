/*
 * Reads element data for a batch of handles. The handler validates chapterId, handles, mode and
 * maxItems, forwards them over IPC under IpcToolName, and wraps the raw reply as one text content
 * item. GetToolSpec registers a read-only tool whose schema repeats the same mode list and
 * maxItems range. IsOneOf is the membership check used for mode. The remaining strings are help
 * text, including a mode table that also covers elements_set.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Elements;

internal static class ElementsGetTools
{
    public const string IpcToolName = "elements_get";
    public const string McpToolName = "ixrevo_elements_get";
    public const string McpToolTitle = "Get elements data";
    public const string McpToolDesc =
        "[READ] Batch retrieves element data by handle. Modes: id, summary, location, properties, labels, bbox, connectors, relations, geometry, results, full. PREREQ: read chapter skill for property definitions.";

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);
        if (arguments is null || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        var args = arguments.Value;
        // chapterId is optional; when the helper fails, it supplies the error response, which is
        // returned as is. The schema describes 0 or an omitted value as the current chapter.
        if (!JSonHelper.TryReadOptionalChapterId(args, idEl, out var chapterId, out var chapterError))
            return chapterError!;

        if (!args.TryGetProperty("handles", out var handlesEl) || handlesEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "handles is required and must be an array");

        var mode = "summary";
        if (args.TryGetProperty("mode", out var modeEl))
        {
            if (modeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be a string");

            // A present mode must be a string and is trimmed, so " bbox " becomes bbox. An empty
            // string stays empty and fails the check below.
            mode = (modeEl.GetString() ?? "summary").Trim();
        }

        // Matching is exact and case-sensitive, so Summary is rejected. This list, the error text
        // and the schema enum all name the same eleven modes and need to change together.
        if (!IsOneOf(mode,
            "id",
            "summary",
            "location",
            "properties",
            "labels",
            "bbox",
            "connectors",
            "relations",
            "geometry",
            "results",
            "full"))
        {
            return JSonHelper.MakeErrorInvalidParams(
                idEl,
                "mode must be one of: id, summary, location, properties, labels, bbox, connectors, relations, geometry, results, full");
        }

        // maxItems defaults to 500, and an integer value is clamped to 1..5000, so 0 becomes 1 and
        // 9000 becomes 5000. A value that is present but that the helper cannot read as an
        // integer, such as a string, is rejected.
        var maxItems = 500;
        if (JSonHelper.TryGetInt32(args, "maxItems", out var maxItemsRaw))
            maxItems = Math.Clamp(maxItemsRaw, 1, 5000);
        else if (args.TryGetProperty("maxItems", out _))
            return JSonHelper.MakeErrorInvalidParams(idEl, "maxItems must be an integer");

        // Handles are read as 64-bit values here, wider than the int handles the delete tool
        // accepts.
        var handles = new List<long>();
        // Unlike the other checks, bad handles are dropped silently: a non-number, a value outside
        // long, or one at or below zero is skipped. So [5, -1, "x"] sends [5], and an array of
        // only such entries sends an empty list to IPC.
        foreach (var h in handlesEl.EnumerateArray())
        {
            if (h.ValueKind == JsonValueKind.Number && h.TryGetInt64(out var id) && id > 0)
                handles.Add(id);
        }

        // chapterId, mode and maxItems are always sent, so the IPC side receives the effective
        // defaults rather than missing fields.
        var ipcResp = await ctx.Talsavan.CallAsync(pid, IpcToolName, new
        {
            chapterId = chapterId,
            handles,
            mode,
            maxItems
        }, ctx.DefaultTimeoutMs).ConfigureAwait(false);

        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[] { new { type = "text", text = ipcResp } }
        });
    }

    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.ReadOnlyTool(McpToolName, McpToolDesc, BuildGetElementsDataSchema(), McpToolTitle);
    }

    private static JsonSchema BuildGetElementsDataSchema()
    {
        var props = new Dictionary<string, object>();
        props["handles"] = Schema.IntArray("Element handles.", min: 1);
        props["chapterId"] = Schema.LongId("Chapter id (optional). 0/omitted => current chapter.");
        props["mode"] = new { type = "string", description = "Response detail level.", @enum = new[] { "id", "summary", "location", "properties", "labels", "bbox", "connectors", "relations", "geometry", "results", "full" }, @default = "summary" };
        // The range 1..5000 matches the handler, which clamps out-of-range integers instead of
        // rejecting them.
        props["maxItems"] = new { type = "integer", description = "Max elements returned (default 500, max 5000).", minimum = 1, maximum = 5000, @default = 500 };

        return Schema.Obj(ToolCommon.WithPid(props, null), new[]
        {
            "handles"
        });
    }

    public static readonly string HelpShort =
@"ixrevo_elements_get
Gets element data by handle.
Input: handles[], chapterId?, mode?, maxItems?.
Concept help: elements_get.modes
Output: { mode, elements[], missingElementIds, truncated? }.";

    public static readonly string HelpFull =
@"ixrevo_elements_get (full)
Returns element data for the requested handles and mode. Read-only.

Input:
- handles: required non-empty array of element handles.
- chapterId: optional chapter id. 0 or omitted means current chapter.
- mode: optional response mode. Default: ""summary"". See concept help ""elements_get.modes"".
- maxItems: optional limit for returned elements. Default: 500. Maximum: 5000.

Output:
- mode: effective requested mode.
- elements: array with one item per resolved element.
- missingElementIds: input handles not found.
- truncated: true if maxItems limited the result.

Notes:
- Request the narrowest mode that satisfies the task.
- Use ""full"" only when aggregated output is required.
- For mode semantics and allowed values, see ""elements_get.modes"".

Errors:
- invalid_args
- no_active_project.";

    /// <summary>
    /// Help text describing the modes of this tool and of elements_set, in short and full forms.
    /// </summary>
    public static readonly string ModesElementsShort =
@"Mode selector for elements_get and elements_set.
Get: id | summary | location | properties | labels | bbox | connectors | relations | geometry | results | full.
Set: summary | properties | labels | geometry | full.
Use the narrowest mode that satisfies the task.";

    public static readonly string ModesElementsFull =
@"Mode selector controlling data sections returned (get) or writable (set).

elements_get modes:
  mode        | returns
  ------------|---------------------------------------------------------------
  id          | Handle only. Lightest — confirms existence.
  summary     | Handle + name + categoryId. Default.
  location    | Summary + level/space assignment.
  properties  | Summary + chapter-specific properties (dbRef, thermal, etc.).
  labels      | Summary and drawing-label bit flags. Bit meanings are documented in read_skill({ ""path"": ""results/<chapter>.md"", ""sections"": [""element_labels""] }).
  bbox        | Summary + axis-aligned bounding box [min, max].
  connectors  | Summary + connector ports (index, position, direction).
  relations   | Summary + relations to other elements (host, children).
  geometry    | Summary + full geometry (points, elevation, height...).
  results     | Summary + calculation results and messages.
  full        | All sections combined. Heaviest.

elements_set modes (restricts which sections can be written):
  mode        | writable sections
  ------------|---------------------------------------------------------------
  summary     | Display fields (name). Default.
  properties  | Chapter-specific properties. Partial update: only provided fields change.
  labels      | Drawing-label bit flags. Bit meanings are documented in read_skill({ ""path"": ""results/<chapter>.md"", ""sections"": [""element_labels""] }).
  geometry    | Geometry payload.
  full        | All sections.

Guidelines:
  - Always use the narrowest mode — 'full' wastes tokens.
  - Property names are chapter-specific — read the chapter skill first.
  - set mode='properties' is partial: omitted fields are preserved.";

    /// <summary>
    /// Uses ordinal, case-sensitive string equality and returns true on the first match; with an
    /// empty allowed list it returns false.
    /// </summary>
    internal static bool IsOneOf(string value, params string[] allowed)
    {
        return allowed.Any(a => a == value);
    }
}
