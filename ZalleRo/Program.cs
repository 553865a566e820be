/*
 * Keeps two child processes running, a RAAT server and a helper, and restarts each one after it
 * exits. Main first takes a per-user lock file and creates the event loop, then GuiSystemRun calls
 * Init before starting that loop. Two worker loops share the ok flags and the _children array
 * under one lock, through the good and done callbacks. Status text is posted to the event loop
 * thread. If an update marker is found, at startup or after a child exits, every child is killed
 * and the process exits with 122.
 */
using System;
using System.IO;
using System.Threading;
using Base;

namespace Eldelin
{
	public class App
	{
		public static App Instance;

		/// <summary>
		/// Slot 0 holds the RAAT server and slot 1 the helper. A null entry means no child is held
		/// for that slot.
		/// </summary>
		private Base.ChildProcess[] _children = new Base.ChildProcess[_PROCESSES];

		private string[] _argv;

		/// <summary>
		/// Last printed status, kept so that repeated messages are not printed again.
		/// </summary>
		private string _oldstatus;

		private static EventLoop _ev;

		private const int RESTART_DELAY_SECONDS = 2;

		private const int _PROCESSES = 2;

		[STAThread]
		public static void Main(string[] argv)
		{
			Base.Utils.SetApplicationName("ZalleRo", "ZalleRo");
			GetAppLock();
			Base.ChildProcess.ProcessReaper = new StandaloneProcessReaper();
			DebugBits.Init();
			GuiSystemInit();
			GuiSystemRun(new App(argv), argv);
		}

		public App(string[] argv)
		{
			_argv = argv;
			Instance = this;
			GuiInit();
		}

		/// <summary>
		/// Init runs before _ev.Start, so supervision moves to a background thread to let the event
		/// loop start. Being a background thread, it does not keep the process alive.
		/// </summary>
		private void Init()
		{
			(new Thread(RunChildren)
			{
				IsBackground = true
			}).Start();
		}

		private void RunChildren()
		{
			if (UpdateExists())
			{
				ActionQuitForRelaunch();
				return;
			}
			object slotLock = new object();
			bool[] ok = new bool[_PROCESSES];
			InvokeOnMainThread(delegate
			{
				SetStatus("Initializing");
			});
			// Builds one mark per slot. For example, ok = {true, false} gives "Not Running (o.)",
			// while both true gives "Running". It is only called while slotLock is held.
			Action status = delegate
			{
				string marks = "";
				int slot = 0;
				bool allUp = true;
				while (slot < ok.Length)
				{
					if (!ok[slot])
					{
						allUp = false;
						marks += ".";
					}
					else
					{
						marks += "o";
					}
					slot++;
				}
				if (allUp && slot != 0)
				{
					InvokeOnMainThread(delegate
					{
						SetStatus("Running");
					});
				}
				else
				{
					InvokeOnMainThread(delegate
					{
						SetStatus($"Not Running ({marks})");
					});
				}
			};
			// Marks the slot down, kills and disposes its child, and clears the entry. It then
			// checks for an update and waits before the loop restarts that child.
			Action<int> done = delegate(int i)
			{
				lock (slotLock)
				{
					ok[i] = false;
					status();
					if (_children[i] != null)
					{
						try
						{
							_children[i].Kill();
						}
						catch
						{
						}
						try
						{
							_children[i].Dispose();
						}
						catch
						{
						}
						_children[i] = null;
					}
					if (UpdateExists())
					{
						ActionQuitForRelaunch();
					}
				}
				// The delay runs after the lock is released, so the other slot's callbacks are not
				// blocked for two seconds.
				Thread.Sleep(TimeSpan.FromSeconds(RESTART_DELAY_SECONDS));
			};
			Action<int> good = delegate(int i)
			{
				lock (slotLock)
				{
					ok[i] = true;
					status();
				}
			};
			string raatServerPath = FindRAATServer();
			string helperPath = FindZalleRoHelper();
			// If either executable is missing, the status is set and no child loop starts.
			if (raatServerPath == null)
			{
				InvokeOnMainThread(delegate
				{
					SetStatus("Corrupt Build (1)");
				});
			}
			else if (helperPath == null)
			{
				InvokeOnMainThread(delegate
				{
					SetStatus("Corrupt Build (2)");
				});
			}
			else
			{
				ThreadPool.QueueUserWorkItem(delegate
				{
					// Exceptions are swallowed, and finally always calls done, so each pass ends
					// with cleanup and the restart delay.
					while (true)
					{
						int slot = 0;
						try
						{
							// Slot 0 is this loop's fixed index into both ok and _children. The
							// out argument stores the child handle in _children[0], so done and
							// the quit actions can kill it. Both Started and Connected count as up.
							RAATServer.ConnectOrStartAndWaitForExit(raatServerPath, string.Join(" ", _argv).Trim(), delegate(RAATStartStatus s)
							{
								switch (s)
								{
								case RAATStartStatus.Started:
									good(slot);
									break;
								case RAATStartStatus.Connected:
									good(slot);
									break;
								}
							}, out _children[slot]);
						}
						catch
						{
						}
						finally
						{
							done(slot);
						}
					}
				});
				ThreadPool.QueueUserWorkItem(delegate
				{
					while (true)
					{
						// Slot 1 belongs to the helper, which keeps ok and _children lined up
						// with the RAAT loop's slot 0.
						int slot = 1;
						try
						{
							// The child is stored before Start so that done and the quit actions
							// can reach it.
							Base.ChildProcess childProcess = _children[slot] = new Base.ChildProcess();
							childProcess.StartInfo.FileName = helperPath;
							string args = string.Join(" ", _argv).Trim();
							if (!string.IsNullOrEmpty(Base.Utils.AppNameModifier))
							{
								// Appends the modifier without its first character.
								args = args + " -app=" + Base.Utils.AppNameModifier.Substring(1);
							}
							if (Debug.IsLogToConsole || Debug.IsColorConsole)
							{
								if (Debug.IsLogToConsole)
								{
									args += " -logtoconsole";
								}
								if (Debug.IsColorConsole)
								{
									args += " -colorconsole";
								}
							}
							childProcess.StartInfo.Arguments = args;
							childProcess.StartInfo.UseShellExecute = false;
							childProcess.StartInfo.CreateNoWindow = true;
							childProcess.StartInfo.EnableProcessReaper = true;
							Debug.WriteInfo("Starting " + helperPath);
							childProcess.Start();
							// The helper counts as up once Start returns, while the RAAT server
							// reports through its callback.
							good(slot);
							childProcess.WaitForExit();
						}
						catch
						{
						}
						finally
						{
							done(slot);
						}
					}
				});
			}
		}

