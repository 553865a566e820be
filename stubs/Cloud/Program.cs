// Stand-in for the maker's cloud, which cannot be had here: the device-map and events services,
// the log upload endpoint, the remote-support server and the push broker, on 127.0.0.1. It stores
// and prints what it gets, and reads typed lines on stdin:
//   support NAME [JSON]   sends that request to every remote-support client, prints each answer
//   push NS NAME [JSON]   sends that push command to every push client, prints each answer
//   bit NAME VALUE        sends a bit change to every push client
// Usage: Cloud HTTPPORT SUPPORTPORT PUSHPORT [UPLOADDIR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Eldelin;
using Zalsabex.Moo;

namespace Cloud {
	public class CloudServer {
		public readonly List<string> Lines = new List<string>();
		public readonly List<JDictionary> DeviceMaps = new List<JDictionary>();

		private readonly HttpListener _http = new HttpListener();
		private readonly TcpListener _support, _push;
		private readonly string _uploads;
		private readonly List<MooConnection> _supportclients = new List<MooConnection>();
		private readonly List<MooConnection> _pushclients = new List<MooConnection>();
		private string _uploadname;
		private long _uploadsize = -1;

		public CloudServer(int httpport, int supportport, int pushport, string uploads) {
			_http.Prefixes.Add($"http://127.0.0.1:{httpport}/");
			_support = new TcpListener(IPAddress.Loopback, supportport);
			_push = new TcpListener(IPAddress.Loopback, pushport);
			_uploads = uploads;
			Directory.CreateDirectory(uploads);
		}

		public void Start() {
			_http.Start();
			_support.Start();
			_push.Start();
			Task.Run(async () => { while (true) _Catch(_Http(await _http.GetContextAsync())); });
			Task.Run(async () => { while (true) _Catch(_Support(await _support.AcceptSocketAsync())); });
			Task.Run(async () => { while (true) _Push(await _push.AcceptSocketAsync()); });
			Print($"cloud listening: http {_http.Prefixes.First()}, support {_support.LocalEndpoint}, push {_push.LocalEndpoint}, uploads {_uploads}");
		}

		public void Print(string line) {
			lock (Lines)
				Lines.Add(line);
			Console.WriteLine(line);
		}

		/// <summary>
		/// A client that goes away mid-request is printed, not fatal.
		/// </summary>
		private async void _Catch(Task t) {
			try {
				await t;
			} catch (Exception e) {
				Print("client error: " + e.Message);
			}
		}

		private async Task _Http(HttpListenerContext ctx) {
			var req = ctx.Request;
			var path = req.Url.AbsolutePath;
			if (req.IsWebSocketRequest) {
				var ws = await ctx.AcceptWebSocketAsync(null);
				_AddClient(_supportclients, new MooConnection(new MooClientWebSocketTransport(ws.WebSocket)), "support ws " + path);
				return;
			}
			var body = new MemoryStream();
			await req.InputStream.CopyToAsync(body);
			var text = Encoding.UTF8.GetString(body.ToArray());
			var status = 200;
			if (path == "/devicemap") {
				lock (DeviceMaps)
					DeviceMaps.Add((JDictionary)JSON.JsonDecode(text));
				Print("devicemap " + text);
			} else if (path == "/events") {
				var j = (JDictionary)JSON.JsonDecode(text);
				var events = ((JList)j["events"]).Cast<JDictionary>().ToList();
				if (events.Any(e => !((string)e["type"]).Contains('.'))) {
					status = 400;
					Print("events rejected " + j.ToOneLine());
				} else {
					Print("events " + j.ToOneLine());
				}
			} else if (path == "/upload") {
				var action = req.QueryString["action"];
				if (action == "init") {
					_uploadname = Path.GetFileName(req.QueryString["filename"]);
				} else if (action == "starting") {
					_uploadsize = long.Parse(req.QueryString["size"] ?? "-1");
				} else if (action == "upload" && _uploadname != null) {
					File.WriteAllBytes(Path.Combine(_uploads, _uploadname), body.ToArray());
					if (_uploadsize >= 0 && _uploadsize != body.Length)
						status = 400;
				} else {
					status = 400;
				}
				Print($"upload {action} {_uploadname} {body.Length} bytes: {status}");
			} else {
				status = 404;
			}
			ctx.Response.StatusCode = status;
			ctx.Response.Close();
		}

		/// <summary>
		/// A mootcp client first writes the first path segment and the 16 bytes of the GUID, then
		/// waits for requests: what arrives before it falls quiet is that preamble.
		/// </summary>
		private async Task _Support(Socket socket) {
			var preamble = new MemoryStream();
			var buf = new byte[256];
			while (preamble.Length < 17 || socket.Poll(300000, SelectMode.SelectRead)) {
				var n = await socket.ReceiveAsync(buf);
				if (n == 0) {
					socket.Dispose();
					return;
				}
				preamble.Write(buf, 0, n);
			}
			var bytes = preamble.ToArray();
			var name = Encoding.UTF8.GetString(bytes, 0, bytes.Length - 16);
			_AddClient(_supportclients, new MooConnection(new MooSocketTransport(socket)), $"support mootcp {name} {new Guid(bytes.AsSpan(bytes.Length - 16))}");
		}

		private void _Push(Socket socket) {
			var moo = new MooConnection(new MooSocketTransport(socket));
			moo.RequestReceived += (cx, msg) => {
				Print($"push {msg.Name} {msg.Content.AsString()}");
				cx.Complete("Success");
			};
			_AddClient(_pushclients, moo, "push client");
		}

		private void _AddClient(List<MooConnection> clients, MooConnection moo, string what) {
			moo.Disconnected += reason => {
				lock (clients)
					clients.Remove(moo);
				Print(what + " disconnected");
			};
			lock (clients)
				clients.Add(moo);
			moo.Start();
			Print(what + " connected");
		}

		private void _Send(List<MooConnection> clients, string what, string name, string json) {
			var msg = MooMessage.FromJson(name, json);
			lock (clients) {
				if (clients.Count == 0)
					Print(what + ": no client connected");
				foreach (var moo in clients)
					moo.SendRequest(msg, (resp, done) => Print($"{what} answer {resp.Name} {resp.Content.AsString()}"));
			}
		}

		public void Command(string line) {
			var parts = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length >= 2 && parts[0] == "support") {
				_Send(_supportclients, "support", parts[1], parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : null);
			} else if (parts.Length >= 3 && parts[0] == "push") {
				_Send(_pushclients, "push", "command", new JDictionary {
					{ "namespace", parts[1] },
					{ "name", parts[2] },
					{ "args", parts.Length > 3 ? JSON.JsonDecode(parts[3]) : new JDictionary() },
				}.ToOneLine());
			} else if (parts.Length == 3 && parts[0] == "bit") {
				_Send(_pushclients, "bit", "bit", new JDictionary { { "name", parts[1] }, { "value", parts[2] } }.ToOneLine());
			} else if (parts.Length != 0) {
				Print("unknown command: " + line);
			}
		}
	}

	public static class Program {
		public static void Main(string[] args) {
			var cloud = new CloudServer(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]), args.Length > 3 ? args[3] : "uploads");
			cloud.Start();
			string line;
			while ((line = Console.ReadLine()) != null)
				cloud.Command(line);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
