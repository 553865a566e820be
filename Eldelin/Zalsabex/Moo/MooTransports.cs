/*
 * Two ways of carrying whole byte frames for a MooConnection. One uses a WebSocket binary message
 * per frame, the other a TCP socket with a four-byte big-endian length prefix. Receive blocks
 * until a whole frame has arrived and gives null when the peer closes. Send takes a lock, so
 * several threads may send without interleaving their bytes. Dispose closes the underlying
 * connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;

namespace Zalsabex.Moo
{
    /// <summary>
    /// Carries whole frames; Receive gives null once the other side has closed.
    /// </summary>
    public interface IMooTransport : IDisposable
    {
        void Send(byte[] frame);
        byte[] Receive();
    }

    /// <summary>
    /// One WebSocket binary message a frame.
    /// </summary>
    public class MooClientWebSocketTransport : IMooTransport
    {
        readonly WebSocket _ws;
        readonly object _sendlock = new object();

        public MooClientWebSocketTransport(WebSocket ws)
        {
            _ws = ws;
        }

        public void Send(byte[] frame)
        {
            // A WebSocket allows only one send in progress at a time, and requests and responses
            // can be sent from different threads, so sends are serialized here.
            lock (_sendlock)
                _ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public byte[] Receive()
        {
            var ms = new MemoryStream();
            var buf = new byte[8192];
            WebSocketReceiveResult r;
            // A message longer than the 8192-byte buffer arrives in several reads, each appended
            // until EndOfMessage. For example, 20000 bytes arrive as 8192 + 8192 + 3616.
            do
            {
                r = _ws.ReceiveAsync(buf, CancellationToken.None).GetAwaiter().GetResult();
                // Returning null on a Close message makes MooConnection end its loop with the
                // reason "closed" rather than an error.
                if (r.MessageType == WebSocketMessageType.Close)
                    return null;
                ms.Write(buf, 0, r.Count);
            } while (!r.EndOfMessage);
            return ms.ToArray();
        }

        public void Dispose()
        {
            _ws.Abort();
            _ws.Dispose();
        }
    }

    /// <summary>
    /// Each frame preceded by its length, four bytes big-endian.
    /// </summary>
    public class MooSocketTransport : IMooTransport
    {
        readonly Socket _socket;
        readonly NetworkStream _stream;

        public MooSocketTransport(Socket socket)
        {
            _socket = socket;
            _stream = new NetworkStream(socket);
        }

        public void Send(byte[] frame)
        {
            var buf = new byte[4 + frame.Length];
            // A 300-byte frame is written as 00 00 01 2C followed by the frame, 304 bytes in one
            // Write under the lock.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, frame.Length);
            frame.CopyTo(buf, 4);
            lock (_stream)
                _stream.Write(buf, 0, buf.Length);
        }

        public byte[] Receive()
        {
            var len = new byte[4];
            // With throwOnEndOfStream false, an end of stream before four bytes is treated as the
            // peer closing, even partway through a prefix.
            if (_stream.ReadAtLeast(len, 4, false) < 4)
                return null;
            var frame = new byte[System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(len)];
            // If the stream ends inside a frame, this throws, and MooConnection reports the
            // exception message as the disconnect reason.
            _stream.ReadExactly(frame);
            return frame;
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }
}
