using System;
using System.Data.Common;
using EPO.Framework;
using FirebirdSql.Data.FirebirdClient;

namespace EPO.Database.Sql
{
	/// <summary>A Firebird database, named by its FirebirdClient connection string.</summary>
	public class SqlDatabase
	{
		private readonly string connectionString;

		public SqlDatabase (string connectionString)
		{
			this.connectionString = connectionString;
		}

		/// <summary>Opens a new connection to the database.</summary>
		public SqlConnection CreateSqlConnection ()
		{
			FbConnection connection = new FbConnection (connectionString);
			connection.Open ();
			return new SqlConnection (connection);
		}
	}

	/// <summary>An open connection to a SqlDatabase; Dispose closes it.</summary>
	public class SqlConnection : EPOMBRObject, IDisposable
	{
		private readonly DbConnection connection;

		internal SqlConnection (DbConnection connection)
		{
			this.connection = connection;
		}

		public DbConnection Connection { get { return connection; } }

		public void Dispose ()
		{
			connection.Dispose ();
		}
	}
}
