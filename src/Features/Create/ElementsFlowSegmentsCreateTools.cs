/*
 * Validates the arguments of the flow-segment create tool and forwards a rebuilt, minimal payload
 * through ctx.Talsavan under IpcToolName. The reply text comes back to the client as a single text
 * content item. HandleToolAsync checks the input in a fixed order: the object shape, the
 * flowSegments array, options, then each segment. It returns an invalid-params error at the first
 * problem, so nothing is forwarded unless every segment passes. GetToolSpec and
 * BuildCreateFlowSegmentsSchema describe the same input contract to clients, and the help strings
 * repeat it in prose, so their defaults have to match the ones HandleToolAsync starts from.
 */
using System.Text.Json;
using ElvoLio.Tools;

namespace ElvoLio.Features.Create
{
    internal static class ElementsFlowSegmentsCreateTools
    {
        /// <summary>
        /// IpcToolName is the name sent with the forwarded call, while McpToolName and McpToolTitle
        /// are what GetToolSpec publishes to clients.
        /// </summary>
        public const string IpcToolName = "elements_flow_segments_create";
        public const string McpToolName = "ixrevo_elements_flow_segments_create";
        public const string McpToolTitle = "Create flow segments";

        /// <summary>
        /// Published as the tool description through GetToolSpec; the six-number geometry layout it
        /// states is the one HandleToolAsync enforces.
        /// </summary>
        public const string McpToolDesc =
            "[MUTATION·TX] Creates pipe, duct, conduit, or cable-tray segments as straight 3D lines. geometry: [x0,y0,z0, x1,y1,z1] in meters. Nodes auto-created at endpoints. PREREQ: read_skill for chapter + concepts/flow-segments.md. Never create fittings manually — they are auto-derived.";

        // ---------------------------------------------------------------------
        // HandleToolAsync
        // ---------------------------------------------------------------------
        public static async Task<object> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
        {
            // Missing or non-object arguments are rejected before any field is read, so the later
            // arguments.Value reads cannot throw on an empty nullable.
            if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

            int? pid = ToolCallContext.ExtractPid(arguments);

            // The return value is ignored on purpose: when the property is absent, segsEl stays
            // default with ValueKind Undefined, so the array check below catches both the missing
            // case and the wrong-type case.
            arguments.Value.TryGetProperty("flowSegments", out var segsEl);

            if (segsEl.ValueKind != JsonValueKind.Array)
                return JSonHelper.MakeErrorInvalidParams(idEl, "Missing flowSegments (array)");
            if (segsEl.GetArrayLength() == 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, "flowSegments must be non-empty array");

            // These defaults apply when options or either flag is absent; an options value that is
            // not an object is skipped without error, keeping both defaults.
            bool failFast = true;
            bool splitOnDraw = false;
            if (arguments.Value.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Object)
            {
                if (optsEl.TryGetProperty("failFast", out var ffEl))
                {
                    // Only literal true or false is accepted; a string "true" or the number 1
                    // returns an error here, because GetBoolean would throw on them.
                    if (ffEl.ValueKind != JsonValueKind.True && ffEl.ValueKind != JsonValueKind.False)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");
                    failFast = ffEl.GetBoolean();
                }
                if (optsEl.TryGetProperty("splitOnDraw", out var sdEl))
                {
                    if (sdEl.ValueKind != JsonValueKind.True && sdEl.ValueKind != JsonValueKind.False)
                        return JSonHelper.MakeErrorInvalidParams(idEl, "options.splitOnDraw must be boolean");
                    splitOnDraw = sdEl.GetBoolean();
                }
            }

            // Bygg minimal payload
            var flowSegments = new List<Dictionary<string, object?>>(segsEl.GetArrayLength());
            // i is used only to index error messages and is advanced at the end of each segment
            // that passes.
            int i = 0;
            foreach (var sEl in segsEl.EnumerateArray())
            {
                if (sEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"flowSegments[{i}] must be object");

                // The name is trimmed and may be empty; an empty or whitespace-only name passes
                // this check but is left out of the payload below.
                if (!JSonHelper.TryGetOptionalString(in sEl, "name", out var name, out var nameErr, trimWhitespace: true, allowEmpty: true, treatNullAsMissing: false))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"flowSegments[{i}].{nameErr}");

                // A null ifcGuid counts as missing, unlike name, where null is not treated as
                // missing.
                if (!JSonHelper.TryGetOptionalIfcGuid22(in sEl, "ifcGuid", out var ifcGuid, out var ifcErr, trimWhitespace: true, allowEmpty: true, treatNullAsMissing: true))
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"flowSegments[{i}].{ifcErr}");

