/*
 * Validates a batch of door and window definitions hosted on existing walls and forwards it as the
 * elements_standard_wall_openings_create IPC command through ctx.Talsavan. HandleToolAsync walks
 * the openings array in order and checks each entry's type, optional name and ifcGuid, the five
 * geometry numbers and optional properties. It then rebuilds each entry as a fresh dictionary
 * holding only the accepted fields. The rebuilt list and a resolved failFast flag form the IPC
 * payload. GetToolSpec publishes a JSON schema of the same shape, and HelpShort and HelpFull hold
 * the tool's help text.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Create;

internal static class ElementsStandardWallOpeningsCreateTools
{
    public const string IpcToolName = "elements_standard_wall_openings_create";
    public const string McpToolName = "ixrevo_" + IpcToolName;
    public const string McpToolTitle = "Create standard wall openings";

    public const string McpToolDesc = "[MUTATION·TX] [Building/HE1] Creates doors/windows hosted on existing standard walls. Geometry: hostWallHandle + offsets along wall axis. PREREQ: read_skill('chapters/he1-edificio.md'). Cannot be placed on irregular enclosures.";

    /// <summary>
    /// The first validation failure returns an invalid-params error for the JSON-RPC id in idEl.
    /// Only a fully valid batch reaches ctx.Talsavan.CallAsync, and its text reply is wrapped as a
    /// single text content item.
    /// </summary>
    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // The property pattern also fails when arguments is null, so a call with no arguments gets
        // the same error as an array or string.
        if (arguments is not { ValueKind: JsonValueKind.Object })
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        // The pid is read before the rest of the arguments and passed unchanged to CallAsync.
        // Validation below never looks at it.
        int? pid = ToolCallContext.ExtractPid(arguments);

        JsonElement args = arguments.Value;
        // A missing openings key and any non-array value, including JSON null, both get this
        // error.
        if (!args.TryGetProperty("openings", out var openingsEl) || openingsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing openings (array)");
        if (openingsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "openings must be non-empty array");

        // failFast stays true unless options is an object that contains failFast. A non-object
        // options value is ignored silently. A present failFast that is null, a string such as
        // "true", or a number is rejected.
        bool failFast = true;
        if (args.TryGetProperty("options", out var optEl) &&
            optEl.ValueKind == JsonValueKind.Object &&
            optEl.TryGetProperty("failFast", out var ffEl))
        {
            if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");
            failFast = ffEl.GetBoolean();
        }

        // The capacity is sized from the input length. The output list keeps the input order,
        // because entries are only appended.
        var openings = new List<Dictionary<string, object?>>(openingsEl.GetArrayLength());
        // The index is used only in error messages. Every failing branch returns before the
        // increment at the end of the loop, so the index always names the failing entry.
        int i = 0;
        foreach (var el in openingsEl.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"openings[{i}] must be object");

            // openingType: required, must be "door" or "window"
            if (!el.TryGetProperty("openingType", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing openings[{i}].openingType (string 'door'|'window')");
            // GetString cannot return null here because the kind was checked as String. The
            // comparison below is case-sensitive, so "Door" or "WINDOW" is rejected.
            var openingType = typeEl.GetString()!;
            if (openingType != "door" && openingType != "window")
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Invalid openings[{i}].openingType (must be 'door' or 'window')");

            // name: optional string
            if (!JSonHelper.TryGetOptionalString(el, "name", out var name, out var nameErr))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"openings[{i}].{nameErr}");
            // ifcGuid: optional IFC GUID (22 characters)
            if (!JSonHelper.TryGetOptionalIfcGuid22(el, "ifcGuid", out var ifcGuid, out var ifcGuidErr))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"openings[{i}].{ifcGuidErr}");

            // geometry: required object with required fields
            if (!el.TryGetProperty("geometry", out var geomEl) || geomEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing openings[{i}].geometry (object)");

            // The handle must be a JSON number that fits in Int64 and is greater than zero. For
            // example, 12.5 fails TryGetInt64, and 0 or -3 fail the positivity test.
            if (!geomEl.TryGetProperty("hostWallHandle", out var hostEl) || hostEl.ValueKind != JsonValueKind.Number || !hostEl.TryGetInt64(out long hostHandle) || hostHandle <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid openings[{i}].geometry.hostWallHandle (positive integer)");
            // startOffset may be zero or negative. No check against the host wall's length or the
            // other openings is made here.
            if (!geomEl.TryGetProperty("startOffset", out var sOffEl) || sOffEl.ValueKind != JsonValueKind.Number || !sOffEl.TryGetDouble(out double startOffset))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid openings[{i}].geometry.startOffset (number)");
            // The test is strictly greater than zero, so a length of 0 is rejected the same way as
            // a missing one.
            if (!geomEl.TryGetProperty("openingLength", out var lenEl) || lenEl.ValueKind != JsonValueKind.Number || !lenEl.TryGetDouble(out double openingLength) || openingLength <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid openings[{i}].geometry.openingLength (number > 0)");
            // Unlike height and openingLength, baseOffset has no sign check, so 0 (usual for
            // doors) and negative values pass.
            if (!geomEl.TryGetProperty("baseOffset", out var bOffEl) || bOffEl.ValueKind != JsonValueKind.Number || !bOffEl.TryGetDouble(out double baseOffset))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid openings[{i}].geometry.baseOffset (number)");
            if (!geomEl.TryGetProperty("height", out var hEl) || hEl.ValueKind != JsonValueKind.Number || !hEl.TryGetDouble(out double height) || height <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid openings[{i}].geometry.height (number > 0)");

            // properties: optional chapter-specific object
            object? props = null;
            // properties is optional, but if the key is present, any non-object value, JSON null
            // included, is an error.
            if (el.TryGetProperty("properties", out var propsEl))
            {
                if (propsEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"openings[{i}].properties must be object");
                // Deserializing raw text to object yields a JsonElement parsed from its own copy
                // of the text. It stays valid after the request document is disposed, and its keys
                // pass through without further checks.
                props = JsonSerializer.Deserialize<object>(propsEl.GetRawText());
            }

            // Only validated fields are copied, so unknown keys on the opening or its geometry
            // never reach the IPC call. hostWallHandle is sent as a long.
            var opening = new Dictionary<string, object?>
            {
                ["openingType"] = openingType,
                ["geometry"] = new Dictionary<string, object?>
                {
                    ["hostWallHandle"] = hostHandle,
                    ["startOffset"] = startOffset,
                    ["openingLength"] = openingLength,
                    ["baseOffset"] = baseOffset,
                    ["height"] = height
                }
            };
            // An empty or whitespace-only name or ifcGuid is left out of the payload rather than
            // sent as blank.
            if (!string.IsNullOrWhiteSpace(name)) opening["name"] = name!;
            if (!string.IsNullOrWhiteSpace(ifcGuid)) opening["ifcGuid"] = ifcGuid!;
            if (props is not null) opening["properties"] = props;

            openings.Add(opening);
            i++;
        }

        // options.failFast is always present in the payload, and it is true when the caller gave
        // none.
        var ipcParams = new Dictionary<string, object?>
        {
            ["openings"] = openings,
            ["options"] = new Dictionary<string, object?> { ["failFast"] = failFast }
        };

        // The call uses ctx.DefaultTimeoutMs, and its reply text is returned without being parsed.
        string text = await ctx.Talsavan.CallAsync(pid, IpcToolName, ipcParams, ctx.DefaultTimeoutMs);
        return JSonHelper.MakeResult(idEl, new { content = new[] { new { type = "text", text } } });
    }

    /// <summary>
    /// The schema is rebuilt on every call to GetToolSpec and is registered through
    /// ToolCommon.CreateTool.
    /// </summary>
    public static ToolSpec GetToolSpec() => ToolCommon.CreateTool(
        name: McpToolName,
        description: McpToolDesc,
        inputSchema: BuildCreateStandardWallOpeningsSchema(),
        title: McpToolTitle
    );
    /// <summary>
    /// Mirrors the handler's checks for minItems 1, the door/window enum and the required keys. The
    /// handler also enforces a positive hostWallHandle and positive lengths, which the schema does
    /// not state.
    /// </summary>
    private static JsonSchema BuildCreateStandardWallOpeningsSchema()
    {
        return Schema.Obj(
            ToolCommon.WithPid(new Dictionary<string, object?>
            {
                ["openings"] = new
                {
                    type = "array",
                    description = "Openings to create, defined relative to an existing host wall handle.",
                    minItems = 1,
                    items = Schema.Obj(new Dictionary<string, object?>
                    {
                        ["openingType"] = new { type = "string", description = "Opening type: 'door' or 'window'.", @enum = new[] { "door", "window" } },
                        ["name"] = Schema.Str("Optional opening name."),
                        ["ifcGuid"] = Schema.Str("Optional IFC GUID, if from IFC import."),
                        ["geometry"] = new
                        {
                            type = "object",
                            description = "Opening geometry relative to the host wall local axis.",
                            properties = new Dictionary<string, object?>
                            {
                                ["hostWallHandle"] = new { type = "integer", description = "Numeric handle of the host wall element." },
                                ["startOffset"] = Schema.Num("Offset from the host wall axis start to the opening start, measured along the wall axis (m)."),
                                ["openingLength"] = Schema.Num("Opening length measured along the host wall axis (m), must be > 0."),
                                ["baseOffset"] = Schema.Num("Vertical offset from the host wall base to the opening base (m). Doors usually 0."),
                                ["height"] = Schema.Num("Opening height (m), must be > 0.")
                            },
                            required = new[] { "hostWallHandle", "startOffset", "openingLength", "baseOffset", "height" }
                        },
                        ["properties"] = new { type = "object", description = "Chapter-specific properties. See chapter skill." }
                    }, required: new[] { "openingType", "geometry" })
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
            required: new[] { "openings" }
        );
    }


    /// <summary>
    /// Verbatim string: line breaks inside the literal become part of the help text.
    /// </summary>
    public static readonly string HelpShort = @"ixrevo_elements_standard_wall_openings_create
Creates wall openings (door/window) hosted on existing walls. Mutation tool.
Input: openings[], options?.
Concept help: transactions
Output: { ok }.";

    /// <summary>
    /// In this verbatim literal, the doubled quotes produce single quote characters in the help
    /// text.
    /// </summary>
    public static readonly string HelpFull = @"ixrevo_elements_standard_wall_openings_create (full)
Creates wall openings (door/window) hosted on existing walls in the Building chapter. Mutation tool. Requires transaction.

Input:
- openings: required non-empty array of opening definitions.
  - openingType: required. ""door"" or ""window"".
  - name: optional opening name.
  - ifcGuid: optional IFC GUID.
  - geometry: required object (defined relative to host wall).
    - hostWallHandle: required positive integer. Existing wall handle.
    - startOffset: required number. Distance along the wall axis from its start (meters).
    - openingLength: required number > 0. Length along the wall axis (meters).
    - baseOffset: required number. Vertical offset from wall base (meters).
    - height: required number > 0. Opening height (meters).
  - properties: optional chapter/category-specific properties. See ""chapters/<active-chapter>.md"".
- options.failFast: optional bool. Default: true.
- pid: optional process id.

Output:
- ok: true if the create request was accepted.

Notes:
- Valid only in the Building chapter.
- Openings are defined in the local axis of the host wall (1D along wall axis + vertical offsets).
- hostWallHandle must reference an existing wall.
- startOffset and openingLength define the horizontal span along the wall axis.
- Deep validation of host constraints and properties is implementation-dependent.
- For transaction lifecycle, see ""transactions"".

Errors:
- invalid_args
- no_active_project.";
}
