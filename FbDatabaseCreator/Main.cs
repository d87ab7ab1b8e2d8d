/*
 * Command-line tool that creates, overwrites, drops or runs SQL scripts against a Firebird
 * database named by a connection string. Main picks the operation from the first argument and, for
 * script work, DoSqlFile splits the file into GO-separated batches with SplitScript. It then feeds
 * each batch to a batch executor whose events print each statement and any result rows. A trailing
 * "batch" argument sets the shared isBatch flag, which silences progress and info-message text but
 * not row output or error detail.
 */
using System;
using System.IO;
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using System.Text;
using System.Collections;
using FirebirdSql.Data.Isql;

namespace FirebirdDatabaseTool
{
	public class App
	{
        /// <summary>
        /// Set once in Main before any work; read by conn_InfoMessage and the progress messages in
        /// Main.
        /// </summary>
        static bool isBatch = false;
		private static void fbe_CommandExecuted(object sender, CommandExecutedEventArgs e)
		{
			// Statements that return no reader print nothing; otherwise each row is written as
			// tab-prefixed values, with DB nulls shown as "(null)", followed by a row count.
			if (e.DataReader != null)
			{
				int columns = e.DataReader.FieldCount;
				int rows = 0;
				while(e.DataReader.Read())
				{
					for(int i=0;i<columns;i++)
					{
						if (e.DataReader.IsDBNull(i))
							Console.Write("\t(null)");
						else
							Console.Write("\t{0}",e.DataReader.GetValue(i));
					}
					Console.WriteLine();
					rows ++;
				}
				Console.WriteLine("Returned {0} rows",rows);
			}
		}

		private static void fbe_CommandExecuting(object sender, CommandExecutingEventArgs e)
		{
			Console.WriteLine ("Executing {0}: {1}", e.StatementType, e.SqlCommand.CommandText);
		}

		public static string[] SplitScript (TextReader tr) 
		{
			ArrayList statements = new ArrayList ();

			StringBuilder sb = new StringBuilder ();
			while (true) {
				string line = tr.ReadLine ();
				// A line counts as a separator only if, once trimmed, it is exactly GO in any
				// case, so "go" or "  Go  " split but "GO;" does not. End of input flushes the
				// last batch the same way.
				if (line == null || String.Compare (line.Trim (), "GO", true) == 0) {
					// break into batches at go commands
					string batch = sb.ToString ().Trim ();
					sb = new StringBuilder ();
					// Empty batches, such as from two GO lines in a row or a trailing GO, are
					// dropped. For example, "CREATE TABLE A(X INT);", "go", "INSERT ..." yields
					// two batches.
					if (batch != "") statements.Add (batch);
					if (line == null) break;
				} else {
					// add it to the current batch
					sb.AppendLine (line);
				}
			}
			return (string[]) statements.ToArray (typeof (string));
        }

        private static void DoSqlFile(string connectionString, string fileName)
        {
            using (FbConnection conn = new FbConnection(connectionString))
            {
                conn.Open();
                conn.InfoMessage += conn_InfoMessage;
                FbBatchExecution fbe = new FbBatchExecution(conn);


                using (StreamReader sr = new StreamReader(fileName))
                {
                    foreach (var statement in SplitScript(sr))
                    { var s = new FbScript("SET TERM ^GO^ ;" + statement); s.Parse(); fbe.AppendSqlStatements(s); }
                }
                // Handlers are attached before Execute so that every appended statement is
                // reported.
                fbe.CommandExecuting += fbe_CommandExecuting;
                fbe.CommandExecuted += fbe_CommandExecuted;
                // Runs all appended statements in order, with auto-commit enabled by the true
                // argument.
                fbe.Execute(true);
            }
        }

		private static void conn_InfoMessage(object sender, FbInfoMessageEventArgs e)
        {
            // In batch mode the summary message is suppressed, but each individual error line
            // below is still printed.
            if (!isBatch)
            {
                Console.WriteLine("{0}", e.Message);
            }
			foreach (FbError er in e.Errors)
            {
                // Placeholders are reordered so the output reads "line N: Class(Number) Message".
                Console.WriteLine("   line {0}: {2}({1}) {3}", er.LineNumber, er.Number, er.Class, er.Message);
            }
        }

