/*
 * Exposes a mirror operation as a tool. GetToolSpec publishes the name, description and schema,
 * and HandleToolAsync checks the arguments, builds a request dictionary and forwards it through
 * ctx.Talsavan under IpcToolName. The checks run in a fixed order: handles, mode, origin, normal
 * (free mode only), then copy. The first failure returns an invalid-params error, and no call is
 * made. Whatever CallAsync returns is wrapped unchanged as one text content item. The help strings
 * describe the input and the reply fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ElvoLio.Tools;

namespace ElvoLio.Features.Transform;

internal static class ElementsMirrorTools
{
	/// <summary>
	/// This name is the one sent to CallAsync. McpToolName is the one published in the tool spec,
	/// so the two can differ without affecting each other.
	/// </summary>
	public const string IpcToolName = "elements_mirror";
	public const string McpToolName = "ixrevo_elements_mirror";
	public const string McpToolTitle = "Mirror or copy-mirror elements";

	public const string McpToolDesc =
		"[MUTATION·TX] Mirrors elements across a principal or arbitrary plane, or creates mirrored copies. " +
		"Requires open transaction. " +
		"mode=x|y|z mirrors across YZ/XZ/XY principal planes passing through origin. " +
		"mode=free mirrors across an arbitrary plane defined by origin + normal. " +
		"copy=true duplicates the input handles instead of transforming them in place.";

	public static ToolSpec GetToolSpec()
		=> ToolCommon.DestructiveTool(McpToolName, McpToolDesc, BuildSchema(), McpToolTitle);

	public static async Task<object> HandleToolAsync(
		JsonElement idEl,
		JsonElement? arguments,
		ToolCallContext ctx)
	{
		// The pid is read from the raw arguments before their shape is checked, so it is taken
		// even for calls that fail validation below.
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
			// TryGetInt32 rejects fractions such as 1.5 and numbers outside the int range such as
			// 3000000000. One bad item fails the whole call. Duplicate handles are kept and
			// forwarded as they are.
			if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var value))
				return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain only integers");

			handles.Add(value);
		}

		if (handles.Count == 0)
			return JSonHelper.MakeErrorInvalidParams(idEl, "handles must contain at least one id");

		if (!args.TryGetProperty("mode", out var modeEl) ||
		    modeEl.ValueKind != JsonValueKind.String)
			return JSonHelper.MakeErrorInvalidParams(idEl, "Missing mode");

		var mode = modeEl.GetString() ?? string.Empty;
		// The comparison is exact and case-sensitive: "X" or " x" is rejected here, unlike the
		// trimmed, lower-cased mode in the rotate tool.
		if (mode != "x" && mode != "y" && mode != "z" && mode != "free")
			return JSonHelper.MakeErrorInvalidParams(idEl, "mode must be x, y, z or free");

		// Origin is required for every mode, because even the principal planes are placed through
		// this point rather than through zero.
		if (!args.TryGetProperty("origin", out var originEl))
			return JSonHelper.MakeErrorInvalidParams(idEl, "Missing origin [x,y,z]");

		if (!JSonHelper.TryReadVec3Array(originEl, out var ox, out var oy, out var oz))
			return JSonHelper.MakeErrorInvalidParams(idEl, "origin must be [number, number, number]");

		double[]? normal = null;
		if (mode == "free")
		{
			if (!args.TryGetProperty("normal", out var normalEl))
				return JSonHelper.MakeErrorInvalidParams(idEl, "Missing normal [x,y,z] for mode=free");

			if (!JSonHelper.TryReadVec3Array(normalEl, out var nx, out var ny, out var nz))
				return JSonHelper.MakeErrorInvalidParams(idEl, "normal must be [number, number, number]");

			// The squared length is compared with 1e-24, so the normal's length must exceed 1e-12.
			// For example, [1e-13, 0, 0] gives 1e-26 and is rejected, while [0, 0, 2] gives 4 and
			// passes.
			if (nx * nx + ny * ny + nz * nz <= 1e-24)
				return JSonHelper.MakeErrorInvalidParams(idEl, "normal must be non-zero");

			// The normal is forwarded as given, not scaled to unit length. It is only read in free
			// mode, so a normal sent with x, y or z is ignored.
			normal = new[] { nx, ny, nz };
		}

		var copy = false;
		if (args.TryGetProperty("copy", out var copyEl))
		{
			// Only JSON true or false is accepted. The string "true" or the number 1 is rejected,
			// and omitting copy leaves it false.
			if (copyEl.ValueKind != JsonValueKind.True && copyEl.ValueKind != JsonValueKind.False)
				return JSonHelper.MakeErrorInvalidParams(idEl, "copy must be boolean");
			copy = copyEl.GetBoolean();
		}

		var req = new Dictionary<string, object?>
		{
			["handles"] = handles,
			["mode"] = mode,
			["origin"] = new[] { ox, oy, oz },
			["copy"] = copy
		};
		// The normal key is present only for free mode, so the receiver sees four keys for x, y
		// and z and five for free.
		if (normal != null) req["normal"] = normal;

		// ConfigureAwait(false) lets the rest of the method run without returning to the captured
		// context. The result is placed verbatim into the text field below.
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
	/// Only handles, mode and origin are listed as required. The schema cannot express "normal only
	/// when free", so that rule is enforced by HandleToolAsync alone.
	/// </summary>
	private static JsonSchema BuildSchema()
	{
		// Builds a schema fragment for an array of exactly three numbers, shared by origin and
		// normal.
		static object Vec3Array(string desc)
			=> new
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
				["mode"] = new
				{
					type = "string",
					description = "Mirror plane selector. x = YZ plane (flip X), y = XZ plane (flip Y), z = XY plane (flip Z), free = arbitrary plane using origin + normal.",
					@enum = new[] { "x", "y", "z", "free" }
				},
				["origin"] = Vec3Array("Point on the mirror plane as [x, y, z] in model units."),
				["normal"] = Vec3Array("Required only when mode=free. Plane normal vector as [x, y, z]. Must be non-zero."),
				["copy"] = new
				{
					type = "boolean",
					description = "false = mirror input handles in place. true = create mirrored copies instead. Only one mirrored copy iteration is produced.",
					@default = false
				}
			}),
			["handles", "mode", "origin"]);
	}

    /// <summary>
    /// These help texts list reply fields, but HandleToolAsync passes the reply through as text
    /// without checking that shape.
    /// </summary>
    public static readonly string HelpShort =
        "ixrevo_elements_mirror\n" +
        "Batch mirrors elements by handles, or creates mirrored copies, in the CURRENT chapter only. Requires transaction.\n" +
        "Input: pid?, handles[], mode, origin[x,y,z], normal?[x,y,z], copy?. Output: counts + per-handle issues + mirrored/copy handles.";

    public static readonly string HelpFull =
        "ixrevo_elements_mirror (full)\n" +
        "Purpose:\n" +
        "Mirror elements identified by handles in the CURRENT chapter only, or duplicate them as mirrored copies. (MUTATION)\n\n" +

        "Input:\n" +
        "{\n" +
        "  pid?: int,\n" +
        "  handles: int[],\n" +
        "  mode: \"x\" | \"y\" | \"z\" | \"free\",\n" +
        "  origin: [x, y, z],\n" +
        "  normal?: [x, y, z],\n" +
        "  copy?: bool\n" +
        "}\n\n" +

        "Behavior:\n" +
        "- mode=x: mirror across YZ plane passing through origin (flip X).\n" +
        "- mode=y: mirror across XZ plane passing through origin (flip Y).\n" +
        "- mode=z: mirror across XY plane passing through origin (flip Z).\n" +
        "- mode=free: mirror across arbitrary plane defined by origin + normal.\n" +
        "- copy=false or omitted: transforms the original handles in place.\n" +
        "- copy=true: creates exactly one mirrored copy set.\n\n" +

        "Transactions:\n" +
        "- Must be wrapped in transaction_begin/transaction_end(commit=true)\n\n" +

        "Output (in-place shape):\n" +
        "{\n" +
        "  mode: string,\n" +
        "  origin: [x,y,z],\n" +
        "  normal?: [x,y,z],\n" +
        "  copy: false,\n" +
        "  mirroredHandles: int[],\n" +
        "  counts: { requested, uniqueRequested, found, eligible, mirrored, missing, notMirrorable },\n" +
        "  missingHandles: int[],\n" +
        "  notMirrorable: [{ handle:int, reason:string }]\n" +
        "}\n\n" +

        "Output (copy shape):\n" +
        "{\n" +
        "  mode: string,\n" +
        "  origin: [x,y,z],\n" +
        "  normal?: [x,y,z],\n" +
        "  copy: true,\n" +
        "  copies: [\n" +
        "    { iteration:1, newHandles:int[] }\n" +
        "  ],\n" +
        "  counts: { requested, uniqueRequested, found, eligible, copied, missing, notCopyable },\n" +
        "  missingHandles: int[],\n" +
        "  notCopyable: [{ handle:int, reason:string }]\n" +
        "}";
}
