/*
 * Validates a request to add records to the Building floors table, then forwards it through
 * ctx.Talsavan under IpcToolName and wraps the returned text as one text content item.
 * HandleToolAsync checks the arguments in a fixed order: unknown top-level keys, the floors array,
 * options, setCurrent, and then each floor, using ValidateUnderlay for its underlay. The first
 * failure returns an invalid-params error, and nothing is forwarded. GetToolSpec publishes the
 * schema built by BuildSchema and UnderlaySchema, and HelpShort and HelpFull restate the same
 * contract as text.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Project;

internal static class BuildingFloorsCreateTools
{
    /// <summary>
    /// This name is sent with the forwarded call in HandleToolAsync, while McpToolName is the name
    /// published by GetToolSpec and used in both help texts.
    /// </summary>
    public const string IpcToolName = "building_floors_create";
    public const string McpToolName = "ixrevo_building_floors_create";
    public const string McpToolTitle = "Create building floors";
    public const string McpToolDesc =
        "[MUTATION — no transaction needed] Creates records in the Building chapter floors table. " +
        "Floors are project-level building definitions, not BIM elements.";

    /// <summary>
    /// Returns either an invalid-params error built from idEl or, once the forwarded call
    /// completes, a result whose content is the returned text. pid is read before the object check,
    /// so it is extracted even from arguments that are then rejected.
    /// </summary>
    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);

        if (arguments is not { ValueKind: JsonValueKind.Object } args)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        // Any key outside the four accepted ones is rejected before floors is looked at. For
        // example, {"floor":[...]} fails here rather than with the floors-required message.
        foreach (var prop in args.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "pid":
                case "floors":
                case "setCurrent":
                case "options":
                    break;
                default:
                    return JSonHelper.MakeErrorInvalidParams(
                        idEl,
                        $"arguments contains unsupported property: {prop.Name}");
            }
        }

        if (!args.TryGetProperty("floors", out var floorsEl) || floorsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "floors is required and must be an array");

        // An empty array is rejected here, which matches minItems = 1 in the schema.
        if (floorsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "floors must be non-empty array");

        // These defaults apply when options, or a single option, is absent or null. They match the
        // defaults stated in the schema and in HelpFull.
        bool failFast = true;
        bool dryRun = false;
        int maxItems = 500;

        // A JSON null for options is treated the same as an absent options object.
        if (args.TryGetProperty("options", out var optionsEl) &&
            optionsEl.ValueKind != JsonValueKind.Null)
        {
            if (optionsEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");

            foreach (var prop in optionsEl.EnumerateObject())
            {
                switch (prop.Name)
                {
                    case "dryRun":
                    case "failFast":
                    case "maxItems":
                        break;
                    default:
                        return JSonHelper.MakeErrorInvalidParams(
                            idEl,
                            $"options contains unsupported property: {prop.Name}");
                }
            }

            // A JSON null for dryRun or failFast keeps the default, while strings such as "true"
            // are rejected.
            if (optionsEl.TryGetProperty("dryRun", out var dryRunEl) && dryRunEl.ValueKind != JsonValueKind.Null)
            {
                if (dryRunEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.dryRun must be boolean");

                dryRun = dryRunEl.GetBoolean();
            }

            if (optionsEl.TryGetProperty("failFast", out var failFastEl) && failFastEl.ValueKind != JsonValueKind.Null)
            {
                if (failFastEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");

                failFast = failFastEl.GetBoolean();
            }

            // Out-of-range integers are clamped rather than rejected, so 0 becomes 1 and 10000
            // becomes 5000. A maxItems that is present but not accepted by TryGetInt32 produces
            // the integer error, and an absent one keeps 500.
            if (JSonHelper.TryGetInt32(optionsEl, "maxItems", out var maxEl))
                maxItems = Math.Clamp(maxEl, 1, 5000);
            else if (optionsEl.TryGetProperty("maxItems", out _))
                return JSonHelper.MakeErrorInvalidParams(idEl, "options.maxItems must be an integer");
        }

        string setCurrent = "none";
        // Unlike options, a null setCurrent is not skipped and fails the string check.
        if (args.TryGetProperty("setCurrent", out var setCurrentEl))
        {
            if (setCurrentEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "setCurrent must be a string");

            // Trimming lets " last " pass as last, and the trimmed value is the one that is
            // forwarded.
            setCurrent = (setCurrentEl.GetString() ?? "none").Trim();
            if (setCurrent is not ("none" or "first" or "last"))
                return JSonHelper.MakeErrorInvalidParams(idEl, "setCurrent must be one of: none, first, last");
        }

        var floors = new List<object>();
        // index names the array position in error messages. It only advances after a floor is
        // added, so it always equals the position of the floor being checked.
        int index = 0;
        foreach (var floorEl in floorsEl.EnumerateArray())
        {
            if (floorEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}] must be an object");

            // A whitespace-only name such as "  " passes this string check but fails the next one.
            if (!floorEl.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].name must be a string");
            if (string.IsNullOrWhiteSpace(nameEl.GetString()))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].name must be non-empty");

            if (!floorEl.TryGetProperty("elevation", out var elevationEl) || elevationEl.ValueKind != JsonValueKind.Number)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].elevation must be a number");
            // Height is range-checked before elevation is checked for finiteness, so a floor with
            // both values wrong reports height first. Height 0 or -2.5 fails, but elevation may be
            // zero or negative.
            if (!floorEl.TryGetProperty("height", out var heightEl) || heightEl.ValueKind != JsonValueKind.Number)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].height must be a number");
            if (!heightEl.TryGetDouble(out var height) || !double.IsFinite(height) || height <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].height must be > 0");
            if (!elevationEl.TryGetDouble(out _) || !double.IsFinite(elevationEl.GetDouble()))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].elevation must be finite");

            // A null underlay is treated as absent and is still forwarded as null inside the
            // cloned floor.
            if (floorEl.TryGetProperty("underlay", out var underlayEl) && underlayEl.ValueKind != JsonValueKind.Null)
            {
                var underlayError = ValidateUnderlay(underlayEl, $"floors[{index}].underlay");
                if (underlayError != null)
                    return JSonHelper.MakeErrorInvalidParams(idEl, underlayError);
            }

            // Each floor is cloned, so the forwarded element stays readable after the request
            // document is gone. Floor properties other than those checked above are not rejected
            // here and are forwarded as sent.
            floors.Add(floorEl.Clone());
            index++;
        }

        // This is reached only when every floor has passed. floors holds the clones in request
        // order, and options is sent with all three values filled in, defaults included.
        var text = await ctx.Talsavan.CallAsync(pid, IpcToolName, new
        {
            floors = floors,
            setCurrent = setCurrent,
            options = new { dryRun, failFast, maxItems }
        }, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text } } });
    }
    /// <summary>
    /// Returns null when the underlay is acceptable. Otherwise it returns a message prefixed with
    /// path, such as floors[2].underlay, which the caller wraps in an invalid-params error.
    /// </summary>
    private static string? ValidateUnderlay(JsonElement underlayEl, string path)
    {
        if (underlayEl.ValueKind != JsonValueKind.Object)
            return $"{path} must be an object";

        foreach (var prop in underlayEl.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "action":
                case "filePath":
                case "replaceExisting":
                    break;
                default:
                    return $"{path} contains unsupported property: {prop.Name}";
            }
        }

        if (!underlayEl.TryGetProperty("action", out var actionEl) || actionEl.ValueKind != JsonValueKind.String)
            return $"{path}.action must be a string";

        // The trimmed action is used only for checking, and the floor element forwarded by the
        // caller still holds the string as sent.
        var action = (actionEl.GetString() ?? "").Trim();
        if (action is not ("import" or "link" or "clear"))
            return $"{path}.action must be one of: import, link, clear";

        // A replaceExisting that is present must be true or false, so a JSON null fails here as
        // well.
        if (underlayEl.TryGetProperty("replaceExisting", out var replaceEl) &&
            replaceEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
        {
            return $"{path}.replaceExisting must be boolean";
        }

        // filePath is required and non-blank for import and link. It is forbidden for clear even
        // when its value is null, so {"action":"clear","filePath":null} is rejected.
        if (action is "import" or "link")
        {
            if (!underlayEl.TryGetProperty("filePath", out var pathEl) || pathEl.ValueKind != JsonValueKind.String)
                return $"{path}.filePath must be a string";
            if (string.IsNullOrWhiteSpace(pathEl.GetString()))
                return $"{path}.filePath must be non-empty";
        }
        else if (underlayEl.TryGetProperty("filePath", out _))
        {
            return $"{path}.filePath is only valid for import/link";
        }

        return null;
    }

    public static ToolSpec GetToolSpec() => ToolCommon.CreateTool(
        McpToolName,
        McpToolDesc,
        BuildSchema(),
        McpToolTitle);

    /// <summary>
    /// Describes the same argument shape that the handler enforces, with pid added by
    /// ToolCommon.WithPid. The minimum and maximum for maxItems match the clamp range in
    /// HandleToolAsync.
    /// </summary>
    private static JsonSchema BuildSchema() => Schema.Obj(
        props: ToolCommon.WithPid(new Dictionary<string, object>
        {
            ["floors"] = new
            {
                type = "array",
                description = "Floor records to create.",
                minItems = 1,
                items = new
                {
                    type = "object",
                    description = "One floor table record to create.",
                    properties = new Dictionary<string, object>
                    {
                        ["name"] = Schema.Str("Floor name. Must be unique in the floors table."),
                        ["elevation"] = Schema.Num("Absolute floor elevation in meters, as returned by building_get floorsTable."),
                        ["height"] = Schema.Num("Floor height in meters. Must be > 0."),
                        ["underlay"] = UnderlaySchema()
                    },
                    required = new[] { "name", "elevation", "height" },
                    additionalProperties = false
                }
            },
            ["setCurrent"] = new
            {
                type = "string",
                description = "Optionally select one created floor as current after creation.",
                @enum = new[] { "none", "first", "last" },
                @default = "none"
            },
            ["options"] = new
            {
                type = "object",
                additionalProperties = false,
                properties = new Dictionary<string, object>
                {
                    ["dryRun"] = Schema.Bool("Validate without applying changes.", defaultValue: false),
                    ["failFast"] = Schema.Bool("Stop on first error.", defaultValue: true),
                    ["maxItems"] = new
                    {
                        type = "integer",
                        description = "Max floor records processed (default 500, max 5000).",
                        minimum = 1,
                        maximum = 5000,
                        @default = 500
                    }
                }
            }
        }),
        required: new[] { "floors" });

    /// <summary>
    /// Mirrors ValidateUnderlay: action is required and must be one of three values, and no extra
    /// properties are allowed. The filePath rule for import and link versus clear is stated only in
    /// the description here, while ValidateUnderlay is what enforces it.
    /// </summary>
    private static object UnderlaySchema() => new
    {
        type = "object",
        description = "Optional DWG/DXF reference drawing operation for the floor.",
        properties = new Dictionary<string, object>
        {
            ["action"] = new
            {
                type = "string",
                description = "import embeds DWG/DXF geometry into the floor reference layer; link creates an external DWG/DXF link; clear removes the current floor reference layer.",
                @enum = new[] { "import", "link", "clear" }
            },
            ["filePath"] = Schema.Str("Absolute DWG/DXF path. Required for import/link; invalid for clear."),
            ["replaceExisting"] = Schema.Bool("Replace an existing floor underlay layer when present. Required to be true if the floor already has an underlay.", defaultValue: false)
        },
        required = new[] { "action" },
        additionalProperties = false
    };

    public static readonly string HelpShort =
        "ixrevo_building_floors_create\n" +
        "Creates Building chapter floor table records. Mutation tool; no transaction needed.\n" +
        "Input: floors[{name,elevation,height,underlay?}], setCurrent?, options?.\n" +
        "Output: { counts, results, floorsTable }.";

    /// <summary>
    /// HandleToolAsync does not check the name and elevation uniqueness listed here. It checks only
    /// types and ranges before forwarding.
    /// </summary>
    public static readonly string HelpFull =
        "ixrevo_building_floors_create (full)\n" +
        "Creates records in the Building chapter floors table. Floors define building levels; they are not BIM elements.\n\n" +
        "Input:\n" +
        "- floors: required non-empty array.\n" +
        "  - name: required unique floor name.\n" +
        "  - elevation: required absolute elevation in meters.\n" +
        "  - height: required floor height in meters, > 0.\n" +
        "  - underlay: optional object.\n" +
        "    - action: \"import\" | \"link\" | \"clear\".\n" +
        "    - filePath: required DWG/DXF path for import/link.\n" +
        "    - replaceExisting: optional bool. Needed when replacing an existing underlay.\n" +
        "- setCurrent: optional \"none\" | \"first\" | \"last\". Default: \"none\".\n" +
        "- options.dryRun: optional bool. Default: false.\n" +
        "- options.failFast: optional bool. Default: true.\n" +
        "- options.maxItems: optional integer. Default: 500. Maximum: 5000.\n" +
        "- pid: optional process id.\n\n" +
        "Notes:\n" +
        "- This tool modifies the Building chapter floors table, similar to project tables such as details, drawings, or lists.\n" +
        "- No transaction_begin / transaction_end is required.\n" +
        "- Elevations must be unique.\n" +
        "- Underlay import/link uses the same placement logic as the Building floor dialog: floor elevation, table base elevation and table scaling are applied.\n" +
        "- If floor creation succeeds but underlay import/link fails, the floor remains created and the item returns warning=\"underlay_not_applied\" plus underlay.ok=false.\n" +
        "- Use building_get after changes if you only need a fresh read.\n\n" +
        "Errors:\n" +
        "- invalid_args\n" +
        "- not_building_chapter\n" +
        "- no_active_project\n" +
        "- duplicate_floor_name\n" +
        "- duplicate_floor_elevation.";

}
