/*
 * Runs queued actions one at a time on one background thread, which the singleton starts when it
 * is built. Enqueue and Dequeue share one lock over five FIFO queues and a set of waiting ids. The
 * worker polls for work and sleeps five seconds when every queue is empty. A failed action is
 * requeued through the thread pool until its NumberOfTries reaches zero, and only then is its
 * exception passed to HandleError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace LanriDor.ActionsQueue
{
	public class ActionsQueueManager
	{
		private const int DEFAULT_PRIORITY = 0;
		private Thread _worker;
		private const int SLEEP_TIMEOUT = 5000;

		public static ActionsQueueManager Instance
		{
			get
			{
				return _instance;
			}
		}

		private Queue<IAction>[] _queueArray = new Queue<IAction>[5];
		private object _syncLock = new object();
		private Dictionary<string, bool> _existingActions = new Dictionary<string, bool>();

		private ActionsQueueManager()
		{
			for (int i = 0; i < _queueArray.Length; i++)
			{
				_queueArray[i] = new Queue<IAction>();
			}
			_worker = new Thread(this.ProcessActions);
			_worker.IsBackground = true;
			_worker.Start();
		}

		public void Enqueue(IAction action, int priority)
		{
			lock (_syncLock)
			{
				// A second action with a waiting Id is dropped. The id is released on dequeue, so
				// the same Id can be queued again while the first one runs.
				if (_existingActions.ContainsKey(action.Id))
				{
					return;
				}
				// Only values past the top are clamped: priority 9 lands in queue 4, which is
				// served first.
				if (priority >= _queueArray.Length)
				{
					priority = _queueArray.Length - 1;
				}
				_queueArray[priority].Enqueue(action);
				_existingActions[action.Id] = true;
			}
		}

		public void Enqueue(IAction action)
		{
			Enqueue(action, DEFAULT_PRIORITY);
		}

		private void ProcessActions()
		{
			IAction action = null;
			while (true)
			{
				try
				{
					action = Dequeue();
					if (action == null)
					{
						// Enqueue signals nothing, so a new action may wait up to SLEEP_TIMEOUT
						// before it runs.
						Thread.Sleep(SLEEP_TIMEOUT);
						continue;
					}
					Exception error = null;
					try
					{
						action.Execute();
					}
					catch (Exception ex)
					{
						error = ex;
					}
					finally
					{
						if (error != null)
						{
							if (action.NumberOfTries > 0)
							{
								var retryAction = action;
								retryAction.NumberOfTries -= 1;
								// The delay runs on a pool thread so the worker keeps going. The
								// retry rejoins at DEFAULT_PRIORITY whatever its first priority
								// was.
								ThreadPool.QueueUserWorkItem(s =>
								{
									Thread.Sleep(retryAction.MillisecondsTimeout);
									this.Enqueue(retryAction);
								});
							}
							else
							{
								action.HandleError(error);
							}
						}
					}
				}
				catch
				{
					// Catches failures outside Execute, such as from HandleError, so the worker
					// loop keeps running.
					Thread.Sleep(SLEEP_TIMEOUT);
				}
			}
		}

		private IAction Dequeue()
		{
			IAction action = null;
			lock (_syncLock)
			{
				// Scans from the highest index, so queue 4 is emptied before queue 3 is looked at.
				for (int i = _queueArray.Length - 1; i >= 0; i--)
				{
					if (_queueArray[i].Count > 0)
					{
						action = _queueArray[i].Dequeue();
						_existingActions.Remove(action.Id);
						break;
					}
				}
			}
			return action;
		}

		private static ActionsQueueManager _instance = new ActionsQueueManager();
	}
}
