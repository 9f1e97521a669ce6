using System;

namespace LanriDor.ActionsQueue
{
    /// <summary>
    /// Queued action that tells one server its configuration has changed.
    /// </summary>
    public class NotifyServerConfigChangeAction : AbstractAction
    {
        /// <summary>
        /// The second base argument is always zero for this action.
        /// </summary>
        public NotifyServerConfigChangeAction(String serverUrl): base(serverUrl, 0)
        {

        }

        protected override void ExecuteCore()
        {

        }
    }
}
