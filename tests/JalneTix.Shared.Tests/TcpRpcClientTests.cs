/*
 * Plays the server's side of TcpRpcClient's framing over loopback: each test starts a listener,
 * connects the client to it and writes or reads frames made of a 4-byte little-endian length
 * followed by the body. Events are collected in a BlockingCollection or a TaskCompletionSource,
 * and every wait is bounded by Wait, so a broken client fails a test instead of hanging it. xUnit
 * creates a new instance for each test, so each test gets its own listener and client, and Dispose
 * tears both down.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalneTix.Shared.Networking;
using Xunit;

namespace JalneTix.Shared.Tests
{
    /// <summary>
    /// Drives TcpRpcClient against a TcpListener on a free loopback port, the test being the server.
    /// </summary>
    public class TcpRpcClientTests : IDisposable
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpRpcClient _client = new TcpRpcClient();

        public TcpRpcClientTests()
        {
            _listener.Start();
        }

        public void Dispose()
        {
            _client.Disconnect();
            _listener.Stop();
        }

        private int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Connects the client and returns the server's end of the link.
        /// </summary>
        private async Task<NetworkStream> ConnectAsync()
        {
            // Accepting starts before the client connects and is awaited after it, bounded by
            // Wait.
            Task<TcpClient> accept = _listener.AcceptTcpClientAsync();
            await _client.ConnectAsync("127.0.0.1", Port);
            return (await accept.WaitAsync(Wait)).GetStream();
        }

        private static byte[] Frame(byte[] body)
        {
            // For a 3-byte body the frame is 7 bytes long: 03 00 00 00, then the body.
            byte[] frame = new byte[body.Length + 4];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            return frame;
        }

        private static async Task<byte[]> ReadFrameAsync(Stream stream)
        {
            byte[] prefix = new byte[4];
            await stream.ReadExactlyAsync(prefix).AsTask().WaitAsync(Wait);
            // The body read waits for exactly the number of bytes the prefix gives; a stream that
            // ends early throws.
            byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(prefix)];
            await stream.ReadExactlyAsync(body).AsTask().WaitAsync(Wait);
            return body;
        }

        private TaskCompletionSource<bool> WatchDisconnect()
        {
            // Continuations run asynchronously, so the test's await does not resume on the
            // client's thread inside the event; TrySetResult tolerates the event firing more than
            // once.
            var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _client.OnDisconnected += () => disconnected.TrySetResult(true);
            return disconnected;
        }

        [Fact]
        public async Task Connect_raises_OnConnected_and_two_text_frames_in_a_row_arrive_in_order()
        {
            bool connected = false;
            var messages = new BlockingCollection<string>();
            _client.OnConnected += () => connected = true;
            _client.OnMessageReceived += messages.Add;

            NetworkStream server = await ConnectAsync();
            Assert.True(connected);
            Assert.True(_client.IsConnected);

            string first = "{\"Type\":\"BroadcastStart\"}";
            string second = "{\"Type\":\"PublicChat\",\"Sender\":\"budi\",\"Message\":\"Selamat pagi ✓\"}";
            // Both frames go out in one write, so they can reach the client in a single read that
            // it must split by their prefixes; the ✓ makes the byte length differ from the
            // character count.
            byte[] both = Frame(Encoding.UTF8.GetBytes(first)).Concat(Frame(Encoding.UTF8.GetBytes(second))).ToArray();
            await server.WriteAsync(both);

            Assert.True(messages.TryTake(out string got, Wait));
            Assert.Equal(first, got);
            Assert.True(messages.TryTake(out got, Wait));
            Assert.Equal(second, got);
        }

        [Fact]
        public async Task A_BF_frame_arrives_through_OnRawBufferReceived_with_its_bytes_intact()
        {
            var raw = new BlockingCollection<byte[]>();
            var messages = new BlockingCollection<string>();
            _client.OnRawBufferReceived += raw.Add;
            _client.OnMessageReceived += messages.Add;
            NetworkStream server = await ConnectAsync();

            // 0xFF and 0x80 cannot stand alone in UTF-8, so these bytes come through unchanged
            // only if the frame is never decoded as text.
            byte[] frame = new byte[] { (byte)'B', (byte)'F', 0xFF, 0xD8, 0x00, 0x0A, 0x80, 0xFF, 0xD9 };
            await server.WriteAsync(Frame(frame));

            Assert.True(raw.TryTake(out byte[] got, Wait));
            Assert.Equal(frame, got);
            Assert.Empty(messages);
        }

        [Fact]
        public async Task SendAsync_and_SendRawAsync_arrive_as_a_little_endian_length_and_the_body()
        {
            NetworkStream server = await ConnectAsync();
            string json = "{\"Type\":\"ProctorReply\",\"Message\":\"Baik, Bu ✓\"}";
            byte[] payload = new byte[300];
            // The fixed seed gives the same 300 bytes on every run; 300 is 0x012C, so its prefix
            // is 2C 01 00 00 and exercises more than the low byte.
            new Random(7).NextBytes(payload);

            await _client.SendAsync(json);
            await _client.SendRawAsync(payload);

            Assert.Equal(Encoding.UTF8.GetBytes(json), await ReadFrameAsync(server));
            Assert.Equal(payload, await ReadFrameAsync(server));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(10485761)]
        public async Task A_frame_length_of_zero_or_over_10_MiB_ends_the_link(int length)
        {
            NetworkStream server = await ConnectAsync();
            // Watched only now: ConnectAsync raises OnDisconnected itself when it resets the link.
            TaskCompletionSource<bool> disconnected = WatchDisconnect();

            byte[] prefix = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(prefix, length);
            // Only the prefix is sent, so the client must end the link on the length alone,
            // without waiting for a body.
            await server.WriteAsync(prefix);

            await disconnected.Task.WaitAsync(Wait);
            Assert.False(_client.IsConnected);
        }

        [Fact]
        public async Task The_server_closing_the_link_raises_OnDisconnected()
        {
            NetworkStream server = await ConnectAsync();
            TaskCompletionSource<bool> disconnected = WatchDisconnect();

            // Closing the server's stream makes the client's read reach the end of the stream.
            server.Close();

            await disconnected.Task.WaitAsync(Wait);
            Assert.False(_client.IsConnected);
        }

        [Fact]
        public async Task Connecting_again_while_the_old_link_handles_a_message_keeps_the_new_link()
        {
            string first = "{\"Type\":\"BroadcastStart\"}";
            var reconnected = new TaskCompletionSource<bool>();
            var messages = new BlockingCollection<string>();
            _client.OnMessageReceived += json =>
            {
                messages.Add(json);
                // The old link's read loop is still in its handler while the client connects again.
                if (json == first) reconnected.Task.Wait(Wait);
            };
            NetworkStream oldServer = await ConnectAsync();
            await oldServer.WriteAsync(Frame(Encoding.UTF8.GetBytes(first)));
            Assert.True(messages.TryTake(out string got, Wait));

            NetworkStream server = await ConnectAsync();
            // Releasing the old handler now lets the old loop finish after the new link is up; the
            // asserts below check that its ending neither breaks the new link nor marks it
            // disconnected.
            reconnected.SetResult(true);
            // Time for the old read loop to leave its handler and end.
            await Task.Delay(300);
            await server.WriteAsync(Frame(Encoding.UTF8.GetBytes("{\"Type\":\"BroadcastStop\"}")));

            Assert.True(messages.TryTake(out got, Wait));
            Assert.Equal("{\"Type\":\"BroadcastStop\"}", got);
            Assert.True(_client.IsConnected);
        }

        [Fact]
        public async Task Connecting_to_a_port_where_nothing_listens_throws()
        {
            int port = Port;
            // Stopping the listener frees the port, so the connection is refused; ThrowsAnyAsync
            // also accepts types derived from SocketException.
            _listener.Stop();

            await Assert.ThrowsAnyAsync<SocketException>(() => _client.ConnectAsync("127.0.0.1", port));
            Assert.False(_client.IsConnected);
        }
    }
}
