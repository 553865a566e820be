// Stand-in for the macOS host's Foundation, AppKit, ObjCRuntime and CoreGraphics bindings, which
// cannot be had here: only the members the library calls. Notifications are delivered at once,
// on the posting thread; the distributed center's reach every process of this user on this
// machine, on a thread of their own. A Selector observer is called through the method whose
// [Export] names that selector. The host's system events come from this machine's signals:
// SIGTSTP (Ctrl+Z) posts NSWorkspaceWillSleepNotification and the process then stops, SIGCONT
// (fg) posts NSWorkspaceDidWakeNotification, SIGUSR1 posts NSSystemClockDidChangeNotification.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

namespace ObjCRuntime {
	public class Selector {
		public string Name { get; }

		public Selector(string name) {
			Name = name;
		}
	}
}

namespace Foundation {
	[AttributeUsage(AttributeTargets.Class)]
	public class RegisterAttribute : Attribute {
	}

	[AttributeUsage(AttributeTargets.Method)]
	public class ExportAttribute : Attribute {
		public string Selector { get; }

		public ExportAttribute(string selector) {
			Selector = selector;
		}
	}

	public class NSObject : IDisposable {
		internal bool IsDisposed;

		public NSObject() {
		}

		public NSObject(IntPtr handle) {
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// A released object gets no more notifications.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			IsDisposed = true;
		}
	}

	public class NSAutoreleasePool : NSObject {
	}

	public class NSString : NSObject {
		private readonly string _value;

		public NSString(string value) {
			_value = value;
		}

		public override string ToString() => _value;
		public override bool Equals(object obj) => obj is NSString s && s._value == _value;
		public override int GetHashCode() => _value?.GetHashCode() ?? 0;
		public static explicit operator string(NSString s) => s?._value;
	}

	public class NSDictionary : NSObject {
		internal readonly Dictionary<NSObject, NSObject> _items = new Dictionary<NSObject, NSObject>();

		public static NSDictionary FromObjectAndKey(NSObject obj, NSObject key) {
			var d = new NSDictionary();
			d._items[key] = obj;
			return d;
		}

		public NSObject ObjectForKey(NSObject key) {
			return _items.TryGetValue(key, out var o) ? o : null;
		}
	}

	public class NSNotification : NSObject {
		public string Name { get; internal set; }
		public NSObject Object { get; internal set; }
		public NSDictionary UserInfo { get; internal set; }
	}

	public enum NSNotificationSuspensionBehavior {
		Drop = 1,
		Coalesce = 2,
		Hold = 3,
		DeliverImmediately = 4
	}

	public class NSNotificationCenter : NSObject {
		private readonly List<(NSObject observer, string name, Action<NSNotification> deliver)> _observers = new List<(NSObject, string, Action<NSNotification>)>();

		public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

		public void AddObserver(NSObject observer, ObjCRuntime.Selector aSelector, NSString aName, NSObject anObject) {
			_Add(observer, (string)aName, aSelector);
		}

		public NSObject AddObserver(NSString aName, Action<NSNotification> notify) {
			var token = new NSObject();
			lock (_observers)
				_observers.Add((token, (string)aName, notify));
			return token;
		}

		public void RemoveObserver(NSObject observer) {
			lock (_observers)
				_observers.RemoveAll(o => o.observer == observer);
		}

		public void PostNotificationName(string aName, NSObject anObject, NSDictionary aUserInfo = null) {
			var note = new NSNotification { Name = aName, Object = anObject, UserInfo = aUserInfo };
			List<(NSObject observer, string name, Action<NSNotification> deliver)> targets;
			lock (_observers)
				targets = _observers.Where(o => o.name == aName && !o.observer.IsDisposed).ToList();
			foreach (var t in targets)
				t.deliver(note);
		}

		protected void _Add(NSObject observer, string name, ObjCRuntime.Selector aSelector) {
			var method = observer.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.First(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == aSelector.Name);
			lock (_observers)
				_observers.Add((observer, name, n => method.Invoke(observer, new object[] { n })));
		}
	}

