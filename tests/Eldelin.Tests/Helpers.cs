/*
 * Runs the cloud server from stubs/Cloud inside the test process, on three free loopback ports
 * with a temporary uploads folder, and lets tests wait for the lines it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cloud;

namespace Eldelin.Tests {
	/// <summary>
	/// stubs/Cloud in this process, on free loopback ports.
	/// </summary>
	class TestCloud {
		public readonly CloudServer Server;
		public readonly int Http = FreePort(), Support = FreePort(), Push = FreePort();
		public readonly string Uploads = Directory.CreateTempSubdirectory().FullName;

		public TestCloud() {
			Server = new CloudServer(Http, Support, Push, Uploads);
			Server.Start();
		}

		/// <summary>
		/// Binding port 0 lets the system pick a free port, which is then released; tests also use
		/// this to get a port with nothing listening.
		/// </summary>
		public static int FreePort() {
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// The first printed line from index from on that starts with prefix; its index in index.
		/// </summary>
		public string WaitFor(string prefix, ref int from) {
			// Polls every 50 ms for up to 20 s. On a match, from moves past the line, so a match
			// at index 4 sets from to 5 and the next call starts after it.
			for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 20000; Thread.Sleep(50)) {
				// Locked the same way as in Printed, since the list is read while the server runs.
				lock (Server.Lines) {
					for (var i = from; i < Server.Lines.Count; i++) {
						if (Server.Lines[i].StartsWith(prefix)) {
							from = i + 1;
							return Server.Lines[i];
						}
					}
				}
			}
			throw new TimeoutException($"no '{prefix}' in:\n{string.Join("\n", Server.Lines.Skip(from))}");
		}

		public string WaitFor(string prefix) {
			var from = 0;
			return WaitFor(prefix, ref from);
		}

		public bool Printed(string prefix) {
			lock (Server.Lines)
				return Server.Lines.Any(l => l.StartsWith(prefix));
		}
	}
}
