/*
 * Runs a ThreadPoolHandler's message processing on Tasks started with the given creation options.
 * sendEvent starts a task only when startWorking was false and working is free. BeginShutdown
 * queues a closing message and starts a separate task that runs doShutdown with the timeout and
 * callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UtilsLib.ThreadTools
{
	public class TaskHandler : ThreadPoolHandler
	{
		TaskCreationOptions options;

		public TaskHandler(TaskCreationOptions options=TaskCreationOptions.LongRunning)
		{
			this.options = options;
		}

		public override void BeginShutdown(Action<bool> shutdown_action, int timeout)
		{
			Tuple<int,Action<bool>> state = new Tuple<int, Action<bool>>(timeout, shutdown_action);
			// Queued last, so messages already pending run first; it wakes doShutdown, waiting on
			// state, and then aborts its own thread.
			Send (msg => {
				lock(state) {
					Monitor.PulseAll(state);
				}
				Thread.CurrentThread.Abort();
				return null;
			}, state);
			Task task = new Task(task_state=>{
				Tuple<int, Action<bool>> shutdown = task_state as Tuple<int,Action<bool>>;
				if(shutdown != null) {
					doShutdown(shutdown);
				}
			}, state, options);
			task.Start();
		}

		private readonly Action<object> eventAction = state=>{ThreadPoolHandler.doMessageCallback (state);};
		protected override void sendEvent()
		{
			int state = 0;
			lock (this) {
				if (startWorking) {
					return;
				}
				startWorking = true;
				try {
					// TryLock only probes whether working is free. The token is released at once
					// and state is reset to 0, so the Unlock(0) in finally changes nothing.
					if (working.TryLock (ref state)) {
						working.Unlock (state);
						state = 0;
						Task task = new Task (eventAction, this);
						task.Start ();
					}
				} finally {
					working.Unlock (state);
				}
			}
		}
	}
}
