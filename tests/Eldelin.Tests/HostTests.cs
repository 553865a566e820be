/*
 * Checks host services with the stubs in place: messages between processes over IPC, sleep, wake
 * and clock notifications, hardware and screen details, crash-report text and the
 * unhandled-exception hook. Cross-process cases start the test assembly itself under dotnet with a
 * scenario name, which Program.Main turns into IPC.SendMessage or Crash. Code that must run on a
 * particular thread is posted either to an EventLoop started on a thread of its own or to
 * ApplicationHelper's main thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AppKit;
using Base;
using Foundation;
using OSXUtils;
using Xunit;
using Zalsabex.Exceptions;

namespace Eldelin.Tests {
	public class HostTests {
		[Fact]
		public void IpcFromAnotherProcessArrivesOnTheServersThreadUntilDisposed() {
			var loop = new EventLoop();
			var got = new BlockingCollection<(string text, int thread)>();
			var loopthread = 0;
			IDisposable server = null;
			var ready = new ManualResetEventSlim();
			// Both servers are created on the loop thread, and the handler records its thread, so
			// the assert below can show that the message was delivered there.
			loop.Post(_ => {
				loopthread = Environment.CurrentManagedThreadId;
				server = IPC.CreateServer("t.ipc", m => got.Add((m, Environment.CurrentManagedThreadId)));
				// A second server with another id; a message reaching it would add an "other"
				// entry and fail the checks below.
				IPC.CreateServer("t.other", m => got.Add(("other " + m, 0)));
				ready.Set();
			}, null);
			new Thread(loop.Start) { IsBackground = true }.Start();
			ready.Wait();

			Send("t.ipc", "hello");
			Assert.True(got.TryTake(out var r, 5000));
			Assert.Equal(("hello", loopthread), r);
			// Exactly one delivery: nothing else may arrive within 300 ms.
			Assert.False(got.TryTake(out _, 300));

			// After Dispose the sender still exits with 0, but nothing may be delivered.
			server.Dispose();
			Send("t.ipc", "after");
			Assert.False(got.TryTake(out _, 500));
		}

		static void Send(string ipc_id, string message) {
			// Runs this assembly as a separate process with the send scenario and requires exit
			// code 0.
			var p = Process.Start("dotnet", $"\"{typeof(HostTests).Assembly.Location}\" send {ipc_id} {message}");
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
		}

		[Fact]
		public void SystemNotificationRaisesWakeSleepAndClockChange() {
			var seen = new BlockingCollection<string>();
			SystemNotification.Instance.DidWake += () => seen.Add("wake");
			SystemNotification.Instance.WillSleep += () => seen.Add("sleep");
			SystemNotification.Instance.TimeChanged += () => seen.Add("time");
			var ready = new ManualResetEventSlim();
			// ApplicationHelper runs posted actions in order on one thread, so once this action
			// has run, any work posted earlier has run too, before the notifications are posted.
			ApplicationHelper.PostToMainThread(ready.Set);
			ready.Wait();

			NSWorkspace.SharedWorkspace.NotificationCenter.PostNotificationName("NSWorkspaceWillSleepNotification", null);
			NSWorkspace.SharedWorkspace.NotificationCenter.PostNotificationName("NSWorkspaceDidWakeNotification", null);
			NSNotificationCenter.DefaultCenter.PostNotificationName("NSSystemClockDidChangeNotification", null);
			// The events must arrive in the order the notifications were posted.
			Assert.Equal(new[] { "sleep", "wake", "time" }, seen.Take(3).ToArray());
		}

		[Fact]
		public void HardwareInfoComesFromThisMachine() {
			var cpu = Assert.Single(CpuInfo.GetCpuInfos());
			Assert.False(string.IsNullOrWhiteSpace(cpu.Description));
			Assert.DoesNotContain("  ", cpu.Description);
			Assert.Equal(File.ReadLines("/proc/cpuinfo").Count(l => l.StartsWith("processor")), cpu.NumberOfLogicalProcessors);
			// The core count must lie between 1 and the logical processor count.
			Assert.InRange(cpu.NumberOfCores.Value, 1, cpu.NumberOfLogicalProcessors.Value);
			Assert.Equal(Environment.Is64BitOperatingSystem, cpu.Is64Bit);
			Assert.Equal(cpu.NumberOfCores, CpuInfo.AvailableNumberOfCores);
			Assert.Equal(cpu.Description, cpu.ToJSON()["description"]);

			// /proc/meminfo pads its values with spaces and gives them in kB, hence
			// RemoveEmptyEntries and the factor 1024: a MemTotal of 2048 kB is 2097152 bytes.
			var memtotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
			Assert.Equal(long.Parse(memtotal) * 1024, MachineInfo.TotalRAMBytes);

			var screen = Assert.Single(ScreenInfo.GetScreenInfos());
			Assert.True(screen.IsPrimary);
			// The screen is expected to be a fixed virtual 1920x1080 primary display at the
			// origin.
			Assert.Equal("{\"name\":\"Virtual Screen\",\"is_primary\":true,\"x\":0,\"y\":0,\"w\":1920,\"h\":1080}", screen.ToJSON().ToOneLine());
		}

		[Fact]
		public void CrashReportsDescribeTheSystemAndTheExceptionInnerFirst() {
			var sys = ExceptionUtils.SysInfoToString();
			// The system info opens with a local time line, and each label is padded to a fixed
			// column.
			Assert.Matches(@"^Local Time:            \d\d/\d\d/\d{4} \d\d:\d\d:\d\d [+-]\d\d:\d\d\n", sys);
			Assert.Contains("Device Serial Number:  " + Debug.SerialNumber, sys);
			Assert.Contains("Zalsabex Version:       0", sys);
			Assert.Contains("OS Version:            " + Utils.OSVersion, sys);
			Assert.Contains("Hardware Version:      " + HardwareInfo.GetSysctlString("hw.model"), sys);
			Assert.Contains("CPU0 Description:      " + CpuInfo.GetCpuInfos()[0].Description + " (64-bit)", sys);
			Assert.Contains("SCREEN0 Name:          Virtual Screen (primary)\nSCREEN0 Bounds:        0,0 1920x1080", sys);

			Exception e;
			try {
				var inner = new ArgumentException("the cause");
				inner.Data["key"] = "value";
				throw new InvalidOperationException("the effect", inner);
			} catch (Exception x) {
				e = x;
			}
			var text = ExceptionUtils.ExceptionToString("", e, "pfx");
			// The inner exception is written before the outer one, and the prefix goes in front of
			// the outer message as "pfx: ".
			Assert.True(text.IndexOf("Inner Exception Message:     the cause") < text.IndexOf("Outer Exception Message:     pfx: the effect"));
			Assert.Contains("Inner Exception Data:        \n      data[key] = 'value'\n", text);
			Assert.Contains("Outer Exception Data:        none\n", text);
			// The stack trace is included, so the name of this throwing method appears in the
			// text.
			Assert.Contains(nameof(CrashReportsDescribeTheSystemAndTheExceptionInnerFirst), text);

			var info = new ExceptionInfo(e);
			Assert.Equal(typeof(InvalidOperationException).FullName, info.ExceptionType);
			Assert.Equal(info.SystemInfo + "\n" + info.Description, info.ToString());
		}

		[Fact]
		public void AnUnhandledExceptionReachesTheHandlerAndExitsWithSix() {
			// The child prints one line per step of Crash and must end with exit code 6.
			var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(HostTests).Assembly.Location}\" crash") { RedirectStandardOutput = true });
			var output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			Assert.Equal(6, p.ExitCode);
			Assert.Equal("null handler refused\nsecond init refused\nhandled System.ApplicationException True\n", output);
		}

		internal static void Crash() {
			try {
				UnhandledExceptionManager.Init(null, null);
			} catch (ArgumentNullException) {
				Console.WriteLine("null handler refused");
			}
			// The handler prints the exception type and whether the description holds the message
			// thrown below.
			UnhandledExceptionManager.Init(null, info => Console.WriteLine($"handled {info.ExceptionType} {info.Description.Contains("crash on a thread")}"));
			try {
				UnhandledExceptionManager.Init(null, info => { });
			} catch (InvalidOperationException) {
				Console.WriteLine("second init refused");
			}
			new Thread(() => throw new ApplicationException("crash on a thread")).Start();
			// Keeps the main thread alive while the other thread's exception is handled; the
			// parent expects the process to end with 6 rather than by returning from Main.
			Thread.Sleep(10000);
		}
	}
}
