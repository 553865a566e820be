using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Base;
using Eldelin.JSONExtensions;
using Zalsabex.Moo;

namespace Eldelin {
	/// <summary>
	/// The push client: connects over Moo to -pushurl (mootcp://HOST:PORT), registers this device
	/// with its info, and takes the broker's requests: "command" runs a push command, "bit" sets a
	/// bit. A refused or lost connection is dropped and tried again every 5 seconds.
	/// </summary>
	public class ZalsabexPush {
		public static ZalsabexPush Instance { get; private set; }

		/// <summary>
		/// 2 while the bit zalsabex.broker.push_ver_2 reads true (the default), else 1.
		/// </summary>
		public static int PushVersion {
			get { return Bits.Get("zalsabex.broker.push_ver_2").GetBool(true) ? 2 : 1; }
		}

		protected readonly object _lock = new object();
		protected MooConnection _moo;
		protected string _myinfo;
		protected string _neighborhood;

		public static void InitInstanceInternal(string type, string id, string myinfo) {
			var push = new ZalsabexPushVer1 { _myinfo = myinfo };
			Instance = push;
			var url = EldelinCommandLine.Get("pushurl");
			if (string.IsNullOrEmpty(url)) {
				Log.WriteError("[push] no -pushurl given, not connecting");
				return;
			}
			Task.Run(() => push._Connect(new Uri(url)));
		}

		private void _Connect(Uri url) {
			try {
				var tcp = new TcpClient(url.Host, url.Port);
				var moo = new MooConnection(new MooSocketTransport(tcp.Client));
				moo.RequestReceived += ev_request;
				moo.Disconnected += reason => {
					lock (_lock)
						_moo = null;
					_Retry(url, "disconnected: " + reason);
				};
				lock (_lock) {
					_moo = moo;
					// The registration carries the latest info, and the neighborhood follows it.
					_Send("register", _myinfo);
					if (_neighborhood != null)
						_Send("change_neighborhood", _neighborhood);
				}
				moo.Start();
			} catch (Exception e) {
				_Retry(url, $"could not connect to {url}: {e.Message}");
			}
		}

		private void _Retry(Uri url, string why) {
			Log.WriteError($"[push] {why}; trying again in 5 s");
			Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => _Connect(url));
		}

		/// <summary>
		/// Without a connection the change is only kept; a failed send closes the connection, whose
		/// end connects again.
		/// </summary>
		protected void _Send(string name, string json) {
			if (_moo == null)
				return;
			try {
				_moo.SendRequest(MooMessage.FromJson(name, json));
			} catch (Exception e) {
				Log.WriteWarning($"[push] could not send {name}: {e.Message}");
				_moo.Dispose();
				_moo = null;
			}
		}

		private void ev_request(MooRequestContext cx, MooMessage msg) {
			try {
				var j = msg.GetJDictionaryContent();
				if (msg.Name == "command") {
					cx.Complete(PushCommands.Instance.Run(j.GetString("namespace"), j.GetString("name"), j.TryGetValue("args", out var args) ? args as JDictionary : null));
				} else if (msg.Name == "bit") {
					Bits.Get(j.GetString("name")).Set(j.GetString("value"));
					cx.Complete("Success");
				} else {
					cx.Complete("InvalidRequest");
				}
			} catch (Exception e) {
				Log.WriteError("[push] " + e);
				cx.Complete("UnexpectedError");
			}
		}
	}

	/// <summary>
	/// Version 1 of the broker protocol: info and neighborhood changes go to the broker.
	/// </summary>
	public class ZalsabexPushVer1 : ZalsabexPush {
		public void ChangeMyInfo(string json) {
			lock (_lock) {
				_myinfo = json;
				_Send("change_myinfo", json);
			}
		}

		/// <summary>
		/// Null means no neighbors.
		/// </summary>
		public void ChangeNeighborhood(string json) {
			lock (_lock) {
				_neighborhood = json;
				_Send("change_neighborhood", json);
			}
		}
	}

	/// <summary>
	/// The commands the push broker may run, by namespace and name.
	/// </summary>
	public class PushCommands {
		public static readonly PushCommands Instance = new PushCommands();

		private readonly ConcurrentDictionary<string, Action<JDictionary>> _commands = new ConcurrentDictionary<string, Action<JDictionary>>();

		public void Register(string ns, string name, string doc, Action<JDictionary> handler) {
			_commands[ns + "." + name] = handler;
		}

		/// <summary>
		/// "InvalidRequest" for an unknown command, "UnexpectedError" for one that throws, else
		/// "Success".
		/// </summary>
		public string Run(string ns, string name, JDictionary args) {
			if (!_commands.TryGetValue(ns + "." + name, out var handler))
				return "InvalidRequest";
			try {
				handler(args ?? new JDictionary());
				return "Success";
			} catch (Exception e) {
				Log.WriteError($"[push] {ns}.{name}: {e}");
				return "UnexpectedError";
			}
		}
	}

	public static class ZalsabexPushCommonHelpers {
		private static readonly char[] _invalid = System.IO.Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").ToArray();

		/// <summary>
		/// One safe zip path part: separators and characters not allowed in file names become '_',
		/// and ".." goes.
		/// </summary>
		public static string CleanPath(string part) {
			var clean = new string(part.Select(c => _invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
			return clean.Replace("..", "_");
		}
	}
}
