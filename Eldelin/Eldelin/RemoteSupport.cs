/*
 * Opens an outgoing Moo connection to a support endpoint and answers requests on it by looking up
 * commands in RemoteSupportCommands by message name. The constructor returns at once and the
 * connection is made on a background task. A failure there, a disconnect or an "exit" request all
 * drop the connection through Dispose. A static helper also gathers the output of a fixed set of
 * system commands as JSON.
 */
using System;
using System.Text;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Zalsabex.Moo;

namespace Eldelin
{
    public class RemoteSupport
    {
        string _url;
        Zalsabex.Moo.MooConnection _moo;

        public RemoteSupport(string url)
        {
            _url = url;

            var u = new Uri(url);
            Task.Run(async () =>
            {
                TcpClient tcp = null;
                try
                {
                    if (u.Scheme == "ws" || u.Scheme == "wss")
                    {
                        System.Net.ServicePointManager.FindServicePoint(u).ConnectionLimit = 20;

                        var ws = new System.Net.WebSockets.ClientWebSocket();

                        await ws.ConnectAsync(new Uri(url), new CancellationTokenSource(5000).Token);
                        _moo = new MooConnection(new MooClientWebSocketTransport(ws));
                    }
                    else if (u.Scheme == "mootcp")
                    {
                        tcp = new TcpClient(u.Host, u.Port);
                        var path = u.AbsolutePath.Substring(1).Split('/');

                        byte[] buf;
                        Guid uid;

                        buf = Encoding.UTF8.GetBytes(path[0]);
                        await tcp.GetStream().WriteAsync(buf, 0, buf.Length);
                        // A UID that does not decode closes the socket and stops without creating
                        // a connection.
                        if (!UID.TryDecodeGUID(path[1], out uid)) {
                            tcp.Dispose();
                            Dispose();
                            return;
                        }
                        else {
                            await tcp.GetStream().WriteAsync(uid.ToByteArray(), 0, 16);
                            _moo = new MooConnection(new MooSocketTransport(tcp.Client));
                        }
                    }
                    // Handlers are attached before Start, so no request or disconnect is missed.
                    _moo.RequestReceived += ev_command;
                    _moo.Disconnected += (reason) => { Dispose(); };
                    _moo.Start();
                }
                catch (Exception)
                {
                    tcp?.Dispose();
                    Dispose();
                }
            });
        }

        /// <summary>
        /// Can be called repeatedly from any of the exit paths. Errors while closing are ignored,
        /// and _moo is cleared.
        /// </summary>
        void Dispose()
        {
            if (_moo != null) try { _moo.Dispose(); } catch {}
            _moo = null;
        }

        /// <summary>
        /// An unknown name gets the reply InvalidRequest. An exception from the command is answered
        /// as UnexpectedError with its message and stack trace, and the connection stays open.
        /// </summary>
        void ev_command(MooRequestContext cx, MooMessage msg)
        {
            try
            {
                var name = msg.Name;
                if (name == "exit")
                {
                    Dispose();
                    return;
                }

                var c = RemoteSupportCommands.Instance.Get(name);
                if (c == null)
                {
                    cx.Complete("InvalidRequest");
                    return;
                }

                c.Action(cx, msg);
            }
            catch (Exception e)
            {
                cx.Complete("UnexpectedError", new JDictionary
                {
                    { "message",    e.Message },
                    { "stacktrace", e.StackTrace }
                });
            }
        }

        /// <summary>
        /// Returns a dictionary with command, args and exitcode, plus stdout and stderr only when
        /// they are not blank. If the process cannot be run, error holds the exception message in
        /// place of exitcode.
        /// </summary>
        static JDictionary run(string cmd, string args)
        {
            var ret = new JDictionary();
            ret["command"] = cmd;
            ret["args"] = args;

            try
            {
                string strOut;
                string strErr;

                ret["exitcode"] = Utils.RunProcess(cmd, args, out strOut, out strErr);

                if (!String.IsNullOrWhiteSpace(strOut))
                    ret["stdout"] = strOut;

                if (!String.IsNullOrWhiteSpace(strErr))
                    ret["stderr"] = strErr;
            }
            catch (Exception e)
            {
                ret["error"] = e.Message;
            }

            return ret;
        }

        /// <summary>
        /// Runs the same six commands as ClientSupport's text report, in the same order, with one
        /// dictionary for each.
        /// </summary>
        public static JList GetSystemInfo()
        {
            var ret = new JList();

            try
            {
                ret.Add(run("uptime", null));
                ret.Add(run("df", "-h"));
                ret.Add(run("mount", null));
                ret.Add(run("ifconfig", "-a"));
                ret.Add(run("netstat", "-na"));
                ret.Add(run("netstat", "-nr"));

                return ret;
            }
            catch (Exception e)
            {
                Log.WriteError("[clientsupport] " + e);
                return ret;
            }
        }
    }
}
