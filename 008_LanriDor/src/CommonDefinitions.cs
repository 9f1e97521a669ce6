/*
 * Shared enums plus a one-argument Func delegate. Inside LanriDor namespaces it is found before
 * System.Func, as in CacheRepositorySQLite's constructor.
 */
using System;

namespace LanriDor
{
	public enum CrossServerAction : int
	{
		LoadConfig,
		LoadMessages,
		GetStatistics,
		ValidateFilePermissions
	}

	public enum TgMessageCode
	{
		Success = 0,
		Error = 1,
		Warning = 2,
		Information = 3,
	}

	public delegate TResult Func<TArg, TResult>(TArg arg);
}
