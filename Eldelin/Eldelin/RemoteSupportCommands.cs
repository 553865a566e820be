/*
 * Maps command names to handlers in one shared, thread-safe table reached through Instance;
 * registering a name again replaces its handler, and Get gives null for an unknown name rather
 * than throwing.
 */
using System;
using System.Collections.Concurrent;
using Zalsabex.Moo;

namespace Eldelin {
	/// <summary>
	/// The commands a remote-support channel answers, by name.
	/// </summary>
	public class RemoteSupportCommands {
		public class Command {
			public Action<MooRequestContext, MooMessage> Action;
		}

		public static readonly RemoteSupportCommands Instance = new RemoteSupportCommands();

		private readonly ConcurrentDictionary<string, Command> _commands = new ConcurrentDictionary<string, Command>();

		public void Register(string name, Action<MooRequestContext, MooMessage> action) {
			_commands[name] = new Command { Action = action };
		}

		public Command Get(string name) {
			return _commands.TryGetValue(name, out var c) ? c : null;
		}
	}
}
