/*
 * Validates a request that acts on the host UI for a set of element handles, then forwards it. The
 * request can select the elements, move the active 3D view to them, isolate or un-isolate
 * entities, or clear the selection. HandleToolAsync reads chapterId, clearSelection, visibility,
 * select, view and handles in that order, and returns an invalid-params error at the first bad
 * value. It needs at least one usable handle unless clearSelection is true or visibility is
 * "showAll". Every option then goes with its effective value in one anonymous object to
 * ctx.Talsavan.CallAsync, and the reply returns as one text content item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Elements;

/// <summary>
/// Takes explicit handles instead of a scope, and is registered through ToolCommon.MutatingTool,
/// unlike the list and group tools.
/// </summary>
internal static class ElementsLocateTools
{
    // 1) IPC <-> MCP
    public const string IpcToolName = "elements_locate";
    public const string McpToolName = "ixrevo_elements_locate";

    // 2) MCP front-end
    public const string McpToolTitle = "Locate elements";
    /// <summary>
    /// The "[UI]" tag goes with the MutatingTool registration in GetToolSpec.
    /// </summary>
    public const string McpToolDesc = "[UI] Locates elements in the IxreVo UI by handle. Options: select=true selects found elements, view=frame/zoom adjusts the active 3D viewport, visibility=isolate/showAll controls entity isolation, clearSelection=true clears the current UI selection. Use after create/set operations to verify results visually.";

    /// <summary>
    /// The Output line describes the host's reply; this class passes that reply through without
    /// reading any of its fields.
    /// </summary>
    public static readonly string HelpShort =
    "ixrevo_elements_locate\r\n" +
    "Locates elements in the IxreVo UI.\r\n" +
    "Input: handles?, chapterId?, select?, view?, visibility?, clearSelection?.\r\n" +
    "Concept help: view.locate\r\n" +
    "Output: { chapterId, select, view, visibility, clearSelection, isolateActive, counts, missingHandles }.";

    /// <summary>
    /// Among the listed errors, HandleToolAsync itself returns only invalid-params responses and
    /// the chapter reader's error; the other codes are not produced in this class.
    /// </summary>
    public static readonly string HelpFull =
        "ixrevo_elements_locate (full)\r\n" +
        "Locates elements in the IxreVo UI. No transaction is required.\r\n" +
        "\r\n" +
        "Input:\r\n" +
        "- handles: array of element handles. Required unless clearSelection=true or visibility=\"showAll\".\r\n" +
        "- chapterId: optional chapter id. 0 or omitted means current chapter.\r\n" +
        "- select: optional bool. If true, replaces the current UI selection with the found elements. Default: false.\r\n" +
        "- view: optional camera action. See concept help \"view.locate\". Default: \"none\".\r\n" +
        "- visibility: optional visibility action. \"unchanged\" leaves isolation as-is, \"isolate\" shows only the found entities, \"showAll\" clears isolation. Default: \"unchanged\".\r\n" +
        "- clearSelection: optional bool. Clears the current UI selection before applying selection or visibility actions. Default: false.\r\n" +
        "\r\n" +
        "Output:\r\n" +
        "- chapterId: requested chapter id. 0 means current chapter.\r\n" +
        "- select: effective select option.\r\n" +
        "- view: effective camera action.\r\n" +
        "- visibility: effective visibility action.\r\n" +
        "- clearSelection: effective clearSelection option.\r\n" +
        "- isolateActive: whether entity isolation is active after the operation.\r\n" +
        "- counts.requested: input handle count.\r\n" +
        "- counts.uniqueRequested: valid unique handle count after filtering duplicates and non-positive handles.\r\n" +
        "- counts.found: handles found in the target chapter.\r\n" +
        "- counts.missing: handles not found in the target chapter.\r\n" +
        "- missingHandles: requested handles not found in the target chapter.\r\n" +
        "\r\n" +
        "Notes:\r\n" +
        "- UI-only operation; no model data is modified.\r\n" +
        "- Handles are resolved only in the target chapter.\r\n" +
        "- view=\"none\" does not move the camera.\r\n" +
        "- view=\"frame\" fits the active 3D viewport to the found entities.\r\n" +
        "- view=\"zoom\" fits the active 3D viewport more tightly to the found entities.\r\n" +
        "- visibility=\"isolate\" only works with the current chapter. Omit chapterId or use chapterId=0.\r\n" +
        "- visibility=\"isolate\" applies only to found entities from the current chapter.\r\n" +
        "- visibility=\"showAll\" clears the active entity isolation state.\r\n" +
        "- clearSelection=true can be used without handles to clear the current UI selection.\r\n" +
        "\r\n" +
        "Errors:\r\n" +
        "- invalid_args\r\n" +
        "- invalid_view\r\n" +
        "- invalid_visibility\r\n" +
        "- missing_handles\r\n" +
        "- invalid_handle_type\r\n" +
        "- no_active_project\r\n" +
        "- current_view_busy\r\n" +
        "- set_isolated_entities_failed\r\n" +
        "- clear_isolated_entities_failed.";

    /// <summary>
    /// Concept help for "view.locate".
    /// </summary>
    public static readonly string ViewLocateShort =
    "Camera action used by elements_locate.\r\n" +
    "Values: none | frame | zoom.\r\n" +
    "Also: select=true selects found elements, visibility=isolate isolates found entities in the current chapter, clearSelection=true clears the UI selection.";

    /// <summary>
    /// The none/frame/zoom and unchanged/isolate/showAll values here must match the IsOneOf lists
    /// in HandleToolAsync and the enums in BuildLocateElementsSchema.
    /// </summary>
    public static readonly string ViewLocateFull =
    "Viewport action controlling how elements_locate affects the active 3D viewport.\r\n" +
    "\r\n" +
    "  view   | behavior\r\n" +
    "  -------|--------------------------------------------------\r\n" +
    "  none   | No viewport change.\r\n" +
    "  frame  | Recenter on the found entities without changing the current view scale/FOV.\r\n" +
    "  zoom   | Recenter on the found entities and adjust orthogonal scale or camera distance to fit them.\r\n" +
    "\r\n" +
    "Projection-specific behavior:\r\n" +
    "  - Orthogonal mode: frame preserves viewToWorldScale; zoom updates viewToWorldScale.\r\n" +
    "  - Camera mode: frame and zoom preserve direction, upVector and fieldOfView; they update camera position.\r\n" +
    "\r\n" +
    "Related params in elements_locate:\r\n" +
    "  - select (bool, default false): Replaces the UI selection with the found elements.\r\n" +
    "  - visibility (string, default unchanged): unchanged | isolate | showAll.\r\n" +
    "  - clearSelection (bool, default false): Clears the current UI selection first.\r\n" +
    "  - chapterId (int, optional): Target chapter for locating/selecting/framing. 0/omitted = current chapter.\r\n" +
    "\r\n" +
    "Guidelines:\r\n" +
    "  - Use view='frame' after create or modify operations to verify results visually without changing zoom/FOV.\r\n" +
    "  - Use view='zoom' when the found entities should fill the viewport.\r\n" +
    "  - Use view='none' with select=true to select elements without moving the viewport.\r\n" +
    "  - Combine visibility='isolate' + view='frame' to focus on found current-chapter entities.\r\n" +
    "  - Use visibility='isolate' only with the current chapter; omit chapterId or use chapterId=0.\r\n" +
    "  - Use visibility='showAll' to clear entity isolation.\r\n" +
    "  - Use clearSelection=true without handles to clear the current UI selection.\r\n" +
    "  - This is a UI-only action; no model data is modified.";

    // IPC

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // The pid is read before the arguments are checked and is passed unchanged to CallAsync.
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
            // The chapter reader's own error response is returned as-is; a null chapterId means
            // the key was absent.
            return chErr!;
        }

        // clearSelection?
        bool clearSelection = false;
        // clearSelection must be a JSON true or false; the string "true" or the number 1 is
        // rejected.
        if (args.TryGetProperty("clearSelection", out var clearSelectionEl))
        {
            if (clearSelectionEl.ValueKind != JsonValueKind.True &&
                clearSelectionEl.ValueKind != JsonValueKind.False)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "clearSelection must be a boolean");
            }

            // GetBoolean cannot throw here, because the kind check above allows only True or
            // False.
            clearSelection = clearSelectionEl.GetBoolean();
        }

        // visibility?
        string visibility = "unchanged";
        if (args.TryGetProperty("visibility", out var visibilityEl))
        {
            if (visibilityEl.ValueKind != JsonValueKind.String)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "visibility must be a string");
            }
            // The value is trimmed before the check, so " isolate " is accepted; the comparison is
            // case-sensitive, so "showall" fails.
            visibility = (visibilityEl.GetString() ?? "unchanged").Trim();
        }

        // Visibility is validated before the chapter check below, so that check only ever sees one
        // of the three allowed values.
        if (!IsOneOf(visibility, "unchanged", "isolate", "showAll"))
        {
            return JSonHelper.MakeErrorInvalidParams(
                idEl,
                "visibility must be one of: unchanged, isolate, showAll");
        }

        // Isolation is limited to the current chapter. An absent chapterId or chapterId 0 passes,
        // and chapterId 4 with "isolate" is rejected. chapterId 4 with "showAll" or "unchanged"
        // goes through.
        if (visibility == "isolate" && chapterId is not null && chapterId.Value != 0)
        {
            return JSonHelper.MakeErrorInvalidParams(
                idEl,
                "visibility=isolate only works with the current chapter; omit chapterId or use chapterId=0");
        }

        // select?
        bool select = false;
        // select uses the same strict boolean rule as clearSelection and stays false when absent.
        if (args.TryGetProperty("select", out var selectEl))
        {
            if (selectEl.ValueKind != JsonValueKind.True &&
                selectEl.ValueKind != JsonValueKind.False)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "select must be a boolean");
            }

            select = selectEl.GetBoolean();
        }

        // view?
        string view = "none";
        // view stays "none" when absent; a present non-string is an error.
        if (args.TryGetProperty("view", out var viewEl))
        {
            if (viewEl.ValueKind != JsonValueKind.String)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "view must be a string");
            }

            view = (viewEl.GetString() ?? "none").Trim();
        }

        // The three values match the schema enum; a trimmed but differently cased value such as
        // "Frame" is rejected.
        if (!IsOneOf(view, "none", "frame", "zoom"))
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "view must be one of: none, frame, zoom");
        }

        // handles[]
        var handles = new List<long>();
        // An absent handles key leaves the list empty, while a present value that is not an array
        // is an error.
        if (args.TryGetProperty("handles", out var handlesEl))
        {
            if (handlesEl.ValueKind != JsonValueKind.Array)
            {
                return JSonHelper.MakeErrorInvalidParams(idEl, "handles must be an array");
            }

            foreach (var h in handlesEl.EnumerateArray())
            {
                // Entries that are not positive integers within long range are skipped without
                // error, and duplicates are kept, so [5, "x", -2, 0, 5] yields [5, 5].
                if (h.ValueKind == JsonValueKind.Number && h.TryGetInt64(out long hv) && hv > 0)
                {
                    handles.Add(hv);
                }
            }
        }

        // This check runs after filtering, so [0, -1] counts as no handles and is rejected unless
        // clearSelection is true or visibility is "showAll". After it, all six options are sent on
        // every call, defaults included, with chapterId left null when it was absent.
        if (handles.Count == 0 && !clearSelection && visibility != "showAll")
        {
            return JSonHelper.MakeErrorInvalidParams(
                idEl,
                "handles is required unless clearSelection=true or visibility=showAll");
        }

        // call tool
        var resultText = await ctx.Talsavan.CallAsync(
            pid,
            IpcToolName,
            new
            {
                chapterId,
                handles,
                select,
                view,
                visibility,
                clearSelection
            },
            ctx.DefaultTimeoutMs)
            .ConfigureAwait(false);

        // The host reply is not parsed; it becomes the single text item of the MCP content array.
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
        ToolCommon.MutatingTool(
            McpToolName,
            McpToolDesc,
            BuildLocateElementsSchema(),
            McpToolTitle);

    /// <summary>
    /// Builds the schema directly rather than through ScopeSchema. The defaults and enums here
    /// match the handler's fallback values and IsOneOf lists.
    /// </summary>
    private static JsonSchema BuildLocateElementsSchema()
    {
        // Base props
        var props = new Dictionary<string, object>
        {
            ["handles"] = Schema.IntArray(
            "Element handles. Required unless clearSelection=true or visibility=showAll."),
            ["chapterId"] = Schema.LongId(
                "Chapter id (optional). 0/omitted => current chapter."),
            ["select"] = new
            {
                type = "boolean",
                description = "Select found elements (default false).",
                @default = false
            },
            ["view"] = new
            {
                type = "string",
                description = "Viewport action (default none). frame recenters without changing zoom/FOV; zoom recenters and adjusts zoom/distance. See concept help \"view.locate\".",
                @enum = new[] { "none", "frame", "zoom" },
                @default = "none"
            },
            ["visibility"] = new
            {
                type = "string",
                description = "Visibility action for the current chapter (default unchanged).",
                @enum = new[] { "unchanged", "isolate", "showAll" },
                @default = "unchanged"
            },
            ["clearSelection"] = new
            {
                type = "boolean",
                description = "Clear current UI selection before applying selection or visibility actions (default false).",
                @default = false
            }
        };

        // No required list or oneOf is passed, so the rule that handles are needed unless
        // clearSelection or showAll applies is enforced only in HandleToolAsync. WithPid is
        // applied to the finished dictionary.
        return Schema.Obj(ToolCommon.WithPid(props));
    }
    // Tools
    internal static bool IsOneOf(string v, params string[] allowed) =>
    allowed.Any(a => a == v);
}
