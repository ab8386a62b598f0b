/*
 * Validates an MCP tool call that asks for a batch of prism-shaped spaces, rebuilds each item into
 * plain dictionaries and forwards the batch over IPC under elements_spaces_create. HandleToolAsync
 * reads its input in a fixed order: pid, the spaces array, options.failFast, then each space's
 * name, ifcGuid, geometry and properties. It returns an invalid-params result at the first
 * problem, so no IPC call is made unless every item passes. The reply text from
 * ctx.Talsavan.CallAsync is returned as a single text content entry. GetToolSpec exposes a JSON
 * schema from BuildCreateSpacesSchema that mirrors the handler's limits, and HelpShort and
 * HelpFull hold the readable help.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

#nullable enable
namespace ElvoLio.Features.Create;

/// <summary>
/// MCP tool: ixrevo_elements_spaces_create.
///
/// Geometric space IPC: creates vertical prism spaces from a 2D base polygon + elevation + height.
/// Valid exclusively in the Building (App) chapter.
///
/// Schema contract (PHASE-0-IPC-SCHEMAS.md §7) – each item has this exact shape:
///   {
///     "name": "Room 01",        // string (optional)
///     "ifcGuid": "12345",       // IFC-like GUID (22-char), only when id_source=ifc
///     "geometry": {
///       "points2D": [x1, y1, x2, y2, ...],  // flat array ONLY – NOT [[x,y], [x,y], ...]
///       "elevation": 0.0,                      // base Z (m)
///       "height":    3.5                       // prism height (m) – NOTE: key is "height", NOT "height_m"
///     },
///     "properties": { ... }   // optional, chapter-specific
///   }
/// </summary>
internal static class ElementsSpacesCreateTools
{
    /// <summary>
    /// The handler uses IpcToolName when calling over IPC, while GetToolSpec registers McpToolName,
    /// so renaming one does not change the other.
    /// </summary>
    public const string IpcToolName    = "elements_spaces_create";
    public const string McpToolName    = "ixrevo_elements_spaces_create";
    public const string McpToolTitle   = "Create spaces";
    /// <summary>
    /// The prerequisite, contiguity and floor-level rules in this description are guidance only,
    /// because the handler below checks none of them.
    /// </summary>
    public const string McpToolDesc    = "[MUTATION·TX] [Building/HE1] Creates rooms as vertical prisms from 2D polygon + elevation + height. PREREQ: read_skill('chapters/he1-edificio.md'). Critical: spaces must be contiguous (no wall-thickness gaps), elevation must match a defined floor level.";

    // ---- Handler ----

    public static async Task<object> HandleToolAsync(
        JsonElement  idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // A missing or non-object arguments value is rejected first, since every later lookup
        // reads properties from arguments.Value.
        if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        // The pid is read before any validation and passed unchanged to CallAsync, including when
        // it is null.
        int? pid = ToolCallContext.ExtractPid(arguments);

        // A missing key and a non-array value share one error; an empty array is rejected
        // separately below, matching minItems 1 in the schema.
        if (!arguments.Value.TryGetProperty("spaces", out var spacesEl) || spacesEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing spaces (array)");
        if (spacesEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "spaces must be non-empty array");

        // failFast defaults to true and is overridden only when options is an object that contains
        // failFast; an options value that is not an object, or an object without failFast, leaves
        // the default in place.
        bool failFast = true;
        if (arguments.Value.TryGetProperty("options", out var optionsEl)
            && optionsEl.ValueKind == JsonValueKind.Object
            && optionsEl.TryGetProperty("failFast", out var ffEl))
        {
            // Only JSON true or false is accepted, so the string 'true' or the number 1 is
            // rejected rather than coerced.
            if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");

            failFast = ffEl.GetBoolean();
        }

        // Capacity is preset to the input length because each accepted item adds exactly one
        // entry.
        var spaces = new List<Dictionary<string, object?>>(spacesEl.GetArrayLength());

        // idx only feeds error messages, so each message names the offending element, e.g.
        // spaces[2].geometry.
        int idx = 0;
        foreach (var sEl in spacesEl.EnumerateArray())
        {
            // Validation is all-or-nothing: the first bad item returns an error and none of the
            // batch is sent, whatever failFast says, since failFast is only forwarded in the IPC
            // arguments.
            if (sEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"spaces[{idx}] must be object");

            // name may be absent, null or empty and is kept untrimmed; errName carries the
            // field-specific message, which gets the item path as a prefix.
            if (!JSonHelper.TryGetOptionalString(sEl, "name", out var name, out var errName,
                    allowEmpty: true, allowNull: true, trim: false))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"spaces[{idx}].{errName}");

            // ifcGuid is optional; when present, the helper's verdict decides whether the item is
            // accepted.
            if (!JSonHelper.TryGetOptionalIfcGuid22(sEl, "ifcGuid", out var ifcGuid, out var errGuid))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"spaces[{idx}].{errGuid}");

            if (!sEl.TryGetProperty("geometry", out var gEl) || gEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing spaces[{idx}].geometry (object)");

            // Geometry requirements from PHASE-0-IPC-SCHEMAS.md §7.2:
            // - points2D: flat array with minimum >= 3 XY pairs; non-zero area
            // - elevation: number (Z base in m)
            // - height: number > 0 (metres)
            if (!gEl.TryGetProperty("points2D", out var pts2dEl) || pts2dEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing spaces[{idx}].geometry.points2D (array)");

            // Raw entries are counted before parsing: fewer than 6 numbers means fewer than 3 XY
            // pairs, and an odd count such as 7 passes this check but fails the parity check
            // below.
            int ptCount = pts2dEl.GetArrayLength();
            if (ptCount < 6)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"spaces[{idx}].geometry.points2D must have >= 3 pairs [x,y]");
            if (ptCount % 2 != 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"spaces[{idx}].geometry.points2D must contain an even number of coordinates [x0,y0,x1,y1,...]");

            // Coordinates are copied in input order, so even indices stay X and odd indices stay
            // Y; pIdx lets an error name the exact entry, e.g. points2D[3].
            var pts2d = new List<double>(ptCount);
            int pIdx = 0;
            foreach (var pEl in pts2dEl.EnumerateArray())
            {
                if (pEl.ValueKind != JsonValueKind.Number || !pEl.TryGetDouble(out var cv))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"spaces[{idx}].geometry.points2D[{pIdx}] must be number");
                pts2d.Add(cv);
                pIdx++;
            }

            // elevation may be any number, including zero or negative values.
            if (!gEl.TryGetProperty("elevation", out var elevEl) || elevEl.ValueKind != JsonValueKind.Number || !elevEl.TryGetDouble(out var elevation))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid spaces[{idx}].geometry.elevation (number)");
            // height must be strictly positive: 0 and -1 are rejected, 0.01 is accepted, matching
            // exclusiveMinimum 0 in the schema.
            if (!gEl.TryGetProperty("height", out var heightEl) || heightEl.ValueKind != JsonValueKind.Number || !heightEl.TryGetDouble(out var height) || height <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid spaces[{idx}].geometry.height (number > 0)");

            object? props = null;
            // An explicit null for properties counts as present but not an object, so it is
            // rejected rather than treated as omitted.
            if (sEl.TryGetProperty("properties", out var propsEl))
            {
                if (propsEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"spaces[{idx}].properties must be object");

                // Deserializing the raw text into object yields a standalone JsonElement, which no
                // longer depends on the request's JSON document.
                props = JsonSerializer.Deserialize<object>(propsEl.GetRawText());
            }

            // Each item is rebuilt from validated values only, so unknown keys in the space or its
            // geometry are dropped rather than forwarded.
            var item = new Dictionary<string, object?>
            {
                ["geometry"] = new Dictionary<string, object?>
                {
                    ["points2D"] = pts2d,
                    ["elevation"] = elevation,
                    ["height"] = height
                }
            };

            // An empty or whitespace-only name or ifcGuid passes validation but is left out of the
            // forwarded item.
            if (!string.IsNullOrWhiteSpace(name)) item["name"] = name;
            if (!string.IsNullOrWhiteSpace(ifcGuid)) item["ifcGuid"] = ifcGuid;
            if (props != null) item["properties"] = props;

            spaces.Add(item);
            idx++;
        }

        // options is always sent with an explicit failFast, so the receiver sees true when the
        // caller omitted it.
        var args = new Dictionary<string, object?>
        {
            ["spaces"] = spaces,
            ["options"] = new Dictionary<string, object?>
            {
                ["failFast"] = failFast
            }
        };

        // The reply text is returned verbatim inside one text content entry; an exception from
        // CallAsync is not caught here and propagates out of the handler.
        var text = await ctx.Talsavan.CallAsync(pid, IpcToolName, args, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        return JSonHelper.MakeResult(idEl, new { content = new[]
        {
            new { type = "text", text }
        } });
    }

    // ---- ToolSpec ----

    public static ToolSpec GetToolSpec()
    {
        // Combines the MCP name, description, input schema and title into the spec that clients
        // are shown.
        return ToolCommon.CreateTool(McpToolName, McpToolDesc, BuildCreateSpacesSchema(), McpToolTitle);
    }

    /// <summary>
    /// The schema repeats the handler's limits where JSON Schema can express them: minItems 1 for
    /// spaces, minItems 6 for points2D and exclusiveMinimum 0 for height. The even-count rule
    /// exists only in the handler.
    /// </summary>
    private static JsonSchema BuildCreateSpacesSchema()
    {
        var props = new Dictionary<string, object>();

        props["spaces"] = new
        {
            type        = "array",
            description = "Spaces to create (Building chapter only).",
            minItems    = 1,
            items       = new
            {
                type       = "object",
                properties = new Dictionary<string, object>
                {
                    ["name"]     = Schema.Str("Optional space name."),
                    ["ifcGuid"]  = Schema.Str("Optional IFC GUID, if from IFC import."),
                    ["geometry"] = new
                    {
                        type        = "object",
                        description = "Prismatic geometry definition.",
                        properties  = new Dictionary<string, object>
                        {
                            // points2D: flat coordinate array (no nested pairs)
                            ["points2D"] = new
                            {
                                type        = "array",
                                description = "2D polygon base as flat coordinate pairs [x0,y0,x1,y1,...] in model coordinates (m). Must contain >= 3 pairs and non-zero area.",
                                minItems    = 6,
                                items       = new { type = "number", description = "Coordinate value (m). Even positions are X, odd positions are Y." }
                            },
                            ["elevation"] = Schema.Num("Base Z elevation (m)."),
                            // CRITICAL: the key is "height" (NOT "height_m") per PHASE-0-IPC-SCHEMAS.md §7
                            ["height"] = new
                            {
                                type        = "number",
                                description = "Prism height (m, >0).",
                                exclusiveMinimum = 0.0
                            }
                        },
                        required = new[] { "points2D", "elevation", "height" }
                    },
                    ["properties"] = new { type = "object", description = "Chapter-specific properties. See chapter skill." }
                },
                required = new[] { "geometry" }
            }
        };

        // The schema default of true matches the handler's default when failFast is omitted.
        props["options"] = new
        {
            type        = "object",
            description = "Batch options.",
            properties  = new Dictionary<string, object>
            {
                ["failFast"] = new
                {
                    type        = "boolean",
                    description = "If true, abort batch on first failure.",
                    @default    = true
                }
            }
        };

        // The property map goes through ToolCommon.WithPid before becoming the top-level object,
        // and only spaces is listed as required.
        return Schema.Obj(ToolCommon.WithPid(props), new[] { "spaces" });
    }

    // ---- Help text ----

    public static readonly string HelpShort =
        "ixrevo_elements_spaces_create\r\n" +
        "Creates spaces as vertical prisms in the Building chapter. Mutation tool.\r\n" +
        "Input: spaces[], options?.\r\n" +
        "Concept help: transactions\r\n" +
        "Output: { ok }.";

    /// <summary>
    /// Long-form help with CRLF line breaks; it restates the rules the handler enforces, so changes
    /// to validation need matching edits here.
    /// </summary>
    public static readonly string HelpFull =
        "ixrevo_elements_spaces_create (full)\r\n" +
        "Creates spaces as vertical prisms in the Building chapter. Mutation tool. Requires transaction.\r\n" +
        "\r\n" +
        "Input:\r\n" +
        "- spaces: required non-empty array of space definitions.\r\n" +
        "  - name: optional space name.\r\n" +
        "  - ifcGuid: optional IFC GUID.\r\n" +
        "  - geometry: required object.\r\n" +
        "    - points2D: required flat numeric array [x0,y0,x1,y1,...] in global XY (meters). Minimum 3 points.\r\n" +
        "    - elevation: required number (base Z in meters).\r\n" +
        "    - height: required number > 0 (meters).\r\n" +
        "  - properties: optional chapter/category-specific properties. See \"chapters/<active-chapter>.md\".\r\n" +
        "- options.failFast: optional bool. Default: true.\r\n" +
        "- pid: optional process id.\r\n" +
        "\r\n" +
        "Output:\r\n" +
        "- ok: true if the create request was accepted.\r\n" +
        "\r\n" +
        "Notes:\r\n" +
        "- Valid only in the Building chapter.\r\n" +
        "- Spaces are defined as vertical prisms from a 2D base polygon plus elevation and height.\r\n" +
        "- points2D must contain numeric XY pairs and at least 3 points.\r\n" +
        "- Deep validation of polygon quality and chapter-specific properties is implementation-dependent.\r\n" +
        "- For transaction lifecycle, see \"transactions\".\r\n" +
        "\r\n" +
        "Errors:\r\n" +
        "- invalid_args\r\n" +
        "- no_active_project.";
}