	/// <summary>
	/// Delivers to the observers of every process of this user on this machine, the posting one
	/// included. Each observing process listens on one Unix-domain datagram socket, named by its
	/// process id, in this user's folder under the temp folder. A post sends the name and the
	/// userInfo's string entries, as one JSON array, to every socket there, and removes a socket
	/// whose process has gone.
	/// </summary>
	public class NSDistributedNotificationCenter : NSNotificationCenter {
		private static readonly string _folder = Path.Combine(Path.GetTempPath(), "NSDistributedNotificationCenter-" + Environment.UserName);
		private readonly object _lock = new object();
		private Socket _socket;

		public static new NSNotificationCenter DefaultCenter { get; } = new NSDistributedNotificationCenter();

		public void AddObserver(NSObject observer, ObjCRuntime.Selector aSelector, string notificationName, string notificationObject, NSNotificationSuspensionBehavior suspensionBehavior) {
			_Add(observer, notificationName, aSelector);
			lock (_lock) {
				if (_socket != null)
					return;
				Directory.CreateDirectory(_folder);
				var path = Path.Combine(_folder, Environment.ProcessId + ".sock");
				File.Delete(path);
				_socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
				_socket.Bind(new UnixDomainSocketEndPoint(path));
			}
			new Thread(_Receive) { IsBackground = true }.Start();
		}

		private void _Receive() {
			var buf = new byte[65536];
			while (true) {
				var parts = JsonSerializer.Deserialize<string[]>(buf.AsSpan(0, _socket.Receive(buf)));
				var userinfo = new NSDictionary();
				for (var i = 1; i + 1 < parts.Length; i += 2)
					userinfo._items[new NSString(parts[i])] = new NSString(parts[i + 1]);
				PostNotificationName(parts[0], null, userinfo);
			}
		}

		public void PostNotificationName(string name, string anObject, NSDictionary userInfo, bool deliverImmediately) {
			var parts = new List<string> { name };
			foreach (var (key, value) in userInfo?._items ?? new Dictionary<NSObject, NSObject>())
				if (key is NSString && value is NSString)
					parts.AddRange(new[] { key.ToString(), value.ToString() });
			var datagram = JsonSerializer.SerializeToUtf8Bytes(parts);
			using var sender = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);
			foreach (var path in Directory.CreateDirectory(_folder).GetFiles("*.sock")) {
				try {
					sender.SendTo(datagram, new UnixDomainSocketEndPoint(path.FullName));
				} catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused) {
					path.Delete();
				}
			}
		}
	}
}

namespace CoreGraphics {
	public struct CGRect {
		public double X, Y, Width, Height;
	}
}

namespace AppKit {
	using Foundation;

	/// <summary>
	/// Raises the host's sleep, wake and clock-change notifications from this machine's signals.
	/// </summary>
	public class NSWorkspace : NSObject {
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
		public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();

		// Linux numbers: SIGUSR1 is 10, SIGSTOP 19.
		[System.Runtime.Versioning.SupportedOSPlatform("linux")]
		private static readonly PosixSignalRegistration[] _signals = {
			PosixSignalRegistration.Create(PosixSignal.SIGTSTP, c => {
				// The runtime does not stop the process itself.
				c.Cancel = true;
				SharedWorkspace.NotificationCenter.PostNotificationName("NSWorkspaceWillSleepNotification", null);
				kill(Environment.ProcessId, 19);
			}),
			PosixSignalRegistration.Create(PosixSignal.SIGCONT, c => SharedWorkspace.NotificationCenter.PostNotificationName("NSWorkspaceDidWakeNotification", null)),
			PosixSignalRegistration.Create((PosixSignal)10, c => {
				c.Cancel = true;
				NSNotificationCenter.DefaultCenter.PostNotificationName("NSSystemClockDidChangeNotification", null);
			}),
		};

		[DllImport("libc")]
		private static extern int kill(int pid, int sig);
	}

	/// <summary>
	/// One plain virtual screen.
	/// </summary>
	public class NSScreen : NSObject {
		public static NSScreen[] Screens { get; } = { new NSScreen() };
		public CoreGraphics.CGRect Frame { get; } = new CoreGraphics.CGRect { Width = 1920, Height = 1080 };
		public string LocalizedName { get; } = "Virtual Screen";
	}
}
