/*
 * Validates an element-grouping request from an MCP client and forwards it to the host over IPC.
 * HandleToolAsync reads scope and groupBy, which fall back to "selection" and "category" when
 * absent. It also reads the optional chapterId and the companion filter each scope needs. A bad
 * type or a missing companion returns an invalid-params error. It then builds an ordinal-keyed
 * argument dictionary, sends it through ctx.Talsavan.CallAsync under IpcToolName, and wraps the
 * host's reply text unchanged as one text content item. GetToolSpec and BuildGroupElementsSchema
 * describe the same inputs to MCP clients as a read-only tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Elements;

/// <summary>
/// Pairs the host-side IPC name with the client-facing MCP name: HandleToolAsync calls the host by
/// IpcToolName, while GetToolSpec advertises McpToolName.
/// </summary>
internal static class ElementsGroupTools
{
    // 1) IPC <-> MCP
    public const string IpcToolName = "elements_group";
    public const string McpToolName = "ixrevo_elements_group";

    // 2) MCP front-end
    public const string McpToolTitle = "Group elements";
    /// <summary>
    /// The "[READ]" tag in this description matches the ToolCommon.ReadOnlyTool registration in
    /// GetToolSpec.
    /// </summary>
    public const string McpToolDesc = "[READ] Groups elements by category, level, or space within a scope filter. Returns group key, count, and handles. PREREQ: read chapter skill for categoryId values. Use before elements_list to plan targeted queries.";

    /// <summary>
    /// Both help texts use CRLF line breaks and list the inputs the handler parses below, so a new
    /// parameter needs adding in both places.
    /// </summary>
    public static readonly string HelpShort =
    "ixrevo_elements_group\r\n" +
    "Groups element handles in a scope by a key.\r\n" +
    "Input: scope, groupBy, chapterId?, level?, space?, categoryId?, detailId?, listId?.\r\n" +
    "Concept help: scope.elements\r\n" +
    "Output: { groups[] }.";

    public static readonly string HelpFull =
        "ixrevo_elements_group (full)\r\n" +
        "Groups element handles selected by scope.\r\n" +
        "\r\n" +
        "Input:\r\n" +
        "- scope: required. See concept help \"scope.elements\".\r\n" +
        "- groupBy: required grouping key. Allowed values: \"category\", \"level\", \"space\".\r\n" +
        "- chapterId: optional chapter id. 0 or omitted means current chapter.\r\n" +
        "- level: required when scope=\"level\".\r\n" +
        "- space: required when scope=\"space\".\r\n" +
        "- categoryId: required when scope=\"category\".\r\n" +
        "- detailId: required when scope=\"detail\".\r\n" +
        "- listId: required when scope=\"list\".\r\n" +
        "\r\n" +
        "Output:\r\n" +
        "- groups: array of groups keyed by the selected \"groupBy\" value.\r\n" +
        "\r\n" +
        "Notes:\r\n" +
        "- This tool is read-only.\r\n" +
        "- Grouping is applied after scope resolution.\r\n" +
        "- Use the narrowest scope that satisfies the task.\r\n" +
        "- For valid scope values and required companion parameters, see \"scope.elements\".\r\n" +
        "\r\n" +
        "Errors:\r\n" +
        "- invalid_args\r\n" +
        "- no_active_project.";

    // IPC

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // The pid is taken before the object check, so ExtractPid sees the raw arguments even when
        // they are missing or not an object; it becomes the first argument of CallAsync.
        int? pid = ToolCallContext.ExtractPid(arguments);

        // A missing or non-object arguments value stops here, because every later step reads
        // properties from it.
        if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be an object");
        }

        var args = arguments.Value;

        // chapterId?
        if (!JSonHelper.TryReadOptionalChapterId(args, idEl, out int? chapterId, out object? chErr))
        {
            // TryReadOptionalChapterId builds its own error response, which is returned as-is; on
            // success chapterId can still be null when the key was absent.
            return chErr!;
        }

        // scope
        string scope = "selection";
        // Scope is optional here: an absent key keeps "selection", while a present non-string is
        // an error. The value is trimmed, so " level " becomes "level".
        if (args.TryGetProperty("scope", out var scopeEl))
        {
            if (scopeEl.ValueKind != JsonValueKind.String)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "scope must be a string");
            }

            scope = (scopeEl.GetString() ?? "selection").Trim();
        }

        // groupBy
        string groupBy = "category";
        // groupBy follows the same pattern and keeps "category" when the key is absent.
        if (args.TryGetProperty("groupBy", out var groupByEl))
        {
            if (groupByEl.ValueKind != JsonValueKind.String)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "groupBy must be a string");
            }

            groupBy = (groupByEl.GetString() ?? "category").Trim();
        }

        // scope params
        string? level = null;
        // Each companion filter starts null and is parsed whatever the scope; only the one
        // matching scope is forwarded later.
        string? space = null;
        uint? categoryId = null;
        int? detailId = null;
        int? listId = null;

        // A level or space that is not a JSON string is ignored rather than rejected, so {"level":
        // 3} leaves level null and fails only if scope is "level".
        if (args.TryGetProperty("level", out var levelEl) && levelEl.ValueKind == JsonValueKind.String)
        {
            level = levelEl.GetString();
        }

        if (args.TryGetProperty("space", out var spaceEl) && spaceEl.ValueKind == JsonValueKind.String)
        {
            space = spaceEl.GetString();
        }

        // Because filters are parsed before scope is checked, a malformed categoryId is an error
        // even when scope is "all".
        if (args.TryGetProperty("categoryId", out var catEl))
        {
            // categoryId must be a JSON number that fits an unsigned 32-bit integer. For example,
            // 7 is accepted, while -1, 1.5 or 5000000000 fail TryGetUInt32 and reach the error
            // branch. An explicit JSON null is tolerated and leaves the value null.
            if (catEl.ValueKind == JsonValueKind.Number && catEl.TryGetUInt32(out uint catV))
            {
                categoryId = catV;
            }
            else if (catEl.ValueKind != JsonValueKind.Null && catEl.ValueKind != JsonValueKind.Undefined)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "categoryId must be an unsigned integer");
            }
        }

        // detailId and listId use the same rule with a signed 32-bit range, so a negative number
        // such as -3 parses.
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
        if (!IsOneOf(scope, "all", "selection", "level", "space", "category", "detail", "list"))
        {
            // IsOneOf compares with string ==, which is ordinal and case-sensitive, so "ALL" or
            // "Level" reaches this error.
            return JSonHelper.MakeErrorInvalidParams(idEl, "scope must be one of: all, selection, level, space, category, detail, list");
        }

        if (!IsOneOf(groupBy, "category", "level", "space"))
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "groupBy must be one of: category, level, space");
        }

        // Each narrow scope needs its companion. level and space must hold a non-whitespace
        // character, and categoryId, detailId and listId count as missing only when null or 0. So
        // {"scope":"category","categoryId":0} is rejected, while a detailId of -3 passes.
        if (scope == "level")
        {
            if (string.IsNullOrWhiteSpace(level))
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "level is required when scope='level'");
            }
        }
        else if (scope == "space")
        {
            if (string.IsNullOrWhiteSpace(space))
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "space is required when scope='space'");
            }
        }
        else if (scope == "category")
        {
            if (categoryId is null || categoryId.Value == 0)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "categoryId is required when scope='category'");
            }
        }
        else if (scope == "detail")
        {
            if (detailId is null || detailId.Value == 0)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "detailId is required when scope='detail'");
            }
        }
        else if (scope == "list")
        {
            if (listId is null || listId.Value == 0)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "listId is required when scope='list'");
            }
        }

        // call tool
        var ipcArgs = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["scope"] = scope,
            ["groupBy"] = groupBy
        };

        // chapterId is added only when the reader returned a value, so an absent key leaves it out
        // of the IPC arguments entirely.
        if (chapterId is not null)
        {
            ipcArgs["chapterId"] = chapterId.Value;
        }

        // Only the companion for the chosen scope is copied, so a request with scope "all" and
        // categoryId 5 sends just scope and groupBy. The null-forgiving operators rely on the
        // validation above having rejected missing companions.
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
                ipcArgs["groupBy"] = "category";
                break;
        }
        // Uses the context's default timeout; nothing here catches, so any exception from
        // CallAsync propagates to the caller.
        var resultText = await ctx.Talsavan.CallAsync(pid, IpcToolName, ipcArgs, ctx.DefaultTimeoutMs).ConfigureAwait(false);

        // The reply text is not parsed; it becomes the single text item of the MCP content array.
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
            BuildGroupElementsSchema(),
            McpToolTitle);

    /// <summary>
    /// Shares the scope properties and oneOf alternatives with the list tool through
    /// ScopeSchema.BuildScope, with includeGroup set to true; the third tuple item is discarded.
    /// </summary>
    private static JsonSchema BuildGroupElementsSchema()
    {
        var (props, oneOf, _) = ScopeSchema.BuildScope(includeGroup: true);

        // WithPid returns a dictionary that replaces props, so chapterId and groupBy are added to
        // its result.
        props = ToolCommon.WithPid(props);
        props["chapterId"] = Schema.LongId(
            "Chapter id (optional). 0/omitted => current chapter.");

        // This enum mirrors the IsOneOf check on groupBy in HandleToolAsync; a value added here
        // must be added there too.
        props["groupBy"] = new
        {
            type = "string",
            description = "Grouping key.",
            @enum = new[] { "category", "level", "space" }
        };

        // Declares scope and groupBy as required and attaches the oneOf alternatives produced by
        // BuildScope.
        return Schema.Obj(props, required: new[] { "scope", "groupBy" }, oneOf: oneOf);
    }

    // Tools
    internal static bool IsOneOf(string v, params string[] allowed) =>
    allowed.Any(a => a == v);
}