		/// <summary>
		/// Kills each held child without disposing it, then exits with 0.
		/// </summary>
		public void ActionQuit()
		{
			for (int i = 0; i < _children.Length; i++)
			{
				if (_children[i] != null)
				{
					try
					{
						_children[i].Kill();
					}
					catch
					{
					}
				}
			}
			GuiQuit();
			Base.Utils.Exit(0);
		}

		/// <summary>
		/// Same as ActionQuit except for the exit code 122.
		/// </summary>
		private void ActionQuitForRelaunch()
		{
			for (int i = 0; i < _children.Length; i++)
			{
				if (_children[i] != null)
				{
					try
					{
						_children[i].Kill();
					}
					catch
					{
					}
				}
			}
			GuiQuit();
			Base.Utils.Exit(122);
		}

		private static void GetAppLock()
		{
			// The pre-decrement allows 49 tries spaced 100 ms apart. The count reaches 0 only if
			// no try gained ownership, which leads to exit 10.
			int attempts = 50;
			string lockPath = Path.Combine("/tmp", ".rnbgem" + Base.Unix.getuid() + "-" + Base.Utils.AppNameModifier);
			while (--attempts != 0)
			{
				bool out_owner;
				// A failure to create the lock file exits at once with 9, with no retry.
				if (!Utils.GetLockFile(lockPath, out out_owner))
				{
					Base.Log.WriteError("Could not create required lock file");
					Base.Utils.Exit(9);
				}
				if (out_owner)
				{
					break;
				}
				Thread.Sleep(100);
			}
			if (attempts == 0)
			{
				Base.Log.WriteError("Failed to acquire exclusive lock");
				Base.Utils.Exit(10);
			}
		}

		public void SetStatus(string msg)
		{
			if (_oldstatus != msg)
			{
				_oldstatus = msg;
				Console.WriteLine(msg);
			}
		}

		/// <summary>
		/// Tries the bundled resource first, then a debug build path relative to the startup
		/// directory, and returns null if neither file exists.
		/// </summary>
		private string FindRAATServer()
		{
			string path = Base.Utils.PathForResource("RAATServer", false);
			if (!File.Exists(path))
			{
				path = Path.Combine(Base.Utils.ApplicationStartupPath, "../../../RAATServer/bin/debug/RAATServer");
			}
			if (!File.Exists(path))
			{
				path = null;
			}
			return path;
		}

		private string FindZalleRoHelper()
		{
			string path = Base.Utils.PathForResource("ZalleRoHelper", false);
			if (!File.Exists(path))
			{
				path = Path.Combine(Base.Utils.ApplicationStartupPath, "../../../ZalleRoHelper/bin/debug/ZalleRoHelper");
			}
			if (!File.Exists(path))
			{
				path = null;
			}
			return path;
		}

		private string GetExtraArgs()
		{
			return "";
		}

		private bool UpdateExists()
		{
			// A non-null result for the marker path is taken to mean an update is waiting.
			return Base.Utils.PathForResource("../.update", true) != null;
		}

		public void GuiInit()
		{
		}

		public void GuiQuit()
		{
		}

		private static void GuiSystemInit()
		{
			_ev = new EventLoop();
		}

		private static void GuiSystemRun(App app, string[] argv)
		{
			app.Init();
			_ev.Start();
		}

		/// <summary>
		/// Lets the worker threads run status updates on the event loop thread.
		/// </summary>
		public void InvokeOnMainThread(Action a)
		{
			_ev.Post(delegate
			{
				a();
			}, null);
		}
	}
}
