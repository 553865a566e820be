/*
 * Drives RemoteSupport clients against the in-process TestCloud over WebSocket and mootcp URLs.
 * The static constructor registers three test commands, once for the whole class, in the shared
 * RemoteSupportCommands.Instance. Each test sends commands through Server.Command and reads the
 * answers the cloud prints as "support answer STATUS JSON".
 */
using System;
using System.Linq;
using System.Threading;
using Base;
using Xunit;

namespace Eldelin.Tests {
	public class MooTests {
		static MooTests() {
			// t.sysinfo answers with system info, t.fail throws, and t.echo sends one Continue and
			// then completes with its own JSON content.
			RemoteSupportCommands.Instance.Register("t.sysinfo", (cx, msg) => cx.Complete("Success", new JDictionary { { "commands", RemoteSupport.GetSystemInfo() } }));
			RemoteSupportCommands.Instance.Register("t.fail", (cx, msg) => throw new InvalidOperationException("boom"));
			RemoteSupportCommands.Instance.Register("t.echo", (cx, msg) => {
				var j = msg.GetJDictionaryContent();
				cx.Continue("Progress", new JDictionary { { "step", 1L } });
				cx.Complete("Success", j);
			});
		}

		[Fact]
		public void RemoteSupportOverWebSocketAndMootcpAnswersCommands() {
			var cloud = new TestCloud();
			new RemoteSupport($"ws://127.0.0.1:{cloud.Http}/support");
			var guid = Guid.NewGuid();
			// Both clients are connected, so each command below is expected to be answered twice,
			// once per client.
			new RemoteSupport($"mootcp://127.0.0.1:{cloud.Support}/remotesupport/{guid}");
			cloud.WaitFor("support ws /support connected");
			cloud.WaitFor($"support mootcp remotesupport {guid} connected");

			var at = 0;
			cloud.Server.Command("support t.sysinfo");
			for (var i = 0; i < 2; i++) {
				var answer = cloud.WaitFor("support answer Success ", ref at);
				// Skips the 23 characters of "support answer Success " to reach the JSON.
				var commands = (JList)((JDictionary)JSON.JsonDecode(answer.Substring(23)))["commands"];
				var uptime = (JDictionary)commands[0];
				Assert.Equal("uptime", uptime["command"]);
				Assert.Equal(0L, uptime["exitcode"]);
				Assert.Contains("load average", (string)uptime["stdout"]);
			}
			// Each client answers an unregistered command with InvalidRequest, and a throwing one
			// with UnexpectedError carrying its message and stack trace.
			cloud.Server.Command("support t.nosuch");
			cloud.WaitFor("support answer InvalidRequest ", ref at);
			cloud.WaitFor("support answer InvalidRequest ", ref at);
			cloud.Server.Command("support t.fail");
			for (var i = 0; i < 2; i++)
				Assert.StartsWith("support answer UnexpectedError {\"message\":\"boom\",\"stacktrace\":\"   at ", cloud.WaitFor("support answer UnexpectedError", ref at));

			cloud.Server.Command("support exit");
			cloud.WaitFor("support ws /support disconnected");
			cloud.WaitFor($"support mootcp remotesupport {guid} disconnected");
		}

		[Fact]
		public void BadRemoteSupportUrlsLeaveTheChannelClosed() {
			var cloud = new TestCloud();
			// An invalid or missing guid, an unsupported scheme and ports with no listener: none
			// of these may connect.
			new RemoteSupport($"mootcp://127.0.0.1:{cloud.Support}/remotesupport/not-a-guid");
			new RemoteSupport($"mootcp://127.0.0.1:{cloud.Support}/remotesupport");
			new RemoteSupport($"ftp://127.0.0.1:{cloud.Http}/remotesupport");
			new RemoteSupport($"mootcp://127.0.0.1:{TestCloud.FreePort()}/remotesupport/{Guid.NewGuid()}");
			new RemoteSupport($"ws://127.0.0.1:{TestCloud.FreePort()}/support");
			Thread.Sleep(1500);
			Assert.False(cloud.Printed("support mootcp"));
			cloud.Server.Command("support t.nosuch");
			cloud.WaitFor("support: no client connected");
		}

		[Fact]
		public void CommandsReadJsonContentAndAnswerWithContinueAndComplete() {
			var cloud = new TestCloud();
			new RemoteSupport($"ws://127.0.0.1:{cloud.Http}/support");
			cloud.WaitFor("support ws /support connected");
			var at = 0;
			cloud.Server.Command("support t.echo {\"a\": [1, \"x\"]}");
			Assert.Equal("support answer Progress {\"step\":1}", cloud.WaitFor("support answer", ref at));
			Assert.Equal("support answer Success {\"a\":[1,\"x\"]}", cloud.WaitFor("support answer", ref at));
			cloud.Server.Command("support t.echo");
			// Without content, or with JSON that is not an object, reading t.echo's content fails
			// and the answer carries the error text.
			Assert.Contains("invalid content type NULL", cloud.WaitFor("support answer", ref at));
			cloud.Server.Command("support t.echo [1]");
			Assert.Contains("could not parse content into a JSON object: [1]", cloud.WaitFor("support answer", ref at));
			cloud.Server.Command("support exit");
		}
	}
}
