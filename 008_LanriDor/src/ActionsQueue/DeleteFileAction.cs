/*
 * Deletes the file at Id if it exists. A failed delete is retried ten times at five-second
 * intervals.
 */
using System.IO;

namespace LanriDor.ActionsQueue
{
	public class DeleteFileAction : AbstractAction
	{
		public DeleteFileAction(string path) : base(path, 10, 5000, null)
		{
		}

		protected override void ExecuteCore()
		{
			if (File.Exists(Id))
			{
				File.Delete(Id);
			}
		}
	}
}
