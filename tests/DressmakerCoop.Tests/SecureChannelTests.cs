/*
 * Checks the encrypted channel and the length-prefixed framing beneath it, over a real loopback
 * TCP pair and over in-memory streams. Open runs both handshakes with one key and also returns the
 * raw streams, so a test can copy a frame off one socket and write it back on the other, behind
 * the channels' backs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DressmakerCoop;
using Xunit;

public class SecureChannelTests
{
    static (NetworkStream client, NetworkStream server) Socket()
    {
        // Port 0 lets the system pick a free port, and the listener stops once its one client is
        // accepted. The 10 second receive timeouts make a stalled read fail instead of hanging the
        // test.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = listener.AcceptTcpClient();
        listener.Stop();
        client.ReceiveTimeout = server.ReceiveTimeout = 10000;
        return (client.GetStream(), server.GetStream());
    }

    static (SecureChannel client, SecureChannel server, NetworkStream clientNet, NetworkStream serverNet) Open()
    {
        var (c, s) = Socket();
        // The server's handshake runs on another task so both sides can exchange handshake
        // messages at the same time.
        var server = Task.Run(() => SecureChannel.Server(s, "shared key"));
        var client = SecureChannel.Client(c, "shared key");
        return (client, server.Result, c, s);
    }

    [Fact]
    public void RightKeyTalksBothWays()
    {
        var (client, server, _, _) = Open();
        client.Write(new Message { Kind = "hello", Name = "Ann" });
        Assert.Equal("Ann", server.Read<Message>().Name);
        server.Write(new Reply { Ok = true, Player = "p1" });
        Assert.Equal("p1", client.Read<Reply>().Player);
    }

    [Fact]
    public void WrongKeyIsRefusedInTheHandshake()
    {
        var (c, s) = Socket();
        Task.Run(() => SecureChannel.Server(s, "shared key"));
        Assert.Throws<InvalidOperationException>(() => SecureChannel.Client(c, "guessed key"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TamperedOrReplayedFrameFails(bool replay)
    {
        var (client, server, c, s) = Open();
        server.Write(new Reply { Ok = true });
        // The reply is read raw from the client's socket: a 4-byte big-endian length, turned to
        // host order, then that many bytes, kept together as one whole frame.
        var prefix = Framing.ReadExact(c, 4);
        var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(prefix, 0));
        var frame = new byte[4 + length];
        prefix.CopyTo(frame, 0);
        Framing.ReadExact(c, length).CopyTo(frame, 4);
        // A replay sends the untouched frame once, which reads fine, and again below, where the
        // repeat must be refused. Otherwise one bit at index 30 is flipped before the frame's only
        // send.
        if (replay) {
            s.Write(frame, 0, frame.Length);
            Assert.True(client.Read<Reply>().Ok);
        } else {
            frame[30] ^= 1;
        }
        s.Write(frame, 0, frame.Length);
        Assert.Throws<InvalidDataException>(() => client.Read<Reply>());
    }

    [Fact]
    public void FramingRoundTripsAndRefusesBadLengths()
    {
        var stream = new MemoryStream();
        Framing.Write(stream, new Message { Kind = "snapshot" });
        stream.Position = 0;
        Assert.Equal("snapshot", Framing.Read<Message>(stream).Kind);
        // Zero, one past MaxBytes and a negative length are each refused from the prefix alone.
        foreach (var length in new[] { 0, Framing.MaxBytes + 1, int.MinValue }) {
            var prefix = new MemoryStream(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(length)));
            Assert.Throws<InvalidDataException>(() => Framing.Read<Message>(prefix));
        }
        var cut = new MemoryStream(stream.ToArray(), 0, (int)stream.Length - 1);
        Assert.Throws<EndOfStreamException>(() => Framing.Read<Message>(cut));
        // A payload of MaxBytes characters is refused when written.
        Assert.Throws<InvalidDataException>(() => Framing.Write(new MemoryStream(), new string('x', Framing.MaxBytes)));
    }
}