		[STAThread]
		static int Main(string[] args)
		{
			try
			{
				if (args.Length >= 2)
				{
                    // A trailing "batch" is stripped from the count n, so "create <cs> file.sql
                    // batch" has 4 arguments but n = 3 and runs the script.
                    isBatch = (args[args.Length - 1].ToLower() == "batch");
                    int n = isBatch ? args.Length - 1 : args.Length;
					string connString = args[1].Trim();

					// The operation name is matched case-insensitively. Any argument count that
					// fits no case breaks out to the usage text.
					switch (args[0].ToUpper().Trim())
					{
					case "CREATE":
						if (n == 2 || n == 3)
						{
                            if (!isBatch)
                            {
                                Console.WriteLine("Creating database {0}", connString);
                            }
							FbConnection.CreateDatabase(connString);
							if (n == 3)
							{
                                if (!isBatch)
                                {
                                    Console.WriteLine("Executing sql-file {0}", args[2]); 
                                }
								DoSqlFile (connString, args[2]);
							}
                            if (!isBatch)
                            {
                                Console.WriteLine("Finished");
                            }
							return 0;
						}
						break;
					case "OVERWRITE":
						if (n == 2 || n == 3)
						{
                            if (!isBatch)
                            {
                                Console.WriteLine("Creating database {0} (overwrite if needed)", connString);
                            }
							FbConnection.CreateDatabase(connString,overwrite: true);
							if (n == 3)
							{
                                if (!isBatch)
                                {
                                    Console.WriteLine("Executing sql-file {0}", args[2]);
                                }
								DoSqlFile (connString, args[2]);
							}
                            if (!isBatch)
                            {
                                Console.WriteLine("Finished");
                            }
							return 0;
						}
						break;
					case "DROP":
						if (n == 2)
						{
                            if (!isBatch)
                            {
                                Console.WriteLine("Dropping database {0}", connString);
                            }
							FbConnection.DropDatabase(connString);
                            if (!isBatch)
                            {
                                Console.WriteLine("Finished");
                            }
							return 0;
						}
						break;
					
					case "EXECUTE":
						if (n == 3)
						{
                            if (!isBatch)
                            {
                                Console.WriteLine("Executing sql-file {0}", args[2]);
                            }
							DoSqlFile (connString, args[2]);
                            if (!isBatch)
                            {
                                Console.WriteLine("Finished");
                            }
							return 0;
						}
						break;
					case "EXECUTE2":
						// Checks the raw argument count rather than n and ignores isBatch, so
						// adding "batch" here makes the count 4 and falls through to the usage
						// text.
						if (args.Length == 3)
						{
							Console.WriteLine("Executing sql-file {0}", args[2]);
							DoExecuteSql2(connString, args[2]);
							Console.WriteLine("Finished");
							return 0;
						}
						break;
					}
				}
				Console.WriteLine("Usage: FirebirdDatabaseCreator create|overwrite <connectionstring> [<sql-file>]");
				Console.WriteLine("Usage: FirebirdDatabaseCreator drop <connectionstring>");
				Console.WriteLine("Usage: FirebirdDatabaseCreator execute <connectionstring> <sql-file>");
				// Exit code 1 covers both bad arguments and any exception, which is printed in
				// full. Successful operations return 0.
				return 1;
			}
			catch (Exception error)
			{
				Console.WriteLine(error);
				return 1;
			}
		}

		private static void DoExecuteSql2(string connectionString, string file)
		{
			// Parses the whole file with the script's own terminators and no GO splitting, and
			// runs it without the per-statement console output DoSqlFile attaches.
			var script = FbScript.LoadFromFile(file);
			script.Parse();
			using (FbConnection conn = new FbConnection(connectionString))
			{
				conn.Open();
				Console.WriteLine("Connection opened");
				var batch = new FbBatchExecution(conn);
				batch.AppendSqlStatements(script);
				batch.Execute();
			}
		}

	}
}
