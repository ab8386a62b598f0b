/*
 * Holds the fixed set of MCP tools in two static tables. An ordered list of specs is projected by
 * BuildToolsListResult into the tools/list result, and a name-to-handler table is consulted by
 * TryGetHandler on each tools/call. RpcDispatcher calls BuildToolsListResult once in its
 * constructor and TryGetHandler once per call. The projection copies the name, description,
 * inputSchema and annotations of each spec into a new array, keeping the order of the spec list.
 * TryGetHandler returns false, with a null handler, for an unknown name.
 */
using ElvoLio.Features.Chapters;
using ElvoLio.Features.Context;
using ElvoLio.Features.Core;
using ElvoLio.Features.Create;
using ElvoLio.Features.Database;
using ElvoLio.Features.Elements;
using ElvoLio.Features.Outputs;
using ElvoLio.Features.Project;
using ElvoLio.Features.Transactions;
using ElvoLio.Features.Transform;

namespace ElvoLio.Tools;

/// <summary>
/// Registro canónico de herramientas.
/// Cada herramienta necesita su entrada en la lista de specs y en la tabla de handlers.
/// </summary>
internal static class ToolRegistry
{
    /// <summary>
    /// The handler keys below spell this prefix out literally instead of building on the constant,
    /// so changing the constant alone renames nothing.
    /// </summary>
    public const string McpPrefixToolName = "ixrevo_";

    /// <summary>
    /// The order here is the order clients see in tools/list. Each GetToolSpec runs once, during
    /// static initialization of this class, so a GetToolSpec that throws makes the whole type
    /// unusable through a TypeInitializationException.
    /// </summary>
    private static readonly IReadOnlyList<ToolSpec> _toolSpecs = new ToolSpec[]
    {
        // Core
        HelpTools.GetToolSpec(),
        ReadSkillTools.GetToolSpec(),
        ViewportScreenshotCaptureTools.GetToolSpec(),

        // Context
        ContextGetTools.GetToolSpec(),

        // Project — Building
        ProjectGetTools.GetToolSpec(),
        BuildingGetTools.GetToolSpec(),
        BuildingSetTools.GetToolSpec(),

        // Project — Floors
        BuildingFloorsGetTools.GetToolSpec(),
        BuildingFloorsCreateTools.GetToolSpec(),
        BuildingFloorsSetTools.GetToolSpec(),
        BuildingFloorsDeleteTools.GetToolSpec(),

        // Chapters
        ChaptersListTools.GetToolSpec(),
        ChaptersGetTools.GetToolSpec(),
        ChaptersSetTools.GetToolSpec(),

        // Database
        DatabaseListTools.GetToolSpec(),
        DatabaseGetTools.GetToolSpec(),
        DatabaseSetTools.GetToolSpec(),
        DatabaseDeleteTools.GetToolSpec(),

        // Transactions
        TransactionBeginTools.GetToolSpec(),
        TransactionEndTools.GetToolSpec(),

        // Elements — RUD
        ElementsListTools.GetToolSpec(),
        ElementsGroupTools.GetToolSpec(),
        ElementsGetTools.GetToolSpec(),
        ElementsSetTools.GetToolSpec(),
        ElementsRelateTools.GetToolSpec(),
        ElementsLocateTools.GetToolSpec(),
        ElementsDeleteTools.GetToolSpec(),

        // Elements — Create
        ElementsSpacesCreateTools.GetToolSpec(),
        ElementsStandardWallsCreateTools.GetToolSpec(),
        ElementsStandardWallOpeningsCreateTools.GetToolSpec(),
        ElementsSurfacesCreateTools.GetToolSpec(),
        ElementsFlowSegmentsCreateTools.GetToolSpec(),
        ElementsObjectsCreateTools.GetToolSpec(),
        ElementsLogicalCreateTools.GetToolSpec(),

        // Elements — Transform
        ElementsTranslateTools.GetToolSpec(),
        ElementsRotateTools.GetToolSpec(),
        ElementsMirrorTools.GetToolSpec(),

        // Outputs
        OutputsListTools.GetToolSpec(),
        OutputsGetTools.GetToolSpec(),
        OutputsSetTools.GetToolSpec(),
        OutputsDeleteTools.GetToolSpec(),
    };

