using System;
using System.Collections.Generic;
using EPO.Database.Sql;

namespace EPO.Database.Sql.Plugin
{
	/// <summary>Hands out connections by name and passes database changes on to the watchers.</summary>
	public interface IEPODatabaseProvider
	{
		/// <summary>A connection to the named database; null or empty = the default database.</summary>
		SqlConnection CreateSqlConnection (string name);
		void RegisterChanges (DatabaseChanges changes);
		void RegisterWatcher (IEPODatabaseWatcher watcher);
		void UnRegisterWatcher (IEPODatabaseWatcher watcher);
	}

	public interface IEPODatabaseWatcher
	{
		void Changed (DatabaseChanges changes);
	}

	/// <summary>The tables whose records changed. Thread-safe: Merge and GetChangesAndClear run at once.</summary>
	[Serializable]
	public class DatabaseChanges
	{
		private readonly Dictionary<string, TableChanges> tables = new Dictionary<string, TableChanges> (StringComparer.OrdinalIgnoreCase);

		/// <summary>The changes of one table (added when first asked for).</summary>
		public TableChanges this [string table]
		{
			get
			{
				lock (tables)
				{
					TableChanges t;
					if (!tables.TryGetValue (table, out t))
						tables[table] = t = new TableChanges ();
					return t;
				}
			}
		}

		public bool HaveChanges
		{
			get
			{
				lock (tables)
				{
					foreach (TableChanges t in tables.Values)
						if (t.AllRecordsChanged)
							return true;
					return false;
				}
			}
		}

		public void Merge (DatabaseChanges other)
		{
			lock (other.tables)
				lock (tables)
					foreach (KeyValuePair<string, TableChanges> t in other.tables)
						if (t.Value.AllRecordsChanged)
							this[t.Key].MarkAllRecordsAsChanged ();
		}

		/// <summary>Moves the changes into a new object and leaves this one empty.</summary>
		public DatabaseChanges GetChangesAndClear ()
		{
			DatabaseChanges result = new DatabaseChanges ();
			lock (tables)
			{
				result.Merge (this);
				tables.Clear ();
			}
			return result;
		}
	}

	[Serializable]
	public class TableChanges
	{
		public bool AllRecordsChanged { get; private set; }

		public void MarkAllRecordsAsChanged ()
		{
			AllRecordsChanged = true;
		}
	}
}
