/*
 * Sends one JSON command to a running process over a named pipe and returns its reply as text.
 * ResolvePidOrThrow picks the target: an explicit pid, a cached pid that is still alive, or the
 * single process found by name, which is then cached. CallAsync names the pipe after that pid and
 * serializes the command. After a transport error or timeout on an auto-resolved pid, it drops the
 * cache so the next call searches again. Each call opens its own connection and exchanges a 4-byte
 * length prefix and a UTF-8 body in each direction.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace ElvoLio.Talsavan;

/// <summary>
/// Cliente IPC para la comunicación con instancias de IxreVo via named pipes.
/// </summary>
internal sealed class TalsavanClient : ITalsavanClient
{
    private readonly string _pipePrefix;
    private readonly JsonSerializerOptions _jsonOpts;
    private int? _cachedPid;

    public TalsavanClient(string pipePrefix, JsonSerializerOptions jsonOpts)
    {
        _pipePrefix = pipePrefix;
        _jsonOpts = jsonOpts;
    }

    public int ResolvePidOrThrow(int? pid)
    {
        // Zero or negative pids are ignored and trigger discovery.
        if (pid is int explicitPid && explicitPid > 0)
            return explicitPid;

        // The cache saves a process scan while the remembered process is still running.
        if (_cachedPid is int cached && IsAlive(cached))
            return cached;

        Process[] instances = Process.GetProcessesByName("IxreVo");
        if (instances.Length == 0)
            throw new InvalidOperationException("No se encontró ninguna instancia de IxreVo en ejecución.");
        // Ambiguity is refused rather than guessed; the caller must pass pid.
        if (instances.Length > 1)
            throw new InvalidOperationException("Hay varias instancias de IxreVo. Indica el parámetro 'pid'.");

        _cachedPid = instances[0].Id;
        return _cachedPid.Value;
    }

    public async Task<string> CallAsync(int? pid, string cmd, object? args, int timeoutMs)
    {
        int resolvedPid = ResolvePidOrThrow(pid);
        // The pipe name is the prefix followed by the decimal pid; for example, pid 4120 yields
        // the prefix plus "4120".
        string pipeName = $"{_pipePrefix}{resolvedPid}";
        string requestJson = JsonSerializer.Serialize(new { cmd, args }, _jsonOpts);

        try
        {
            return await CallPipeAsync(pipeName, requestJson, timeoutMs).ConfigureAwait(false);
        }
        catch (IOException)
        {
            // La instancia puede haberse cerrado; invalida el caché.
            if (!pid.HasValue)
                _cachedPid = null;
            throw;
        }
        catch (OperationCanceledException)
        {
            // A timeout is handled like a transport error: only an auto-resolved pid is forgotten,
            // so an explicit pid never disturbs the cache.
            if (!pid.HasValue)
                _cachedPid = null;
            throw;
        }
    }

    private static bool IsAlive(int pid)
    {
        // Any failure, such as a pid that no longer exists, counts as not alive.
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch { return false; }
    }

    private static async Task<string> CallPipeAsync(string pipeName, string requestJson, int timeoutMs)
    {
        Stopwatch swTotal = Stopwatch.StartNew();
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // One token covers the whole exchange, so timeoutMs budgets the connect, the write and
        // both reads together. For example, a 5000 ms budget with 4800 ms spent connecting leaves
        // 200 ms for the rest.
        using var cts = new CancellationTokenSource(timeoutMs);

        var sw = Stopwatch.StartNew();
        await client.ConnectAsync(cts.Token).ConfigureAwait(false);
        long tConnect = sw.ElapsedMilliseconds;

        // Escribir longitud + payload de request
        byte[] reqBytes = Encoding.UTF8.GetBytes(requestJson);
        // The length prefix is the body size in bytes, written in the machine's native byte order
        // as BitConverter produces it.
        byte[] reqLenBuf = BitConverter.GetBytes((uint)reqBytes.Length);
        sw.Restart();
        await client.WriteAsync(reqLenBuf, 0, 4, cts.Token).ConfigureAwait(false);
        await client.WriteAsync(reqBytes, 0, reqBytes.Length, cts.Token).ConfigureAwait(false);
        await client.FlushAsync(cts.Token).ConfigureAwait(false);
        long tWrite = sw.ElapsedMilliseconds;

        // Leer la longitud de la respuesta
        byte[] respLenBuf = ArrayPool<byte>.Shared.Rent(4);
        try
        {
            sw.Restart();
            // Rented arrays can be longer than requested, so the reads pass explicit counts
            // instead of the array length.
            await ReadExactAsync(client, respLenBuf, 4, cts.Token).ConfigureAwait(false);
            long tReadLen = sw.ElapsedMilliseconds;
            uint respLen = BitConverter.ToUInt32(respLenBuf, 0);

            // Leer el payload de la respuesta usando un buffer del pool
            byte[] respBuf = ArrayPool<byte>.Shared.Rent((int)respLen);
            try
            {
                sw.Restart();
                await ReadExactAsync(client, respBuf, (int)respLen, cts.Token).ConfigureAwait(false);
                long tReadPayload = sw.ElapsedMilliseconds;
                // Decodes only the first respLen bytes; the rest of the rented array is leftover
                // data.
                string response = Encoding.UTF8.GetString(respBuf, 0, (int)respLen);
                // Per-phase timings go to standard error, and a failed write there is ignored.
                try { Console.Error.WriteLine($"[IPC] {pipeName} connect={tConnect}ms write={tWrite}ms readLen={tReadLen}ms readPayload={tReadPayload}ms total={swTotal.ElapsedMilliseconds}ms bytes={respLen}"); } catch { }
                return response;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(respBuf);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(respLenBuf);
        }
    }

    /// <summary>Lee exactamente 'count' bytes del stream, usando buffer del llamador.</summary>
    private static async Task ReadExactAsync(Stream s, byte[] buffer, int count, CancellationToken ct)
    {
        // A pipe read may return fewer bytes than asked for, so this loops. A read of zero means
        // the peer closed; the resulting EndOfStreamException is an IOException, which CallAsync
        // treats as a transport failure.
        int offset = 0;
        while (offset < count)
        {
            int read = await s.ReadAsync(buffer, offset, count - offset, ct).ConfigureAwait(false);
            if (read <= 0) throw new EndOfStreamException("Conexión cerrada antes de completar la lectura.");
            offset += read;
        }
    }
}
