/*
 * The action's key is the server URL with "MessageNotify" appended. Its ExecuteCore body is empty,
 * and it has no retries.
 */
namespace LanriDor.ActionsQueue
{
	class NotifyServerMessagesChangeAction : AbstractAction
	{
		private string _serverUrl;

		public NotifyServerMessagesChangeAction(string serverUrl)
			: base(serverUrl + "MessageNotify", 0)
		{
			this._serverUrl = serverUrl;
		}
		protected override void ExecuteCore()
		{
		}
	}
}
