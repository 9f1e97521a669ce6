/*
 * Base for queued actions. It stores the queue key, the retry count, the retry delay and an
 * optional error callback. Execute runs the subclass's ExecuteCore under the culture captured when
 * the action was built. HandleError forwards to the callback only when one was given.
 */
using System;
using System.Globalization;
using System.Threading;

namespace LanriDor.ActionsQueue
{
	public abstract class AbstractAction : IAction
	{
		protected AbstractAction(string id, int numberOfRetries)
			: this(id, numberOfRetries, 0, null)
		{
		}

		protected abstract void ExecuteCore();

		protected AbstractAction(string id, int numberOfRetries, int millisecondsTimeout, Action<Exception> errorHandler)
		{
			this.Id = id;
			// Counts retries after the first run. The queue manager decrements it on each failure,
			// so a value of 10 allows up to 11 executions.
			NumberOfTries = numberOfRetries;
			// Captured on the constructing thread because Execute runs later on the queue's worker
			// thread, whose own culture would otherwise shape ExecuteCore's formatting.
			ExecutionContextCultureInfo = Thread.CurrentThread.CurrentCulture;
			_errorHandler = errorHandler;
			this.MillisecondsTimeout = millisecondsTimeout;
		}

		public void Execute()
		{
			Thread.CurrentThread.CurrentCulture = ExecutionContextCultureInfo;
			Thread.CurrentThread.CurrentUICulture = ExecutionContextCultureInfo;
			ExecuteCore();
		}

		public virtual void HandleError(Exception ex)
		{
			if (_errorHandler != null)
			{
				_errorHandler(ex);
			}
		}

		public string Id
		{
			get;
			private set;
		}

		public int NumberOfTries { get; set; }

		private Action<Exception> _errorHandler;

		private CultureInfo ExecutionContextCultureInfo { get; set; }

		public int MillisecondsTimeout
		{
			get;
			private set;
		}
	}
}
