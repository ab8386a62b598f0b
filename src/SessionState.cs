namespace ElvoLio;

/// <summary>
/// Estado por peer/socket. Mantiene el seguimiento de gates activados para evitar
/// respuestas repetitivas cuando el agente insiste.
/// </summary>
internal sealed class SessionState
{
    /// <summary>
    /// Topic comparisons ignore case, so "Walls" and "walls" count as the same topic already seen.
    /// </summary>
    public HashSet<string> HelpTopicsSeen { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> FirstGateTriggered { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One state per session id, created on first request and never removed, so the dictionary grows
/// with every distinct id.
/// </summary>
internal static class SessionManager
{
    private static readonly Dictionary<string, SessionState> _sessions = new Dictionary<string, SessionState>();
    private static readonly object _lock = new object();

    public static SessionState Get(string sessionId)
    {
        // The lock makes lookup and insert one step, so two concurrent first calls for an id share
        // a single state.
        lock (_lock)
        {
            if (!_sessions.TryGetValue(sessionId, out var state))
            {
                state = new SessionState();
                _sessions[sessionId] = state;
            }
            return state;
        }
    }
}
