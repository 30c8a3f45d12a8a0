using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeRo.Contracts;

/// <summary>
/// Length-prefixed JSON framing shared by both ends of the pipe: a 4-byte
/// little-endian int32 length, then that many UTF-8 JSON bytes. Symmetric —
/// every frame either side writes, the other side reads.
/// </summary>
public static class PipeFraming
{
    public static Task WriteRequestAsync(Stream stream, PipeRequest request, CancellationToken ct = default) =>
        WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(request, ContractsJsonContext.Default.PipeRequest), ct);

    public static Task WriteMessageAsync(Stream stream, PipeMessage message, CancellationToken ct = default) =>
        WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(message, ContractsJsonContext.Default.PipeMessage), ct);

    /// <summary>
    /// Read one request frame; returns null on clean EOF (client disconnected
    /// between frames). Throws <see cref="InvalidDataException"/> on a
    /// malformed frame, length or JSON body — the caller must drop the
    /// connection rather than treat it as an empty command.
    /// </summary>
    public static async Task<PipeRequest?> ReadRequestAsync(Stream stream, CancellationToken ct = default)
    {
        // A null frame means clean EOF and is passed through as null. Any other frame is
        // deserialized, so a body of JSON null raises an error instead of returning null.
        var frame = await ReadFrameAsync(stream, ct).ConfigureAwait(false);
        return frame is null ? null : Deserialize(frame, ContractsJsonContext.Default.PipeRequest);
    }

    public static async Task<PipeMessage?> ReadMessageAsync(Stream stream, CancellationToken ct = default)
    {
        var frame = await ReadFrameAsync(stream, ct).ConfigureAwait(false);
        return frame is null ? null : Deserialize(frame, ContractsJsonContext.Default.PipeMessage);
    }

    public static async Task WriteFrameAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The same 4 MiB cap is checked on read. Writing beyond it would send a frame the peer
        // rejects, so it fails here before any byte is written.
        if (payload.Length > PipeLimits.MaxFrameBytes)
        {
            throw new InvalidDataException($"Frame of {payload.Length} bytes exceeds {PipeLimits.MaxFrameBytes}.");
        }
        // The header and payload go out in one buffer with a single write, so a reader never sees
        // a header without its body. For example, a 10-byte payload gives 14 bytes with the header
        // 0A 00 00 00.
        var buffer = new byte[sizeof(int) + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, payload.Length);
        payload.CopyTo(buffer.AsMemory(sizeof(int)));
        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Read one frame's payload; null on clean EOF before the header.
    /// </summary>
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[sizeof(int)];
        var got = await stream.ReadAtLeastAsync(header, sizeof(int), throwOnEndOfStream: false, ct).ConfigureAwait(false);
        // Zero bytes means the peer closed between frames, which is a normal disconnect rather
        // than an error.
        if (got == 0)
        {
            return null;
        }
        // One to three bytes means the stream ended inside a header, so the frame can't be
        // recovered.
        if (got < sizeof(int))
        {
            throw new EndOfStreamException("Pipe closed in the middle of a frame header.");
        }
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Checked before allocating, so a corrupt or negative length can't force a huge or invalid
        // allocation.
        if (length < 0 || length > PipeLimits.MaxFrameBytes)
        {
            throw new InvalidDataException($"Invalid frame length {length}.");
        }
        var payload = new byte[length];
        // Throws EndOfStreamException if the peer closes before the full payload arrives.
        await stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        return payload;
    }

    private static T Deserialize<T>(byte[] frame, JsonTypeInfo<T> typeInfo)
    {
        try
        {
            // JSON null gives null here, and that is turned into an error so a caller never gets
            // an empty command.
            return JsonSerializer.Deserialize(frame, typeInfo) ?? throw new InvalidDataException("Empty JSON message.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Malformed pipe message.", ex);
        }
        catch (NotSupportedException ex)
        {
            // Mapped to InvalidDataException, so callers only need to catch one type for a bad
            // message.
            throw new InvalidDataException("Unknown pipe message type.", ex);
        }
    }
}
