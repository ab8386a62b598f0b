/*
 * Validates a batch chapter read request, sends it to the Talsavan client as the "chapters_get"
 * command, and returns the reply JSON text unchanged as a single text content item.
 * HandleToolAsync checks the arguments in a fixed order: the object shape, the chapterIds array,
 * mode, maxItems, and then each id. It returns an invalid-params error at the first failure, so
 * nothing is sent unless every check passes. GetToolSpec publishes a read-only tool whose schema
 * mirrors those checks. The help strings describe the inputs, outputs and modes to callers.
 */
using System.Text.Json;
using ElvoLio.Talsavan;
using ElvoLio.Tools;

namespace ElvoLio.Features.Chapters;

internal static class ChaptersGetTools
{
    /// <summary>
    /// Command name passed to CallAsync. It is distinct from McpToolName, which is the name
    /// published in the tool spec.
    /// </summary>
    public const string IpcToolName = "chapters_get";

    public const string McpToolName = "ixrevo_chapters_get";
    public const string McpToolTitle = "Get chapters data";
    public const string McpToolDesc =
        "[READ] Batch retrieves chapter data by id. Modes: summary (name/type), state (visibility), counts, statistics, properties (config), results (current calculation summary and balances), typeObjectCatalog (object catalog for insertion — required before objects_create), calculationMessages, full.";

    /// <summary>
    /// idEl is passed to every response builder, whether the method returns an invalid-params error
    /// or the forwarded result.
    /// </summary>
    public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // pid is read before the arguments are validated, so ExtractPid receives arguments even
        // when they are missing or not an object.
        var pid = ToolCallContext.ExtractPid(arguments);

        if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");

        var a = arguments.Value;

        if (!a.TryGetProperty("chapterIds", out var chaptersEl) || chaptersEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "chapterIds is required and must be an array");

        // A missing mode means "summary". A present mode is trimmed, so " state " is accepted as
        // "state", but an all-whitespace string becomes empty and fails the check below.
        var mode = "summary";
        if (a.TryGetProperty("mode", out var modeEl))
        {
            if (modeEl.ValueKind != JsonValueKind.String)
                return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be a string");

            mode = (modeEl.GetString() ?? "summary").Trim();
        }

        // IsOneOf matches exactly and is case-sensitive, so "Summary" is rejected. This list must
        // stay the same as the schema enum and the error text.
        if (!IsOneOf(mode, "summary", "state", "counts", "statistics", "properties", "results", "typeObjectCatalog", "calculationMessages", "full"))
            return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be one of: summary, state, counts, statistics, properties, results, typeObjectCatalog, calculationMessages, full");

        // Defaults to 500. A readable integer is clamped rather than rejected: 0 becomes 1 and
        // 9000 becomes 5000. If maxItems is present but JSonHelper cannot read it as an Int32, the
        // request is an error. The value is only forwarded; this method does not cut the id list
        // itself.
        var maxItems = 500;
        if (JSonHelper.TryGetInt32(a, "maxItems", out var maxItemsVal))
            maxItems = Math.Clamp(maxItemsVal, 1, 5000);
        else if (a.TryGetProperty("maxItems", out _))
            return JSonHelper.MakeErrorInvalidParams(idEl, "maxItems must be an integer");

