using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Guardian.Core.Ipc;

namespace Guardian.App;

/// <summary>
/// One-shot named-pipe client matching the service's framing (newline-delimited JSON).
/// Each call opens a fresh connection, so a pipe-level failure is isolated to that request.
/// </summary>
public sealed class PipeClient
{
    /// <summary>
    /// Applies to SendAsync only; IsServiceUpAsync uses a shorter one-second probe so the
    /// live/offline check stays quick.
    /// </summary>
    private readonly TimeSpan _connectTimeout = TimeSpan.FromSeconds(5);

    public async Task<IpcResponse> SendAsync(IpcCommand command, object? payload = null)
    {
        var request = new IpcRequest
        {
            Command = command,
            Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, IpcJson.Options)
        };

        using var client = new NamedPipeClientStream(
            ".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

        // Throws TimeoutException if the service does not accept within five seconds; the caller
        // sees an exception, not an IpcResponse.
        await client.ConnectAsync((int)_connectTimeout.TotalMilliseconds);

        // No BOM, because the service reads one JSON object per line and a leading BOM would
        // corrupt the first line.
        using var writer = new StreamWriter(client, new UTF8Encoding(false), bufferSize: 65536, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 65536, leaveOpen: true);

        // The request is serialized onto a single line; AutoFlush sends it immediately so the
        // service can start reading.
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, IpcJson.Options));
        var line = await reader.ReadLineAsync();
        // Null means the service closed the pipe before writing a line.
        if (line is null)
        {
            return IpcResponse.Fail("no response from service");
        }

        return JsonSerializer.Deserialize<IpcResponse>(line, IpcJson.Options)
            ?? IpcResponse.Fail("malformed response");
    }

    /// <summary>Typed convenience: deserializes the response payload into <typeparamref name="T"/>.</summary>
    public async Task<(bool ok, T? data, string? error)> SendAsync<T>(IpcCommand command, object? payload = null)
    {
        var response = await SendAsync(command, payload);
        if (!response.Ok)
        {
            return (false, default, response.Error);
        }

        // A successful response without Data yields default(T), so ok can be true while data is
        // null.
        var data = response.Data is { } d
            ? JsonSerializer.Deserialize<T>(d, IpcJson.Options)
            : default;

        return (true, data, null);
    }

    /// <summary>True when the service's pipe answers — used to decide between live and offline UI.</summary>
    public async Task<bool> IsServiceUpAsync()
    {
        // Any failure, including a timeout or missing pipe, counts as the service being down.
        try
        {
            using var client = new NamedPipeClientStream(
                ".", Protocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(1000);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
