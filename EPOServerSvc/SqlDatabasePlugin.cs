/*
 * Hands out SQL connections from a default database or from a set of named databases, and it
 * gathers database change records for registered watchers. Registered changes are merged into one
 * pending set. TestFireWatchers takes and clears that set and sends it to every watcher at once
 * through the dispatcher's proxy, so watchers hear nothing until it is called.
 */
using System;
using System.Collections.Generic;

using EPO.Framework;
using EPO.Framework.Remoting;
using EPO.Database.Sql;
using EPO.Database.Sql.Plugin;

namespace EPOServerSvc
{
	/// <summary>
	/// Summary description for SqlDatabasePlugin.
	/// </summary>
	internal class SqlDatabasePlugin : EPOMBRObject, IEPODatabaseProvider
	{
        private SqlDatabase					    defaultDatabase;
        private Dictionary<string, SqlDatabase> namedDatabases;
        private DatabaseChanges                 changes = new DatabaseChanges();
        private Dispatcher                      watchers = new Dispatcher(typeof(IEPODatabaseWatcher));

		public SqlDatabasePlugin(SqlDatabase defaultDatabase, Dictionary<string, SqlDatabase> namedDatabases)
		{
			this.defaultDatabase = defaultDatabase;
            this.namedDatabases = namedDatabases;
		}

        public SqlConnection CreateSqlConnection(string name)
        {
            SqlDatabase sqlDatabase;
            // A null or empty name selects the default database; any other name must be a key of
            // the named dictionary, or an ApplicationException naming it is thrown.
            if (string.IsNullOrEmpty(name))
            {
                sqlDatabase = defaultDatabase;
            }
            else
            {
                if (!namedDatabases.TryGetValue(name, out sqlDatabase))
                {
                    throw new ApplicationException(
                        string.Format(
                            "Database named {0} not found in EPOServerSvc.exe.config",
                            name
                        )
                    );
                }
            }

            return sqlDatabase.CreateSqlConnection();
        }

        public void RegisterChanges(DatabaseChanges changes)
        {
            // Merges into the pending set instead of notifying, so several registrations between
            // firings reach watchers as one batch.
            Changes.Merge(changes);
        }

        protected DatabaseChanges Changes
        {
            get { return changes; }
        }

        public void RegisterWatcher(IEPODatabaseWatcher watcher)
        {
            // The cast requires the watcher to be a MarshalByRefObject; anything else throws
            // InvalidCastException.
            watchers.Add((MarshalByRefObject)watcher);
        }

        public void UnRegisterWatcher(IEPODatabaseWatcher watcher)
        {
            // Any exception from the cast or the removal is swallowed, so unregistering never
            // fails for the caller.
            try
            {
                watchers.Remove((MarshalByRefObject)watcher);
            }
            catch
            {
            }
        }

        public bool TestFireWatchers()
        {
            if (changes.HaveChanges)
            {
                DatabaseChanges changesToProcess = changes.GetChangesAndClear();

                // Only the snapshot that GetChangesAndClear returned is sent, so it is checked on
                // its own before watchers are called.
                if (changesToProcess.HaveChanges)
                {
                    using (EPO.Framework.Log.LogHolder lh = new EPO.Framework.Log.LogHolder(this.GetType()))
                    {
                        try
                        {
                            lh.LogD("Fireing IEPODatabaseWatcher");
                            // One call on the proxy reaches all registered watchers; an exception
                            // is logged and not rethrown, and true is still returned because the
                            // changes were already taken and cleared.
                            IEPODatabaseWatcher allWatchers = (IEPODatabaseWatcher)watchers.TransparentProxy;
                            allWatchers.Changed(changesToProcess);
                        }
                        catch (Exception error)
                        {
                            lh.LogE("Error fireing IEPODatabaseWatcher: {0}", error);
                        }
                        return true;
                    }
                }
            }
            // False means no changes were sent and no watcher was called.
            return false;
        }
    }
}
