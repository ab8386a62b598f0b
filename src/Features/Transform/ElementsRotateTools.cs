/*
 * Exposes a rotate operation as a tool in the same way as the mirror tool. GetToolSpec publishes
 * the schema, and HandleToolAsync checks the arguments and forwards a request through
 * ctx.Talsavan, returning the reply as one text content item. The checks run in order: handles,
 * mode, origin, angleDeg, copy, count, then axis in free mode, stopping at the first failure with
 * an invalid-params error. The count is always forwarded but is pinned to 1 unless copy is true.
 * The schema and help text describe iteration N of a copy as using angleDeg * N. That
 * multiplication is not done here, because only the base angle is sent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Transform;

internal static class ElementsRotateTools
{
	/// <summary>
	/// This is the name passed to CallAsync, while McpToolName is what the tool spec publishes.
	/// </summary>
	public const string IpcToolName = "elements_rotate";
	public const string McpToolName = "ixrevo_elements_rotate";
	public const string McpToolTitle = "Rotate or copy elements";

	public const string McpToolDesc =
		"[MUTATION·TX] Rotates elements around an origin point, or creates rotated copies. " +
		"Modes: 'z' (plan), 'x', 'y', or 'free' (requires axis vector). " +
		"Angle in degrees. Requires open transaction. " +
		"copy=true duplicates the input handles instead of rotating them in place. " +
		"count controls how many rotated copy iterations are created, increasing the angle each time.";

	public static ToolSpec GetToolSpec()
		=> ToolCommon.DestructiveTool(McpToolName, McpToolDesc, BuildSchema(), McpToolTitle);

	public static async Task<object> HandleToolAsync(
		JsonElement idEl,
		JsonElement? arguments,
		ToolCallContext ctx)
	{
		// The pid is taken from the raw arguments before the object check below runs.
		var pid = ToolCallContext.ExtractPid(arguments);

		if (arguments is not { ValueKind: JsonValueKind.Object })
			return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

		var args = arguments.Value;

		if (!args.TryGetProperty("handles", out var handlesEl) ||
			handlesEl.ValueKind != JsonValueKind.Array)
			return JSonHelper.MakeErrorInvalidParams(idEl, "Missing handles (array of integers)");

		var handles = new List<int>();
		foreach (var item in handlesEl.EnumerateArray())
		{
			// Fractional or out-of-int-range numbers fail the whole call. Duplicates are kept and
			// forwarded unchanged.
			if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var value))
				return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain only integers");

			handles.Add(value);
		}

		if (handles.Count == 0)
			return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain at least one id");

		// Accept "z", "x", "y", "free" (case-insensitive, trimmed)
		if (!args.TryGetProperty("mode", out var modeEl) ||
			modeEl.ValueKind != JsonValueKind.String)
			return JSonHelper.MakeErrorInvalidParams(idEl, "Missing mode (\"z\", \"x\", \"y\" or \"free\")");

		// Normalising first means " Z " and "FREE" are accepted and forwarded as "z" and "free". A
		// JSON null string becomes "" and fails the check below.
		var mode = (modeEl.GetString() ?? "").Trim().ToLowerInvariant();
		if (mode != "z" && mode != "x" && mode != "y" && mode != "free")
			return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be \"z\", \"x\", \"y\" or \"free\"");

		// Origin is required in every mode, because it is the pivot the rotation axis passes
		// through.
		if (!args.TryGetProperty("origin", out var originEl))
			return JSonHelper.MakeErrorInvalidParams(idEl, "origin must be [number, number, number]");

		if (!JSonHelper.TryReadVec3Array(originEl, out var ox, out var oy, out var oz))
			return JSonHelper.MakeErrorInvalidParams(idEl, "origin must be [x:number,y:number,z:number]");

		if (!args.TryGetProperty("angleDeg", out var angleEl) || angleEl.ValueKind != JsonValueKind.Number)
			return JSonHelper.MakeErrorInvalidParams(idEl, "Missing angleDeg (number)");
		// Any number is accepted, including 0, negatives and values above 360. The angle is
		// forwarded unchanged in degrees.
		var angleDeg = angleEl.GetDouble();

		var copy = false;
		if (args.TryGetProperty("copy", out var copyEl))
		{
			if (copyEl.ValueKind != JsonValueKind.True && copyEl.ValueKind != JsonValueKind.False)
				return JSonHelper.MakeErrorInvalidParams(idEl, "copy must be boolean");
			copy = copyEl.GetBoolean();
		}

		var count = 1;
		if (args.TryGetProperty("count", out var countEl))
		{
			// TryGetInt32 writes straight into count. A value such as 2.5 fails here rather than
			// being rounded.
			if (countEl.ValueKind != JsonValueKind.Number || !countEl.TryGetInt32(out count))
				return JSonHelper.MakeErrorInvalidParams(idEl, "count must be integer");
			// This check runs even when copy is false, so count=0 is rejected regardless of copy.
			if (count <= 0)
				return JSonHelper.MakeErrorInvalidParams(idEl, "count must be >= 1");
		}

		// In-place rotation always sends count 1. For example, copy=false with count=5 forwards
		// count=1, whereas copy=true with count=5 forwards 5.
		if (!copy)
			count = 1;

		double[]? axis = null;
		// The axis is only read in free mode. An axis supplied with z, x or y is neither validated
		// nor forwarded.
		if (mode == "free")
		{
			if (!args.TryGetProperty("axis", out var axisEl))
				return JSonHelper.MakeErrorInvalidParams(idEl, "Missing axis [x,y,z] for free mode");

			if (!JSonHelper.TryReadVec3Array(axisEl, out var ax, out var ay, out var az))
				return JSonHelper.MakeErrorInvalidParams(idEl, "axis must be [number, number, number]");

			// The squared length must exceed 1e-24, meaning the axis length must exceed 1e-12. For
			// example, [0, 1e-13, 0] is rejected and [0, 0, 3] passes. The axis is sent
			// unnormalised.
			if (ax * ax + ay * ay + az * az <= 1e-24)
				return JSonHelper.MakeErrorInvalidParams(idEl, "axis must be non-zero for free mode");

			axis = new[] { ax, ay, az };
		}

		// Count is always present in the request, unlike axis, which is added only for free mode.
		var req = new Dictionary<string, object?>
		{
			["handles"] = handles,
			["mode"] = mode,
			["origin"] = new[] { ox, oy, oz },
			["angleDeg"] = angleDeg,
			["copy"] = copy,
			["count"] = count
		};
		if (axis != null) req["axis"] = axis;

		var result = await ctx.Talsavan
			.CallAsync(pid, IpcToolName, req, ctx.DefaultTimeoutMs)
			.ConfigureAwait(false);

		return JSonHelper.MakeResult(idEl, new
		{
			content = new[]
			{
				new { type = "text", text = result }
			}
		});
	}

	/// <summary>
	/// Unlike the mirror schema, mode has no enum list here, so clients see only the description.
	/// The handler alone enforces the four values.
	/// </summary>
	private static JsonSchema BuildSchema()
	{
		// Schema fragment for an array of exactly three numbers, used for origin and axis.
		static object Vec3Array(string desc)
			=> new
			{
				type = "array",
				description = desc,
				minItems = 3,
				maxItems = 3,
				items = new { type = "number", description = "Coordinate value." }
			};

		// The required list leaves out axis and count. Axis is required only in free mode and
		// count defaults to 1, and both rules live in HandleToolAsync.
		return Schema.Obj(ToolCommon.WithPid(new Dictionary<string, object?>
		{
			["handles"] = new
			{
				type = "array",
				description = "Element handles (current chapter).",
				minItems = 1,
				items = new { type = "integer", description = "Element handle." }
			},
			["mode"] = new
			{
				type = "string",
				description = "Rotation mode: 'z', 'x', 'y' or 'free'."
			},
			["origin"] = Vec3Array("Rotation origin as [x, y, z] in model units."),
			["axis"] = Vec3Array("Free rotation axis as [x, y, z]. Required only when mode='free'."),
			["angleDeg"] = new
			{
				type = "number",
				description = "Base rotation angle in degrees. When copy=true, iteration N uses angleDeg * N."
			},
			["copy"] = new
			{
				type = "boolean",
				description = "false = rotate input handles in place. true = create rotated copies instead.",
				@default = false
			},
			["count"] = new
			{
				type = "integer",
				description = "Only used when copy=true. Number of rotated copy iterations to create.",
				@default = 1,
				minimum = 1
			}
		}), new[] { "handles", "mode", "origin", "angleDeg" });
	}

    /// <summary>
    /// These help texts list reply fields, but the handler returns the reply as text without
    /// checking them.
    /// </summary>
    public static readonly string HelpShort =
        "ixrevo_elements_rotate\n" +
        "Batch rotates elements by handles, or creates rotated copies, in the CURRENT chapter only. Requires transaction.\n" +
        "Input: pid?, handles[], mode, origin[x,y,z], angleDeg, axis[x,y,z] only for free mode, copy?, count?.\n" +
        "Output: counts + per-handle issues + copies/rotated handles.";

    public static readonly string HelpFull =
        "ixrevo_elements_rotate (full)\n" +
        "Purpose:\n" +
        "Rotate (in batch) elements identified by handles in the CURRENT chapter only, around a pivot point (origin),\n" +
        "or duplicate them as rotated copies.\n\n" +

        "Modes:\n" +
        "- z: around Z axis through origin\n" +
        "- x: around X axis through origin\n" +
        "- y: around Y axis through origin\n" +
        "- free: around arbitrary axis passing through origin and defined by axis vector\n\n" +

        "Input:\n" +
        "{\n" +
        "  pid?: int,\n" +
        "  handles: int[],\n" +
        "  mode: \"z\" | \"x\" | \"y\" | \"free\",\n" +
        "  origin: [x, y, z],\n" +
        "  axis?: [x, y, z],   // required only for mode=\"free\"\n" +
        "  angleDeg: number,\n" +
        "  copy?: bool,\n" +
        "  count?: int\n" +
        "}\n\n" +

        "Behavior:\n" +
        "- copy=false or omitted: rotates the original handles in place.\n" +
        "- copy=true: creates count rotated copy iterations.\n" +
        "- iteration N uses angleDeg * N.\n\n" +

        "Transactions:\n" +
        "- Must be wrapped in transaction_begin/transaction_end(commit=true)\n\n" +

        "Output (rotate shape):\n" +
        "{\n" +
        "  mode: string,\n" +
        "  origin: [x,y,z],\n" +
        "  axis?: [x,y,z],\n" +
        "  angleDeg: number,\n" +
        "  copy: false,\n" +
        "  count: 1,\n" +
        "  rotatedHandles: int[],\n" +
        "  counts: { requested, uniqueRequested, found, eligible, rotated, missing, notRotatable },\n" +
        "  missingHandles: int[],\n" +
        "  notRotatable: [{ handle:int, reason:string }]\n" +
        "}\n\n" +

        "Output (copy shape):\n" +
        "{\n" +
        "  mode: string,\n" +
        "  origin: [x,y,z],\n" +
        "  axis?: [x,y,z],\n" +
        "  angleDeg: number,\n" +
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
