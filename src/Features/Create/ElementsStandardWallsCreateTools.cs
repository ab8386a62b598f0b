/*
 * Validates an MCP tool call for a batch of straight walls and forwards the rebuilt batch over IPC
 * under elements_standard_walls_create. Each wall is an axis segment from (x0,y0) to (x1,y1) with
 * a base elevation and a positive height. HandleToolAsync stops at the first bad wall, so nothing
 * is sent unless every wall passes. Axis parsing goes to ParsePts2DFlat, which throws
 * ArgumentException; the handler catches it and turns its message into an invalid-params result.
 * GetToolSpec exposes a schema that mirrors these limits, and HelpShort and HelpFull hold the help
 * text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

#nullable enable
namespace ElvoLio.Features.Create;

/// <summary>
/// MCP tool: ixrevo_elements_standard_walls_create.
///
/// Standard wall IPC: creates vertical walls defined by a straight axis segment + elevation + height.
/// Valid exclusively in the Building (App) chapter (PHASE-0-IPC-SCHEMAS.md §3).
///
/// Geometry contract (PHASE-0-IPC-SCHEMAS.md §3.2 example):
///   {
///     "name":     "Wall 01",         // optional
///     "ifcGuid":  "4zzG$abc123...",  // IFC-like GUID (22-char), only when id_source=ifc
///     "geometry": {
///       "points2D":  [x0, y0, x1, y1],   // flat axis pair list — wall axis from A to B
///       "elevation": 0.0,                 // base Z (m)
///       "height":    2.8                  // must be > 0 (m)
///     },
///     "properties": { ... }   // optional, chapter-specific
///   }
///
/// Wall axes must lie exactly on space boundary edges (rule set on he1-edificio skill).
/// </summary>
internal static class ElementsStandardWallsCreateTools
{
    /// <summary>
    /// The handler calls over IPC with IpcToolName, while GetToolSpec registers McpToolName; the
    /// two are independent.
    /// </summary>
    public const string IpcToolName  = "elements_standard_walls_create";
    public const string McpToolName  = "ixrevo_elements_standard_walls_create";
    public const string McpToolTitle = "Create standard walls";
    /// <summary>
    /// The axis-on-space-edge and split-at-transitions rules in this description are guidance only,
    /// because the handler checks neither.
    /// </summary>
    public const string McpToolDesc  = "[MUTATION·TX] [Building/HE1] Creates straight vertical walls defined by axis segment + elevation + height. PREREQ: read_skill('chapters/he1-edificio.md'). Wall axis must lie exactly on a space boundary edge. Split at space transitions.";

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

        // The pid is read before validation and passed unchanged to CallAsync, including when it
        // is null.
        int? pid = ToolCallContext.ExtractPid(arguments);

        // A missing key and a non-array value share one error; an empty array is rejected just
        // below, matching minItems 1 in the schema.
        if (!arguments.Value.TryGetProperty("walls", out var wallsEl) || wallsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing walls (array)");
        if (wallsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "walls must be non-empty array");

        // failFast stays true unless options is an object holding failFast; a non-object options
        // value is ignored rather than rejected.
        bool failFast = true;
        if (arguments.Value.TryGetProperty("options", out var optionsEl)
            && optionsEl.ValueKind == JsonValueKind.Object
            && optionsEl.TryGetProperty("failFast", out var ffEl))
        {
            // Only JSON booleans are accepted, so 'false' as a string or 0 is an error, not a
            // false value.
            if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");

            failFast = ffEl.GetBoolean();
        }

        // Capacity is preset because each accepted wall adds exactly one entry.
        var walls = new List<Dictionary<string, object?>>(wallsEl.GetArrayLength());

        // idx only labels error messages, e.g. walls[4].geometry.height.
        int idx = 0;
        foreach (var wEl in wallsEl.EnumerateArray())
        {
            // The first invalid wall aborts the whole request before any IPC call, whatever
            // failFast says.
            if (wEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"walls[{idx}] must be object");

            // name may be absent, null or empty and is kept untrimmed; errName supplies the field
            // part of the message.
            if (!JSonHelper.TryGetOptionalString(wEl, "name", out var name, out var errName,
                    allowEmpty: true, allowNull: true, trim: false))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"walls[{idx}].{errName}");

            // ifcGuid is optional; when present, the helper's verdict decides whether the wall is
            // accepted.
            if (!JSonHelper.TryGetOptionalIfcGuid22(wEl, "ifcGuid", out var ifcGuid, out var errGuid))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"walls[{idx}].{errGuid}");

            if (!wEl.TryGetProperty("geometry", out var gEl) || gEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing walls[{idx}].geometry (object)");

            // Geometry: flat axis pair [x0,y0,x1,y1] + elevation + height (PHASE-0-IPC-SCHEMAS.md §3.2)
            if (!gEl.TryGetProperty("points2D", out var ptsEl))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing walls[{idx}].geometry.points2D (array)");

            List<double> pts2d;
            // The parser's message already contains the item path, e.g. walls[1].geometry.points2D
            // must contain exactly 4 numbers [x0,y0,x1,y1]; only ArgumentException is caught, so
            // other exceptions propagate.
            try { pts2d = ParsePts2DFlat(ptsEl, $"walls[{idx}].geometry.points2D"); }
            catch (ArgumentException ae) { return JSonHelper.MakeErrorInvalidParams(idEl, ae.Message); }

            // elevation may be any number, including zero or negative values.
            if (!gEl.TryGetProperty("elevation", out var elevEl) || elevEl.ValueKind != JsonValueKind.Number || !elevEl.TryGetDouble(out var elevation))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid walls[{idx}].geometry.elevation (number)");
            // height must be strictly positive: 0 is rejected and 2.8 is accepted.
            if (!gEl.TryGetProperty("height", out var heightEl) || heightEl.ValueKind != JsonValueKind.Number || !heightEl.TryGetDouble(out var height) || height <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid walls[{idx}].geometry.height (number > 0)");

            object? props = null;
            // An explicit null for properties is present but not an object, so it is rejected
            // rather than treated as omitted.
            if (wEl.TryGetProperty("properties", out var propsEl))
            {
                if (propsEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"walls[{idx}].properties must be object");

                // Deserializing the raw text into object yields a standalone JsonElement, detached
                // from the request document.
                props = JsonSerializer.Deserialize<object>(propsEl.GetRawText());
            }

            // Each wall is rebuilt from validated values only, so extra keys in the input are not
            // forwarded.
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

            walls.Add(item);
            idx++;
        }

        // failFast is always sent explicitly, so an omitted option reaches the receiver as true.
        var args = new Dictionary<string, object?>
        {
            ["walls"] = walls,
            ["options"] = new Dictionary<string, object?>
            {
                ["failFast"] = failFast
            }
        };

        // The reply text is wrapped unchanged in one text content entry; an exception from
        // CallAsync propagates out of the handler.
        var text = await ctx.Talsavan.CallAsync(pid, IpcToolName, args, ctx.DefaultTimeoutMs);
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
        return ToolCommon.CreateTool(McpToolName, McpToolDesc, BuildCreateStandardWallsSchema(), McpToolTitle);
    }

    /// <summary>
    /// minItems and maxItems of 4 on points2D mirror the count check in ParsePts2DFlat. The height
    /// &gt; 0 rule appears here only in the description text, and the handler enforces it.
    /// </summary>
    private static JsonSchema BuildCreateStandardWallsSchema()
    {
        var props = new Dictionary<string, object>();

        props["walls"] = new
        {
            type        = "array",
            description = "Walls to create (Building chapter only).",
            minItems    = 1,
            items       = new
            {
                type       = "object",
                properties = new Dictionary<string, object>
                {
                    ["name"]     = Schema.Str("Optional wall name."),
                    ["ifcGuid"]  = Schema.Str("Optional IFC GUID, if from IFC import."),
                    ["geometry"] = new
                    {
                        type        = "object",
                        description = "Regular wall geometry (straight segment + elevation + height).",
                        properties  = new Dictionary<string, object>
                        {
                            ["points2D"] = new
                            {
                                type        = "array",
                                description = "Wall axis as flat XY list [x0,y0,x1,y1] in meters.",
                                minItems    = 4,
                                maxItems    = 4,
                                items       = new { type = "number" }
                            },
                            ["elevation"] = Schema.Num("Base elevation (m)."),
                            ["height"]    = Schema.Num("Wall height (m), must be > 0.")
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
        // and only walls is listed as required.
        return Schema.Obj(ToolCommon.WithPid(props), new[] { "walls" });
    }

    // ---- Help text ----

    public static readonly string HelpShort =
        "ixrevo_elements_standard_walls_create\r\n" +
        "Creates standard vertical walls in the Building chapter. Mutation tool.\r\n" +
        "Input: walls[], options?.\r\n" +
        "Concept help: transactions\r\n" +
        "Output: { ok }.";

    /// <summary>
    /// Long-form help with CRLF line breaks; it restates the handler's rules, such as exactly two
    /// XY points, so validation changes need matching edits here.
    /// </summary>
    public static readonly string HelpFull =
        "ixrevo_elements_standard_walls_create (full)\r\n" +
        "Creates standard vertical straight walls in the Building chapter. Mutation tool. Requires transaction.\r\n" +
        "\r\n" +
        "Input:\r\n" +
        "- walls: required non-empty array of wall definitions.\r\n" +
        "  - name: optional wall name.\r\n" +
        "  - ifcGuid: optional IFC GUID.\r\n" +
        "  - geometry: required object.\r\n" +
        "    - points2D: required flat numeric array [x0,y0,x1,y1] in global XY (meters).\r\n" +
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
        "- Geometry is defined by a straight segment (points2D) extruded vertically from elevation with the given height.\r\n" +
        "- points2D must contain exactly two XY points.\r\n" +
        "- Deep validation of properties is implementation-dependent.\r\n" +
        "- For transaction lifecycle, see \"transactions\".\r\n" +
        "\r\n" +
        "Errors:\r\n" +
        "- invalid_args\r\n" +
        "- no_active_project.";

    // ---- Local parser ----

    /// <summary>
    /// Parses a flat [x0,y0,x1,y1] array into a list of doubles.
    /// Geometry per PHASE-0-IPC-SCHEMAS.md §3.2: axis line from A(x0,y0) to B(x1,y1) in global XY (meters).
    /// </summary>
    internal static List<double> ParsePts2DFlat(JsonElement arr, string path)
    {
        // Non-arrays are rejected first, so null or an object under points2D fails with the 'must
        // be array' message.
        if (arr.ValueKind != JsonValueKind.Array)
            throw new ArgumentException(path + " must be array [x0,y0,x1,y1]");

        // No capacity is preset, because the element count is only checked after every entry has
        // been parsed.
        var result = new List<double>();
        foreach (var el in arr.EnumerateArray())
        {
            // Element types are checked before the count, so [1,2,"a"] reports 'only numbers' even
            // though its length is also wrong.
            if (el.ValueKind != JsonValueKind.Number || !el.TryGetDouble(out var v))
                throw new ArgumentException(path + " must contain only numbers");
            result.Add(v);
        }

        // Only the count is checked here: 3 or 5 numbers fail, while any 4 numbers pass, including
        // a zero-length axis such as [0,0,0,0].
        if (result.Count != 4)
            throw new ArgumentException(path + " must contain exactly 4 numbers [x0,y0,x1,y1]");

        // Order is preserved: indices 0 and 1 are the start point A, and indices 2 and 3 are the
        // end point B.
        return result;
    }
}
