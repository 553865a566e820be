using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Base;

namespace Eldelin
{
	/// <summary>
	/// Kills every child it was told of that still runs when the launcher's process exits, or is
	/// ended with SIGTERM.
	/// </summary>
	public class StandaloneProcessReaper : ChildProcess.IProcessReaper
	{
		private readonly List<ChildProcess> _children = new List<ChildProcess>();
		private readonly PosixSignalRegistration _sigterm;

		public StandaloneProcessReaper()
		{
			AppDomain.CurrentDomain.ProcessExit += delegate { KillAll(); };
			_sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, delegate { KillAll(); });
		}

		public void Add(ChildProcess child)
		{
			lock (_children)
			{
				_children.Add(child);
			}
		}

		private void KillAll()
		{
			lock (_children)
			{
				foreach (var child in _children)
				{
					try
					{
						child.Kill();
					}
					catch
					{
					}
				}
			}
		}
	}
}
