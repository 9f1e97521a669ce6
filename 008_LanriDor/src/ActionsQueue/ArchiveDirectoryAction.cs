/*
 * Renames the directory at Id to the first free name of the form Id + "_SFSNotInUse_" + N,
 * counting N from 0; if the _0 name is taken it tries _1. A failed move is retried ten times, five
 * seconds apart.
 */
using System.IO;

namespace LanriDor.ActionsQueue
{
	public class ArchiveDirectoryAction : AbstractAction
	{
		public ArchiveDirectoryAction(string path) : base(path, 10, 5000, null)
		{
		}

		private string NextArchiveName()
		{
			int counter = 0;
			string archiveName;
			while (true)
			{
				archiveName = Id + "_SFSNotInUse_" + counter;
				if (!Directory.Exists(archiveName))
				{
					break;
				}
				counter++;
			}
			return archiveName;
		}

		protected override void ExecuteCore()
		{
			if (Directory.Exists(Id))
			{
				Directory.Move(Id, NextArchiveName());
			}
		}
	}
}
