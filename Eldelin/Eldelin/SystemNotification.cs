/*
 * Turns macOS wake, sleep and system clock change notifications into the DidWake, WillSleep and
 * TimeChanged events of one process-wide instance. Its Helper registers the observers through
 * ApplicationHelper.PostToMainThread. The handlers then look up the events through Instance and
 * raise those that have subscribers.
 */
using System;
using AppKit;
using Base;
using Foundation;
using OSXUtils;
using ObjCRuntime;

namespace Eldelin {
	public class SystemNotification {
		private Helper _helper;

		private SystemNotification() {
			_helper = new Helper();
		}

		public static SystemNotification Instance {
			get { return Singleton.instance; }
		}
		class Singleton {
			internal static readonly SystemNotification instance = new SystemNotification();
		}

		public event Action DidWake;
		public event Action WillSleep;
		public event Action TimeChanged;

		[Register]
		public class Helper : NSObject {
			private bool _disposed;
			private object _disposelock = new object();

			public Helper() {
				ApplicationHelper.PostToMainThread(delegate {
					using (new NSAutoreleasePool()) {
						var notecenter = NSWorkspace.SharedWorkspace.NotificationCenter;
						// Wake and sleep come from the workspace notification center through
						// exported selectors, while clock changes come from the default center
						// through a delegate.
						notecenter.AddObserver(this, new Selector("ev_DidWake:"), new NSString("NSWorkspaceDidWakeNotification"), null);
						notecenter.AddObserver(this, new Selector("ev_WillSleep:"), new NSString("NSWorkspaceWillSleepNotification"), null);
						NSNotificationCenter.DefaultCenter.AddObserver(new NSString("NSSystemClockDidChangeNotification"), this.ev_TimeChanged);
					}
				});
			}

			protected override void Dispose(bool disposing) {
				// _disposed is checked again inside the lock, so only one call posts the observer
				// removal and reaches base.Dispose; later calls return early.
				if (_disposed)
					return;
				lock (_disposelock) {
					if (_disposed)
						return;
					ApplicationHelper.PostToMainThread(delegate {
						using (new NSAutoreleasePool()) {
							NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver(this);
						}
					});
					_disposed = true;
				}
				base.Dispose(disposing);
			}

			[Export("ev_DidWake:")]
			public void ev_DidWake(NSNotification n) {
				if (SystemNotification.Instance.DidWake != null) {
					SystemNotification.Instance.DidWake();
				}
			}

			[Export("ev_WillSleep:")]
			public void ev_WillSleep(NSNotification n) {
				if (SystemNotification.Instance.WillSleep != null) {
					SystemNotification.Instance.WillSleep();
				}
			}

			public void ev_TimeChanged(NSNotification n) {
				if (SystemNotification.Instance.TimeChanged != null) {
					SystemNotification.Instance.TimeChanged();
				}
			}
		}
	}
}
