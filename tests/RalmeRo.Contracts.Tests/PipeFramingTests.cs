/*
 * Round-trips pipe requests and replies through a MemoryStream with PipeFraming, and checks both
 * the frame layout and the JSON the other side will see. Each frame is a 4-byte little-endian
 * length followed by a UTF-8 JSON body whose "type" property picks the message kind. The tests pin
 * the snake_case wire names and the size limit on both write and read. They also check how a read
 * tells a clean end of stream from a truncated or unreadable frame.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using RalmeRo.Contracts;

namespace RalmeRo.Contracts.Tests;

public class PipeFramingTests
{
    /// <summary>
    /// Skips the int length prefix and decodes the rest, so it expects the stream to hold exactly
    /// one frame.
    /// </summary>
    private static string BodyOf(MemoryStream stream) =>
        Encoding.UTF8.GetString(stream.ToArray(), sizeof(int), (int)stream.Length - sizeof(int));

    [Fact]
    public async Task Request_crosses_the_stream_with_the_wire_names()
    {
        var sent = new FlowsRequest { Id = 7, AfterId = 41, Max = 200 };
        var stream = new MemoryStream();
        await PipeFraming.WriteRequestAsync(stream, sent);

        using (var doc = JsonDocument.Parse(BodyOf(stream)))
        {
            Assert.Equal("flows", doc.RootElement.GetProperty("type").GetString());
            Assert.Equal(7, doc.RootElement.GetProperty("id").GetInt32());
            Assert.Equal(41UL, doc.RootElement.GetProperty("after_id").GetUInt64());
        }
        // The write left the position at the end; rewinding lets the read see the same bytes, and
        // record equality then compares every field of the decoded request with the sent one.
        stream.Position = 0;
        Assert.Equal(sent, await PipeFraming.ReadRequestAsync(stream));
    }

    [Fact]
    public async Task Reply_crosses_the_stream_with_the_wire_names()
    {
        var sent = new StatusMessage(EngineState.Running, new EngineError("none", ""), "1.0",
            SocksListen: "127.0.0.1:10808") { ReplyTo = 3 };
        var stream = new MemoryStream();
        await PipeFraming.WriteMessageAsync(stream, sent);

        using (var doc = JsonDocument.Parse(BodyOf(stream)))
        {
            Assert.Equal("status", doc.RootElement.GetProperty("type").GetString());
            Assert.Equal(3, doc.RootElement.GetProperty("reply_to").GetInt32());
            Assert.Equal("running", doc.RootElement.GetProperty("state").GetString());
            Assert.Equal("127.0.0.1:10808", doc.RootElement.GetProperty("socks_listen").GetString());
            // Mode was never set, and the check shows an unset property is left out of the JSON
            // rather than written as null.
            Assert.False(doc.RootElement.TryGetProperty("mode", out _));
        }
        stream.Position = 0;
        Assert.Equal(sent, await PipeFraming.ReadMessageAsync(stream));
    }

    [Fact]
    public async Task Frame_over_the_limit_is_refused_both_ways()
    {
        var big = new byte[PipeLimits.MaxFrameBytes + 1];
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeFraming.WriteFrameAsync(new MemoryStream(), big));

        var header = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(header, PipeLimits.MaxFrameBytes + 1);
        // The stream holds only the header, so InvalidDataException instead of
        // EndOfStreamException shows the length is checked before any body is read.
        await Assert.ThrowsAsync<InvalidDataException>(() => PipeFraming.ReadFrameAsync(new MemoryStream(header)));
    }

    [Fact]
    public async Task End_between_frames_is_a_clean_close_but_a_cut_frame_is_an_error()
    {
        // Zero bytes before a frame is a clean close and yields null.
        Assert.Null(await PipeFraming.ReadRequestAsync(new MemoryStream()));

        var stream = new MemoryStream();
        await PipeFraming.WriteRequestAsync(stream, new StatusRequest { Id = 1 });
        // Drops the last two body bytes; cut[..2] then keeps only half of the 4-byte header, and
        // both count as a cut frame.
        var cut = stream.ToArray()[..^2];
        await Assert.ThrowsAsync<EndOfStreamException>(() => PipeFraming.ReadRequestAsync(new MemoryStream(cut)));
        await Assert.ThrowsAsync<EndOfStreamException>(() => PipeFraming.ReadRequestAsync(new MemoryStream(cut[..2])));
    }

    [Fact]
    public async Task Unknown_type_and_bad_json_are_invalid_data()
    {
        // An unknown type, malformed JSON and a JSON null body are all well-framed, but none can
        // become a request.
        foreach (var body in new[] { "{\"type\":\"nope\",\"id\":1}", "{not json", "null" })
        {
            var stream = new MemoryStream();
            await PipeFraming.WriteFrameAsync(stream, Encoding.UTF8.GetBytes(body));
            stream.Position = 0;
            await Assert.ThrowsAsync<InvalidDataException>(() => PipeFraming.ReadRequestAsync(stream));
        }
    }
}
