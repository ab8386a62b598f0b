/*
 * Exposes a read-only tool that fetches project context from a target process over IPC and returns
 * the reply as text. HandleToolAsync takes the pid out of the arguments and resolves it. It then
 * validates the remaining arguments into a dictionary with TryBuildIpcArguments and
 * TryParseStringArray and sends them as "context_get". If the reply carries a "result" object, the
 * chapter entries get semantic fields from a fixed typeId table, globalConcepts is added and the
 * resolved pid is written in. GetToolSpec publishes the input schema that advertises the same
 * values the validators accept.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElvoLio.Tools;

namespace ElvoLio.Features.Context;

/// <summary>
/// Context capability:
/// - Mantiene el MCP de contexto completo bajo una tool canónica.
/// </summary>
internal static class ContextGetTools
{
    /// <summary>
    /// IpcToolName is the name sent over IPC. McpToolName and McpToolTitle are what the spec built
    /// in GetToolSpec exposes to clients.
    /// </summary>
    public const string IpcToolName = "context_get";
    public const string McpToolName = "ixrevo_context_get";
    public const string McpToolTitle = "Get current IxreVo context";

    public const string McpToolDesc =
        "[READ] Returns compact IxreVo bootstrap context. Supports chaptersScope, activeChapterSections, buildingSections and includeSelection. Use it as the first call, then read only the skill sections needed for the task.";

    /// <summary>
    /// Validation uses ordinal matching, so case matters: "All" or "Active" is rejected as
    /// invalid_params. These sets repeat the enum arrays in GetToolSpec, and both must change
    /// together.
    /// </summary>
    private static readonly HashSet<string> AllowedChapterScopes = new(StringComparer.Ordinal)
    {
        "none", "active", "visible", "all",
    };

    private static readonly HashSet<string> AllowedActiveChapterSections = new(StringComparer.Ordinal)
    {
        "base", "state", "counts", "statistics", "properties", "results",
    };

    private static readonly HashSet<string> AllowedBuildingSections = new(StringComparer.Ordinal)
    {
        "summary", "levels", "climate", "location", "geo", "floorsTable",
    };

    /// <summary>
    /// The expedient sections can only be requested explicitly. Nothing is forwarded unless the
    /// caller sends the key.
    /// </summary>
    private static readonly HashSet<string> AllowedExpedientSections = new(StringComparer.Ordinal)
    {
        "identification", "client", "technician",
    };

    /// <summary>
    /// Concept skill paths shared by several entries of ChapterMetaByTypeId. Their elements are
    /// copied into new JsonArray nodes per chapter, so the response never holds these arrays
    /// themselves.
    /// </summary>
    private static readonly string[] NetworkConcepts =
    [
        "concepts/flow-segments.md",
        "concepts/node-model.md",
        "concepts/objects-placement.md",
    ];

    private static readonly string[] ElectricalConcepts =
    [
        "concepts/flow-segments.md",
        "concepts/node-model.md",
        "concepts/electrical-model.md",
        "concepts/objects-placement.md",
        "concepts/space-sync.md",
    ];

    private static readonly string[] BuildingAnalysisConcepts = ["concepts/building-analysis-model.md"];
    private static readonly string[] SpaceSyncConcepts = ["concepts/space-sync.md"];
    private static readonly string[] BuildingAndSpaceSyncConcepts =
    [
        "concepts/building-analysis-model.md",
        "concepts/space-sync.md",
    ];
    /// <summary>
    /// Written into every response whose reply has a "result" object, whatever chapter is active.
    /// </summary>
    private static readonly string[] GlobalConcepts =
    [
        "concepts/viewport-state.md",
    ];
    private static readonly string[] NetworkAndSpaceSyncConcepts =
    [
        "concepts/flow-segments.md",
        "concepts/node-model.md",
        "concepts/objects-placement.md",
        "concepts/space-sync.md",
    ];

    /// <summary>
    /// Maps the typeId reported by IPC to the chapter code, skill file, network flag and required
    /// concept skills. For example, typeId 5 gives code "BT", isNetwork true and five required
    /// concepts. An id not listed here, such as 2, gets empty defaults in EnrichChapterBase instead
    /// of an error.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, ChapterSemanticMeta> ChapterMetaByTypeId =
        new Dictionary<int, ChapterSemanticMeta>
        {
            [1] = new("HE1", "chapters/he1-edificio.md", false, BuildingAnalysisConcepts),
            [4] = new("PAT", "chapters/pat-puesta-a-tierra.md", true, NetworkConcepts),
            [5] = new("BT", "chapters/bt-electricidad.md", true, ElectricalConcepts),
            [6] = new("HE3", "chapters/he3-iluminacion.md", true, SpaceSyncConcepts),
            [7] = new("ICT", "chapters/ict-telecomunicaciones.md", true, NetworkConcepts),
            [8] = new("HS3", "chapters/hs3-calidad-aire-interior.md", true, NetworkAndSpaceSyncConcepts),
            [9] = new("HS4", "chapters/hs4-fontaneria.md", true, NetworkConcepts),
            [10] = new("HS5", "chapters/hs5-evacuacion-aguas.md", true, NetworkConcepts),
            [11] = new("IG", "chapters/ig-gas.md", true, NetworkConcepts),
            [12] = new("AC", "chapters/ac-aire-comprimido.md", true, NetworkConcepts),
            [13] = new("GIT", "chapters/git-otros-proyectos.md", true, NetworkConcepts),
            [14] = new("GLP", "chapters/glp-gases-licuados.md", true, []),
            [15] = new("SC", "chapters/sc-salas-calderas.md", true, NetworkAndSpaceSyncConcepts),
            [16] = new("EXA", "chapters/exa-extincion-agua.md", true, NetworkAndSpaceSyncConcepts),
            [20] = new("SPVE", "chapters/spve-sobrepresion.md", true, SpaceSyncConcepts),
            [21] = new("SU8", "chapters/su8-proteccion-rayo.md", true, []),
            [22] = new("SI", "chapters/si-seguridad-incendio.md", true, SpaceSyncConcepts),
            [23] = new("DI", "chapters/di-deteccion-incendios.md", true, SpaceSyncConcepts),
            [24] = new("CDT", "chapters/cdt-carga-demanda-termica.md", false, BuildingAndSpaceSyncConcepts),
            [25] = new("ICA", "chapters/ica-climatizacion-agua.md", true, NetworkConcepts),
            [26] = new("DAC", "chapters/dac-distribucion-aire.md", true, NetworkAndSpaceSyncConcepts),
            [27] = new("HE4", "chapters/he4-solar-termica.md", true, NetworkConcepts),
            [28] = new("HE5", "chapters/he5-solar-fotovoltaica.md", true, NetworkConcepts),
        };

    public static readonly string HelpShort = """
        ixrevo_context_get
        Gets compact project context in a single call.
        Input: chaptersScope?, activeChapterSections?, buildingSections?, expedientSections?, includeSelection?, pid?.
        Output: { app, project, globalConcepts, activeChapter, chapters?, building?, expedient?, selection?, pid }.
        """;

    /// <summary>
    /// The defaults described below belong to the IPC side. Arguments the caller omits are simply
    /// not forwarded by TryBuildIpcArguments.
    /// </summary>
    public static readonly string HelpFull = """
        ixrevo_context_get (full)
        Returns the current IxreVo context for the target process. Read-only.

        Input:
        - chaptersScope: optional enum none|active|visible|all. Default all.
        - activeChapterSections: optional array of base|state|counts|statistics|properties|results. base is implicit. Default base+state in IPC.
        - buildingSections: optional array of summary|levels|climate|location|geo|floorsTable. If omitted or empty, building is not included. summary is implicit when a non-empty buildingSections array is provided.
        - expedientSections: optional array of identification|client|technician. Omitted by default because expediente data may include personal data and can be token-heavy.
        - includeSelection: optional bool, default false.
        - pid: optional process id.

        Output:
        - app: { name, build, version }.
        - project: { isOpen, path, projectType }.
        - globalConcepts: concept skills that apply regardless of the active chapter.
        - activeChapter: current chapter with requested sections and MCP semantic metadata.
        - chapters: omitted when chaptersScope=none; otherwise chapter summaries according to scope.
        - building: omitted when no building section is requested; otherwise requested compact building sections. floorsTable includes real levels plus wholeBuilding selector.
        - expedient: omitted when expedientSections is not requested; otherwise { isAssigned, code, identification?, client?, technician? }. If no expediente is assigned, only { isAssigned:false, code:'' } is returned.
        - selection: compact selection summary when includeSelection=true.
        - pid: resolved target process id.

        Default recommendation:
        - chaptersScope=all keeps one bootstrap list for navigation.
        - activeChapterSections base+state is low-cost and avoids an immediate state query.
        - Request counts/climate/location explicitly when the next decision needs them.
        - Request expedientSections only when the task really needs project/client/technician data.
        - Request properties/results/floorsTable only when needed because they can be token-heavy.

        Notes:
        - get_capabilities is obsolete and is not part of this design.
        - MCP validates the same values as IPC and passes them through without changing their meaning.
        - MCP enriches the response with globalConcepts and enriches chapters with semantic metadata: code, skillPath, requiredConcepts and isNetwork.
        - Chapter save-version metadata is available in activeChapter.statistics.versionInfo when statistics is requested.
        - Recommended skill read strategy:
          1) Read globalConcepts when the task touches pan-chapter state such as viewport visualization, camera/currentView or clippingBox.
          2) read_skill(activeChapter.skillPath, sections:['overview'])
          3) Then read only the chapter requiredConcepts and sections needed for the task.

        Errors:
        - no_instance
        - ambiguous_pid
        - invalid_params.
        """;

    /// <summary>
    /// The pid is resolved before any argument check, so a failure from resolution surfaces ahead
    /// of invalid_params. Validation errors return an error result without any IPC round-trip.
    /// </summary>
    public static async Task<object> HandleToolAsync(
        JsonElement idEl,
        JsonElement? arguments,
        ToolCallContext ctx)
    {
        // PID oculto: consumido y NUNCA reenviado al IPC.
        var pidFromArgs = ToolCallContext.ExtractPid(arguments);
        var resolvedPid = ctx.Talsavan.ResolvePidOrThrow(pidFromArgs);

        // On failure, errorResult holds the ready-made invalid_params response, which is returned
        // as the tool result.
        if (!TryBuildIpcArguments(idEl, arguments, out var ipcArgs, out var errorResult))
            return errorResult!;

        // The reply comes back as a raw JSON string. Enrichment below re-parses it rather than
        // trusting its shape.
        var ipcJson = await ctx.Talsavan
            .CallAsync(resolvedPid, IpcToolName, ipcArgs, ctx.DefaultTimeoutMs)
            .ConfigureAwait(false);

        string sanitized;
        // Any exception during enrichment falls back to the IPC text unchanged. This covers text
        // that is not JSON or a typeId that is not an integer. That fallback carries no injected
        // pid and no semantic fields.
        try
        {
            sanitized = EnrichAndInjectResolvedPid(ipcJson, resolvedPid);
        }
        catch
        {
            sanitized = ipcJson;
        }

        // The JSON is sent as the text of a single content item, not as a nested object.
        return JSonHelper.MakeResult(idEl, new
        {
            content = new object[]
            {
                new { type = "text", text = sanitized },
            },
        });
    }

    /// <summary>
    /// Valida localmente los argumentos ya aceptados por el IPC antes de hacer
    /// round-trip.
    /// </summary>
    private static bool TryBuildIpcArguments(
        JsonElement idEl,
        JsonElement? arguments,
        out Dictionary<string, object?> ipcArgs,
        out object? errorResult)
    {
        // Starts empty, so absent arguments leave the IPC to apply its own defaults.
        ipcArgs = new Dictionary<string, object?>();
        errorResult = null;

        // Both a missing arguments value and a JSON null are accepted and forward nothing.
        if (arguments is null or { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined })
            return true;

        var obj = arguments.Value;
        // Arrays, strings or numbers as the arguments value are rejected outright.
        if (obj.ValueKind != JsonValueKind.Object)
        {
            errorResult = JSonHelper.MakeErrorInvalidParams(idEl, "arguments must be object");
            return false;
        }

        // Only the listed keys are copied. Unknown keys are silently ignored, and "pid" is never
        // forwarded because it is not among them.
        if (obj.TryGetProperty("includeSelection", out var includeSelectionEl))
        {
            // Strict JSON boolean: the string "true" or the number 1 is rejected.
            if (includeSelectionEl.ValueKind != JsonValueKind.True &&
                includeSelectionEl.ValueKind != JsonValueKind.False)
            {
                errorResult = JSonHelper.MakeErrorInvalidParams(idEl, "includeSelection must be boolean");
                return false;
            }

            ipcArgs["includeSelection"] = includeSelectionEl.GetBoolean();
        }

        if (obj.TryGetProperty("chaptersScope", out var scopeEl))
        {
            if (scopeEl.ValueKind != JsonValueKind.String)
            {
                errorResult = JSonHelper.MakeErrorInvalidParams(idEl, "chaptersScope must be string");
                return false;
            }

            // Membership is checked against AllowedChapterScopes with ordinal comparison, so only
            // the exact lowercase values pass.
            var scope = scopeEl.GetString();
            if (scope is null || !AllowedChapterScopes.Contains(scope))
            {
                errorResult = JSonHelper.MakeErrorInvalidParams(idEl, "invalid chaptersScope");
                return false;
            }

            ipcArgs["chaptersScope"] = scope;
        }

        // The first failing section array stops validation. Its error is returned through the
        // shared errorResult out parameter.
        if (obj.TryGetProperty("activeChapterSections", out var activeChapterSectionsEl))
        {
            if (!TryParseStringArray(
                    idEl,
                    activeChapterSectionsEl,
                    AllowedActiveChapterSections,
                    "activeChapterSections",
                    out var parsedSections,
                    out errorResult))
            {
                return false;
            }

            // Stored as a sorted, duplicate-free string array. An empty array is still forwarded,
            // so the IPC sees an explicit empty request rather than an omitted key.
            ipcArgs["activeChapterSections"] = parsedSections;
        }

        if (obj.TryGetProperty("buildingSections", out var buildingSectionsEl))
        {
            if (!TryParseStringArray(
                    idEl,
                    buildingSectionsEl,
                    AllowedBuildingSections,
                    "buildingSections",
                    out var parsedBuildingSections,
                    out errorResult))
            {
                return false;
            }

            ipcArgs["buildingSections"] = parsedBuildingSections;
        }

        if (obj.TryGetProperty("expedientSections", out var expedientSectionsEl))
        {
            if (!TryParseStringArray(
                    idEl,
                    expedientSectionsEl,
                    AllowedExpedientSections,
                    "expedientSections",
                    out var parsedExpedientSections,
                    out errorResult))
            {
                return false;
            }

            ipcArgs["expedientSections"] = parsedExpedientSections;
        }

        return true;
    }

    /// <summary>
    /// Validates that arrayEl is an array of allowed strings, then removes duplicates and sorts.
    /// For example, ["state","base","state"] yields ["base","state"]. An empty array succeeds with
    /// an empty result.
    /// </summary>
    private static bool TryParseStringArray(
        JsonElement idEl,
        JsonElement arrayEl,
        HashSet<string> allowedValues,
        string fieldName,
        out string[] values,
        out object? errorResult)
    {
        values = Array.Empty<string>();
        errorResult = null;

        if (arrayEl.ValueKind != JsonValueKind.Array)
        {
            errorResult = JSonHelper.MakeErrorInvalidParams(idEl, $"{fieldName} must be array");
            return false;
        }

        // The set removes duplicates but loses input order, which is why the result is sorted
        // afterwards.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in arrayEl.EnumerateArray())
        {
            // The first non-string item aborts the whole array. Later items are not inspected.
            if (item.ValueKind != JsonValueKind.String)
            {
                errorResult = JSonHelper.MakeErrorInvalidParams(idEl, $"{fieldName} items must be string");
                return false;
            }

            var value = item.GetString();
            if (value is null || !allowedValues.Contains(value))
            {
                // The error message echoes the offending value, e.g. "invalid buildingSections
                // item: roof".
                errorResult = JSonHelper.MakeErrorInvalidParams(idEl, $"invalid {fieldName} item: {value}");
                return false;
            }

            seen.Add(value);
        }

        // Ordinal sort makes the forwarded order deterministic: ["counts","base"] becomes
        // ["base","counts"].
        values = new string[seen.Count];
        seen.CopyTo(values);
        Array.Sort(values, StringComparer.Ordinal);
        return true;
    }

    /// <summary>
    /// The enum lists repeat the Allowed* sets in this class. A value added to only one side would
    /// be advertised but rejected, or accepted but not advertised. Schema defaults are only
    /// declared here; nothing in this class inserts them.
    /// </summary>
    public static ToolSpec GetToolSpec()
    {
        return ToolCommon.ReadOnlyTool(
            McpToolName,
            McpToolDesc,
            Schema.Obj(
                ToolCommon.WithPid(
                    new Dictionary<string, object?>
                    {
                        ["chaptersScope"] = new Dictionary<string, object?>
                        {
                            ["type"] = "string",
                            ["enum"] = new[] { "none", "active", "visible", "all" },
                            ["default"] = "all",
                            ["description"] = "Controls which chapters are included in chapters: none, active, visible or all.",
                        },
                        ["activeChapterSections"] = new Dictionary<string, object?>
                        {
                            ["type"] = "array",
                            ["items"] = new Dictionary<string, object?>
                            {
                                ["type"] = "string",
                                ["enum"] = new[] { "base", "state", "counts", "statistics", "properties", "results" },
                            },
                            ["description"] = "Sections added to activeChapter. base is implicit. properties/results are heavy and should be explicit.",
                        },
                        ["buildingSections"] = new Dictionary<string, object?>
                        {
                            ["type"] = "array",
                            ["items"] = new Dictionary<string, object?>
                            {
                                ["type"] = "string",
                                ["enum"] = new[] { "summary", "levels", "climate", "location", "geo", "floorsTable" },
                            },
                            ["description"] = "Sections added to building. If omitted or empty, building is not included. summary is implicit when any building section is requested; floorsTable is heavy.",
                        },
                        ["expedientSections"] = new Dictionary<string, object?>
                        {
                            ["type"] = "array",
                            ["items"] = new Dictionary<string, object?>
                            {
                                ["type"] = "string",
                                ["enum"] = new[] { "identification", "client", "technician" },
                            },
                            ["description"] = "Optional expediente data from torbeNorExpCtrl. Omitted by default because it may contain token-heavy personal data. If the project has no expediente assigned, result.expedient returns only isAssigned=false and code=''.",
                        },
                        ["includeSelection"] = new Dictionary<string, object?>
                        {
                            ["type"] = "boolean",
                            ["default"] = false,
                            ["description"] = "Include a compact summary of the current selection.",
                        },
                    },
                    null)),
            title: McpToolTitle);
    }

    /// <summary>
    /// Añade metadatos semánticos compactos y el <c>pid</c>
    /// resuelto. El IPC no conoce skillPath: lo inyectamos desde una tabla
    /// fija.
    /// </summary>
    private static string EnrichAndInjectResolvedPid(string talsavanResponseJson, int resolvedPid)
    {
        // Parse throws on text that is not JSON, and HandleToolAsync catches that. A root that is
        // not an object is returned unchanged.
        var root = JsonNode.Parse(talsavanResponseJson) as JsonObject;
        if (root is null)
            return talsavanResponseJson;

        // Replies without a "result" object, such as error responses, pass through untouched, so
        // no pid or metadata is added to them.
        if (root["result"] is not JsonObject resultObj)
            return talsavanResponseJson;

        // The three enrichments touch separate keys, so their order does not matter. The pid is
        // written last and replaces any pid the IPC reply already carried.
        EnrichChapterList(resultObj);
        EnrichActiveChapter(resultObj);
        EnrichGlobalConcepts(resultObj);

        resultObj["pid"] = resolvedPid;

        // Serialized without indentation to keep the returned text compact.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// RequiredConcepts refers to one of the shared arrays above, so entries must never be modified
    /// in place.
    /// </summary>
    private sealed record ChapterSemanticMeta(
        string Code,
        string SkillPath,
        bool IsNetwork,
        string[] RequiredConcepts);

    /// <summary>
    /// Replaces any globalConcepts the IPC sent. A fresh array is built per call because a
    /// System.Text.Json node can belong to only one parent.
    /// </summary>
    private static void EnrichGlobalConcepts(JsonObject resultObj)
    {
        var concepts = new JsonArray();
        foreach (var concept in GlobalConcepts)
        {
            concepts.Add(concept);
        }

        resultObj["globalConcepts"] = concepts;
    }

    /// <summary>
    /// With chaptersScope=none, or any reply where chapters is missing or not an array, nothing is
    /// done. Entries that are not objects are skipped.
    /// </summary>
    private static void EnrichChapterList(JsonObject resultObj)
    {
        if (resultObj["chapters"] is not JsonArray chapters)
            return;

        // List entries get only code and skillPath. requiredConcepts and isNetwork are reserved
        // for the active chapter.
        foreach (var node in chapters)
        {
            if (node is JsonObject chapterObj)
                EnrichChapterBase(chapterObj, includeAdvancedFields: false);
        }
    }

    /// <summary>
    /// The active chapter is the only place that receives requiredConcepts and isNetwork.
    /// </summary>
    private static void EnrichActiveChapter(JsonObject resultObj)
    {
        if (resultObj["activeChapter"] is not JsonObject activeChapterObj)
            return;

        EnrichChapterBase(activeChapterObj, includeAdvancedFields: true);
    }

    /// <summary>
    /// For a known typeId, code and skillPath are overwritten from the table. For an unknown or
    /// missing one, ??= keeps any value the IPC sent and fills only absent fields with empty
    /// defaults.
    /// </summary>
    private static void EnrichChapterBase(JsonObject chapterObj, bool includeAdvancedFields)
    {
        // A missing or JSON-null typeId yields null here. A non-integer value makes GetValue
        // throw, which sends HandleToolAsync to its raw-text fallback.
        var typeId = chapterObj["typeId"]?.GetValue<int>();
        if (typeId is null || !ChapterMetaByTypeId.TryGetValue(typeId.Value, out var meta))
        {
            chapterObj["code"] ??= "";
            chapterObj["skillPath"] ??= "";
            if (includeAdvancedFields)
            {
                chapterObj["requiredConcepts"] ??= new JsonArray();
                chapterObj["isNetwork"] ??= false;
            }
            return;
        }

        // Example: typeId 1 gets code "HE1" and skillPath "chapters/he1-edificio.md". As an active
        // chapter it also gets isNetwork false and one required concept.
        chapterObj["code"] = meta.Code;
        chapterObj["skillPath"] = meta.SkillPath;
        if (includeAdvancedFields)
        {
            // A new array per chapter, because the same JsonArray cannot be attached to two
            // chapter objects.
            var concepts = new JsonArray();
            foreach (var concept in meta.RequiredConcepts)
            {
                concepts.Add(concept);
            }

            chapterObj["requiredConcepts"] = concepts;
            chapterObj["isNetwork"] = meta.IsNetwork;
        }
    }
}
