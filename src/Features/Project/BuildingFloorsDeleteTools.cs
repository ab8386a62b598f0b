/*
 * Validates a request to remove records from the Building floors table by id. It forwards the
 * parsed ids, the deleteContainedElements flag and the filled-in options through ctx.Talsavan
 * under IpcToolName, wrapping the returned text as one text content item. Checks run in order:
 * unknown top-level keys, floorIds, deleteContainedElements, then options. The first failure
 * returns an invalid-params error without forwarding anything. GetToolSpec builds the spec through
 * ToolCommon.DestructiveTool from the schema in BuildSchema.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Project;

internal static class BuildingFloorsDeleteTools
{
    public const string IpcToolName = "building_floors_delete";
    public const string McpToolName = "ixrevo_building_floors_delete";
    public const string McpToolTitle = "Delete building floors";
    public const string McpToolDesc =
        "[MUTATION — no transaction needed] Deletes records from the Building chapter floors table. " +
        "Floors are project-level building definitions, not BIM elements.";

    /// <summary>
    /// Follows the same flow as the create handler, with two differences. floorIds is parsed into a
    /// list of ints rather than forwarded as cloned elements. It is also checked before options, so
    /// a bad id is reported before a bad option.
    /// </summary>
    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);

        if (arguments is not { ValueKind: JsonValueKind.Object } args)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        foreach (var prop in args.EnumerateObject())
        {
            switch (prop.Name)
            {
                case "pid":
                case "floorIds":
                case "deleteContainedElements":
                case "options":
                    break;
                default:
                    return JSonHelper.MakeErrorInvalidParams(
                        idEl,
                        $"arguments contains unsupported property: {prop.Name}");
            }
        }

        if (!args.TryGetProperty("floorIds", out var floorIdsEl) || floorIdsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "floorIds is required and must be an array");

        if (floorIdsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "floorIds must be non-empty array");

        // Each id must be a JSON number that fits an Int32 and is above zero, so 0, -4, 1.5 and
        // 3000000000 each fail with their array position. Duplicates are not removed, so [3,3]
        // forwards two entries.
        var floorIds = new List<int>();
        int index = 0;
        foreach (var floorIdEl in floorIdsEl.EnumerateArray())
        {
            if (floorIdEl.ValueKind != JsonValueKind.Number || !floorIdEl.TryGetInt32(out var floorId) || floorId <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"floorIds[{index}] must be a positive integer");
            floorIds.Add(floorId);
            index++;
        }

        bool deleteContainedElements = false;
        // Unlike the options flags, a null here is not skipped and fails the boolean check. Either
        // true or false is accepted and forwarded as given.
        if (args.TryGetProperty("deleteContainedElements", out var deleteContainedEl))
        {
            if (deleteContainedEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "deleteContainedElements must be boolean");
            deleteContainedElements = deleteContainedEl.GetBoolean();
        }

        bool failFast = true;
        bool dryRun = false;
        int maxItems = 500;
        // The option rules match the create tool. Null options or null flags keep the defaults,
        // unknown option keys are rejected, and maxItems is clamped to 1..5000, so 9000 becomes
        // 5000.
        if (args.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind != JsonValueKind.Null)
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

            if (JSonHelper.TryGetInt32(optionsEl, "maxItems", out var maxEl))
                maxItems = Math.Clamp(maxEl, 1, 5000);
            else if (optionsEl.TryGetProperty("maxItems", out _))
                return JSonHelper.MakeErrorInvalidParams(idEl, "options.maxItems must be an integer");
        }

        // options is always sent complete, so the receiver gets defaults such as maxItems 500 even
        // when the caller sent none.
        var text = await ctx.Talsavan.CallAsync(pid, IpcToolName, new
        {
            floorIds = floorIds,
            deleteContainedElements = deleteContainedElements,
            options = new { dryRun, failFast, maxItems }
        }, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text } } });
    }

    public static ToolSpec GetToolSpec() => ToolCommon.DestructiveTool(
        McpToolName,
        McpToolDesc,
        BuildSchema(),
        McpToolTitle);

    /// <summary>
    /// The integer-with-minimum-1 rule for floorIds items matches the positive Int32 check in the
    /// handler.
    /// </summary>
    private static JsonSchema BuildSchema() => Schema.Obj(
        props: ToolCommon.WithPid(new Dictionary<string, object>
        {
            ["floorIds"] = new
            {
                type = "array",
                description = "Real floor ids from floorsTable.levels.",
                minItems = 1,
                items = new
                {
                    type = "integer",
                    minimum = 1
                }
            },
            ["deleteContainedElements"] = Schema.Bool(
                "Future option: also delete model entities contained in the floor. Currently only false is supported.",
                defaultValue: false),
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
        required: new[] { "floorIds" });

    public static readonly string HelpShort =
        "ixrevo_building_floors_delete\n" +
        "Deletes Building chapter floor table records. Destructive; no transaction needed.\n" +
        "Input: floorIds[], deleteContainedElements?, options?.\n" +
        "Output: { counts, results, floorsTable }.";

    /// <summary>
    /// HandleToolAsync does not check the default-floor and not-implemented rules listed here. Any
    /// positive id and either boolean value are passed through to the forwarded call.
    /// </summary>
    public static readonly string HelpFull =
        "ixrevo_building_floors_delete (full)\n" +
        "Deletes records from the Building chapter floors table. Floors define building levels; they are not BIM elements.\n\n" +
        "Input:\n" +
        "- floorIds: required non-empty array of real floor ids from floorsTable.levels.\n" +
        "- deleteContainedElements: optional bool. Currently only false is supported.\n" +
        "- options.dryRun: optional bool. Default: false.\n" +
        "- options.failFast: optional bool. Default: true.\n" +
        "- options.maxItems: optional integer. Default: 500. Maximum: 5000.\n" +
        "- pid: optional process id.\n\n" +
        "Notes:\n" +
        "- No transaction_begin / transaction_end is required.\n" +
        "- The default behavior deletes only floor table records, not model entities contained in those levels.\n" +
        "- The special default floor (Building Complete) cannot be deleted.\n" +
        "- deleteContainedElements=true is reserved until IxreVo exposes a non-interactive destructive routine for that side effect.\n\n" +
        "Errors:\n" +
        "- invalid_args\n" +
        "- not_building_chapter\n" +
        "- no_active_project\n" +
        "- floor_not_found\n" +
        "- default_floor_cannot_be_deleted\n" +
        "- not_implemented.";
}
