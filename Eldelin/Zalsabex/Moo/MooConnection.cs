using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;

namespace Zalsabex.Moo
{
    /// <summary>
    /// Requests and their responses both ways over one transport. A frame is the line
    /// "VERB ID NAME CONTENTTYPE" ("-" for no content type) and a newline, then the content;
    /// VERB is REQUEST, CONTINUE or COMPLETE, and a response carries its request's ID.
    /// </summary>
    public class MooConnection : IDisposable
    {
        readonly IMooTransport _transport;
        readonly ConcurrentDictionary<long, Action<MooMessage, bool>> _pending = new ConcurrentDictionary<long, Action<MooMessage, bool>>();
        long _nextid;
        int _disconnected;

        public event Action<MooRequestContext, MooMessage> RequestReceived;
        public event Action<string> Disconnected;

        public MooConnection(IMooTransport transport)
        {
            _transport = transport;
        }

        public void Start()
        {
            new Thread(_Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends a request; onResponse gets each response, with true for the one that completes it.
        /// </summary>
        public void SendRequest(MooMessage msg, Action<MooMessage, bool> onResponse = null)
        {
            var id = Interlocked.Increment(ref _nextid);
            if (onResponse != null)
                _pending[id] = onResponse;
            Send("REQUEST", id, msg);
        }

        internal void Send(string verb, long id, MooMessage msg)
        {
            var head = Encoding.UTF8.GetBytes($"{verb} {id} {msg.Name} {msg.ContentType ?? "-"}\n");
            _transport.Send(head.Concat(msg.Content.Data).ToArray());
        }

        void _Receive()
        {
            var reason = "closed";
            try
            {
                byte[] frame;
                while ((frame = _transport.Receive()) != null)
                {
                    var nl = Array.IndexOf(frame, (byte)'\n');
                    var head = Encoding.UTF8.GetString(frame, 0, nl).Split(' ');
                    var msg = new MooMessage { Name = head[2], ContentType = head[3] == "-" ? null : head[3] };
                    msg.Content.Data = frame.AsSpan(nl + 1).ToArray();
                    var id = long.Parse(head[1]);
                    if (head[0] == "REQUEST")
                        RequestReceived?.Invoke(new MooRequestContext(this, id), msg);
                    else if (head[0] == "COMPLETE" && _pending.TryRemove(id, out var done))
                        done(msg, true);
                    else if (head[0] == "CONTINUE" && _pending.TryGetValue(id, out var more))
                        more(msg, false);
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            Dispose();
            if (Interlocked.Exchange(ref _disconnected, 1) == 0)
                Disconnected?.Invoke(reason);
        }

        public void Dispose()
        {
            _transport.Dispose();
        }
    }
}
