/*
 * The queue manager uses Id to de-duplicate, and NumberOfTries with MillisecondsTimeout to pace
 * retries.
 */
using System;

namespace LanriDor.ActionsQueue
{
	public interface IAction
	{
		void Execute();
		void HandleError(Exception ex);
		string Id { get; }
		int NumberOfTries { get; set; }
		int MillisecondsTimeout { get; }
	}
}
