using System;
using System.Diagnostics;
using Base;

namespace Eldelin
{
	public enum RAATStartStatus
	{
		Started,
		Connected
	}

	public static class RAATServer
	{
		/// <summary>
		/// Waits on a RAATServer that already runs, else starts path and waits for it; child holds
		/// the started process from before the wait.
		/// </summary>
		public static void ConnectOrStartAndWaitForExit(string path, string args, Action<RAATStartStatus> callback, out Base.ChildProcess child)
		{
			child = null;
			var running = Process.GetProcessesByName("RAATServer");
			if (running.Length > 0)
			{
				callback(RAATStartStatus.Connected);
				running[0].WaitForExit();
				return;
			}
			child = new Base.ChildProcess();
			child.StartInfo.FileName = path;
			child.StartInfo.Arguments = args;
			child.StartInfo.UseShellExecute = false;
			child.StartInfo.CreateNoWindow = true;
			child.StartInfo.EnableProcessReaper = true;
			child.Start();
			callback(RAATStartStatus.Started);
			child.WaitForExit();
		}
	}
}
