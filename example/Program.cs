/*
 * Starts a sample program that wires up the library's services in dependency order, then hands
 * control to an event loop. The exception manager, EventManager and DeviceMap are set up before
 * anything reports through them. The IPC and sleep/wake setup is posted to the loop rather than
 * run directly in Main.
 */
using System;
using System.IO;
using Base;
using Eldelin;
using Eldelin.Client;
using Zalsabex.Analytics;
using Zalsabex.Exceptions;

namespace Example {
	/// <summary>
	/// Uses the library as a program does: crash reports, analytics, the device map and push
	/// commands, remote support, IPC and sleep/wake notifications, then runs its event loop.
	/// Settings: -servicesurl=URL, -pushurl=mootcp://HOST:PORT, -remotesupport=URL.
	/// </summary>
	public static class Program {
		public static void Main(string[] args) {
			Utils.SetApplicationName("Example", "Example");
			DebugBits.Init();
			UnhandledExceptionManager.Init(new UnhandledExceptionManagerHooks(), info => Console.WriteLine("crash:\n" + info));
			// Must be set before the Report call below. EventsProxy.Push also reads this instance
			// for user ids and super properties, sending empty ones while it is null.
			EventManager.Instance = new EventManager(Path.Combine(Utils.GetLocalApplicationDataDirectory(), "Analytics"));
			DeviceMap.InitInstance("example", Environment.MachineName, new JDictionary());
			ClientSupport.Init(true);
			// The "sysinfo" request is answered with a "Success" completion carrying the system
			// info under "commands".
			RemoteSupportCommands.Instance.Register("sysinfo", (cx, msg) => cx.Complete("Success", new JDictionary { { "commands", RemoteSupport.GetSystemInfo() } }));

			var loop = new EventLoop();
			loop.Post(_ => {
				IPC.CreateServer("example", message => Console.WriteLine("ipc: " + message));
				IPC.SendMessage("example", "hello from " + Utils.AppName);
				SystemNotification.Instance.DidWake += () => Console.WriteLine("did wake");
				SystemNotification.Instance.WillSleep += () => Console.WriteLine("will sleep");
				SystemNotification.Instance.TimeChanged += () => Console.WriteLine("time changed");
			}, null);

			var url = EldelinCommandLine.Get("remotesupport");
			// Without -remotesupport, no remote-support client is created.
			if (url != null)
				new RemoteSupport(url);
			// The type contains a dot; the Cloud stub answers 400 to an events batch if any event
			// type lacks one.
			EventManager.Instance.Report(new Event { Type = "example.started", Properties = { { "args", args.Length } } });
			DeviceMap.Instance.ChangeMyInfo("started", DateTime.UtcNow.ToString("o"));
			Console.WriteLine("support package: " + ClientSupport.DumpSupportPackage());
			loop.Start();
		}
	}
}
