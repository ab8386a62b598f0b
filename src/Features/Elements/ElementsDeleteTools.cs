/*
 * Validates a batch of element handles to delete and forwards them over IPC under IpcToolName. The
 * IPC reply is returned as the text of a single content item. GetToolSpec registers the tool in
 * the destructive category, with a schema that requires a non-empty handles array. The two strings
 * give short and full help text.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Elements;

internal static class ElementsDeleteTools
{
    /// <summary>
    /// Name used for the IPC call; McpToolName below is the name clients see.
    /// </summary>
    public const string IpcToolName = "elements_delete";
    public const string McpToolName = "ixrevo_elements_delete";
    public const string McpToolTitle = "Delete elements";
    public const string McpToolDesc =
        "[MUTATION·TX] Batch deletes elements by handle in the current chapter. Requires open transaction. Note: synchronized spaces (from HE1) and auto-managed nodes cannot be deleted.";

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        var pid = ToolCallContext.ExtractPid(arguments);

        if (arguments is null || arguments.Value.ValueKind != JsonValueKind.Object) {
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");
        }

        var args = arguments.Value;

        if (!args.TryGetProperty("handles", out var handlesEl) || handlesEl.ValueKind != JsonValueKind.Array)
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing handles (array of integers)");
        }

        var handles = new List<int>();

        // Any entry that is not a number fitting in an int, such as 2.5 or 3000000000, rejects the
        // whole request instead of being skipped, so a partial list is never sent.
        foreach (var h in handlesEl.EnumerateArray())
        {
            if (h.ValueKind != JsonValueKind.Number || !h.TryGetInt32(out var id))
                return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain only integers");

            handles.Add(id);
        }

        // An empty array passes the loop without error, so it is rejected here; the schema's min:
        // 1 states the same rule to clients.
        if (handles.Count == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain at least one id");

        // The payload is an object with a single handles property, and the reply string is passed
        // back unparsed.
        var ipcResp = await ctx.Talsavan.CallAsync(pid, IpcToolName, new
        {
            handles
        }, ctx.DefaultTimeoutMs).ConfigureAwait(false);

        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[] { new { type = "text", text = ipcResp } }
        });
    }

    public static ToolSpec GetToolSpec()
    {
        // Registered through DestructiveTool, while the get and outputs tools use ReadOnlyTool and
        // MutatingTool.
        return ToolCommon.DestructiveTool(McpToolName, McpToolDesc, BuildDeleteElementsSchema(), McpToolTitle);
    }

    private static JsonSchema BuildDeleteElementsSchema()
    {
        var props = new Dictionary<string, object>
        {
            ["handles"] = Schema.IntArray("Element handles (current chapter).", min: 1)
        };

        return Schema.Obj(
            ToolCommon.WithPid(props, null),
            new[] { "handles" }
        );
    }

    public static readonly string DeleteElementsShort =
"""
ixrevo_elements_delete
Deletes elements by handle (destructive).
Input: handles[].
Concept help: transactions
Output: { ok }.
""";

    public static readonly string DeleteElementsFull =
"""
ixrevo_elements_delete (full)
Deletes elements by handle. Destructive operation.

Input:
- handles: required non-empty array of element handles (integers).

Output:
- ok: true if the delete request was accepted.

Notes:
- Applies to the current chapter only (no chapterId supported).
- Some handles may not be deleted (e.g. locked, read-only, constrained).

Transactions:
- Must be wrapped in "transaction_begin" / "transaction_end".
- Use commit=true to apply changes.
- Use commit=false to rollback.

Errors:
- invalid_args
- no_active_project.
""";
}
