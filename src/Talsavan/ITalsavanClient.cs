/*
 * Contract for sending a named command with arguments to a target process and for resolving its
 * pid.
 */
namespace ElvoLio.Talsavan;

internal interface ITalsavanClient
{
    Task<string> CallAsync(int? pid, string cmd, object args, int timeoutMs);
    int ResolvePidOrThrow(int? pid);
}
