/*
 * Per-session flags and client details, all starting false or null.
 */
namespace ElvoLio.Rpc;

internal sealed class RpcSessionState
{
	public bool Initialized { get; set; }
	public string? ClientName { get; set; }
	public string? ClientVersion { get; set; }
	public string? ProtocolVersion { get; set; } = null;
}
