/*
 * Validates a batch request to create catalog objects, rebuilds each item as a normalized
 * dictionary, and forwards the whole batch as one call named by IpcToolName through ctx.Talsavan.
 * HandleToolAsync walks the objects array in order and rejects the entire request at the first bad
 * item. It uses TryGetVec3Array for the insertion point and ValidateOrientation for the
 * mode-specific orientation rules, then copies the orientation with JsonElementToObject.
 * BuildCreateObjectsSchema describes the same input shape to clients through GetToolSpec, and the
 * two help strings give a text version of those rules. No mutable state is shared; everything else
 * is constants and readonly strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElvoLio.Tools;

namespace ElvoLio.Features.Create;

internal static class ElementsObjectsCreateTools
{
    // ============================================================
    // Identifiers
    // ============================================================

    public const string IpcToolName = "elements_objects_create";
    /// <summary>
    /// The tool is advertised to clients under this name by GetToolSpec, while IpcToolName names
    /// the outbound call; the two differ and are used in different places.
    /// </summary>
    public const string McpToolName = "ixrevo_elements_objects_create";
    public const string McpToolTitle = "Create objects";
    /// <summary>
    /// Description passed into the tool spec; its mode names should stay in step with the schema
    /// and with ValidateOrientation.
    /// </summary>
    public const string McpToolDesc = "[MUTATION·TX] Inserts catalog objects: fixtures, valves, meters, equipment. PREREQ: (1) read chapter skill, (2) chapters_get(mode=typeObjectCatalog) for typeObjectId + connectors, (3) read_skill('concepts/objects-placement.md') for orientation modes (align/twoAxis/ypr).";

    // ============================================================
    // Handler
    // ============================================================

    public static async Task<object?> HandleToolAsync(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx)
    {
        // Rejects absent or non-object arguments, so reading arguments.Value below cannot fail on
        // a missing value.
        if (!arguments.HasValue || arguments.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");

        // pid is read early but only used once the whole batch is valid; a null pid is passed to
        // CallAsync as is and left out of the payload.
        int? pid = ToolCallContext.ExtractPid(arguments);

        var args = arguments.Value;

        // An empty array passes this check and is rejected separately below with its own message.
        if (!args.TryGetProperty("objects", out var objectsEl) || objectsEl.ValueKind != JsonValueKind.Array)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing objects (array)");

        if (objectsEl.GetArrayLength() == 0)
            return JSonHelper.MakeErrorInvalidParams(idEl, "objects must be non-empty array");

        // failFast stays true when options or options.failFast is absent, and a non-object options
        // value is ignored rather than rejected.
        bool failFast = true;
        if (args.TryGetProperty("options", out var optionsEl) && optionsEl.ValueKind == JsonValueKind.Object)
        {
            if (optionsEl.TryGetProperty("failFast", out var ff))
            {
                // Only the JSON literals true and false are accepted; the string "true" or the
                // number 1 is an error, not a coercion.
                if (ff.ValueKind != JsonValueKind.True && ff.ValueKind != JsonValueKind.False)
                    return JSonHelper.MakeErrorInvalidParams(idEl, "options.failFast must be boolean");
                failFast = ff.GetBoolean();
            }
        }

        // Capacity matches the input count because each accepted element adds exactly one entry;
        // any error returns early and the partly built list is dropped.
        var objects = new List<Dictionary<string, object?>>(objectsEl.GetArrayLength());

        // idx gives the element position used in error paths such as objects[2].geometry.insert;
        // it is incremented only after the element is added.
        int idx = 0;
        // Every element is fully validated before any call is made, so one bad element rejects the
        // whole batch and failFast only matters on the receiving side.
        foreach (var el in objectsEl.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"objects[{idx}] must be object");

            // Optional common fields
            if (!JSonHelper.TryGetOptionalString(el, "name", out string name, out var err1, allowEmpty:true, trim:true))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"objects[{idx}].{err1}");

            // Both strings are read with allowEmpty and trim, so an empty value is accepted here
            // and then dropped when the dictionary is built.
            if (!JSonHelper.TryGetOptionalString(el, "ifcGuid", out string ifcGuid, out var err2, allowEmpty:true, trim:true))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"objects[{idx}].{err2}");

            // Optional properties
            object? propsObj = null;
            // properties is optional, but when present it must be a JSON object; null or an array
            // is rejected.
            if (el.TryGetProperty("properties", out var propsEl))
            {
                if (propsEl.ValueKind != JsonValueKind.Object)
                    return JSonHelper.MakeErrorInvalidParams(idEl, $"objects[{idx}].properties must be object");
                // Deserializing to object with System.Text.Json gives a boxed JsonElement, so
                // properties are forwarded with their original structure rather than converted
                // like orientation.
                propsObj = JsonSerializer.Deserialize<object>(propsEl.GetRawText());
            }

            // Required geometry
            if (!el.TryGetProperty("geometry", out var geomEl) || geomEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing objects[{idx}].geometry (object)");

            // The integer check rejects fractions such as 2.5 and values outside the long range,
            // and the positivity check rejects 0 and negatives.
            if (!geomEl.TryGetProperty("typeObjectId", out var typeIdEl) || typeIdEl.ValueKind != JsonValueKind.Number ||
                !typeIdEl.TryGetInt64(out long typeObjectId) || typeObjectId <= 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid objects[{idx}].geometry.typeObjectId (>0 integer)");

            // connectorIndex must fit in an int and be zero or more; whether that connector exists
            // on the chosen catalog type is not checked here.
            if (!geomEl.TryGetProperty("connectorIndex", out var connIdxEl) || connIdxEl.ValueKind != JsonValueKind.Number ||
                !connIdxEl.TryGetInt32(out int connectorIndex) || connectorIndex < 0)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing/invalid objects[{idx}].geometry.connectorIndex (>=0 integer)");

            // Presence is checked separately so a missing insert gets its own message; shape
            // errors come from the err text of TryGetVec3Array.
            if (!geomEl.TryGetProperty("insert", out var insertEl))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing objects[{idx}].geometry.insert (array [x,y,z])");
            if (!TryGetVec3Array(insertEl, out var insert, out var verr))
                return JSonHelper.MakeErrorInvalidParams(idEl, $"objects[{idx}].geometry.insert: {verr}");

            // orientation must be an object here; ValidateOrientation then applies the mode rules
            // and returns null when they pass.
            if (!geomEl.TryGetProperty("orientation", out var oriEl) || oriEl.ValueKind != JsonValueKind.Object)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"Missing objects[{idx}].geometry.orientation (object)");

            // A non-null result is a message fragment that gets the element path as a prefix, e.g.
            // objects[0].geometry.orientation: twoAxis axes must be different.
            var oriErr = ValidateOrientation(oriEl);
            if (oriErr is not null)
                return JSonHelper.MakeErrorInvalidParams(idEl, $"objects[{idx}].geometry.orientation: {oriErr}");

            // Build normalized object dictionary for IPC
            var normalized = new Dictionary<string, object?>();

            // Blank or whitespace-only names and GUIDs are left out of the payload instead of
            // being sent as empty strings.
            if (!string.IsNullOrWhiteSpace(name)) normalized["name"] = name;
            if (!string.IsNullOrWhiteSpace(ifcGuid)) normalized["ifcGuid"] = ifcGuid;
            if (propsObj is not null) normalized["properties"] = propsObj;

            // Geometry is rebuilt from the parsed values, so extra keys inside geometry are not
            // forwarded, while orientation keeps all of its keys, including flip, which
            // ValidateOrientation does not check.
            normalized["geometry"] = new Dictionary<string, object?>
            {
                ["typeObjectId"] = typeObjectId,
                ["connectorIndex"] = connectorIndex,
                ["insert"] = new object?[] { insert.Item1, insert.Item2, insert.Item3 },
                ["orientation"] = JsonElementToObject(oriEl) ?? new Dictionary<string, object?>()  // keep orientation as-is (validated already)
            };

            objects.Add(normalized);
            idx++;
        }

        // Payload carries objects in input order plus options.failFast, which is written even when
        // the caller gave no options.
        var ipcPayload = new Dictionary<string, object?>
        {
            ["objects"] = objects,
            ["options"] = new Dictionary<string, object?>
            {
                ["failFast"] = failFast
            }
        };

        // pid appears in the payload only when one was supplied; it is also passed to CallAsync
        // directly.
        if (pid.HasValue) ipcPayload["pid"] = pid.Value;

        // Uses the context's default timeout, and ConfigureAwait(false) avoids resuming on a
        // captured context; the awaited reply is not inspected here.
        var res = await ctx.Talsavan.CallAsync(pid, IpcToolName, ipcPayload, ctx.DefaultTimeoutMs).ConfigureAwait(false);

        // The reply is placed unchanged as the text of a single content entry, so whatever it
        // contains reaches the client; this method does not turn it into an error.
        return JSonHelper.MakeResult(
            idEl,
            new
            {
                content = new object[]
                {
                    new { type = "text", text = res }
                }
            });
    }

    /// <summary>
    /// Builds the advertised tool definition from the public name, description, generated schema
    /// and title.
    /// </summary>
    public static ToolSpec GetToolSpec() => ToolCommon.CreateTool(McpToolName, McpToolDesc, BuildCreateObjectsSchema(), McpToolTitle);

    private static JsonSchema BuildCreateObjectsSchema()
    {
        // Local helper that mirrors TryGetVec3Array: exactly three numbers, expressed as minItems
        // and maxItems both equal to 3.
        static object Vec3Array(string desc) => new
        {
            type = "array",
            description = desc,
            minItems = 3,
            maxItems = 3,
            items = new { type = "number" }
        };

        // flip is described to clients, but ValidateOrientation does not check it; its values are
        // forwarded as given in the orientation copy.
        static object FlipSchema() => new
        {
            type = "object",
            description = "Optional axis flips in LOCAL frame (applied after building orientation).",
            properties = new Dictionary<string, object?>
            {
                ["x"] = new { type = "boolean", description = "Flip LOCAL X (front/flow). Implemented by flipping Y to keep right-handed frame." },
                ["y"] = new { type = "boolean", description = "Flip LOCAL Y." },
                ["z"] = new { type = "boolean", description = "Flip LOCAL Z." }
            }
        };

        // Fields of all three modes are listed together and only mode is required, so per-mode
        // rules such as align.direction are enforced by ValidateOrientation, not by this schema.
        // Index initializers assign through the dictionary setter, so the second rollDeg entry
        // replaces the first and the published description is the ypr one.
        var orientationSchema = new
        {
            type = "object",
            description = "High-level orientation. IxreVo computes an orthonormal right-handed frame and derives vZ/vY for placement.",
            properties = new Dictionary<string, object?>
            {
                ["mode"] = new { type = "string", description = "Orientation mode: 'align' | 'twoAxis' | 'ypr'." },

                // align
                ["alignAxis"] = new { type = "string", description = "LOCAL axis to align with 'direction': 'X'|'Y'|'Z'. Default 'X'." },
                ["direction"] = Vec3Array("GLOBAL direction vector to align with the chosen local axis (non-zero)."),

                // optional up for align (and general)
                ["up"] = Vec3Array("Optional GLOBAL up vector (non-zero). Default {0,0,1}."),

                // align roll (optional)
                ["rollDeg"] = new { type = "number", description = "Optional roll (degrees). Accepted by schema; may be applied later by IxreVo." },

                // twoAxis
                ["primary"] = new
                {
                    type = "object",
                    properties = new Dictionary<string, object?>
                    {
                        ["axis"] = new { type = "string", description = "LOCAL axis: 'X'|'Y'|'Z'." },
                        ["dir"] = Vec3Array("GLOBAL direction for that axis (non-zero).")
                    },
                    required = new[] { "axis", "dir" }
                },
                ["secondary"] = new
                {
                    type = "object",
                    properties = new Dictionary<string, object?>
                    {
                        ["axis"] = new { type = "string", description = "LOCAL axis: 'X'|'Y'|'Z' (different from primary.axis)." },
                        ["dir"] = Vec3Array("GLOBAL direction for that axis (non-zero).")
                    },
                    required = new[] { "axis", "dir" }
                },

                // ypr
                ["yawDeg"] = new { type = "number", description = "Yaw in degrees (about GLOBAL up)." },
                ["pitchDeg"] = new { type = "number", description = "Pitch in degrees." },
                ["rollDeg"] = new { type = "number", description = "Roll in degrees." },

                // common flip
                ["flip"] = FlipSchema()
            },
            required = new[] { "mode" }
        };

        // Only geometry is required at item level, and inside it the four placement keys; this
        // matches the per-element checks in HandleToolAsync.
        var objectItem = new
        {
            type = "object",
            properties = new Dictionary<string, object?>
            {
                ["name"] = Schema.Str("Optional instance name."),
                ["ifcGuid"] = Schema.Str("Optional IFC GUID, if from IFC import."),

                ["geometry"] = new
                {
                    type = "object",
                    description = "Geometry + placement. All geometry-related fields are inside this object.",
                    properties = new Dictionary<string, object?>
                    {
                        // Wire key expected by runtime
                        ["typeObjectId"] = new { type = "integer", description = "Catalog object type id (>0)." },
                        ["connectorIndex"] = new { type = "integer", description = "Pivot connector index (>=0)." },
                        ["insert"] = Vec3Array("Insertion point in GLOBAL model coordinates (m)."),

                        // Orientation is expected inside geometry
                        ["orientation"] = orientationSchema
                    },
                    required = new[] { "typeObjectId", "connectorIndex", "insert", "orientation" }
                },

                ["properties"] = new { type = "object", description = "Chapter-specific properties. See chapter skill." }
            },
            required = new[] { "geometry" }
        };

        // A dictionary is used so keys can be added by name; minItems 1 on objects matches the
        // handler's empty-array check.
        var schemaTree = new Dictionary<string, object?>();
        schemaTree["objects"] = new
        {
            type = "array",
            description = "Object instances to insert.",
            minItems = 1,
            items = objectItem
        };

        // failFast is described as defaulting to true, which matches the initial value in
        // HandleToolAsync.
        schemaTree["options"] = new
        {
            type = "object",
            description = "Batch options.",
            properties = new Dictionary<string, object?>
            {
                ["failFast"] = new { type = "boolean", description = "Stop on first error (default true)." }
            }
        };

        // The tree passes through ToolCommon.WithPid before Schema.Obj wraps it, with objects as
        // the only required top-level key.
        return Schema.Obj(
            ToolCommon.WithPid(schemaTree, null),
            required: new[] { "objects" });

    }

    /// <summary>
    /// Exact, case-sensitive match on uppercase X, Y or Z; lowercase "x" and null both give false.
    /// </summary>
    internal static bool IsAxisOrdinal(string? s) => s is "X" or "Y" or "Z";

    /// <summary>
    /// On success v holds the three values as doubles, e.g. [1, 2.5, -3] becomes (1.0, 2.5, -3.0),
    /// and err is empty; on failure v is default and err holds a short message.
    /// </summary>
    private static bool TryGetVec3Array(JsonElement el, out (double x, double y, double z) v, out string err)
    {
        v = default;
        if (el.ValueKind != JsonValueKind.Array) { err = "must be array [x,y,z]"; return false; }
        // The length is checked before enumerating, so each of the three MoveNext calls below
        // finds an element.
        if (el.GetArrayLength() != 3) { err = "must contain exactly 3 numbers"; return false; }

        var it = el.EnumerateArray();
        it.MoveNext(); var a = it.Current;
        it.MoveNext(); var b = it.Current;
        it.MoveNext(); var c = it.Current;

        // All three kinds are checked before any GetDouble call, so a string such as "1" is
        // reported as an error instead of throwing.
        if (a.ValueKind != JsonValueKind.Number || b.ValueKind != JsonValueKind.Number || c.ValueKind != JsonValueKind.Number)
        {
            err = "must contain only numbers"; return false;
        }

        v = (a.GetDouble(), b.GetDouble(), c.GetDouble());
        err = string.Empty;
        return true;
    }

    private static string? ValidateOrientation(JsonElement ori)
    {
        // Shape-only check used by IsNonZeroVec3; it repeats the rules of TryGetVec3Array without
        // producing a value.
        static bool IsVec3(JsonElement el)
        {
            if (el.ValueKind != JsonValueKind.Array || el.GetArrayLength() != 3) return false;
            var it = el.EnumerateArray();
            it.MoveNext(); var ax = it.Current;
            it.MoveNext(); var ay = it.Current;
            it.MoveNext(); var az = it.Current;
            return ax.ValueKind == JsonValueKind.Number && ay.ValueKind == JsonValueKind.Number && az.ValueKind == JsonValueKind.Number;
        }

        // Compares squared length with eps squared, 1e-20, which avoids a square root: [0,0,1e-9]
        // gives 1e-18 and passes, while [0,0,1e-11] gives 1e-22 and counts as zero.
        static bool IsNonZeroVec3(JsonElement el)
        {
            if (!IsVec3(el)) return false;
            var it = el.EnumerateArray();
            it.MoveNext(); double x = it.Current.GetDouble();
            it.MoveNext(); double y = it.Current.GetDouble();
            it.MoveNext(); double z = it.Current.GetDouble();
            const double eps = 1e-10;
            return (x * x + y * y + z * z) > (eps * eps);
        }

        if (ori.ValueKind != JsonValueKind.Object) 
            return "must be object";

        // A missing or non-string mode such as 1 gives "missing mode", while an empty or blank
        // string gives "invalid mode" below.
        if (!ori.TryGetProperty("mode", out var modeEl) || modeEl.ValueKind != JsonValueKind.String)
            return "missing mode";

        var mode = modeEl.GetString() ?? "";
        if (string.IsNullOrWhiteSpace(mode)) 
            return "invalid mode";

        // Mode names are compared exactly, so "Align" or "ALIGN" falls through to the final error.
        if (mode == "align")
        {
            // direction is the only required align field; alignAxis, up and rollDeg are checked
            // only when present.
            if (!ori.TryGetProperty("direction", out var dirEl) || !IsNonZeroVec3(dirEl))
                return "align.direction must be non-zero vec3";

            if (ori.TryGetProperty("alignAxis", out var a))
            {
                if (a.ValueKind != JsonValueKind.String) 
                    return "align.alignAxis must be string";
                
                var s = a.GetString();
                if (!IsAxisOrdinal(s)) 
                    return "align.alignAxis must be X|Y|Z";
            }

            if (ori.TryGetProperty("up", out var up) && !IsNonZeroVec3(up))
                return "align.up must be non-zero vec3";

            if (ori.TryGetProperty("rollDeg", out var r) && r.ValueKind != JsonValueKind.Number)
                return "align.rollDeg must be number";

            return null;
        }

        // twoAxis checks run in a fixed order (both objects, both axes, distinct axes, then both
        // dirs), and only the first failure is returned.
        if (mode == "twoAxis")
        {
            if (!ori.TryGetProperty("primary", out var p) || p.ValueKind != JsonValueKind.Object) return "twoAxis.primary required";
            if (!ori.TryGetProperty("secondary", out var s) || s.ValueKind != JsonValueKind.Object) return "twoAxis.secondary required";

            if (!p.TryGetProperty("axis", out var pa) || pa.ValueKind != JsonValueKind.String || !IsAxisOrdinal(pa.GetString()))
                return "twoAxis.primary.axis must be X|Y|Z";

            if (!s.TryGetProperty("axis", out var sa) || sa.ValueKind != JsonValueKind.String || !IsAxisOrdinal(sa.GetString()))
                return "twoAxis.secondary.axis must be X|Y|Z";

            // Both axes have already passed IsAxisOrdinal, so this compares two of X, Y or Z;
            // primary X with secondary X is rejected.
            if (pa.GetString() == sa.GetString())
                return "twoAxis axes must be different";

            if (!p.TryGetProperty("dir", out var pd) || !IsNonZeroVec3(pd))
                return "twoAxis.primary.dir must be non-zero vec3";

            if (!s.TryGetProperty("dir", out var sd) || !IsNonZeroVec3(sd))
                return "twoAxis.secondary.dir must be non-zero vec3";

            return null;
        }

        if (mode == "ypr")
        {
            // basic presence checks are optional; allow to omit, but if present must be numbers
            if (ori.TryGetProperty("yawDeg", out var y) && y.ValueKind != JsonValueKind.Number) return "ypr.yawDeg must be number";
            if (ori.TryGetProperty("pitchDeg", out var p) && p.ValueKind != JsonValueKind.Number) return "ypr.pitchDeg must be number";
            if (ori.TryGetProperty("rollDeg", out var r) && r.ValueKind != JsonValueKind.Number) return "ypr.rollDeg must be number";
            return null;
        }

        // Reached for any non-blank mode string that is not one of the three exact names.
        return "mode must be 'align'|'twoAxis'|'ypr'";
    }

    /// <summary>
    /// Recursively converts a JSON value into dictionaries, lists and primitives; for a repeated
    /// property name the later value wins because assignment goes through the indexer.
    /// </summary>
    private static object? JsonElementToObject(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var dict = new Dictionary<string, object?>();
                foreach (var prop in el.EnumerateObject())
                    dict[prop.Name] = JsonElementToObject(prop.Value);
                return dict;
            }
            case JsonValueKind.Array:
            {
                var list = new List<object?>();
                foreach (var item in el.EnumerateArray())
                    list.Add(JsonElementToObject(item));
                return list;
            }
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // Numbers that fit a long stay integral, so 3 becomes 3L, while 2.5 or 1e300
                // becomes a double.
                if (el.TryGetInt64(out long l)) return l;
                return el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            // JSON null and Undefined both map to null.
            default:
                return null;
        }
    }

    /// <summary>
    /// Raw string literal whose closing quotes sit at column zero, so no indentation is stripped
    /// from its lines.
    /// </summary>
    public static readonly string HelpShort =
"""
ixrevo_elements_objects_create
Creates BIM object instances in the current chapter. Mutation tool.
Input: objects[], options?.
Requires catalog typeObjectId and transaction.
See concepts: object placement, local axis conventions, transactions.
Output: { ok }.
""";

    /// <summary>
    /// Longer help text whose input rules mirror the checks in HandleToolAsync and
    /// ValidateOrientation; it needs to change whenever those checks change.
    /// </summary>
    public static readonly string HelpFull =
"""
ixrevo_elements_objects_create (full)
Creates BIM object instances in the current chapter. Mutation tool. Requires transaction.

Prerequisites:
- Resolve geometry.typeObjectId from the chapter object catalog (for example via chapters_get with the object catalog mode supported by the active chapter).
- Use the placement conventions documented for object orientation and local axes.

Input:
- objects: required non-empty array of object definitions.
  - name: optional instance name.
  - ifcGuid: optional IFC GUID.
  - properties: optional chapter/category-specific properties. See "chapters/<active-chapter>.md".
  - geometry: required object.
    - typeObjectId: required integer > 0. Catalog object type identifier.
    - connectorIndex: required integer >= 0. Pivot connector placed at insert.
    - insert: required numeric array [x,y,z] in global model coordinates (meters).
    - orientation: required object.
      - mode: required. One of "align", "twoAxis", "ypr".

      - mode="align":
        - alignAxis: optional. "X", "Y", or "Z". Default: "X".
        - direction: required non-zero vec3.
        - up: optional non-zero vec3. Default is implementation-defined.
        - rollDeg: optional number.

      - mode="twoAxis":
        - primary: required object { axis, dir }.
        - secondary: required object { axis, dir }.
        - primary.axis and secondary.axis must be different.
        - primary.dir and secondary.dir must be non-zero vec3.

      - mode="ypr":
        - yawDeg: optional number.
        - pitchDeg: optional number.
        - rollDeg: optional number.

      - flip: optional object with local-axis flips:
        - x?: bool
        - y?: bool
        - z?: bool

- options.failFast: optional bool. Default: true.
- pid: optional process id.

Output:
- ok: true if the create request was accepted.

Notes:
- Valid in the current active chapter only.
- IxreVo computes the final orthonormal right-handed local frame internally from orientation.
- connectorIndex selects which object connector is placed at insert.
- Exact allowed typeObjectId values and chapter-specific properties depend on the active chapter and its object catalog.
- For placement semantics, see object placement and local axis convention help.
- For transaction lifecycle, see "transactions".

Errors:
- invalid_args
- no_active_project.
""";
}
