using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Base {
	/// <summary>
	/// Where posted work runs: the EventLoop running on this thread, else the thread pool.
	/// </summary>
	public class CallingThread {
		[ThreadStatic]
		protected static CallingThread _current;

		private static readonly CallingThread _pool = new CallingThread();

		public static CallingThread Current {
			get { return _current ?? _pool; }
		}

		public virtual void Post(Action a) {
			ThreadPool.QueueUserWorkItem(_ => a());
		}

		public void AddOneShotTimer(TimeSpan delay, Action a) {
			Task.Delay(delay).ContinueWith(_ => Post(a));
		}
	}

	/// <summary>
	/// Runs posted work, in order, on the thread that calls Start.
	/// </summary>
	public class EventLoop : CallingThread {
		private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

		public override void Post(Action a) {
			_queue.Add(a);
		}

		public void Post(Action<object> callback, object state) {
			Post(() => callback(state));
		}

		public void Start() {
			_current = this;
			foreach (var a in _queue.GetConsumingEnumerable())
				a();
		}
	}
}
