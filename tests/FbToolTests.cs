using System;
using System.IO;
using System.Reflection;
using Xunit;

public class FbToolTests
{
	readonly string dir, cs;
	public FbToolTests() { cs = TestFirebird.NewDatabase(out dir); }

	// Runs the tool as `FbDatabaseCreator.exe args...` would, returning its exit code and console output.
	static int Run(out string output, params string[] args)
	{
		var old = Console.Out;
		var sw = new StringWriter();
		Console.SetOut(sw);
		try { return (int)typeof(FirebirdDatabaseTool.App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
		finally { Console.SetOut(old); output = sw.ToString(); }
	}

	string Script(string text) { var f = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".sql"); File.WriteAllText(f, text); return f; }
	string Db => Path.Combine(dir, "test.fdb");
	const string Rows = "CREATE TABLE T (A INTEGER, B VARCHAR(10))\nGO\nINSERT INTO T VALUES (1, 'one')\nGO\nINSERT INTO T VALUES (2, NULL)\nGO\nSELECT A, B FROM T\n";

	[Fact]
	public void CreateRunsScriptAndPrintsRows()
	{
		Assert.Equal(0, Run(out var o, "create", cs, Script(Rows)));
		Assert.Contains("Creating database " + cs, o);
		Assert.Contains("Executing Select: SELECT A, B FROM T", o);
		Assert.Contains("\t1\tone" + Environment.NewLine + "\t2\t(null)" + Environment.NewLine + "Returned 2 rows", o);
		Assert.EndsWith("Finished" + Environment.NewLine, o);
	}

	[Fact]
	public void OverwriteReplacesDatabase()
	{
		var f = Script(Rows);
		Assert.Equal(0, Run(out _, "create", cs, f));
		Assert.Equal(1, Run(out _, "create", cs));
		Assert.Equal(0, Run(out var o, "overwrite", cs, f));
		Assert.Contains("(overwrite if needed)", o);
		Assert.Contains("Returned 2 rows", o);
	}

	[Fact]
	public void ExecuteRunsGoBatches()
	{
		Run(out _, "create", cs, "batch");
		Assert.Equal(0, Run(out var o, "execute", cs, Script(Rows + "GO\nCREATE PROCEDURE ADD2 (X INTEGER)\nAS\nBEGIN\n  INSERT INTO T VALUES (:X, NULL);\n  INSERT INTO T VALUES (:X + 1, NULL);\nEND\nGO\nEXECUTE PROCEDURE ADD2(40)\nGO\nSELECT SUM(A) FROM T WHERE B IS NULL")));
		Assert.Contains("Executing sql-file", o);
		Assert.Contains("Returned 2 rows", o);
		Assert.Contains("\t83" + Environment.NewLine + "Returned 1 rows", o);
	}

	[Fact]
	public void ExecuteReportsSqlError()
	{
		Run(out _, "create", cs, "batch");
		Assert.Equal(1, Run(out var o, "execute", cs, Script("SELECT X FROM NOWHERE")));
		Assert.Contains("FbException", o);
		Assert.DoesNotContain("Finished", o);
	}

	[Fact]
	public void Execute2RunsSemicolonScript()
	{
		Run(out _, "create", cs, "batch");
		var f = Script("CREATE TABLE T (A INTEGER);\nINSERT INTO T VALUES (7);\nSET TERM ^ ;\nCREATE PROCEDURE P RETURNS (C INTEGER) AS BEGIN SELECT SUM(A) FROM T INTO :C; SUSPEND; END^\nSET TERM ; ^\n");
		Assert.Equal(0, Run(out var o, "execute2", cs, f));
		Assert.Equal("Executing sql-file " + f + Environment.NewLine + "Connection opened" + Environment.NewLine + "Finished" + Environment.NewLine, o);
		Run(out o, "execute", cs, Script("SELECT C FROM P"));
		Assert.Contains("\t7" + Environment.NewLine + "Returned 1 rows", o);
	}

	[Fact]
	public void DropRemovesDatabase()
	{
		Run(out _, "create", cs, "batch");
		Assert.True(File.Exists(Db));
		Assert.Equal(0, Run(out var o, "DROP", cs));
		Assert.Equal("Dropping database " + cs + Environment.NewLine + "Finished" + Environment.NewLine, o);
		Assert.False(File.Exists(Db));
	}

	[Fact]
	public void BatchFlagIsNoFileAndSilences()
	{
		Assert.Equal(0, Run(out var o, "create", cs, "Batch"));
		Assert.Equal("", o);
		Assert.True(File.Exists(Db));
	}

	[Fact]
	public void WrongCommandPrintsUsage()
	{
		Assert.Equal(1, Run(out var o, "copy", cs));
		Assert.StartsWith("Usage: FirebirdDatabaseCreator create|overwrite", o);
		Assert.Equal(1, Run(out o, "create", cs, Script(Rows), "typo"));
		Assert.StartsWith("Usage:", o);
		Assert.Equal(1, Run(out o, "execute2", cs, Script(Rows), "batch"));
		Assert.StartsWith("Usage:", o);
		Assert.False(File.Exists(Db));
	}
}
