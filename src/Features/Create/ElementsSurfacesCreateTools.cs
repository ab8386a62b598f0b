/*
 * Validates a batch of planar surface definitions (roof, slab, ground_slab, irregular_enclosure,
 * shade) and forwards it as the elements_surfaces_create IPC command through ctx.Talsavan,
 * wrapping the reply text as one text content item. HandleToolAsync checks each entry's type,
 * optional name and ifcGuid, a flat points3D coordinate array and optional openings and
 * properties. It then rebuilds each entry as a new dictionary with only the accepted fields. Any
 * failed check returns an invalid-params error for idEl at once, so nothing is sent unless the
 * whole batch passes. GetToolSpec publishes a matching JSON schema, and HelpShort and HelpFull
 * hold the help text.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Create;

internal static class ElementsSurfacesCreateTools
{
    public const string IpcToolName = "elements_surfaces_create";
    public const string McpToolName = "ixrevo_" + IpcToolName;
    public const string McpToolTitle = "Create surface elements";

    public const string McpToolDesc =
     "[MUTATION·TX] [Building/HE1] Creates planar surfaces: roof, slab, ground_slab, irregular_enclosure, shade. " +
     "geometry.points3D: coplanar 3D polygon in meters. PREREQ: read_skill('chapters/he1-edificio.md'). " +
     "Surfaces must match space faces for adjacency detection.";

    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // A null arguments value also fails this pattern, so a call without arguments is rejected
        // here.
        if (arguments is not { ValueKind: JsonValueKind.Object })
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        // The pid is taken before validation and passed unchanged to CallAsync.
        int? pid = ToolCallContext.ExtractPid(arguments);

        JsonElement args = arguments.Value;
        // A missing key and any non-array value, JSON null included, give the same error.
        if (!args.TryGetProperty("surfaceElements", out var surfaceElementsEl) || surfaceElementsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing surfaceElements (array)");
        if (surfaceElementsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "surfaceElements must be non-empty array");

        // failFast defaults to true and changes only when options is an object holding a JSON
        // boolean failFast. A non-object options value is ignored. A non-boolean failFast is
        // rejected.
        bool failFast = true;
        if (args.TryGetProperty("options", out var optEl) &&
            optEl.ValueKind == JsonValueKind.Object &&
            optEl.TryGetProperty("failFast", out var ffEl))
        {
            if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");
            failFast = ffEl.GetBoolean();
        }

        // The output keeps input order, and its capacity is sized from the input array length.
        var surfaceElements = new List<Dictionary<string, object?>>(surfaceElementsEl.GetArrayLength());
        // i indexes the entry for error messages. It advances only after an entry is fully
        // accepted, so it always names the failing entry.
        int i = 0;
        foreach (var el in surfaceElementsEl.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}] must be object");

            if (!el.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid surfaceElements[{i}].type (string)");
            var type = typeEl.GetString()!;
            // An empty or blank type gets its own message here, before the list check below would
            // reject it anyway.
            if (string.IsNullOrWhiteSpace(type))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].type must be non-empty");
            // The match is exact and case-sensitive, so "Roof" or "ground-slab" fails.
            if (type != "roof" && type != "slab" && type != "ground_slab" && type != "irregular_enclosure" && type != "shade")
                return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].type invalid (roof|slab|ground_slab|irregular_enclosure|shade)");

            if (!JSonHelper.TryGetOptionalString(el, "name", out var name, out var nameErr))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].{nameErr}");
            // ifcGuid: optional IFC GUID (22 characters)
            if (!JSonHelper.TryGetOptionalIfcGuid22(el, "ifcGuid", out var ifcGuid, out var ifcGuidErr))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].{ifcGuidErr}");

            if (!el.TryGetProperty("geometry", out var geomEl) || geomEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing surfaceElements[{i}].geometry (object)");

            if (!geomEl.TryGetProperty("points3D", out var points3dEl) || points3dEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing surfaceElements[{i}].geometry.points3D (array)");

            // Fewer than 9 values means fewer than three points. For example, 6 values gets this
            // message even though 6 is a multiple of 3.
            if (points3dEl.GetArrayLength() < 9)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].geometry.points3D must have >= 9 numeric values (>= 3 points)");

            // This runs after the minimum check. For example, 10 values fails here because 10 % 3
            // = 1, while 12 values (four points) passes.
            if (points3dEl.GetArrayLength() % 3 != 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].geometry.points3D must contain triples [x,y,z,...]");

            // The coordinates are copied in order into a flat list of doubles. Coplanarity, area
            // and point order are not checked here.
            var pts = new List<double>(points3dEl.GetArrayLength());
            // j indexes the current coordinate only for the error message below.
            int j = 0;
            foreach (var pe in points3dEl.EnumerateArray())
            {
                // Each value must be a JSON number. For example, the string "1.0" at position 4 is
                // reported as points3D[4].
                if (pe.ValueKind != JsonValueKind.Number || !pe.TryGetDouble(out double v))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].geometry.points3D[{j}] must be number");
                pts.Add(v);
                j++;
            }

            // Optional geometry.openings (voids). Send through to backend without deep validation in MCP.
            object? openings = null;
            // geometry.openings is checked only for being an array. Its items pass through
            // unvalidated, so the schema's per-opening points3D rule is not enforced here.
            if (geomEl.TryGetProperty("openings", out var openingsEl))
            {
                if (openingsEl.ValueKind != JsonValueKind.Array)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].geometry.openings must be array");
                // Deserializing the raw text to object yields a JsonElement built from its own
                // copy of the text, independent of the request document.
                openings = JsonSerializer.Deserialize<object>(openingsEl.GetRawText());
            }

            object? props = null;
            // properties, when present, must be an object. JSON null is rejected the same as a
            // string or array.
            if (el.TryGetProperty("properties", out var propsEl))
            {
                if (propsEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"surfaceElements[{i}].properties must be object");
                props = JsonSerializer.Deserialize<object>(propsEl.GetRawText());
            }

            // Only accepted fields are copied. Unknown keys on the element or its geometry are
            // dropped before the IPC call.
            var surfaceElement = new Dictionary<string, object?>
            {
                ["type"] = type,
                ["geometry"] = new Dictionary<string, object?>
                {
                    ["points3D"] = pts
                }
            };
            // The cast holds because geometry was created as a Dictionary just above. openings is
            // added only when the caller supplied it.
            if (openings is not null)
                ((Dictionary<string, object?>)surfaceElement["geometry"]!)["openings"] = openings;
            // A blank name or ifcGuid is omitted from the payload instead of being sent empty.
            if (!string.IsNullOrWhiteSpace(name)) surfaceElement["name"] = name!;
            if (!string.IsNullOrWhiteSpace(ifcGuid)) surfaceElement["ifcGuid"] = ifcGuid!;
            if (props is not null) surfaceElement["properties"] = props;

            surfaceElements.Add(surfaceElement);
            i++;
        }

        // options.failFast is always sent explicitly, and it is true when the caller left it out.
        var ipcParams = new Dictionary<string, object?>
        {
            ["surfaceElements"] = surfaceElements,
            ["options"] = new Dictionary<string, object?> { ["failFast"] = failFast }
        };

        // The call uses ctx.DefaultTimeoutMs. ConfigureAwait(false) lets the continuation run
        // without the captured context.
        string text = await ctx.Talsavan.CallAsync(pid, IpcToolName, ipcParams, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        return JSonHelper.MakeResult(idEl, new { content = new[] { new { type = "text", text } } });
    }

    /// <summary>
    /// The schema is built anew each time GetToolSpec runs.
    /// </summary>
    public static ToolSpec GetToolSpec() => ToolCommon.CreateTool(
        name: McpToolName,
        description: McpToolDesc,
        inputSchema: BuildCreateSurfaceElementsSchema(),
        title: McpToolTitle
    );
    /// <summary>
    /// The schema states minItems 9 for points3D but not that the count is a multiple of 3, and it
    /// limits opening items. The handler enforces only the multiple-of-3 rule and the array type of
    /// openings.
    /// </summary>
    private static JsonSchema BuildCreateSurfaceElementsSchema()
    {
        return Schema.Obj(
    ToolCommon.WithPid(new Dictionary<string, object?>
    {
        ["surfaceElements"] = new
        {
            type = "array",
            description = "Surface elements to create (Building chapter only).",
            minItems = 1,
            items = Schema.Obj(new Dictionary<string, object?>
            {
                ["type"] = new { type = "string", description = "Element type: roof (pitched), slab (forjado), ground_slab (solera), irregular_enclosure (cerramiento irregular), shade (elemento de sombra).", @enum = new[] { "roof", "slab", "ground_slab", "irregular_enclosure", "shade" } },
                ["name"] = Schema.Str("Optional element name."),
                ["ifcGuid"] = Schema.Str("Optional IFC GUID, if from IFC import."),
                ["geometry"] = new
                {
                    type = "object",
                    description = "Planar polygon geometry definition in GLOBAL model coordinates (m). All points must be coplanar.",
                    properties = new Dictionary<string, object?>
                    {
                        ["points3D"] = new
                        {
                            type = "array",
                            description = "Outer boundary polygon coordinates in 3D as flat triples [x0,y0,z0, x1,y1,z1, ...] (GLOBAL, meters). Must have >= 3 points, coplanar, non-zero area.",
                            minItems = 9,
                            items = Schema.Num("Coordinate value (m).")
                        },
                        ["openings"] = new
                        {
                            type = "array",
                            description = "Optional openings (voids). Each opening is a coplanar polygon within the outer boundary. Recommended: openings[{points3D:[x0,y0,z0, x1,y1,z1, ...]}].",
                            items = new
                            {
                                type = "object",
                                properties = new Dictionary<string, object?>
                                {
                                    ["points3D"] = new
                                    {
                                        type = "array",
                                        minItems = 9,
                                        items = Schema.Num("Opening coordinate value (m).")
                                    }
                                },
                                required = new[] { "points3D" }
                            }
                        }
                    },
                    required = new[] { "points3D" }
                },
                ["properties"] = new { type = "object", description = "Chapter-specific properties. See chapter skill." }
            }, required: new[] { "type", "geometry" })
        },
        ["options"] = new
        {
            type = "object",
            description = "Batch options.",
            properties = new Dictionary<string, object?>
            {
                ["failFast"] = new { type = "boolean", description = "If true, abort batch on first failure.", @default = true },
            }
        }
    }),
    required: new[] { "surfaceElements" }
);
    }

    /// <summary>
    /// Verbatim string: the embedded line breaks are part of the help text.
    /// </summary>
    public static readonly string HelpShort = @"ixrevo_elements_surfaces_create
Creates planar surface elements in the Building chapter. Mutation tool.
Input: surfaceElements[], options?.
Concept help: transactions
Output: { ok }.";

    /// <summary>
    /// In this verbatim literal, doubled quotes become single quote characters, and the list keeps
    /// the five type names in the same order the handler checks them.
    /// </summary>
    public static readonly string HelpFull = @"ixrevo_elements_surfaces_create (full)
Creates planar surface elements in the Building chapter. Mutation tool. Requires transaction.

Supported types:
- roof
- slab
- ground_slab
- irregular_enclosure
- shade

Input:
- surfaceElements: required non-empty array of surface element definitions.
  - type: required. One of ""roof"", ""slab"", ""ground_slab"", ""irregular_enclosure"", ""shade"".
  - name: optional element name.
  - ifcGuid: optional IFC GUID.
  - geometry: required object.
    - points3D: required flat numeric array [x0,y0,z0, x1,y1,z1, ...] in global model coordinates (meters). Minimum 3 points.
    - openings: optional array of opening polygons. Typical form: [{
        points3D: [x0,y0,z0, x1,y1,z1, ...]
      }].
  - properties: optional chapter/category-specific properties. See ""chapters/<active-chapter>.md"".
- options.failFast: optional bool. Default: true.
- pid: optional process id.

Output:
- ok: true if the create request was accepted.

Notes:
- Valid only in the Building chapter.
- Geometry is defined in global model coordinates, in meters.
- points3D must contain numeric triples and at least 3 points.
- Deep validation of openings and chapter-specific properties is implementation-dependent.
- For transaction lifecycle, see ""transactions"".

Errors:
- invalid_args
- no_active_project.";
}
