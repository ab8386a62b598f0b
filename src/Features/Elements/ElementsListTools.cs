/*
 * Validates a request to list element handles for a scope, forwards it to the host, and holds the
 * shared scope help text. HandleToolAsync reads the optional chapterId, a mandatory scope string
 * and each companion filter. An unknown scope or a missing companion returns an invalid-params
 * error. Otherwise it sends only scope, chapterId and the matching companion through
 * ctx.Talsavan.CallAsync and returns the host reply as one text content item. GetToolSpec
 * publishes a read-only schema built from ScopeSchema.BuildScope without the group properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Elements;

/// <summary>
/// Follows the same flow as ElementsGroupTools, but has no groupBy and gives scope no default.
/// </summary>
internal static class ElementsListTools
{
    // 1) IPC <-> MCP
    public const string IpcToolName = "elements_list";
    public const string McpToolName = "ixrevo_elements_list";

    // 2) MCP front-end
    public const string McpToolTitle = "List elements";
    public const string McpToolDesc = "[READ] Lists element handles filtered by scope (all/selection/level/space/category/detail/list). PREREQ: read chapter skill for valid categoryId values. Tip: use elements_group first to understand distribution before fetching handles.";

    /// <summary>
    /// The Output line describes the host's reply, which this class forwards without parsing; the
    /// CRLF breaks match the other help texts.
    /// </summary>
    public static readonly string HelpShort =
    "ixrevo_elements_list\r\n" +
    "Lists element handles in a chapter.\r\n" +
    "Input: scope, chapterId?, level?, space?, categoryId?, detailId?, listId?.\r\n" +
    "Concept help: scope.elements\r\n" +
    "Output: { elementIds[] }.";

    public static readonly string HelpFull =
        "ixrevo_elements_list (full)\r\n" +
        "Lists element handles only (no geometry, no properties).\r\n" +
        "\r\n" +
        "Input:\r\n" +
        "- scope: required. See concept help \"scope.elements\".\r\n" +
        "- chapterId: optional chapter id. 0 or omitted means current chapter.\r\n" +
        "- level: required when scope=\"level\".\r\n" +
        "- space: required when scope=\"space\".\r\n" +
        "- categoryId: required when scope=\"category\".\r\n" +
        "- detailId: required when scope=\"detail\".\r\n" +
        "- listId: required when scope=\"list\".\r\n" +
        "\r\n" +
        "Output:\r\n" +
        "- elementIds: array of resolved element handles.\r\n" +
        "\r\n" +
        "Notes:\r\n" +
        "- This tool returns identifiers only.\r\n" +
        "- Use the narrowest scope that satisfies the task.\r\n" +
        "- For valid scope values and required companion parameters, see \"scope.elements\".\r\n" +
        "\r\n" +
        "Errors:\r\n" +
        "- invalid_args\r\n" +
        "- no_active_project.";

    /// <summary>
    /// Concept help for "scope.elements". The table's scopes and companions must stay in step with
    /// the validation in this handler and in ElementsGroupTools.HandleToolAsync.
    /// </summary>
    public static readonly string ScopeElementsShort =
    "Scope selector used by elements_list and elements_group.\r\n" +
    "Values: all | selection | level | space | category | detail | list.\r\n" +
    "Each value (except all/selection) requires a companion parameter.";

    public static readonly string ScopeElementsFull =
    "Scope selector for elements_list and elements_group.\r\n" +
    "\r\n" +
    "  scope        | required param   | description\r\n" +
    "  -------------|------------------|--------------------------------------------\r\n" +
    "  all          | —                | All elements in the chapter.\r\n" +
    "  selection    | —                | Currently selected elements in the UI.\r\n" +
    "  level        | level (string)   | Elements on a floor level, by name.\r\n" +
    "  space        | space (string)   | Elements inside a room/space, by name.\r\n" +
    "  category     | categoryId (int) | Elements of a category. Get IDs from chapter skill.\r\n" +
    "  detail       | detailId (int)   | Elements belonging to a detail view.\r\n" +
    "  list         | listId (int)     | Elements belonging to a named list.\r\n" +
    "\r\n" +
    "Optional shared param: chapterId (int). Default = current chapter.\r\n" +
    "\r\n" +
    "Guidelines:\r\n" +
    "  - Prefer narrow scopes (category, level, space) over 'all'.\r\n" +
    "  - Use elements_group before elements_list to understand distribution.\r\n" +
    "  - Never guess categoryId — read it from the chapter skill.";

    // IPC

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // The pid is read before the arguments are checked and is passed unchanged as the first
        // CallAsync argument.
        int? pid = ToolCallContext.ExtractPid(arguments);

        if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");
        }

        // From here on, args is known to be a JSON object.
        var args = arguments.Value;

        // chapterId?
        if (!JSonHelper.TryReadOptionalChapterId(args, idEl, out int? chapterId, out object? chErr))
        {
            // The chapter reader supplies its own error response on failure, and it is returned
            // as-is.
            return chErr!;
        }

        // scope
        if (!args.TryGetProperty("scope", out var scopeEl) || scopeEl.ValueKind != JsonValueKind.String)
        {
            // Scope has no default here: a missing key and a non-string value are both rejected at
            // once.
            return JSonHelper.MakeErrorInvalidParams(idEl, "scope is required and must be a string");
        }

        // A null string becomes "", which is trimmed and then rejected by the default branch of
        // the validation switch, as is any unknown or differently cased value such as "Level".
        string scope = (scopeEl.GetString() ?? "").Trim();

        // Optional scope params
        string? level = null;
        // Companion filters start null and are parsed whatever the scope, so a malformed
        // categoryId is an error even when scope is "all".
        string? space = null;
        uint? categoryId = null;
        int? detailId = null;
        int? listId = null;

        // A level or space that is not a JSON string is left null rather than rejected; it only
        // matters if scope needs it.
        if (args.TryGetProperty("level", out var levelEl) && levelEl.ValueKind == JsonValueKind.String)
        {
            level = levelEl.GetString();
        }

        if (args.TryGetProperty("space", out var spaceEl) && spaceEl.ValueKind == JsonValueKind.String)
        {
            space = spaceEl.GetString();
        }

        if (args.TryGetProperty("categoryId", out var catEl))
        {
            // The number must fit an unsigned 32-bit integer. For example, 12 is accepted, while
            // -1, 2.5 or 4294967296 fail and reach the error branch. An explicit JSON null leaves
            // categoryId null.
            if (catEl.ValueKind == JsonValueKind.Number && catEl.TryGetUInt32(out uint catV))
            {
                categoryId = catV;
            }
            else if (catEl.ValueKind != JsonValueKind.Null && catEl.ValueKind != JsonValueKind.Undefined)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "categoryId must be an unsigned integer");
            }
        }

        // detailId and listId accept any signed 32-bit integer and tolerate JSON null.
        if (args.TryGetProperty("detailId", out var dIdEl))
        {
            if (dIdEl.ValueKind == JsonValueKind.Number && dIdEl.TryGetInt32(out int dIdV))
            {
                detailId = dIdV;
            }
            else if (dIdEl.ValueKind != JsonValueKind.Null && dIdEl.ValueKind != JsonValueKind.Undefined)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "detailId must be an integer");
            }
        }

        if (args.TryGetProperty("listId", out var lIdEl))
        {
            if (lIdEl.ValueKind == JsonValueKind.Number && lIdEl.TryGetInt32(out int lIdV))
            {
                listId = lIdV;
            }
            else if (lIdEl.ValueKind != JsonValueKind.Null && lIdEl.ValueKind != JsonValueKind.Undefined)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "listId must be an integer");
            }
        }

        // Validation
        switch (scope)
        {
            // One switch does both jobs: each named case checks its companion, and default rejects
            // any scope not listed.
            case "level":
                if (string.IsNullOrWhiteSpace(level))
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, "level is required when scope='level'");
                }
                break;

            case "space":
                if (string.IsNullOrWhiteSpace(space))
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, "space is required when scope='space'");
                }
                break;

            case "category":
                // Zero counts as missing for all three id scopes, so
                // {"scope":"category","categoryId":0} is rejected while a listId of -3 passes.
                if (categoryId is null || categoryId.Value == 0)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, "categoryId is required when scope='category'");
                }
                break;

            case "detail":
                if (detailId is null || detailId.Value == 0)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, "detailId is required when scope='detail'");
                }
                break;

            case "list":
                if (listId is null || listId.Value == 0)
                {
                    return JSonHelper.MakeErrorInvalidParams(idEl, "listId is required when scope='list'");
                }
                break;

            // These two scopes need no companion value.
            case "all":
            case "selection":
                break;

            default:
                // The message lists the same seven values as the cases above and the
                // ScopeElementsFull table.
                return JSonHelper.MakeErrorInvalidParams(idEl, "scope must be one of: all, selection, level, space, category, detail, list");
        }

        // call tool
        var ipcArgs = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["scope"] = scope
        };

        // chapterId is forwarded only when the reader produced a value.
        if (chapterId is not null)
        {
            ipcArgs["chapterId"] = chapterId.Value;
        }

        // Copies only the companion that matches scope, so other filters a client sent are
        // dropped. The null-forgiving operators depend on the validation switch having rejected
        // missing values.
        switch (scope)
        {
            case "level": ipcArgs["level"] = level!; break;
            case "space": ipcArgs["space"] = space!; break;
            case "category": ipcArgs["categoryId"] = categoryId!.Value; break;
            case "detail": ipcArgs["detailId"] = detailId!.Value; break;
            case "list": ipcArgs["listId"] = listId!.Value; break;
            // all | selection | (unknown)
            case "all":
            case "selection":
                // no filter params
                break;
            default:
                ipcArgs["scope"] = "selection";
                break;
        }
        // Uses the context's default timeout; any exception from CallAsync propagates, since
        // nothing here catches it.
        var resultText = await ctx.Talsavan.CallAsync(pid, IpcToolName, ipcArgs, ctx.DefaultTimeoutMs).ConfigureAwait(false);

        // The host reply is wrapped unparsed as the single text item of the MCP content array.
        return JSonHelper.MakeResult(idEl, new
        {
            content = new[]
            {
                new
                {
                    type = "text",
                    text = resultText
                }
            }
        });
    }

    // Spec (schema (MCP))

    public static ToolSpec GetToolSpec() =>
        ToolCommon.ReadOnlyTool(
            McpToolName,
            McpToolDesc,
            BuildListElementsSchema(),
            McpToolTitle);

    /// <summary>
    /// Builds the MCP input schema that GetToolSpec registers through ToolCommon.ReadOnlyTool.
    /// </summary>
    private static JsonSchema BuildListElementsSchema()
    {
        // With includeGroup false, BuildScope leaves out the grouping properties; the third tuple
        // item is discarded.
        var (props, oneOf, _) = ScopeSchema.BuildScope(includeGroup: false);

        // props is replaced by the dictionary WithPid returns, and chapterId is then added to that
        // result.
        props = ToolCommon.WithPid(props);
        props["chapterId"] = Schema.LongId(
            "Chapter id (optional). 0/omitted => current chapter.");

        // Only scope is required; the oneOf alternatives from BuildScope carry the per-scope
        // companion rules.
        return Schema.Obj(props, required: new[] { "scope" }, oneOf: oneOf);
    }
}
