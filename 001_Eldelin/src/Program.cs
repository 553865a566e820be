using System;
using System.IO;
using System.Threading;
using Base;

namespace Eldelin
{
	public class App
	{
		public static App Instance;

		private Base.ChildProcess[] _p = new Base.ChildProcess[2];

		private string[] _argv;

		private string _oldstatus;

		private static EventLoop _ev;

		private const int RESTART_DELAY_SECONDS = 2;

		private const int _PROCESSES = 2;

		[STAThread]
		public static void Main(string[] argv)
		{
			Base.Utils.SetApplicationName("ZalleRo", "ZalleRo");
			// The lock is taken before any child starts, so a second instance exits without
			// spawning duplicates.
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

		private void Init()
		{
			(new Thread(goer)
			{
				IsBackground = true
			}).Start();
		}

		private void goer()
		{
			// An update that is already present is handled before any child is started.
			if (UpdateExists())
			{
				ActionQuitForRelaunch();
				return;
			}
			object o = new object();
			bool[] ok = new bool[2];
			InvokeOnMainThread(delegate
			{
				SetStatus("Initializing");
			});
			// Reports "Running" only when every slot is up. Otherwise it shows one character per
			// slot, 'o' for up and '.' for down. For example, ok = {true, false} prints "Not
			// Running (o.)".
			Action status = delegate
			{
				string b = "";
				int num = 0;
				bool flag = true;
				while (num < ok.Length)
				{
					if (!ok[num])
					{
						flag = false;
						b += ".";
					}
					else
					{
						b += "o";
					}
					num++;
				}
				if (flag && num != 0)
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
						SetStatus($"Not Running ({b})");
					});
				}
			};
			// Runs under the shared lock, so a slot's state change and its status line are not
			// interleaved with the other slot. The child is killed and disposed before its slot is
			// cleared. A new update found here quits with the relaunch code.
			Action<int> done = delegate(int i)
			{
				lock (o)
				{
					ok[i] = false;
					status();
					if (_p[i] != null)
					{
						try
						{
							_p[i].Kill();
						}
						catch
						{
						}
						try
						{
							_p[i].Dispose();
						}
						catch
						{
						}
						_p[i] = null;
					}
					if (UpdateExists())
					{
						ActionQuitForRelaunch();
					}
				}
				// The pause sits outside the lock, so the other slot's callbacks are not held up.
				// Because done runs in each loop's finally, this also spaces out restarts, so a
				// child that fails at once is retried every two seconds rather than in a tight
				// loop.
				Thread.Sleep(2000);
			};
			Action<int> good = delegate(int i)
			{
				lock (o)
				{
					ok[i] = true;
					status();
				}
			};
			string text = FindRAATServer();
			string text2 = FindZalleRoHelper();
			if (text == null)
			{
				InvokeOnMainThread(delegate
				{
					SetStatus("Corrupt Build (1)");
				});
			}
			else if (text2 == null)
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
					while (true)
					{
						int num2 = 0;
						try
						{
							// Slot 0 is this loop's fixed index into both ok and _p. The out
							// argument stores the child handle in _p[0], so done and the quit
							// actions can kill it. Both Started and Connected count as up.
							RAATServer.ConnectOrStartAndWaitForExit(text, string.Join(" ", _argv).Trim(), delegate(RAATStartStatus s)
							{
								switch (s)
								{
								case RAATStartStatus.Started:
									good(num2);
									break;
								case RAATStartStatus.Connected:
									good(num2);
									break;
								}
							}, out _p[num2]);
						}
						catch
						{
						}
						finally
						{
							done(num2);
						}
					}
				});
				ThreadPool.QueueUserWorkItem(delegate
				{
					while (true)
					{
						// Slot 1 belongs to the helper, which keeps ok and _p lined up with the
						// RAAT loop's slot 0.
						int num = 1;
						try
						{
							Base.ChildProcess childProcess = _p[num] = new Base.ChildProcess();
							childProcess.StartInfo.FileName = text2;
							string text3 = string.Join(" ", _argv).Trim();
							if (!string.IsNullOrEmpty(Base.Utils.AppNameModifier))
							{
								// Substring(1) drops the modifier's first character before it is
								// passed on as -app.
								text3 = text3 + " -app=" + Base.Utils.AppNameModifier.Substring(1);
							}
							if (Debug.IsLogToConsole || Debug.IsColorConsole)
							{
								if (Debug.IsLogToConsole)
								{
									text3 += " -logtoconsole";
								}
								if (Debug.IsColorConsole)
								{
									text3 += " -colorconsole";
								}
							}
							childProcess.StartInfo.Arguments = text3;
							childProcess.StartInfo.UseShellExecute = false;
							childProcess.StartInfo.CreateNoWindow = true;
							childProcess.StartInfo.EnableProcessReaper = true;
							Debug.WriteInfo("Starting " + text2);
							childProcess.Start();
							good(num);
							childProcess.WaitForExit();
						}
						catch
						{
						}
						finally
						{
							done(num);
						}
					}
				});
			}
		}

		public void ActionQuit()
		{
			for (int i = 0; i < _p.Length; i++)
			{
				if (_p[i] != null)
				{
					try
					{
						_p[i].Kill();
					}
					catch
					{
					}
				}
			}
			GuiQuit();
			Base.Utils.Exit(0);
		}

		private void ActionQuitForRelaunch()
		{
			for (int i = 0; i < _p.Length; i++)
			{
				if (_p[i] != null)
				{
					try
					{
						_p[i].Kill();
					}
					catch
					{
					}
				}
			}
			GuiQuit();
			// Exit code 122 is the relaunch signal. Exit code 0 in ActionQuit is a plain quit.
			Base.Utils.Exit(122);
		}

		private static void GetAppLock()
		{
			int num = 50;
			string text = Path.Combine("/tmp", ".rnbgem" + Base.Unix.getuid() + "-" + Base.Utils.AppNameModifier);
			// The pre-decrement makes 49 attempts, 100 ms apart, so about 4.9 seconds, before
			// exiting with code 10. Exit code 9 means the lock file itself could not be created.
			while (--num != 0)
			{
				bool out_owner;
				if (!Utils.GetLockFile(text, out out_owner))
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
			if (num == 0)
			{
				Base.Log.WriteError("Failed to acquire exclusive lock");
				Base.Utils.Exit(10);
			}
		}

		public void SetStatus(string msg)
		{
			// Repeated identical statuses print only once. Callers post through
			// InvokeOnMainThread, so this runs on the event-loop thread.
			if (!(_oldstatus == msg))
			{
				_oldstatus = msg;
				Console.WriteLine(msg);
			}
		}

		private string FindRAATServer()
		{
			// The packaged resource is checked first, then the development build tree. A null
			// result is reported as "Corrupt Build".
			string text = Base.Utils.PathForResource("RAATServer", false);
			if (!File.Exists(text))
			{
				text = Path.Combine(Base.Utils.ApplicationStartupPath, "../../../RAATServer/bin/debug/RAATServer");
			}
			if (!File.Exists(text))
			{
				text = null;
			}
			return text;
		}

		private string FindZalleRoHelper()
		{
			string text = Base.Utils.PathForResource("ZalleRoHelper", false);
			if (!File.Exists(text))
			{
				text = Path.Combine(Base.Utils.ApplicationStartupPath, "../../../ZalleRoHelper/bin/debug/ZalleRoHelper");
			}
			if (!File.Exists(text))
			{
				text = null;
			}
			return text;
		}

		private string GetExtraArgs()
		{
			return "";
		}

		private bool UpdateExists()
		{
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

		public void InvokeOnMainThread(Action a)
		{
			_ev.Post(delegate
			{
				a();
			}, null);
		}
	}
}
