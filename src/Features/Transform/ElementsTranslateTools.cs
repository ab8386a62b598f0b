/*
 * Implements a translate-or-copy tool for elements. HandleToolAsync checks a non-empty list of
 * integer handles, a three-number delta read by JSonHelper.TryReadVec3Array, and optional copy and
 * count values. It then sends them as one object through ctx.Talsavan.CallAsync under IpcToolName
 * and wraps the raw reply as a single text content item. GetToolSpec registers the tool through
 * ToolCommon.DestructiveTool with the schema from BuildSchema. Count is always forced to 1 when
 * copy is false, so a move never carries a repeat count.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Transform;

internal static class ElementsTranslateTools
{
    public const string IpcToolName = "elements_translate";
    public const string McpToolName = "ixrevo_elements_translate";
    public const string McpToolTitle = "Translate or copy elements";
    public const string McpToolDesc = "[MUTATION·TX] Moves elements by a delta vector [x,y,z] in meters, or creates translated copies. Requires open transaction. copy=true duplicates the input handles instead of transforming them in place. count controls how many translated copy iterations are created.";

    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.DestructiveTool(McpToolName, McpToolDesc, BuildSchema(), McpToolTitle);
    }

    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // The pid is read before arguments is validated, so ExtractPid receives the nullable value
        // as given.
        int? pid = ToolCallContext.ExtractPid(arguments);

        if (arguments == null || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        JsonElement args = arguments.Value;

        if (!args.TryGetProperty("handles", out JsonElement handlesEl) ||
            handlesEl.ValueKind != JsonValueKind.Array)
        {
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing handles (array of integers)");
        }

        var handles = new List<int>();
        // The first bad item rejects the whole call. For example, [5, 7.5] fails, and so does
        // 3000000000 because it is outside the Int32 range. Duplicates are kept and sent as given.
        foreach (var item in handlesEl.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out int h))
                return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain only integers");

            handles.Add(h);
        }

        // An empty array passes the loop, so it is rejected here.
        if (handles.Count == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain at least one id");

        // A missing delta and a malformed delta get separate messages; TryReadVec3Array decides
        // what counts as a valid three-number array.
        if (!args.TryGetProperty("delta", out JsonElement deltaEl))
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing delta [x,y,z]");

        if (!JSonHelper.TryReadVec3Array(deltaEl, out double dx, out double dy, out double dz))
            return JSonHelper.MakeErrorInvalidParams(idEl, "delta must be [number, number, number]");

        bool copy = false;
        if (args.TryGetProperty("copy", out JsonElement copyEl))
        {
            if (copyEl.ValueKind != JsonValueKind.True && copyEl.ValueKind != JsonValueKind.False)
                return JSonHelper.MakeErrorInvalidParams(idEl, "copy must be boolean");

            copy = copyEl.GetBoolean();
        }

        // Count is validated even when copy is false, so {"count":0} is rejected whatever copy is.
        int count = 1;
        if (args.TryGetProperty("count", out JsonElement countEl))
        {
            if (countEl.ValueKind != JsonValueKind.Number || !countEl.TryGetInt32(out count))
                return JSonHelper.MakeErrorInvalidParams(idEl, "count must be integer");

            // Zero and negative values are rejected, which matches minimum = 1 in the schema.
            if (count <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, "count must be >= 1");
        }

        // A move always sends count 1. For example, copy=false with count=5 is forwarded with
        // count=1.
        if (!copy)
            count = 1; // Force to 1 if not copying

        // The payload property names (handles, delta, copy, count) form the contract with the
        // receiver. Unlike the transaction tools, this call uses ctx.DefaultTimeoutMs.
        string raw = await ctx.Talsavan.CallAsync(
            pid,
            IpcToolName,
            new
            {
                handles,
                delta = new double[] { dx, dy, dz },
                copy,
                count
            },
            ctx.DefaultTimeoutMs).ConfigureAwait(false);

        // The reply text is passed through unparsed, whatever shape it has.
        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[]
            {
                new { type = "text", text = raw }
            }
        });
    }

    private static JsonSchema BuildSchema()
    {
        // This local helper builds a schema for an array of exactly three numbers; minItems and
        // maxItems are both 3, matching what TryReadVec3Array is asked to read.
        object Vec3Array(string desc) => new
        {
            type = "array",
            description = desc,
            minItems = 3,
            maxItems = 3,
            items = new { type = "number", description = "Coordinate value." }
        };

        return Schema.Obj(
            ToolCommon.WithPid(new Dictionary<string, object?>
            {
                ["handles"] = new
                {
                    type = "array",
                    description = "Element handles (current chapter).",
                    minItems = 1,
                    items = new { type = "integer", description = "Element handle." }
                },
                ["delta"] = Vec3Array("Translation vector as [x, y, z] in model units."),
                ["copy"] = new
                {
                    type = "boolean",
                    description = "false = transform input handles in place. true = create translated copies instead.",
                    @default = false
                },
                ["count"] = new
                {
                    type = "integer",
                    description = "Only used when copy=true. Number of translated copy iterations to create.",
                    @default = 1,
                    minimum = 1
                }
            }),
            required: new[] { "handles", "delta" }
        );
    }

    /// <summary>
    /// These help strings use plain \n line breaks, unlike the CRLF used by the transaction tools,
    /// and the handler does not read them.
    /// </summary>
    public static readonly string HelpShort =
"ixrevo_elements_translate\n" +
"Batch translates elements by handles, or creates translated copies, in the CURRENT chapter only. Requires transaction.\n" +
"Input: pid?, handles[], delta[x,y,z], copy?, count?. Output: counts + per-handle issues + copies/transformed handles.";

    public static readonly string HelpFull =
"ixrevo_elements_translate (full)\n" +
"Purpose:\n" +
"Translate (move) elements identified by handles in the CURRENT chapter only, or duplicate them as translated copies. (MUTATION)\n\n" +
"Input:\n" +
"{\n" +
"  pid?: int,\n" +
"  handles: int[],\n" +
"  delta: [x, y, z],\n" +
"  copy?: bool,\n" +
"  count?: int\n" +
"}\n\n" +
"Behavior:\n" +
"- copy=false or omitted: transforms the original handles in place.\n" +
"- copy=true: creates count translated copy iterations.\n" +
"- iteration N uses offset delta * N.\n\n" +
"Transactions:\n" +
"- Must be wrapped in transaction_begin/transaction_end(commit=true)\n\n" +
"Output (move shape):\n" +
"{\n" +
"  delta: [x,y,z],\n" +
"  copy: false,\n" +
"  count: 1,\n" +
"  transformedHandles: int[],\n" +
"  counts: { requested, uniqueRequested, found, eligible, transformed, missing, notMovable },\n" +
"  missingHandles: int[],\n" +
"  notMovable: [{ handle:int, reason:string }]\n" +
"}\n\n" +
"Output (copy shape):\n" +
"{\n" +
"  delta: [x,y,z],\n" +
"  copy: true,\n" +
"  count: int,\n" +
"  copies: [\n" +
"    { iteration:int, newHandles:int[] }\n" +
"  ],\n" +
"  counts: { requested, uniqueRequested, found, eligible, copied, missing, notCopyable },\n" +
"  missingHandles: int[],\n" +
"  notCopyable: [{ handle:int, reason:string }]\n" +
"}";
}