                // Geometry
                if (!sEl.TryGetProperty("geometry", out var geomEl) || geomEl.ValueKind != JsonValueKind.Array)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing flowSegments[{i}].geometry (array [x0,y0,z0,x1,y1,z1])");

                // Exactly six entries are required, which also keeps gIdx inside geo's bounds in
                // the loop below.
                if (geomEl.GetArrayLength() != 6)
                    return JSonHelper.MakeErrorInvalidParams(
                        idEl,
                        $"flowSegments[{i}].geometry must contain exactly 6 numbers: [x0,y0,z0,x1,y1,z1]");

                var geo = new double[6];
                int gIdx = 0;
                foreach (var gEl in geomEl.EnumerateArray())
                {
                    // The ValueKind check comes first because TryGetDouble would throw on a string
                    // such as "1.5"; on success the value is written straight into geo[gIdx].
                    if (gEl.ValueKind != JsonValueKind.Number || !gEl.TryGetDouble(out geo[gIdx]))
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"flowSegments[{i}].geometry[{gIdx}] must be number");
                    gIdx++;
                }

                // Basic geometry validation: two points must not coincide
                double dx = geo[3] - geo[0];
                double dy = geo[4] - geo[1];
                double dz = geo[5] - geo[2];
                // Comparing the squared length avoids a square root; the threshold is a length of
                // 0.001, so (0,0,0)-(0.0005,0,0) gives 2.5e-7 and is rejected, while
                // (0,0,0)-(0.002,0,0) gives 4e-6 and passes.
                if (dx * dx + dy * dy + dz * dz < 1e-6)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"flowSegments[{i}]: geometry[0..2] and geometry[3..5] are too close (zero length)");

                object? props = null;
                if (sEl.TryGetProperty("properties", out var pEl))
                {
                    if (pEl.ValueKind != JsonValueKind.Object)
                        return JSonHelper.MakeErrorInvalidParams(idEl, $"flowSegments[{i}].properties must be object");
                    // properties is copied by deserializing its raw text into a new object, so the
                    // payload does not hold the caller's element; nothing inside it is checked
                    // beyond its being an object.
                    props = JsonSerializer.Deserialize<object>(pEl.GetRawText());
                }

                // The coordinates are repacked in the received order, start point first and end
                // point second.
                var segModel = new Dictionary<string, object?>
                {
                    ["geometry"] = new object[]
                    {
                        geo[0], geo[1], geo[2],
                        geo[3], geo[4], geo[5]
                    }
                };

                // Optional keys are added only when they carry a value, so a blank name or ifcGuid
                // is omitted rather than sent as an empty string.
                if (!string.IsNullOrWhiteSpace(name)) segModel["name"] = name;
                if (!string.IsNullOrWhiteSpace(ifcGuid)) segModel["ifcGuid"] = ifcGuid;
                if (props != null) segModel["properties"] = props;

                flowSegments.Add(segModel);
                i++;
            }

            // Both option flags are always sent, with their defaults when the caller gave none;
            // the database tool, by contrast, sends options only when failFast is false.
            var innerArgs = new Dictionary<string, object?>
            {
                ["flowSegments"] = flowSegments,
                ["options"] = new Dictionary<string, object?>
                {
                    ["failFast"] = failFast,
                    ["splitOnDraw"] = splitOnDraw,
                }
            };

            // The reply text is not parsed or checked here; it is wrapped as-is into the single
            // text content item.
            string text = await ctx.Talsavan.CallAsync(pid, IpcToolName, innerArgs, ctx.DefaultTimeoutMs).ConfigureAwait(false);
            return JSonHelper.MakeResult(idEl, new { content = new object[] { new { type = "text", text } } });
        }

        // ---------------------------------------------------------------------
        // Tool spec
        // ---------------------------------------------------------------------
        public static ToolSpec GetToolSpec()
        {
            return ToolCommon.CreateTool(
                name: McpToolName,
                description: McpToolDesc,
                inputSchema: BuildCreateFlowSegmentsSchema(),
                title: McpToolTitle
            );
        }

        /// <summary>
        /// The schema mirrors the handler's checks: a non-empty flowSegments, a six-number
        /// geometry, and geometry required per item. properties is left open as any object.
        /// </summary>
        private static JsonSchema BuildCreateFlowSegmentsSchema()
        {
            var props = new Dictionary<string, object?>();

            props["flowSegments"] = new
            {
                type = "array",
                description = "Flow segments to create.",
                minItems = 1,
                items = new
                {
                    type = "object",
                    properties = new Dictionary<string, object?>
                    {
                        ["name"] = Schema.Str("Optional flow segment name."),
                        ["ifcGuid"] = Schema.Str("Optional IFC GUID, if from IFC import."),

                        // Minimal, harmonisert geometri-kontrakt
                        ["geometry"] = new
                        {
                            type = "array",
                            description = "Line geometry as [x0,y0,z0,x1,y1,z1] in GLOBAL model coordinates (meters).",
                            minItems = 6,
                            maxItems = 6,
                            items = new { type = "number" }
                        },

                        ["properties"] = new
                        {
                            type = "object",
                            description = "Chapter-specific properties. See chapter skill."
                        }
                    },
                    required = new[] { "geometry" }
                }
            };

            // The defaults declared here only inform clients; the handler applies its own
            // defaults, which have the same values.
            props["options"] = new
            {
                type = "object",
                description = "Batch options.",
                properties = new Dictionary<string, object?>
                {
                    ["failFast"] = new
                    {
                        type = "boolean",
                        description = "If true, abort batch on first failure.",
                        @default = true
                    },
                    ["splitOnDraw"] = new
                    {
                        type = "boolean",
                        description = "Auto-split during draw (default false).",
                        @default = false
                    }
                }
            };

            // Only flowSegments is required at the top level; the props map goes through
            // ToolCommon.WithPid before the object schema is built.
            return Schema.Obj(ToolCommon.WithPid(props), new[] { "flowSegments" });
        }

        // ---------------------------------------------------------------------
        // Help texts
        // ---------------------------------------------------------------------
        public static readonly string HelpShort =
