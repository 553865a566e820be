/*
 * Runs the built ZalleRo launcher as a real process in a copied folder and watches its printed
 * status lines and its RAATServer and ZalleRoHelper children through /proc. Each test waits for a
 * status such as "Running", then kills children, starts a second instance, leaves files out or
 * sends SIGTERM to check restarts, exit codes and cleanup. Launcher.Dispose kills the whole tree
 * and waits for RAATServer to vanish, so the next test starts clean. The assembly-wide attribute
 * below runs all tests one at a time, because they share the process table and static state such
 * as EldelinCommandLine.Args.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Base;
using Eldelin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eldelin.Tests {
	/// <summary>
	/// The built ZalleRo, copied to a folder of its own and run as a process.
	/// </summary>
	class Launcher : IDisposable {
		public readonly Process Process;
		public readonly List<string> Lines = new List<string>();

		public static string Copy(params string[] leaveOut) {
			// Maps the test output path onto the launcher's own output path; for example
			// ".../tests/Eldelin.Tests/bin/Debug/" becomes ".../ZalleRo/bin/Debug/".
			var from = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Eldelin.Tests"), "ZalleRo");
			var dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app");
			Directory.CreateDirectory(dir);
			// leaveOut names files to skip, which lets a test copy an incomplete build.
			foreach (var f in Directory.GetFiles(from).Where(f => !leaveOut.Contains(Path.GetFileName(f))))
				File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			return dir;
		}

		public Launcher(string dir, string args) {
			Process = Process.Start(new ProcessStartInfo(Path.Combine(dir, "ZalleRo"), args) { RedirectStandardOutput = true });
			// Output arrives on another thread, so Lines is touched only under its lock; a null
			// Data marks the end of output.
			Process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Lines) Lines.Add(e.Data); };
			Process.BeginOutputReadLine();
		}

		/// <summary>
		/// Returns the index of the first line equal to line at or after from, polling every 50 ms
		/// for up to 20 s.
		/// </summary>
		public int WaitFor(string line, int from = 0) {
			for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 20000; Thread.Sleep(50))
				lock (Lines)
					for (var i = from; i < Lines.Count; i++)
						if (Lines[i] == line)
							return i;
			throw new TimeoutException($"no '{line}' in:\n{string.Join("\n", Lines)}");
		}

		/// <summary>
		/// Live children of pid, with their names.
		/// </summary>
		public static Dictionary<int, string> Children(int pid) {
			var rv = new Dictionary<int, string>();
			foreach (var d in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))) {
				try {
					var stat = File.ReadAllText($"/proc/{d}/stat");
					// The command name in stat sits in parentheses and may hold spaces, so parsing
					// starts after the last ")". For "42 (ZalleRoHelper) S 7 ..." the fields are
					// "S", "7", ..., that is, the state and then the parent pid. Zombies (Z) are
					// not counted.
					var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
					if (fields[1] == pid.ToString() && fields[0] != "Z")
						rv[int.Parse(d)] = File.ReadAllText($"/proc/{d}/comm").Trim();
				} catch {
				}
			}
			return rv;
		}

		public void Dispose() {
			// Taken before the kill, because once the launcher is gone its children are reparented
			// and no longer found under its pid.
			var children = Children(Process.Id).Keys;
			try { Process.Kill(true); } catch { }
			foreach (var c in children)
				try { System.Diagnostics.Process.GetProcessById(c).Kill(); } catch { }
			Process.WaitForExit(10000);
			// A stand-in that is still in the process table would be taken for a running RAATServer.
			for (var i = 0; i < 100 && System.Diagnostics.Process.GetProcessesByName("RAATServer").Length != 0; i++)
				Thread.Sleep(50);
		}
	}

	public class LauncherTests {
		[Fact]
		public void StartsBothChildrenAndHandsOnItsArguments() {
			using var l = new Launcher(Launcher.Copy(), "-app=t_start -logtoconsole extra");
			var running = l.WaitFor("Running");
			Assert.Equal("Initializing", l.Lines.First(x => x == "Initializing" || x.StartsWith("Not Running") || x == "Running"));
			// Before the first Running, one of the two Not Running forms must have been printed.
			Assert.Contains(l.Lines.Take(running), x => x == "Not Running (o.)" || x == "Not Running (.o)");
			// The helper is expected to print its arguments: the launcher's own, followed by
			// -app=t_start -logtoconsole appended again.
			l.WaitFor("ZalleRoHelper: -app=t_start -logtoconsole extra -app=t_start -logtoconsole");
			Assert.Equal(new[] { "RAATServer", "ZalleRoHelper" }, Launcher.Children(l.Process.Id).Values.OrderBy(x => x));
		}

		[Fact]
		public void RestartsAKilledChildAboutTwoSecondsLater() {
			using var l = new Launcher(Launcher.Copy(), "-app=t_restart");
			var at = l.WaitFor("Running");
			var helper = Launcher.Children(l.Process.Id).Single(c => c.Value == "ZalleRoHelper").Key;
			Process.GetProcessById(helper).Kill();
			// Searches only after the first Running, so the status must drop and then come back.
			// The restart is timed from the drop and must take 1 to 10 s.
			var down = l.WaitFor("Not Running (o.)", at);
			var sw = Stopwatch.StartNew();
			l.WaitFor("Running", down);
			Assert.InRange(sw.ElapsedMilliseconds, 1000, 10000);
			// The killed pid may not reappear as a live child.
			Assert.DoesNotContain(helper, Launcher.Children(l.Process.Id).Keys);
		}

		[Fact]
		public void ConnectsToARAATServerThatAlreadyRuns() {
			var dir = Launcher.Copy();
			// A RAATServer started beforehand; the launcher must use it and start only the helper.
			var raat = Process.Start(Path.Combine(dir, "RAATServer"));
			try {
				using var l = new Launcher(dir, "-app=t_connect");
				l.WaitFor("Running");
				Thread.Sleep(500);
				Assert.Equal(new[] { "ZalleRoHelper" }, Launcher.Children(l.Process.Id).Values);
			} finally {
				raat.Kill();
			}
		}

		[Fact]
		public void ASecondInstanceExitsWithTen_AnUncreatableLockWithNine() {
			var dir = Launcher.Copy();
			using var first = new Launcher(dir, "-app=t_lock");
			first.WaitFor("Running");
			// The second instance with the same app name must exit with 10 after 4 to 15 s,
			// without printing anything.
			var sw = Stopwatch.StartNew();
			using var second = new Launcher(dir, "-app=t_lock");
			second.Process.WaitForExit();
			Assert.Equal(10, second.Process.ExitCode);
			Assert.InRange(sw.ElapsedMilliseconds, 4000, 15000);
			Assert.Empty(second.Lines);

			// A directory is placed where the lock for -app=t_nolock is expected. Its suffix is
			// the app-name modifier, like "_x=y" for -app=x=y below. With the lock path taken, the
			// launcher must exit with 9.
			var lockpath = $"/tmp/.rnbgem{Unix.getuid()}-_t_nolock";
			Directory.CreateDirectory(lockpath);
			try {
				using var third = new Launcher(dir, "-app=t_nolock");
				third.Process.WaitForExit();
				Assert.Equal(9, third.Process.ExitCode);
			} finally {
				Directory.Delete(lockpath);
			}
		}

		[Theory]
		[InlineData("RAATServer", "Corrupt Build (1)")]
		[InlineData("ZalleRoHelper", "Corrupt Build (2)")]
		public void AMissingChildIsACorruptBuild(string missing, string status) {
			// Copy leaves the named child out; the launcher reports the given status and starts no
			// children.
			using var l = new Launcher(Launcher.Copy(missing), "-app=t_corrupt");
			l.WaitFor(status);
			Thread.Sleep(1000);
			Assert.Empty(Launcher.Children(l.Process.Id));
		}

		[Fact]
		public void AnUpdateEndsItWith122_AtStartOrWhenAChildEnds() {
			var dir = Launcher.Copy();
			// The .update marker sits in the temporary folder above the app folder. When it is
			// present at start, the launcher exits with 122 without running.
			File.WriteAllText(Path.Combine(dir, "../.update"), "");
			using (var l = new Launcher(dir, "-app=t_update")) {
				Assert.True(l.Process.WaitForExit(10000));
				Assert.Equal(122, l.Process.ExitCode);
			}
			File.Delete(Path.Combine(dir, "../.update"));

			using (var l = new Launcher(dir, "-app=t_update")) {
				l.WaitFor("Running");
				// Written while the launcher runs; killing a child then makes it exit with 122
				// instead of restarting the child.
				File.WriteAllText(Path.Combine(dir, "../.update"), "");
				Process.GetProcessById(Launcher.Children(l.Process.Id).First().Key).Kill();
				Assert.True(l.Process.WaitForExit(10000));
				Assert.Equal(122, l.Process.ExitCode);
			}
		}

		[Fact]
		public void SigtermLeavesNoChildRunning() {
			using var l = new Launcher(Launcher.Copy(), "-app=t_term");
			l.WaitFor("Running");
			var children = Launcher.Children(l.Process.Id).Keys.ToList();
			Assert.Equal(2, children.Count);
			Process.Start("kill", $"-TERM {l.Process.Id}").WaitForExit();
			Assert.True(l.Process.WaitForExit(10000));
			Thread.Sleep(500);
			// A child counts as gone when its /proc entry is missing or its state, the first
			// character after ") ", is Z.
			foreach (var c in children)
				Assert.False(File.Exists($"/proc/{c}/stat") && File.ReadAllText($"/proc/{c}/stat").Split(") ")[1][0] != 'Z', $"child {c} still runs");
		}

		[Fact]
		public void CommandLineFlagsValuesAndBits() {
			var saved = EldelinCommandLine.Args;
			try {
				EldelinCommandLine.Args = new[] { "-logtoconsole", "-app=x=y", "-bit.t.cmdline=true", "-apps" };
				// A flag without a value reads as an empty string, and a value keeps every "="
				// after the first. Neither "ap" nor the -apps argument is taken as -app.
				Assert.Equal("", EldelinCommandLine.Get("logtoconsole"));
				Assert.Equal("x=y", EldelinCommandLine.Get("app"));
				// AppNameModifier is "_" followed by the -app value.
				Assert.Equal("_x=y", Utils.AppNameModifier);
				Assert.Null(EldelinCommandLine.Get("ap"));
				Assert.Null(EldelinCommandLine.Get("colorconsole"));
				Bit changed = null;
				// DebugBits.Init applies -bit.NAME=VALUE arguments, which raises Changed on the
				// named bit.
				Bits.Get("t.cmdline").Changed += b => changed = b;
				DebugBits.Init();
				Assert.True(changed.GetBool(false));
			} finally {
				EldelinCommandLine.Args = saved;
			}
		}

		[Fact]
		public void JsonRoundTrip() {
			var j = new JDictionary { { "s", "a\"b\u00e9" }, { "n", 12345678901L }, { "d", 1.5 }, { "b", true }, { "z", null }, { "l", new JList(new object[] { 1L, new JDictionary { { "k", "v" } } }) } };
			var back = (JDictionary)JSON.JsonDecode(j.ToOneLine());
			Assert.Equal(j.ToOneLine(), back.ToOneLine());
			// Large integers come back as long, and nested objects come back as JDictionary.
			Assert.IsType<long>(back["n"]);
			Assert.IsType<JDictionary>(((JList)back["l"])[1]);
		}
	}
}