    /// <summary>
    /// Keys are matched with the ordinal comparer, so "ixrevo_Help", or a name with extra spaces,
    /// is not found and the dispatcher answers -32601. Entries use indexer initializers, which
    /// assign rather than add, so a repeated key silently replaces the earlier handler instead of
    /// failing. Lookup goes by these keys alone, not by the name inside each spec, so the two must
    /// be spelled alike for a listed tool to be callable. Each HandleToolAsync is converted to
    /// ToolHandler, so all of them must share its signature.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ToolHandler> _handlers =
        new Dictionary<string, ToolHandler>(StringComparer.Ordinal)
        {
            // Core
            ["ixrevo_help"]                     = HelpTools.HandleToolAsync,
            ["ixrevo_read_skill"]               = ReadSkillTools.HandleToolAsync,
            ["ixrevo_viewport_screenshot_capture"] = ViewportScreenshotCaptureTools.HandleToolAsync,

            // Context
            ["ixrevo_context_get"]              = ContextGetTools.HandleToolAsync,

            // Project — Building
            ["ixrevo_project_get"]              = ProjectGetTools.HandleToolAsync,
            ["ixrevo_building_get"]             = BuildingGetTools.HandleToolAsync,
            ["ixrevo_building_set"]             = BuildingSetTools.HandleToolAsync,

            // Project — Floors
            ["ixrevo_building_floors_get"]      = BuildingFloorsGetTools.HandleToolAsync,
            ["ixrevo_building_floors_create"]   = BuildingFloorsCreateTools.HandleToolAsync,
            ["ixrevo_building_floors_set"]      = BuildingFloorsSetTools.HandleToolAsync,
            ["ixrevo_building_floors_delete"]   = BuildingFloorsDeleteTools.HandleToolAsync,

            // Chapters
            ["ixrevo_chapters_list"]            = ChaptersListTools.HandleToolAsync,
            ["ixrevo_chapters_get"]             = ChaptersGetTools.HandleToolAsync,
            ["ixrevo_chapters_set"]             = ChaptersSetTools.HandleToolAsync,

            // Database
            ["ixrevo_database_list"]            = DatabaseListTools.HandleToolAsync,
            ["ixrevo_database_get"]             = DatabaseGetTools.HandleToolAsync,
            ["ixrevo_database_set"]             = DatabaseSetTools.HandleToolAsync,
            ["ixrevo_database_delete"]          = DatabaseDeleteTools.HandleToolAsync,

            // Transactions
            ["ixrevo_transaction_begin"]        = TransactionBeginTools.HandleToolAsync,
            ["ixrevo_transaction_end"]          = TransactionEndTools.HandleToolAsync,

            // Elements — RUD
            ["ixrevo_elements_list"]            = ElementsListTools.HandleToolAsync,
            ["ixrevo_elements_group"]           = ElementsGroupTools.HandleToolAsync,
            ["ixrevo_elements_get"]             = ElementsGetTools.HandleToolAsync,
            ["ixrevo_elements_set"]             = ElementsSetTools.HandleToolAsync,
            ["ixrevo_elements_relate"]          = ElementsRelateTools.HandleToolAsync,
            ["ixrevo_elements_locate"]          = ElementsLocateTools.HandleToolAsync,
            ["ixrevo_elements_delete"]          = ElementsDeleteTools.HandleToolAsync,

            // Elements — Create
            ["ixrevo_elements_spaces_create"]             = ElementsSpacesCreateTools.HandleToolAsync,
            ["ixrevo_elements_standard_walls_create"]     = ElementsStandardWallsCreateTools.HandleToolAsync,
            ["ixrevo_elements_standard_wall_openings_create"] = ElementsStandardWallOpeningsCreateTools.HandleToolAsync,
            ["ixrevo_elements_surfaces_create"]           = ElementsSurfacesCreateTools.HandleToolAsync,
            ["ixrevo_elements_flow_segments_create"]      = ElementsFlowSegmentsCreateTools.HandleToolAsync,
            ["ixrevo_elements_objects_create"]            = ElementsObjectsCreateTools.HandleToolAsync,
            ["ixrevo_elements_logical_create"]            = ElementsLogicalCreateTools.HandleToolAsync,

            // Elements — Transform
            ["ixrevo_elements_translate"]       = ElementsTranslateTools.HandleToolAsync,
            ["ixrevo_elements_rotate"]          = ElementsRotateTools.HandleToolAsync,
            ["ixrevo_elements_mirror"]          = ElementsMirrorTools.HandleToolAsync,

            // Outputs
            ["ixrevo_outputs_list"]             = OutputsListTools.HandleToolAsync,
            ["ixrevo_outputs_get"]              = OutputsGetTools.HandleToolAsync,
            ["ixrevo_outputs_set"]              = OutputsSetTools.HandleToolAsync,
            ["ixrevo_outputs_delete"]           = OutputsDeleteTools.HandleToolAsync,
        };

    /// <summary>Construye el objeto de respuesta listo para el campo 'result' de tools/list.</summary>
    public static object BuildToolsListResult() =>
        new
        {
            tools = _toolSpecs
                .Select(t => new
                {
                    name        = t.name,
                    description = t.description,
                    inputSchema = t.inputSchema,
                    annotations = t.annotations,
                })
                .ToArray(),
        };

    /// <summary>
    /// Intenta resolver el handler de una herramienta por su nombre completo.
    /// </summary>
    public static bool TryGetHandler(string toolName, out ToolHandler handler) =>
        _handlers.TryGetValue(toolName, out handler!);
}
