// Stand-in for the macOS host's Foundation, AppKit, ObjCRuntime and CoreGraphics bindings, which
// cannot be had here: only the members the library calls. Notifications are delivered in this
// process, at once, on the posting thread; a Selector observer is called through the method
// whose [Export] names that selector.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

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
		private readonly Dictionary<NSObject, NSObject> _items = new Dictionary<NSObject, NSObject>();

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
	/// Delivers to the observers of this process.
	/// </summary>
	public class NSDistributedNotificationCenter : NSNotificationCenter {
		public static new NSNotificationCenter DefaultCenter { get; } = new NSDistributedNotificationCenter();

		public void AddObserver(NSObject observer, ObjCRuntime.Selector aSelector, string notificationName, string notificationObject, NSNotificationSuspensionBehavior suspensionBehavior) {
			_Add(observer, notificationName, aSelector);
		}

		public void PostNotificationName(string name, string anObject, NSDictionary userInfo, bool deliverImmediately) {
			PostNotificationName(name, new NSString(anObject), userInfo);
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

	public class NSWorkspace : NSObject {
		public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();
		public NSNotificationCenter NotificationCenter { get; } = new NSNotificationCenter();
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