        // Ids keep their given order, and duplicates are kept. One bad element rejects the whole
        // request: 0, -3, 2.5, a string, or 3000000000 (past Int32) all fail.
        var ids = new List<int>();
        foreach (var el in chaptersEl.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out var id) || id <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, "chapterIds must contain only positive integers");
            ids.Add(id);
        }

        // An empty array passes the array check above, so emptiness is rejected here instead.
        if (ids.Count == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "chapterIds must contain at least one id");

        // The trimmed mode and the clamped maxItems are what get sent, not the raw input values.
        var resultJson = await ctx.Talsavan.CallAsync(pid, IpcToolName, new { chapterIds = ids, mode, maxItems }, ctx.DefaultTimeoutMs)
            .ConfigureAwait(false);

        // The reply JSON is placed as-is in a single text content item. It is not parsed or
        // checked here.
        return JSonHelper.MakeResult(idEl, new { content = new[] { new { type = "text", text = resultJson } } });
    }

    
    public static ToolSpec GetToolSpec()
    {
        // Registered through ToolCommon.ReadOnlyTool, unlike the set tool, which uses
        // MutatingTool.
        return ToolCommon.ReadOnlyTool(
            name: McpToolName,
            description: McpToolDesc,
            inputSchema: BuildGetChaptersDataSchema(),
            title: McpToolTitle);
    }

    private static JsonSchema BuildGetChaptersDataSchema()
    {
        var props = new Dictionary<string, object?>
        {
            ["chapterIds"] = Schema.IntArray("Chapter ids.", min: 1),

            ["mode"] = new
            {
                type = "string",
                description = "Response detail level.",
                @enum = new[] { "summary", "state", "counts", "statistics", "properties", "results", "typeObjectCatalog", "calculationMessages", "full" },
                @default = "summary"
            },

            ["maxItems"] = new
            {
                type = "integer",
                description = "Max chapters returned (default 500, max 5000).",
                minimum = 1,
                maximum = 5000,
                @default = 500
            }
        };

        // The props pass through ToolCommon.WithPid before Schema.Obj, and chapterIds is the only
        // name listed as required. The min: 1 and the maxItems bounds mirror the handler's checks.
        return Schema.Obj(ToolCommon.WithPid(props), new[] { "chapterIds" });
    }
    /// <summary>
    /// The "Concept help" line points to the chapters_get.modes text held in ChaptersGetModesShort
    /// and ChaptersGetModesFull.
    /// </summary>
    public static readonly string HelpShort = """
ixrevo_chapters_get
Gets chapter data by id.
Input: chapterIds[], mode?, maxItems?.
Concept help: chapters_get.modes
Output: { mode, chapters[], missingChapterIds, truncated? }.
""";

    public static readonly string HelpFull = """
ixrevo_chapters_get (full)
Returns chapter data for the requested chapter ids. Read-only.

Input:
- chapterIds: required non-empty array of positive chapter ids.
- mode: optional response mode. Default: "summary". See concept help "chapters_get.modes".
- maxItems: optional limit for returned chapters. Default: 500. Maximum: 5000.
- pid: optional process id.

Output:
- mode: effective requested mode.
- chapters: array with one item per resolved chapter.
- missingChapterIds: input chapter ids not found.
- truncated: true if maxItems limited the result.

Notes:
- Request the narrowest mode that satisfies the task.
- Use "full" only when aggregated output is required.
- In mode "properties", the returned payload is chapter-specific.
- In mode "results", the returned payload is chapter-specific and contains the current calculation summary, general results, and calculation balance data.
- In mode "typeObjectCatalog", the returned catalog is chapter-specific and may be used to resolve object type ids.

Errors:
- invalid_args
- no_active_project.
""";

    public static readonly string ChaptersGetModesShort = """
chapters_get.modes
Controls the main payload returned by chapters_get.
Modes: summary|state|counts|statistics|properties|results|typeObjectCatalog|calculationMessages|full.
Each mode returns only its own block. Use full for aggregated output.
""";

    public static readonly string ChaptersGetModesFull = """
chapters_get.modes (full)
Use the narrowest mode that satisfies the request.

Allowed modes:
- summary: chapter summary/basic descriptive data only.
- state: chapter state only (for example visible, solid, color).
- counts: number of elements and other items in the chapter only.
- statistics: chapter-level aggregated metrics and informational metadata only, such as versioning, creation, and last-modification data.
- properties: chapter-specific properties payload only. See "chapters/<chapter>.md".
- results: chapter-specific calculation results payload only, containing the current calculation summary, general results, and balance information.
- typeObjectCatalog: chapter-specific object catalog payload only.
- calculationMessages: read-only list of warnings/errors/messages produced by calculation.
- full: aggregate of all supported blocks.

Behavior:
- Each mode returns only its own main data block.
- full returns the aggregate of all supported blocks.
- typeObjectCatalog is typically used to resolve geometry.typeObjectId values for object creation in that chapter.
- calculationMessages is intended for diagnostics after calculation.
- results is intended for reading the main chapter-level calculation outcomes without requesting raw properties or diagnostics only.
""";

        /// <summary>
        /// Exact ordinal string match against each allowed value. Any value not listed gives false,
        /// including a different letter case.
        /// </summary>
        internal static bool IsOneOf(string v, params string[] allowed) =>
        allowed.Any(a => a == v);
}
