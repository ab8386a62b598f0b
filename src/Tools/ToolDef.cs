/*
 * Delegate shape that tool handlers match, such as the HandleToolAsync methods of the chapter
 * tools.
 */
using System.Text.Json;
using ElvoLio.Talsavan;

namespace ElvoLio.Tools;

internal delegate Task<object> ToolHandler(JsonElement idEl, JsonElement? arguments, ToolCallContext ctx);
