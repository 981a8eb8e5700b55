/*
 * Sets up the remote link's framing in a DotNetty pipeline and passes each received message,
 * parsed as JSON, to a callback. Connects and disconnects of the channel are reported through the
 * second callback.
 */
using DotNetty.Codecs;
using DotNetty.Transport.Channels;
using JalneTec.RalriTia.Services.Generated;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The remote link's framing: length-prefixed UTF-8 JSON messages {Type, Id, Data}, each handed to a
/// callback off the event loop
/// </summary>
internal sealed class RemoteChannelHandler(Func<IChannel, JObject, Task> received, Action<IChannel, bool> activeChanged) : SimpleChannelInboundHandler<string>
{
    public static void AddTo(IChannelPipeline pipeline, RemoteChannelHandler handler)
    {
        // Incoming frames are split by a 4-byte length prefix, which is then stripped, with frames
        // limited to 64 MiB. Outgoing strings are encoded and then get their own 4-byte length
        // prefix.
        pipeline.AddLast(new LengthFieldBasedFrameDecoder(64 * 1024 * 1024, 0, 4, 0, 4), new LengthFieldPrepender(4),
            new DotNetty.Codecs.StringEncoder(), new DotNetty.Codecs.StringDecoder(), handler);
    }

    public static Task Send(IChannel channel, string type, Guid id, object? data)
        => channel.WriteAndFlushAsync(JObject.FromObject(new { Type = type, Id = id, Data = data }, RemotingArg.Serializer).ToString(Formatting.None));

    protected override void ChannelRead0(IChannelHandlerContext ctx, string msg)
    {
        // The text is parsed on the event loop, so malformed JSON ends in ExceptionCaught. The
        // callback runs on the thread pool so that slow handling doesn't hold up the channel.
        var message = JObject.Parse(msg);
        _ = Task.Run(() => received(ctx.Channel, message));
    }

    public override void ChannelActive(IChannelHandlerContext ctx)
    {
        activeChanged(ctx.Channel, true);
        base.ChannelActive(ctx);
    }

    public override void ChannelInactive(IChannelHandlerContext ctx)
    {
        activeChanged(ctx.Channel, false);
        base.ChannelInactive(ctx);
    }

    /// <summary>
    /// Any pipeline error closes the channel, which in turn reports the channel as inactive.
    /// </summary>
    public override void ExceptionCaught(IChannelHandlerContext ctx, Exception exception) => ctx.CloseAsync();
}
