/*
 * Checks the arguments of a tool that patches a building's floors table, then forwards the
 * accepted patches to another process over IPC and returns that process's reply text as the tool
 * result. HandleToolAsync validates the arguments level by level: top-level keys, options, the
 * table patch, and each floor patch (using ValidateUnderlay for underlays). Every failed check
 * returns an invalid-params error at once, so the IPC call only happens when everything passed.
 * GetToolSpec publishes a schema, built by BuildSchema and UnderlaySchema, that describes the same
 * fields.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Project;

internal static class BuildingFloorsSetTools
{
    /// <summary>
    /// Name sent as the IPC tool name to Talsavan.CallAsync, separate from the name clients use to
    /// call the tool.
    /// </summary>
    public const string IpcToolName = "building_floors_set";
    public const string McpToolName = "ixrevo_building_floors_set";
    public const string McpToolTitle = "Set building floors";
    public const string McpToolDesc =
        "[MUTATION — no transaction needed] Updates real floor records and table-level fields " +
        "in the Building chapter floors table. table.currentFloorId also accepts " +
        "floorsTable.wholeBuilding.id. Floors are project-level building definitions, not BIM elements.";

    /// <summary>
    /// Runs every check before any side effect, in a fixed order: allowed top-level keys, presence
    /// of table or floors, options, table, then floors. The first failure wins, so only one error
    /// message is reported per call.
    /// </summary>
    public static async Task<object?> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);

        if (arguments is not { ValueKind: JsonValueKind.Object } args)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        // Unknown keys are rejected before any value is read, so a misspelled key such as "floor"
        // fails here rather than being silently ignored.
        foreach (var property in args.EnumerateObject())
        {
            if (property.Name is not ("pid" or "table" or "floors" or "options"))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"arguments contains unsupported property: {property.Name}");
        }

        // Only presence is tested here. Arguments of {"table": null} pass, the table block below
        // skips the null, and the call goes out with a null table and an empty floors list.
        if (!args.TryGetProperty("floors", out var floorsEl) &&
            !args.TryGetProperty("table", out _))
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must contain floors and/or table");

        // These defaults match the defaults advertised in the options schema and are sent when
        // options or a single option is absent.
        var failFast = true;
        var dryRun = false;
        var maxItems = 500;

        // A null options value is treated the same as leaving options out.
        if (args.TryGetProperty("options", out var optsEl) && optsEl.ValueKind != JsonValueKind.Null)
        {
            if (optsEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "options must be an object");

            foreach (var property in optsEl.EnumerateObject())
            {
                if (property.Name is not ("dryRun" or "failFast" or "maxItems"))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"options contains unsupported property: {property.Name}");
            }

            // A null dryRun or failFast keeps its default; any other non-boolean is rejected.
            if (optsEl.TryGetProperty("dryRun", out var dryRunEl) && dryRunEl.ValueKind != JsonValueKind.Null)
            {
                if (dryRunEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.dryRun must be boolean");
                dryRun = dryRunEl.GetBoolean();
            }

            if (optsEl.TryGetProperty("failFast", out var ffEl) && ffEl.ValueKind != JsonValueKind.Null)
            {
                if (ffEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");
                failFast = ffEl.GetBoolean();
            }

            // An out-of-range maxItems is clamped rather than rejected: 0 becomes 1 and 10000
            // becomes 5000. A present value that the helper cannot read as an int, such as 2.5, is
            // an error.
            if (JSonHelper.TryGetInt32(optsEl, "maxItems", out var mi))
                maxItems = Math.Clamp(mi, 1, 5000);
            else if (optsEl.TryGetProperty("maxItems", out _))
                return JSonHelper.MakeErrorInvalidParams(idEl, "options.maxItems must be an integer");
        }

        object? tableObj = null;
        if (args.TryGetProperty("table", out var tableEl) && tableEl.ValueKind != JsonValueKind.Null)
        {
            if (tableEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "table must be an object");

            // Set by each writable table field that passes its check, so an empty table object can
            // be told apart from a real patch.
            var hasTableField = false;
            foreach (var property in tableEl.EnumerateObject())
            {
                // sortingCriterion and sort are allowed past this list so that they get the more
                // specific read-only message further down.
                if (property.Name is not ("currentFloorId" or "useScaling" or "scaleFactor" or "sortingCriterion" or "sort"))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"table contains unsupported property: {property.Name}");
            }
            // Unlike options, a null table field is not skipped and fails its type check. The id
            // must fit in an int and be above zero, so 0, 1.5 and values above int range are
            // rejected.
            if (tableEl.TryGetProperty("currentFloorId", out var currentEl))
            {
                if (currentEl.ValueKind != JsonValueKind.Number ||
                    !currentEl.TryGetInt32(out var currentId) ||
                    currentId <= 0)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "table.currentFloorId must be a positive integer");
                hasTableField = true;
            }
            if (tableEl.TryGetProperty("useScaling", out var scalingEl))
            {
                if (scalingEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return JSonHelper.MakeErrorInvalidParams(idEl, "table.useScaling must be boolean");
                hasTableField = true;
            }
            // Zero and negative factors fail, for example 0 and -2, while 0.5 passes. The finite
            // check also rejects a parsed infinity.
            if (tableEl.TryGetProperty("scaleFactor", out var scaleEl))
            {
                if (scaleEl.ValueKind != JsonValueKind.Number ||
                    !scaleEl.TryGetDouble(out var scale) ||
                    !double.IsFinite(scale) ||
                    scale <= 0)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "table.scaleFactor must be > 0");
                hasTableField = true;
            }
            // This runs after the writable checks, so a table holding both useScaling and sort is
            // still rejected as a whole.
            if (tableEl.TryGetProperty("sortingCriterion", out _) ||
                tableEl.TryGetProperty("sort", out _))
                return JSonHelper.MakeErrorInvalidParams(idEl, "table sorting is read-only for now");
            // Rejects {} so that a table patch always changes at least one field.
            if (!hasTableField)
                return JSonHelper.MakeErrorInvalidParams(idEl, "table must contain at least one writable property");
            // The table patch is cloned so the forwarded element does not depend on the lifetime
            // of the incoming arguments. It is forwarded unchanged, so the receiving side sees
            // the same fields that passed the checks above.
            tableObj = tableEl.Clone();
        }

        var floors = new List<object>();
        // A null floors value is not skipped like a null table; it fails the array check.
        if (args.TryGetProperty("floors", out floorsEl))
        {
            if (floorsEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, "floors must be an array");

            // Position of the floor in the array, used only in error paths such as
            // floors[2].height.
            var index = 0;
            foreach (var floorEl in floorsEl.EnumerateArray())
            {
                if (floorEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}] must be an object");

                // The id is checked before the key list, so a floor with no id and an unknown key
                // reports the id error first.
                if (!floorEl.TryGetProperty("id", out var idFloorEl) ||
                    idFloorEl.ValueKind != JsonValueKind.Number ||
                    !idFloorEl.TryGetInt32(out var floorId) ||
                    floorId <= 0)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].id must be a positive integer");

                foreach (var property in floorEl.EnumerateObject())
                {
                    if (property.Name is not ("id" or "name" or "elevation" or "height" or "alwaysVisible" or "underlay"))
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}] contains unsupported property: {property.Name}");
                }

                // A floor holding only an id is rejected below, because nothing would change.
                var hasWritableField = false;
                if (floorEl.TryGetProperty("name", out var nameEl))
                {
                    if (nameEl.ValueKind != JsonValueKind.String)
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].name must be a string");
                    // Whitespace-only names fail, but an accepted name is forwarded untrimmed.
                    // Name uniqueness is not checked in this handler.
                    if (string.IsNullOrWhiteSpace(nameEl.GetString()))
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].name must be non-empty");
                    hasWritableField = true;
                }

                // Any finite value is accepted, including zero and negative elevations.
                if (floorEl.TryGetProperty("elevation", out var elevationEl))
                {
                    if (elevationEl.ValueKind != JsonValueKind.Number ||
                        !elevationEl.TryGetDouble(out var elevation) ||
                        !double.IsFinite(elevation))
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].elevation must be a finite number");
                    hasWritableField = true;
                }

                // Height must be strictly positive: 3.0 passes, 0 fails.
                if (floorEl.TryGetProperty("height", out var heightEl))
                {
                    if (heightEl.ValueKind != JsonValueKind.Number ||
                        !heightEl.TryGetDouble(out var height) ||
                        !double.IsFinite(height) ||
                        height <= 0)
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].height must be > 0");
                    hasWritableField = true;
                }

                if (floorEl.TryGetProperty("alwaysVisible", out var visibleEl))
                {
                    if (visibleEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}].alwaysVisible must be boolean");
                    hasWritableField = true;
                }

                // A null underlay counts as absent and does not mark the floor writable, so {"id":
                // 3, "underlay": null} fails the writable-field check.
                if (floorEl.TryGetProperty("underlay", out var underlayEl) && underlayEl.ValueKind != JsonValueKind.Null)
                {
                    var underlayError = ValidateUnderlay(underlayEl, $"floors[{index}].underlay");
                    if (underlayError != null)
                        return JSonHelper.MakeErrorInvalidParams(idEl, underlayError);
                    hasWritableField = true;
                }

                if (!hasWritableField)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"floors[{index}] must contain at least one writable field");

                // Each floor patch is cloned so the element outlives the arguments document. The
                // patch is forwarded exactly as received, including fields that were only checked
                // here.
                floors.Add(floorEl.Clone());
                // Every failure returns early, so the index always equals the element's position
                // in the array. The number of floors is not compared with maxItems here; maxItems
                // is only forwarded.
                index++;
            }
        }

        // The payload always carries the resolved options, a possibly null table and a possibly
        // empty floors list. The reply is taken as text and is not parsed here.
        var text = await ctx.Talsavan.CallAsync(
            pid,
            IpcToolName,
            new
            {
                table = tableObj,
                floors,
                options = new
                {
                    dryRun,
                    failFast,
                    maxItems
                }
            },
            timeoutMs: ctx.DefaultTimeoutMs
        ).ConfigureAwait(false);

        // Wraps the reply text unchanged as the single text item of the tool result.
        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[]
            {
                new { type = "text", text }
            }
        });
    }

    /// <summary>
    /// Builds a new schema object on every call and registers the tool through the mutating-tool
    /// helper.
    /// </summary>
    public static ToolSpec GetToolSpec()
        => ToolCommon.MutatingTool(
            McpToolName,
            McpToolDesc,
            BuildSchema(),
            McpToolTitle
        );

    /// <summary>
    /// Returns the first problem found as a message prefixed with the caller's path, such as
    /// "floors[0].underlay.action must be a string", or null when the underlay is valid.
    /// </summary>
    private static string? ValidateUnderlay(JsonElement underlayEl, string path)
    {
        if (underlayEl.ValueKind != JsonValueKind.Object)
            return $"{path} must be an object";

        foreach (var property in underlayEl.EnumerateObject())
        {
            if (property.Name is not ("action" or "filePath" or "replaceExisting"))
                return $"{path} contains unsupported property: {property.Name}";
        }

        if (!underlayEl.TryGetProperty("action", out var actionEl) || actionEl.ValueKind != JsonValueKind.String)
            return $"{path}.action must be a string";
        // The action is trimmed only for this check, so " link " passes while the forwarded clone
        // still holds the untrimmed string.
        var action = (actionEl.GetString() ?? "").Trim();
        if (action is not ("import" or "link" or "clear"))
            return $"{path}.action must be one of: import, link, clear";

        // replaceExisting is optional, but a null value is rejected because it is neither true nor
        // false.
        if (underlayEl.TryGetProperty("replaceExisting", out var replaceEl) &&
            replaceEl.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return $"{path}.replaceExisting must be boolean";

        // For import and link, a non-blank filePath string is required; the file itself is not
        // checked. For clear, any filePath key fails, even one set to null.
        if (action is "import" or "link")
        {
            if (!underlayEl.TryGetProperty("filePath", out var filePathEl) ||
                filePathEl.ValueKind != JsonValueKind.String)
                return $"{path}.filePath must be a string";
            if (string.IsNullOrWhiteSpace(filePathEl.GetString()))
                return $"{path}.filePath must be non-empty";
        }
        else if (underlayEl.TryGetProperty("filePath", out _))
        {
            return $"{path}.filePath is only valid for import/link";
        }

        // Null tells the caller that the underlay passed; only then does the floor count as
        // writable.
        return null;
    }

    /// <summary>
    /// The schema mirrors the hand checks in HandleToolAsync, but nothing enforces that the two
    /// agree. A field added in one place needs the matching change in the other. No top-level
    /// property is required, because the either-table-or-floors rule cannot be expressed here and
    /// is checked in code.
    /// </summary>
    private static JsonSchema BuildSchema()
    {
        // id is the only required floor key and extra keys are disallowed, matching the per-floor
        // key check. LongId advertises a long id, while the handler accepts only ids that fit in
        // an int.
        var floorSchema = new
        {
            type = "object",
            description = "One floor table record patch. Only provided fields change.",
            properties = new Dictionary<string, object?>
            {
                ["id"] = Schema.LongId("Real floor id from floorsTable.levels."),
                ["name"] = Schema.Str("Optional new unique floor name."),
                ["elevation"] = Schema.Num("Optional new absolute floor elevation in meters."),
                ["height"] = Schema.Num("Optional new floor height in meters, > 0."),
                ["alwaysVisible"] = Schema.Bool("Whether the real floor stays visible in floor-filtered views; allowed from any active chapter."),
                ["underlay"] = UnderlaySchema()
            },
            required = new[] { "id" },
            additionalProperties = false
        };

        // WithPid adds the pid property, and the empty required list leaves every top-level key
        // optional in the schema.
        return Schema.Obj(ToolCommon.WithPid(new()
        {
            ["table"] = new
            {
                type = "object",
                description = "Optional floors-table patch. Only provided fields change.",
                properties = new Dictionary<string, object?>
                {
                    ["currentFloorId"] = Schema.LongId("Current selector id: a real floor id, or floorsTable.wholeBuilding.id."),
                    ["useScaling"] = Schema.Bool("Whether floor underlay scaling is enabled."),
                    ["scaleFactor"] = Schema.Num("Floor underlay scale factor. Must be > 0."),
                    ["sortingCriterion"] = Schema.LongId("Read-only for now.", null),
                    ["sort"] = new
                    {
                        type = "object",
                        description = "Read-only for now.",
                        additionalProperties = true
                    }
                },
                additionalProperties = false
            },
            ["floors"] = new
            {
                type = "array",
                description = "Floor record patches.",
                items = floorSchema
            },
            ["options"] = new
            {
                type = "object",
                additionalProperties = false,
                properties = new Dictionary<string, object?>
                {
                    ["dryRun"] = Schema.Bool("Validate without applying changes.", false),
                    ["failFast"] = Schema.Bool("Stop on first error.", true),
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
        }), Array.Empty<string>());
    }

    /// <summary>
    /// The enum lists the exact words the handler accepts, although the handler trims whitespace
    /// before comparing, which makes it looser than the schema.
    /// </summary>
    private static object UnderlaySchema() => new
    {
        type = "object",
        description = "Optional DWG/DXF reference drawing operation for the floor.",
        properties = new Dictionary<string, object?>
        {
            ["action"] = new
            {
                type = "string",
                description = "import embeds DWG/DXF geometry into the floor reference layer; link creates an external DWG/DXF link; clear removes the current floor reference layer.",
                @enum = new[] { "import", "link", "clear" }
            },
            ["filePath"] = Schema.Str("Absolute DWG/DXF path. Required for import/link; invalid for clear."),
            ["replaceExisting"] = Schema.Bool("Replace an existing floor underlay layer when present. Required to be true if the floor already has an underlay.", false)
        },
        required = new[] { "action" },
        additionalProperties = false
    };

    /// <summary>
    /// Help text only; nothing in this class reads it.
    /// </summary>
    public static readonly string HelpShort =
@"ixrevo_building_floors_set
Updates Building chapter floor table records and current selector. Mutation tool; no transaction needed.
Input: table?, floors[{id,name?,elevation?,height?,alwaysVisible?,underlay?}]?, options?.
Output: { counts, results, floorsTable }.";

    /// <summary>
    /// Of the error codes listed here, only invalid-argument errors are raised by this handler; the
    /// help text itself is not used by any check.
    /// </summary>
    public static readonly string HelpFull =
@"ixrevo_building_floors_set (full)
Updates records in the Building chapter floors table. Floors define building levels; they are not BIM elements.

Input:
- table: optional table-level patch.
  - currentFloorId: optional current selector id: a real floor id, or floorsTable.wholeBuilding.id.
  - useScaling: optional bool.
  - scaleFactor: optional number > 0.
  - sortingCriterion and sort are read-only for now.
- floors: optional array. Required only when table is omitted.
  - id: required real floor id from floorsTable.levels.
  - name: optional unique floor name.
  - elevation: optional absolute elevation in meters.
  - height: optional floor height in meters, > 0.
  - alwaysVisible: optional bool. Keeps the real floor visible in floor-filtered views.
  - underlay: optional object.
    - action: ""import"" | ""link"" | ""clear"".
    - filePath: required DWG/DXF path for import/link.
    - replaceExisting: optional bool. Needed when replacing an existing underlay.
- options.dryRun: optional bool. Default: false.
- options.failFast: optional bool. Default: true.
- options.maxItems: optional integer. Default: 500. Maximum: 5000.
- pid: optional process id.

Notes:
- No transaction_begin / transaction_end is required.
- At least one of table or floors must be provided.
- table.currentFloorId and floors[].alwaysVisible can be applied from any active chapter.
- Structural changes require the Building chapter active: floors[].name/elevation/height/underlay and table.useScaling/scaleFactor.
- floorsTable.wholeBuilding is selectable through table.currentFloorId, but is not a floor record.
- Only fields present in each floor patch are modified.
- Elevations and names must remain unique.
- Underlay import/link uses the same placement logic as the Building floor dialog: floor elevation, table base elevation and table scaling are applied.

Errors:
- invalid_args
- not_building_chapter
- no_active_project
- floor_not_found
- duplicate_floor_name
- duplicate_floor_elevation
- not_implemented.";
}
