using System.Collections.Generic;
using System.Threading;
using AppKit;
using Base;
using Foundation;

namespace Eldelin {
	public class ScreenInfo {
		public string Name;
		public bool IsPrimary;
		public int X,Y,Width,Height;

		public JDictionary ToJSON() {
			var rv = new JDictionary {
				{"name", Name},
				{"is_primary", IsPrimary},
				{"x", X},
				{"y", Y},
				{"w", Width},
				{"h", Height}
			};
			return rv;
		}

		/// <summary>
		/// Always empty, so "screens" is sent as an empty list.
		/// </summary>
		public static IList<ScreenInfo> GetScreenInfos() {
			var rv = new List<ScreenInfo>();
			return rv;
		}

		/// <summary>
		/// Returns false if thunk hasn't finished within timeout_ms; the thread keeps running, and
		/// being a background thread it doesn't hold the process open.
		/// </summary>
		private static bool _RunWithTimeout(System.Action thunk, int timeout_ms) {
			var wh = new ManualResetEvent(false);
			new Thread(() => {
				var ap = new NSAutoreleasePool();
				thunk();
				ap.Dispose();
				wh.Set();
			}) {
				IsBackground = true
			}.Start();
			return wh.WaitOne(timeout_ms);
		}
	}
}
