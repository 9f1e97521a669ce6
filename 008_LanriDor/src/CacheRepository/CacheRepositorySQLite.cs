/*
 * Keeps cache blocks and id-keyed strings in a SQLite file at CachePath, creating the file and its
 * three tables on first use of each connection string. Callers bracket their work with
 * OpenConnection and CloseConnection. One connection and one reused command serve every query,
 * writes start a transaction lazily, and CloseConnection commits it. GetCreationTime remembers the
 * block and data it read, so a following InternalGetData for that block can skip its query. Block
 * coordinates are rounded to six decimals on every lookup and write.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using LanriDor.ActionsQueue;
using LanriDor.SFSDataAdapters;
using IxvaTo.Common;
using System.Text;

namespace LanriDor.CacheRepository
{
	public class CacheRepositorySQLite : CacheRepositoryBase
	{
		private string ConnectionString { get; set; }
		private SQLiteConnection Connection { get; set; }
		/// <summary>
		/// Each method overwrites this command's text and parameters before running it, so no two
		/// calls can use it at once.
		/// </summary>
		private SQLiteCommand Command { get; set; }
		private SQLiteTransaction Tx { get; set; }
		/// <summary>
		/// _lastExpiredCheck and _lastData hold the block and serialized data last found by
		/// GetCreationTime; InternalGetData reads them back.
		/// </summary>
		private LayerBlock _lastExpiredCheck;
		private byte[] _lastData;

		private const string CacheTableName = "cache";
		private const string DataTableName = "data";
		private const string VersionTableName = "version";

		static CacheRepositorySQLite()
		{
			// Runs once, before any instance is built and so before any connection opens.
			NativeHelper.RegisterNativeDirectory();
		}

		public CacheRepositorySQLite(string cachePath, Func<System.DateTime, bool> expired)
			: base(cachePath, expired)
		{
			// Only the connection string uses the adjusted path; EnsureDatabase and
			// DeleteCacheAsync use CachePath as given.
			string connectionStringPath = Methods.FixUNCPathForSQLite(CachePath);
			ConnectionString = string.Format(CultureInfo.InvariantCulture, "Data Source={0};Synchronous=Off;CacheSize=1000000;PageSize=32768", connectionStringPath);
		}

		public override void OpenConnection()
		{
			base.OpenConnection();

			// Must come before Open so that the file and its schema exist before any query runs.
			EnsureDatabase();
			Connection = new SQLiteConnection(ConnectionString);
			Command = new SQLiteCommand("", Connection);
			Connection.Open();
		}

		public override void CloseConnection()
		{
			base.CloseConnection();
			// Order matters. The command is disposed first, then any transaction begun by a write
			// since OpenConnection is committed, then the connection closes. Nothing is committed
			// before this point.
			if (Command != null)
			{
				Command.Dispose();
				Command = null;
			}
			if (Tx != null)
			{
				Tx.Commit();
				Tx.Dispose();
				Tx = null;
			}
			if (Connection != null)
			{
				Connection.Close();
				GC.Collect();
				Connection.Dispose();
				GC.Collect();
				Connection = null;
			}
		}

		protected override CacheData InternalGetData(LayerBlock block)
		{
			var lastData = _lastData;
			// If the block matches the one GetCreationTime last found, its data is reused without
			// a second query. Otherwise the cache table is read by exact rounded coordinates.
			if (_lastExpiredCheck != block)
			{
				Command.CommandText = "select data from cache where x1=:x1 and x2=:x2 and y1=:y1 and y2=:y2 limit 1";
				AppendBlockAsParameters(block);
				lastData = Command.ExecuteScalar() as byte[];
			}
			// No row, or a value that is not a byte array, gives null.
			if (lastData == null)
			{
				return null;
			}
			return new CacheData(lastData, block);
		}

		protected override System.DateTime GetCreationTime(LayerBlock block)
		{
			Command.CommandText = "select timestamp,data from cache where x1=:x1 and x2=:x2 and y1=:y1 and y2=:y2 limit 1";
			AppendBlockAsParameters(block);
			using (var reader = Command.ExecuteReader())
			{
				if (reader.Read())
				{
					// Set only when a row exists, so a missing block leaves the earlier memo in
					// place.
					_lastExpiredCheck = block;
					_lastData = reader.GetValue(1) as byte[];
					try
					{
						return reader.GetDateTime(0);
					}
					catch
					{
						// The timestamp is written as invariant text, which GetDateTime may not
						// read.
						return System.DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture);
					}
				}
			}
			// A block with no row gives DateTime.MinValue.
			return System.DateTime.MinValue;
		}

		protected override void InternalSaveData(CacheData data)
		{
			// Deleting before inserting replaces any row with the same rounded key, which the
			// primary key on x1,y1,x2,y2 would otherwise reject.
			StartTransactionIfNotInTransaction();
			Command.CommandText = "delete from cache where x1=:x1 and x2=:x2 and y1=:y1 and y2=:y2";
			AppendBlockAsParameters(data.BoundingBox);
			Command.ExecuteNonQuery();
			Command.CommandText = "INSERT INTO cache (x1,y1,x2,y2,data,timestamp) VALUES(:x1,:y1,:x2,:y2,:data,:timestamp)";
			AppendBlockAsParameters(data.BoundingBox);
			// DataTableName is "data", which matches the :data placeholder.
			Command.Parameters.Add(DataTableName, DbType.Binary).Value = data.Serialize();
			// Stored as invariant-culture text, which the fallback parse in GetCreationTime reads
			// back.
			Command.Parameters.Add("timestamp", DbType.String).Value = System.DateTime.Now.ToString(CultureInfo.InvariantCulture);
			Command.ExecuteNonQuery();
		}

		private void StartTransactionIfNotInTransaction()
		{
			// Later writes join the open transaction until CloseConnection commits it.
			if (Tx == null)
			{
				Tx = Connection.BeginTransaction();
			}
		}

		static object _sync = new object();
		/// <summary>
		/// _dbEnsured records, per connection string and shared by all instances, that the schema
		/// was checked; _sync serializes the creation work.
		/// </summary>
		static Dictionary<string, bool> _dbEnsured = new Dictionary<string, bool>();

		private void EnsureDatabase()
		{
			// The fast path skips work only while the file still exists, so a cache file removed
			// by DeleteCacheAsync is rebuilt on the next open.
			if (_dbEnsured.ContainsKey(ConnectionString))
			{
				if (File.Exists(CachePath))
					return;
			}

			lock (_sync)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
				using (var newConnection = new SQLiteConnection(ConnectionString))
				{
					newConnection.Open();
					using (var command = new SQLiteCommand("", newConnection))
					{
						// Set before any table exists, so a new file uses 32 KB pages.
						command.CommandText = "pragma page_size = 32768";
						command.ExecuteNonQuery();
						using (var tx = newConnection.BeginTransaction())
						{
							try
							{
								// A version value of 1 means the schema is present, and the
								// transaction is left uncommitted because nothing was written. A
								// missing version table throws, which falls through to creation.
								command.CommandText = string.Format("select ver from {0}", VersionTableName);
								if ((long)command.ExecuteScalar() == 1)
								{
									_dbEnsured[ConnectionString] = true;
									return;
								}
							}
							catch
							{
							}
							// Creates the cache table keyed by its four coordinates, the data
							// table keyed by id, and a version table holding 1, all in one
							// transaction.
							string[] cmds = {
								                string.Format("create table {0} (x1 double,y1 double,x2 double,y2 double,data blob,timestamp datetime,PRIMARY KEY (x1, y1,x2,y2))", CacheTableName),
								                string.Format("create table {0} (id PRIMARY KEY,data TEXT)", DataTableName),
								                string.Format("create table {0} (ver)", VersionTableName),
								                string.Format("insert into {0} values(1)", VersionTableName)
							                };
							foreach (var cmd in cmds)
							{
								command.CommandText = cmd;
								command.ExecuteNonQuery();
							}
							tx.Commit();
						}
						newConnection.Close();
					}
				}
				_dbEnsured[ConnectionString] = true;
			}
		}

		private void AppendBlockAsParameters(LayerBlock block)
		{
			// Clearing first means each query carries exactly these four parameters. Rounding on
			// both write and lookup lets coordinates that differ only in the last digits match:
			// 1.23456789 becomes 1.234568.
			Command.Parameters.Clear();
			Command.Parameters.Add("x1", DbType.Double).Value = Math.Round(block.x1, 6);
			Command.Parameters.Add("x2", DbType.Double).Value = Math.Round(block.x2, 6);
			Command.Parameters.Add("y1", DbType.Double).Value = Math.Round(block.y1, 6);
			Command.Parameters.Add("y2", DbType.Double).Value = Math.Round(block.y2, 6);
		}

		public override IEnumerable<CacheData> All
		{
			get
			{
				// Lazy: the query runs when enumeration begins, and the reader stays open until it
				// ends, so the connection must stay open throughout.
				Command.CommandText = "select x1,y1,x2,y2,data from cache";
				using (var reader = Command.ExecuteReader())
				{
					while (reader.Read())
					{
						var bb = new LayerBlock(reader.GetDouble(0), reader.GetDouble(1), reader.GetDouble(2), reader.GetDouble(3));
						var cacheData = new CacheData(reader.GetValue(4) as byte[], bb);
						yield return cacheData;
					}
				}
			}
		}

		public override bool Exists(LayerBlock block)
		{
			// Tests for overlap, not an exact match, treating y1 as the top and y2 as the bottom.
			// Touching edges count: stored x 0..10 against queried x 10..20 passes, since 0 <= 20
			// and 10 >= 10.
			Command.CommandText = "select * from cache where x1<=:x2 and y1>=:y2 and x2>=:x1 and y2<=:y1 limit 1";
			AppendBlockAsParameters(block);
			using (var reader = Command.ExecuteReader())
			{
				return reader.Read();
			}
		}

		public override string GetData(string id)
		{
			// Upper-casing makes ids case-insensitive, so "abc" and "ABC" share one row.
			id = id.ToUpperInvariant();
			Command.CommandText = "select data from data where id = :id";
			Command.Parameters.Clear();
			Command.Parameters.Add("id", DbType.String).Value = id;
			return Command.ExecuteScalar() as string;
		}

		public override void SaveData(string id, string data)
		{
			StartTransactionIfNotInTransaction();
			id = id.ToUpperInvariant();
			// Cleared once, so the :id set below serves both the delete and the insert.
			Command.Parameters.Clear();
			Command.CommandText = "delete from data where id = :id";
			Command.Parameters.Add("id", DbType.String).Value = id;
			Command.ExecuteNonQuery();
			Command.CommandText = "insert into data (id,data) values (:id, :data)";

			Command.Parameters.Add(DataTableName, DbType.String).Value = data;
			Command.ExecuteNonQuery();
		}

		public override void DeleteCacheAsync()
		{
			// Queued to the background worker, so the file is removed later and a failed delete is
			// retried.
			ActionsQueueManager.Instance.Enqueue(new DeleteFileAction(CachePath));
		}

		public override void DeleteData(IEnumerable<LayerBlock> blocks)
		{
			StartTransactionIfNotInTransaction();
			foreach (var block in blocks)
			{
				// Uses the same overlap test as Exists, so every stored block touching any given
				// block is removed inside the lazily started transaction.
				Command.CommandText = "delete from cache where x1<=:x2 and y1>=:y2 and x2>=:x1 and y2<=:y1 ";
				AppendBlockAsParameters(block);
				Command.ExecuteNonQuery();
			}
		}
	}
}
