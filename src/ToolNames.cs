using ElvoLio.Features.Core;

namespace ElvoLio;

/// <summary>Nombres MCP que los textos de ayuda citan.</summary>
internal static class ToolNames
{
    public const string Help = HelpTools.McpToolName;
}
