/*
 * Exposes a read-only tool that reads building floor records by checking a JSON arguments object,
 * sending a normalized request over IPC under the IPC tool name, and returning the reply.
 * HandleToolAsync checks, in order, the shape of the arguments, the allowed property names,
 * floorIds, mode and maxItems. It returns an invalid-params error at the first failure.
 * BuildSchema describes the same inputs to clients. The IPC reply string is passed back without
 * being parsed.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Project;

static class BuildingFloorsGetTools
{
    public const string IpcToolName = "building_floors_get";
    public const string McpToolName = "ixrevo_building_floors_get";
    public const string McpToolTitle = "Get building floors";
    public const string McpToolDesc =
        "[READ] Reads real floor records from the Building chapter floors table. " +
        "If floorIds is omitted or empty, returns all real floors and table selectors. " +
        "Floors are project-level building definitions, not BIM elements.";

    public static readonly string HelpShort =
        "ixrevo_building_floors_get\n" +
        "Reads Building chapter floor table records. Read-only.\n" +
        "Input: floorIds?, mode?, maxItems?.\n" +
        "Omit floorIds or pass [] to return all real floors and table selectors.\n" +
        "Output: { mode, scope, counts, table?, items[] }.";

    public static readonly string HelpFull =
        "ixrevo_building_floors_get (full)\n" +
        "Reads records from the Building chapter floors table. Read-only.\n\n" +
        "Input:\n" +
        "- floorIds: optional real floor ids from floorsTable.levels. Omit or pass [] to return all real floors.\n" +
        "- mode: optional summary | full. Default: full.\n" +
        "- maxItems: optional integer. Default: 500. Maximum: 5000.\n" +
        "- pid: optional process id.\n\n" +
        "Output:\n" +
        "- mode: resolved response detail level.\n" +
        "- scope: \"all\" when floorIds is omitted/empty, \"requested\" when filtering by ids.\n" +
        "- counts: requested, uniqueRequested, processed, ok, missing.\n" +
        "- table: table-level data, including wholeBuilding, returned when scope is \"all\".\n" +
        "- items: one item per processed floor id. Each successful item contains floor.\n\n" +
        "Notes:\n" +
        "- Floors are project table records that define building levels; they are not BIM elements.\n" +
        "- Use this tool without floorIds to discover floors and the whole-building selector.\n\n" +
        "Errors:\n" +
        "- invalid_args\n" +
        "- no_active_project\n" +
        "- no_floors_table\n" +
        "- floor_not_found.";

    public static async Task<object?> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // The pid is read from the raw arguments before they are checked, and it is one of the
        // four property names that the loop below allows.
        var pid = ToolCallContext.ExtractPid(arguments);
        if (arguments is not JsonElement args || args.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        // Any property other than pid, floorIds, mode or maxItems rejects the whole call, so a
        // misspelled name such as "floorId" fails instead of being ignored.
        foreach (var prop in args.EnumerateObject())
        {
            if (prop.Name is not ("pid" or "floorIds" or "mode" or "maxItems"))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"arguments contains unsupported property: {prop.Name}");
        }

        var floorIds = new List<int>();
        // An absent or null floorIds leaves the list empty, which the help text treats as a
        // request for all floors. Duplicates are kept as sent, so [3, 3] forwards two entries.
        if (args.TryGetProperty("floorIds", out var floorIdsEl) && floorIdsEl.ValueKind != JsonValueKind.Null)
        {
            if (floorIdsEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, "floorIds must be an array");

            int index = 0;
            foreach (var item in floorIdsEl.EnumerateArray())
            {
                // Each element must be a JSON number that fits an Int32 and is at least 1. Values
                // such as 2.5, 0 or "4" fail, and the error names that element's zero-based index.
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out int floorId) || floorId <= 0)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"floorIds[{index}] must be a positive integer");
                floorIds.Add(floorId);
                index++;
            }
        }

        string mode = "full";
        if (args.TryGetProperty("mode", out var modeEl) && modeEl.ValueKind != JsonValueKind.Null)
        {
            if (modeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be a string");
            // Surrounding whitespace is trimmed, so " summary " is accepted, but the match is
            // case-sensitive, so "Summary" is rejected.
            mode = (modeEl.GetString() ?? "full").Trim();
            if (mode is not ("summary" or "full"))
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be one of: summary, full");
        }

        int maxItems = 500;
        // Integers outside the range are clamped rather than rejected, so 0 becomes 1 and 9000
        // becomes 5000. If the helper can't read a present maxItems as an integer, the call fails.
        if (JSonHelper.TryGetInt32(args, "maxItems", out int rawMaxItems))
            maxItems = Math.Clamp(rawMaxItems, 1, 5000);
        else if (args.TryGetProperty("maxItems", out var maxItemsEl))
            return JSonHelper.MakeErrorInvalidParams(idEl, "maxItems must be an integer");

        // onlyExistingElements is always sent as false, and the call uses the context's default
        // timeout.
        var json = await ctx.Talsavan.CallAsync(pid, IpcToolName, new
        {
            floorIds = floorIds,
            mode = mode,
            onlyExistingElements = false,
            maxItems = maxItems
        }, ctx.DefaultTimeoutMs).ConfigureAwait(false);
        // The IPC reply is placed unchanged as the text of a single content entry.
        return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text = json } } });
    }

    public static ToolSpec GetToolSpec() => ToolCommon.ReadOnlyTool(
        McpToolName,
        McpToolDesc,
        BuildSchema(),
        McpToolTitle);

    /// <summary>
    /// The schema declares limits that the handler treats differently: maxItems outside 1..5000 is
    /// stated as invalid here but is clamped by the handler, and the ids' minimum of 1 matches the
    /// handler's positive-integer check.
    /// </summary>
    private static JsonSchema BuildSchema()
    {
        var properties = new Dictionary<string, object>
        {
            ["floorIds"] = new
            {
                type = "array",
                description = "Optional real floor ids from floorsTable.levels. Omit or pass [] to return all real floors.",
                items = new { type = "integer", minimum = 1 }
            },
            ["mode"]     = new { type = "string", description = "Response detail level.", @enum = new[] { "summary", "full" }, @default = "full" },
            ["maxItems"] = new { type = "integer", description = "Max floor records processed (default 500, max 5000).", minimum = 1, maximum = 5000, @default = 500 },
        };

        return Schema.Obj(ToolCommon.WithPid(properties));
    }
}
