/*
 * Lists the host's screens and their frames through NSScreen on a helper thread, waiting at most
 * five seconds. Frame values are truncated to int, so a width of 1440.5 becomes 1440.
 */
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
		/// The host's screens, the first one primary; empty when they cannot be read in time.
		/// </summary>
		public static IList<ScreenInfo> GetScreenInfos() {
			var rv = new List<ScreenInfo>();
			List<ScreenInfo> found = null;
			// The list is taken only if the thread finished within 5000 ms; a late result is
			// ignored.
			if (_RunWithTimeout(() => {
				var screens = NSScreen.Screens;
				var list = new List<ScreenInfo>();
				for (int i = 0; i < screens.Length; i++) {
					var f = screens[i].Frame;
					list.Add(new ScreenInfo { Name = screens[i].LocalizedName, IsPrimary = i == 0, X = (int)f.X, Y = (int)f.Y, Width = (int)f.Width, Height = (int)f.Height });
				}
				found = list;
			}, 5000) && found != null)
				rv = found;
			return rv;
		}

		private static bool _RunWithTimeout(System.Action thunk, int timeout_ms) {
			var wh = new ManualResetEvent(false);
			new Thread(() => {
				var ap = new NSAutoreleasePool();
				thunk();
				ap.Dispose();
				wh.Set();
			}) {
				// A background thread lets the process exit even if the screen query never
				// returns; WaitOne returns false on timeout.
				IsBackground = true
			}.Start();
			return wh.WaitOne(timeout_ms);
		}
	}
}
