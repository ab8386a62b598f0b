/*
 * Turns one parsed JSON-RPC message of the MCP protocol into a response object, or into null when
 * nothing should be sent back. DispatchAsync reads method, id and params and routes the message to
 * a handler. initialize records the client details and the negotiated protocol version in an
 * RpcSessionState held by this dispatcher, and tools/list and tools/call refuse to run until that
 * has happened. Tool calls are looked up in ToolRegistry and run with one ToolCallContext shared
 * by every call, and their exceptions become tool error results instead of propagating. The exit
 * method only raises ShouldExit for the caller to act on.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElvoLio.Talsavan;
using ElvoLio.Tools;

namespace ElvoLio.Rpc;

/// <summary>
/// Procesa paquetes JSON-RPC del protocolo MCP (initialize, tools/list, tools/call, etc.).
/// </summary>
internal sealed class RpcDispatcher : IRpcDispatcher
{
    /// <summary>Versión del servidor: AssemblyInformationalVersion del ensamblado o AssemblyVersion como fallback.</summary>
    private static readonly string ServerVersion = GetServerVersion();

    /// <summary>
    /// Answered when the client asks for a version that is not in SupportedProtocolVersions, or
    /// sends none.
    /// </summary>
    private const string LatestSupportedProtocolVersion = "2025-06-18";

    /// <summary>
    /// Compared ordinally, so a version string must match exactly. With a single entry, every other
    /// request negotiates down to the latest version.
    /// </summary>
    private static readonly HashSet<string> SupportedProtocolVersions = new HashSet<string>(StringComparer.Ordinal)
    {
        LatestSupportedProtocolVersion,
    };

    public JsonSerializerOptions JsonOptions { get; }
    /// <summary>
    /// Set only by the exit method and never cleared.
    /// </summary>
    public bool ShouldExit { get; private set; }

    private readonly ToolCallContext _toolCtx;
    private readonly object _toolsListResult;
    /// <summary>
    /// Holds what initialize recorded and gates the tool methods; nothing in this class resets it.
    /// </summary>
    private readonly RpcSessionState _session = new RpcSessionState();
    private readonly string _systemPrompt;

    public RpcDispatcher(ITalsavanClient talsavan, int defaultTimeoutMs, string systemPrompt = "")
    {
        _systemPrompt = systemPrompt;
        // With WhenWritingNull, any property left null, such as instructions in the initialize
        // result, is dropped from the output when these options serialize it.
        JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            // No emitir separador (newline/space) entre valores de arrays/objetos.
            // MCP usa un JSON por stream, así que la legibilidad humana no importa
            // y la diferencia de tamaño puede ser notable con muchos elementos.
            WriteIndented = false,
        };
        // Built once, so every tool handler sees the same client and default timeout.
        _toolCtx = new ToolCallContext(talsavan, defaultTimeoutMs);
        // Build the tools/list result once — tool definitions are static.
        _toolsListResult = ToolRegistry.BuildToolsListResult();
    }

    public Task<object?> DispatchAsync(JsonElement root)
    {
        // A JSON array or a scalar gets no reply at all.
        if (root.ValueKind != JsonValueKind.Object)
            return Task.FromResult<object?>(null);

        // A non-string method, such as a number, is handled the same way as a missing one.
        string? method = root.TryGetProperty("method", out var mEl) && mEl.ValueKind == JsonValueKind.String
            ? mEl.GetString() : null;
        // Only the presence of id matters, so an explicit "id": null still counts as a request
        // that expects a reply.
        bool hasId = root.TryGetProperty("id", out var idEl);

        // Without a usable method, the message is rejected with -32600 only when an id lets the
        // error be addressed; otherwise it is dropped.
        if (string.IsNullOrEmpty(method))
        {
            if (hasId)
                return Task.FromResult<object?>(JSonHelper.MakeError(idEl, -32600, "Invalid Request", "Missing 'method'"));
            return Task.FromResult<object?>(null);
        }

        JsonElement? @params = root.TryGetProperty("params", out var pEl) ? pEl : (JsonElement?)null;

        // HandleToolsCallAsync is async, so anything it throws is stored in its task rather than
        // caught here; this catch covers the synchronous handlers.
        try
        {
            // ping and shutdown answer with an empty object only when an id is present, and
            // notifications/initialized never gets an answer.
            return method switch
            {
                "initialize"                => Task.FromResult(HandleInitialize(idEl, @params)),
                "tools/list"                => Task.FromResult(HandleToolsList(idEl)),
                "tools/call"                => HandleToolsCallAsync(idEl, @params),
                "ping"                      => Task.FromResult<object?>(hasId ? JSonHelper.MakeResult(idEl, new { }) : null),
                "shutdown"                  => Task.FromResult<object?>(hasId ? JSonHelper.MakeResult(idEl, new { }) : null),
                "exit"                      => Task.FromResult(HandleExit()),
                "notifications/initialized" => Task.FromResult<object?>(null),
                _                           => Task.FromResult<object?>(hasId ? JSonHelper.MakeError(idEl, -32601, "Method not found", method) : null),
            };
        }
        catch (Exception ex)
        {
            // Logged to standard error inside its own try, so a failing log write can't replace
            // the error reply.
            try { Console.Error.WriteLine($"[IxreVo.MCP.Bridge] Exception handling '{method}': {ex}"); } catch { }
            // The -32603 reply carries only the exception message to the client; the full
            // exception goes to the log.
            return hasId
                ? Task.FromResult<object?>(JSonHelper.MakeError(idEl, -32603, "Internal error", ex.Message))
                : Task.FromResult<object?>(null);
        }
    }

    /// <summary>
    /// Returns null, so exit gets no reply even when it carries an id.
    /// </summary>
    private object? HandleExit()
    {
        ShouldExit = true;
        return null;
    }

    private object? HandleInitialize(JsonElement idEl, JsonElement? @params)
    {
        // Missing params, or a missing protocolVersion, fall back to the latest supported version.
        string requested = LatestSupportedProtocolVersion;

        if (@params.HasValue && @params.Value.ValueKind == JsonValueKind.Object)
        {
            if (@params.Value.TryGetProperty("protocolVersion", out var pv) && pv.ValueKind == JsonValueKind.String)
                requested = pv.GetString() ?? LatestSupportedProtocolVersion;
            // Client name and version are recorded only when they are strings; other kinds leave
            // the earlier values in place.
            if (@params.Value.TryGetProperty("clientInfo", out var ci) && ci.ValueKind == JsonValueKind.Object)
            {
                if (ci.TryGetProperty("name", out var cn) && cn.ValueKind == JsonValueKind.String)
                    _session.ClientName = cn.GetString();
                if (ci.TryGetProperty("version", out var cv) && cv.ValueKind == JsonValueKind.String)
                    _session.ClientVersion = cv.GetString();
            }
        }

        // For example, a client that asks for an older version not in the set is answered with the
        // latest one, and the client decides whether to continue.
        string negotiated = SupportedProtocolVersions.Contains(requested)
            ? requested
            : LatestSupportedProtocolVersion;

        // A repeated initialize overwrites the session values and leaves the session initialized.
        _session.Initialized = true;
        _session.ProtocolVersion = negotiated;

        var result = new
        {
            protocolVersion = negotiated,
            serverInfo = new { name = "IxreVo.MCP.Bridge", version = ServerVersion },
            capabilities = new { tools = new { listChanged = false } },
            instructions = string.IsNullOrEmpty(_systemPrompt) ? null : _systemPrompt,
        };
        return JSonHelper.MakeResult(idEl, result);
    }

    private object? HandleToolsList(JsonElement idEl)
    {
        // -32002 lies in the range JSON-RPC reserves for server-defined errors.
        if (!_session.Initialized)
            return JSonHelper.MakeError(idEl, -32002, "Not initialized", "Call initialize first.");

        // Result is pre-built once in the constructor — no LINQ/new X[] per call.
        return JSonHelper.MakeResult(idEl, _toolsListResult);
    }

    private async Task<object?> HandleToolsCallAsync(JsonElement idEl, JsonElement? @params)
    {
        if (!_session.Initialized)
            return JSonHelper.MakeError(idEl, -32002, "Not initialized", "Call initialize first.");

        // Absent, null-valued and non-object params are all rejected here.
        if (@params == null || @params.Value.ValueKind != JsonValueKind.Object)
            return JSonHelper.MakeErrorInvalidParams(idEl, "Expected object params.");

        JsonElement p = @params.Value;
        // Only a string name is read; any other kind counts as missing.
        string name = p.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
            ? nameEl.GetString()! : null!;

        // Blank names such as " " are rejected along with missing ones.
        if (string.IsNullOrWhiteSpace(name))
            return JSonHelper.MakeErrorInvalidParams(idEl, "Missing params.name");

        // arguments is forwarded in whatever kind the client sent, or as null when absent; this
        // method doesn't check its shape.
        JsonElement? arguments = p.TryGetProperty("arguments", out var argsEl) ? argsEl : (JsonElement?)null;

        // Lookup is exact and case-sensitive. An unknown tool is reported as -32601 with the tool
        // name as data.
        if (!ToolRegistry.TryGetHandler(name, out var handler) || handler == null)
            return JSonHelper.MakeError(idEl, -32601, "Method not found", name);

        try
        {
            // The handler builds the whole response, so the shape of a successful result is up to
            // it.
            return await handler(idEl, arguments, _toolCtx).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            // TalsavanClient cancels its pipe I/O through a token created from the timeout, so an
            // overlong call surfaces as this exception.
            try { Console.Error.WriteLine($"[IxreVo.MCP.Bridge] IPC timeout in tool '{name}': {ex.Message}"); } catch { }
            return JSonHelper.MakeToolError(idEl, "ipc_timeout", "Se agotó el tiempo de espera comunicando con IxreVo.", ex.Message);
        }
        catch (IOException ex)
        {
            // An EndOfStreamException from a pipe that closes mid-read is also an IOException, so
            // it lands here.
            try { Console.Error.WriteLine($"[IxreVo.MCP.Bridge] IPC transport error in tool '{name}': {ex.Message}"); } catch { }
            return JSonHelper.MakeToolError(idEl, "ipc_transport_error", "Falló la comunicación IPC con IxreVo.", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // ResolvePidOrThrow signals no matching process, or more than one, with this exception
            // type.
            try { Console.Error.WriteLine($"[IxreVo.MCP.Bridge] IxreVo unavailable for tool '{name}': {ex.Message}"); } catch { }
            return JSonHelper.MakeToolError(idEl, "talsavan_unavailable", "No se pudo seleccionar una instancia de IxreVo.", ex.Message);
        }
        catch (Exception ex)
        {
            // Anything else is logged with its stack trace but reported to the client as a generic
            // tool failure.
            try { Console.Error.WriteLine($"[IxreVo.MCP.Bridge] Tool '{name}' failed: {ex}"); } catch { }
            return JSonHelper.MakeToolError(idEl, "tool_execution_error", "La herramienta no pudo completar la operación.", ex.Message);
        }
    }

    /// <summary>Obtiene la versión del ensamblado desde metadatos (InformationalVersion) o AssemblyVersion como fallback.</summary>
    private static string GetServerVersion()
    {
        // Prefers the informational version, which can hold text beyond the numeric assembly
        // version.
        var attr = typeof(RpcDispatcher).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (attr != null) return attr.InformationalVersion;
        var version = typeof(RpcDispatcher).Assembly.GetName().Version;
        // Falls back to 0.0.0 when the assembly has no version either.
        return version != null ? version.ToString() : "0.0.0";
    }
}