@"ixrevo_elements_flow_segments_create
Creates straight flow segments from two 3D points. Mutation tool.
Input: flowSegments[], options?.
Concept help: transactions
Output: { ok }.";

        /// <summary>
        /// The defaults listed here (failFast true, splitOnDraw false) match the values
        /// HandleToolAsync starts with, and both have to change together.
        /// </summary>
        public static readonly string HelpFull =
@"ixrevo_elements_flow_segments_create (full)
Creates straight flow segments from two 3D points in global model coordinates. Mutation tool. Requires transaction.

Input:
- flowSegments: required non-empty array of flow segment definitions.
  - name: optional flow segment name.
  - ifcGuid: optional IFC GUID.
  - geometry: required flat numeric array [x0,y0,z0,x1,y1,z1] in global model coordinates (meters).
  - properties: optional chapter/category-specific properties. See ""chapters/<active-chapter>.md"".
- options.failFast: optional bool. Default: true.
- options.splitOnDraw: optional bool. Default: false.
- pid: optional process id.

Output:
- ok: true if the create request was accepted.

Notes:
- geometry must contain exactly two 3D points.
- Zero-length segments are rejected.
- Endpoints may create or reuse nodes depending on chapter behavior.
- splitOnDraw enables automatic segmentation during draw when supported by model rules.
- Exact allowed properties and flow semantics depend on the active chapter.
- For transaction lifecycle, see ""transactions"".

Errors:
- invalid_args
- no_active_project.";
    }
}
