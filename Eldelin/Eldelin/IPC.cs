/*
 * Passes string messages between processes through the macOS distributed notification center, with
 * ipc_id as the notification name and the text under a "message" key in the user info. A receiver
 * from CreateServer captures the creating code's CallingThread and hands each message to it
 * through Post before calling the handler.
 */
using System;
using Foundation;
using Base;

namespace Eldelin {
	public class IPC {
		public delegate void MessageHandler(string message);

		[Register]
		public class NotificationReceiver : NSObject {
			private CallingThread	_cx;
			private MessageHandler	_msg;

			/// <summary>
			/// Used when the runtime wraps an existing native object; like the parameterless
			/// constructor, it sets no handler, so notifications are ignored.
			/// </summary>
			public NotificationReceiver(IntPtr nativePointer) : base(nativePointer) {
			}

			public NotificationReceiver() {
			}

			public NotificationReceiver(string ipc_id, MessageHandler msg) {
				_cx = CallingThread.Current;
				_msg = msg;

				using (new NSAutoreleasePool()) {
					var notecenter = (NSDistributedNotificationCenter) NSDistributedNotificationCenter.DefaultCenter;
					notecenter.AddObserver(this,
						new ObjCRuntime.Selector("notificationReceived:"),
						ipc_id,
						"",
						NSNotificationSuspensionBehavior.DeliverImmediately
					);
				}
			}

			[Export("notificationReceived:")]
			public void NotificationReceived(NSNotification note) {
				using (new NSAutoreleasePool()) {
					var message = (string) (NSString) note.UserInfo.ObjectForKey(new NSString("message"));
					if (_msg != null) {
						_cx.Post(delegate {
							_msg(message);
						});
					}
				}
			}
		}

		public static bool SendMessage(string ipc_id, string message) {
			using (new NSAutoreleasePool()) {
				var notecenter = (NSDistributedNotificationCenter) NSDistributedNotificationCenter.DefaultCenter;
				var userinfo = NSDictionary.FromObjectAndKey(new NSString(message), new NSString("message"));
				notecenter.PostNotificationName(ipc_id, "", userinfo, true);
			}
			// Returns true whenever posting does not throw.
			return true;
		}

		public static IDisposable CreateServer(string ipc_id, MessageHandler cb) {
			return new NotificationReceiver(ipc_id, cb);
		}
	}
}
