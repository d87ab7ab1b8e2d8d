// Firebird for the tests: the embedded engine (ServerType=1) of Debian's firebird3.0-server, loaded by library
// name (no architecture path). FIREBIRD_CLIENT_LIBRARY names another client library (default libfbclient.so.2).
// Pooling=false: a pooled connection would keep the database attached in the test process after a job ends,
// so that a later overwrite or drop of it in the same process finds it "in use".
using System;
using System.IO;
using Xunit;

// The parts write to the one Console and keep static state: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestFirebird
{
	// Connection string of a database not yet created, <dir>/test.fdb in a fresh temp folder.
	public static string NewDatabase(out string dir)
	{
		dir = Path.Combine(Path.GetTempPath(), "fbtest-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return "ServerType=1;Pooling=false;User=SYSDBA;Database=" + Path.Combine(dir, "test.fdb") + ";ClientLibrary="
			+ (Environment.GetEnvironmentVariable("FIREBIRD_CLIENT_LIBRARY") ?? "libfbclient.so.2");
	}
}
