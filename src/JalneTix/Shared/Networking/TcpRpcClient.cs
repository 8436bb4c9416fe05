using System;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO;

namespace JalneTix.Shared.Networking
{
    /// <summary>
    /// Lightweight TCP client using length-prefixed framing over a native socket.
    /// </summary>
    public class TcpRpcClient
    {
        private TcpClient _client;
        private CancellationTokenSource _cts;
        private NetworkStream _stream;

        // Events for message routing
        public event Action<string> OnMessageReceived;
        public event Action<byte[]> OnRawBufferReceived;
        public event Action OnConnected;
        public event Action OnDisconnected;

        /// <summary>
        /// Connected reflects the last socket operation only, so this can stay true after the peer
        /// has gone until a read or write fails.
        /// </summary>
        public bool IsConnected => _client != null && _client.Connected;

        /// <summary>
        /// Mencoba menghubungkan ke IP di Port yang ditentukan dengan batas waktu eksplisit
        /// </summary>
        public async Task ConnectAsync(string serverIp, int port, int timeoutMs = 2500)
        {
            try
            {
                // Resets any previous link first; this raises OnDisconnected even when nothing was
                // connected.
                Disconnect();
                _cts = new CancellationTokenSource();
                
                _client = new TcpClient();
                
                // Race the connection attempt against the timeout
                var connectTask = _client.ConnectAsync(serverIp, port);
                var timeoutTask = Task.Delay(timeoutMs, _cts.Token);
                var completedTask = await Task.WhenAny(connectTask, timeoutTask);
                
                // Cancelling _cts also completes timeoutTask (as cancelled), so an early
                // Disconnect is reported as a timeout.
                if (completedTask == timeoutTask)
                {
                    // Closing the client makes the pending connectTask fault later; its exception
                    // is never observed here.
                    Disconnect();
                    throw new TimeoutException($"Koneksi TCP ke {serverIp}:{port} Waktu Habis ({(timeoutMs/1000.0).ToString("0.0")}s).");
                }
                
                await connectTask; // Surface any socket exception from the connection attempt
                
                _stream = _client.GetStream();
                // Raised before the read loop starts, so handlers run on the connecting caller's
                // context.
                OnConnected?.Invoke();
                
                // Start Passive Async Read Loop in Background
                _ = Task.Run(() => ReadLoopAsync(_cts.Token));
            }
            catch
            {
                Disconnect();
                throw; // Bubble up to the caller
            }
        }

        /// <summary>
        /// Connects using the default port.
        /// </summary>
        public async Task ConnectAsync(string serverIp)
        {
            // Uses the default timeout of 2500 ms.
            await ConnectAsync(serverIp, 45455);
        }

        public void Disconnect()
        {
            _cts?.Cancel();
            try { _stream?.Close(); } catch { }
            try { _client?.Close(); } catch { }
            _client = null;
            _stream = null;
            OnDisconnected?.Invoke();
        }

        /// <summary>
        /// Asynchronous listener loop.
        /// </summary>
        private async Task ReadLoopAsync(CancellationToken token)
        {
            if (_stream != null)
            {
                // leaveOpen is true so disposing the reader leaves the stream open; Disconnect
                // closes it after the loop ends.
                using (var reader = new BinaryReader(_stream, Encoding.UTF8, true))
                {
                    while (!token.IsCancellationRequested && IsConnected)
                    {
                        try
                        {
                            // Read 4-byte length prefix
                            int length = reader.ReadInt32();
                            // Lengths of zero, negative, or over 10485760 bytes (10 MiB) end the
                            // loop and the connection, since the stream cannot be resynchronised
                            // after a bad prefix.
                            if (length <= 0 || length > 10485760) break; // Max 10MB payload prevents OOM attacks

                            // ReadBytes can return fewer bytes than requested if the stream ends;
                            // such a short buffer is still dispatched as one message.
                            byte[] buffer = reader.ReadBytes(length);
                            
                            // Check for binary frame header ('RF' or 'BF')
                            if (buffer.Length >= 2 && ((buffer[0] == 0x52 && buffer[1] == 0x46) || (buffer[0] == 0x42 && buffer[1] == 0x46)))
                            {
                                OnRawBufferReceived?.Invoke(buffer);
                            }
                            else
                            {
                                // Fallback untuk teks JSON biasa
                                string jsonBody = Encoding.UTF8.GetString(buffer);
                                OnMessageReceived?.Invoke(jsonBody);
                            }
                        }
                        catch
                        {
                            break;
                        }
                    }
                }
                // Only when this link ended by itself: a cancelled token means Disconnect already ran,
                // and a later ConnectAsync may have set up a new link that this call would close.
                if (!token.IsCancellationRequested) Disconnect();
            }
        }

        /// <summary>
        /// Menghantar rentetan JSON dengan pembingkaian header panjang 4-bait
        /// </summary>
        public async Task SendAsync(string json)
        {
            if (_stream != null && IsConnected)
            {
                try 
                {
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    // BitConverter uses machine byte order (little-endian on .NET Framework on
                    // Windows), which matches BinaryReader.ReadInt32 on the receiving side.
                    byte[] lengthPrefix = BitConverter.GetBytes(body.Length);
                    
                    // Prefix and body are separate writes, so concurrent sends on this client
                    // could interleave and corrupt the framing.
                    await _stream.WriteAsync(lengthPrefix, 0, lengthPrefix.Length);
                    await _stream.WriteAsync(body, 0, body.Length);
                    await _stream.FlushAsync();
                }
                catch { }
            }
        }

        /// <summary>
        /// Menghantar buffer binari mentah
        /// </summary>
        public async Task SendRawAsync(byte[] payload)
        {
            // Sends are silently dropped when not connected, and write errors are swallowed, so
            // callers get no failure signal.
            if (_stream != null && IsConnected)
            {
                try 
                {
                    byte[] lengthPrefix = BitConverter.GetBytes(payload.Length);
                    await _stream.WriteAsync(lengthPrefix, 0, lengthPrefix.Length);
                    await _stream.WriteAsync(payload, 0, payload.Length);
                    await _stream.FlushAsync();
                }
                catch { }
            }
        }
    }
}
